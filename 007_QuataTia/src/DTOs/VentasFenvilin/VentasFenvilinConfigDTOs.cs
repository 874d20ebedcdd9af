using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.VentasFenvilin
{
    /// <summary>Un renglón de la tabla de equivalencias: cuenta de Sabio ↔ código de sucursal en el archivo.</summary>
    public class VentasFenvilinSucursalMapaDTO
    {
        /// <summary>
        /// Several file codes may point to the same Cuenta; the pair of account and code is what a
        /// row stands for.
        /// </summary>
        public int Cuenta { get; set; }
        /// <summary>Nombre de la cuenta en Sabio. Solo se devuelve, nadie lo manda.</summary>
        public string? CuentaNombre { get; set; }
        /// <summary>Código tal como viene en el archivo. Se guarda sin espacios de más y tal cual (las mayúsculas cuentan).</summary>
        public string Codigo { get; set; } = "";
        /// <summary>Nombre del archivo de donde salió el código (solo se devuelve, no hace falta mandarlo).</summary>
        public string NombreArchivo { get; set; } = "";
    }

    /// <summary>Una opción de un desplegable.</summary>
    public class VentasFenvilinLookupDTO
    {
        /// <summary>
        /// Numero is the value sent back when saving; Nombre is only for display.
        /// </summary>
        public int Numero { get; set; }
        public string Nombre { get; set; } = "";
    }

    /// <summary>La configuración actual + las opciones para elegir.</summary>
    public class VentasFenvilinConfigResponseDTO : ResponseModelDTO
    {
        /// <summary>Equivalencias ya cargadas.</summary>
        public System.Collections.Generic.List<VentasFenvilinSucursalMapaDTO> Mapas { get; set; } = new();
        /// <summary>Cuentas corrientes, para elegir la cuenta de cada sucursal (solo las no borradas).</summary>
        public System.Collections.Generic.List<VentasFenvilinLookupDTO> Cuentas { get; set; } = new();
    }

    /// <summary>Reemplazo de la tabla de equivalencias.</summary>
    public class VentasFenvilinConfigGuardarRequestDTO
    {
        /// <summary>
        /// The list replaces the whole mapping table, so omitting a row deletes it and an empty
        /// list clears every mapping.
        /// </summary>
        public System.Collections.Generic.List<VentasFenvilinSucursalMapaDTO> Mapas { get; set; } = new();
    }

    /// <summary>Resultado del barrido del archivo de movimientos.</summary>
    public class VentasFenvilinImportResultDTO : ResponseModelDTO
    {
        /// <summary>Archivos de movimientos que había en la carpeta.</summary>
        public int ArchivosVistos { get; set; }
        /// <summary>Archivos que se importaron completos esta vez.</summary>
        public int ArchivosImportados { get; set; }
        /// <summary>Archivos que se saltearon enteros (ya se importaron antes sin cambios, o tenían artículos sin dar de alta).</summary>
        public int ArchivosOmitidos { get; set; }
        /// <summary>Archivos tomados a medias: entraron los comprobantes nuevos y quedó anotado de dónde seguir la próxima vez.</summary>
        public int ArchivosParciales { get; set; }
        /// <summary>Comprobantes nuevos grabados.</summary>
        public int ComprobantesOk { get; set; }
        /// <summary>Comprobantes que ya estaban en Sabio (se actualizan en silencio).</summary>
        public int ComprobantesYaExistian { get; set; }
        /// <summary>Artículos nuevos que entraron solos con mínimo 0 e impuestos 0%.</summary>
        public int ArticulosAlta { get; set; }
        /// <summary>Lo que pidió revisarse, lo que no entró y por qué, y los artículos que no están en el padrón.</summary>
        public System.Collections.Generic.List<string> Avisos { get; set; } = new();
    }
}
