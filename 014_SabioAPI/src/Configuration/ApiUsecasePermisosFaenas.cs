#nullable enable

namespace SabioAPI.Configuration
{
    /// <summary>
    /// Códigos de permiso (<c>PermiUsuarioConfig.Permiso</c>) en el entorno de API. Debe coincidir con los datos y
    /// con los códigos que usa el front en <c>HttpContext.User</c> para OEB01335.
    /// </summary>
    public static class ApiUsecasePermisosFaenas
    {
        /// <summary>Cerrar semana de facturación (OEB01335).</summary>
        public const string CerrarSemana = "FAECIESEM";

        /// <summary>Confirmar compra (OEB01335).</summary>
        public const string ConfirmarCompra = "FAECOMPRA";

        /// <summary>Cerrar faena (OEB01335).</summary>
        public const string CerrarFaena = "FAECIEFAE";

        /// <summary>Confirmar distribución (OEB01335).</summary>
        public const string ConfirmarDistribucion = "FAECONDIS";

        /// <summary>Aplicar parámetros (OEB01335).</summary>
        public const string AplicarParametros = "FAEAPLPAR";

        /// <summary>Editar catálogos (OEB01335).</summary>
        public const string EditarCatalogos = "FAECATALO";

        /// <summary>Eliminar factura de referencia (OEB01335).</summary>
        public const string EliminarFactura = "FAEELIFAC";

        /// <summary>Grabación en servidor de almacenamiento externo (Blob): acciones de ficheros (subida, renombrado, borrado; STO01121; front: <c>useStorageWriteFileActions()</c>).</summary>
        public const string Grabar = "FAEADMWR";
    }
}
