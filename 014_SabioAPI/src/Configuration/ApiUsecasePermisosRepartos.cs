#nullable enable

namespace SabioAPI.Configuration
{
    /// <summary>
    /// Códigos de permiso en el entorno de API (coinciden con la marca literal de <c>PermiUsuarioConfig.Permiso</c>), alineados con el front en <c>HttpContext.User</c>; uso en aplicación: grilla de repartos (OEB01335).
    /// </summary>
    public static class ApiUsecasePermisosRepartos
    {
        /// <summary>Baja de reparto (marca de eliminación en repartos).</summary>
        public const string Eliminar = "ELIMREPART";

        /// <summary>Cambio de estado de reparto (todos los cambios se registran en auditoría).</summary>
        public const string ModificarEstado = "MODIREPART";

        /// <summary>Edición del reparto.</summary>
        public const string Editar = "EDITREPART";

        /// <summary>Confirmación de descarga (contraste peso carga / descargado; estado SORTEO).</summary>
        public const string AceptarDescarga = "ACEPTDESCA";
    }
}
