using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{
    public class VistaPreviaRequestDTO
    {
        public int NroArchivo { get; set; }
        public Dictionary<string, object?> Filtros { get; set; } = new();
        /// <summary>
        /// Defaults to 500 rows when the client omits Top.
        /// </summary>
        public int Top { get; set; } = 500;
    }

    /// <summary>
    /// Columna de la query del archivo con su tipo CLR resuelto.
    /// Se usa para castear lectores SQL y para la grilla del front.
    /// </summary>
    public class VistaPreviaColumnaDTO
    {
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so the grid must cope with a column whose CLR type was not resolved.
        /// </summary>
        public string? TipoClr { get; set; }
    }

    public class VistaPreviaResponseDTO
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int NroArchivo { get; set; }
        public List<SalidaExportacionDTO> Salidas { get; set; } = new();
        /// <summary>
        /// Metadata del resultset (nombre + tipo CLR).
        /// </summary>
        public List<VistaPreviaColumnaDTO> Columnas { get; set; } = new();
        public List<Dictionary<string, object?>> Filas { get; set; } = new();
        public int TotalFilas { get; set; }
        /// <summary>
        /// Read together with TotalFilas to tell the grid that Filas holds fewer rows than were
        /// read.
        /// </summary>
        public bool Truncado { get; set; }
    }

    public class ExportarArchivoRequestDTO
    {
        public int NroArchivo { get; set; }
        /// <summary>1 = TXT por archivo, 2 = CSV por archivo.</summary>
        public int TipoArchivo { get; set; }
        /// <summary>
        /// Si true, los CSV generados para multiples archivos se concatenan en un unico .csv.
        /// Si false, se devuelve cada CSV como item del array.
        /// </summary>
        public bool Combinar { get; set; }
        /// <summary>
        /// Filtros/parametros JSON que se inyectan al DataSet de la query por su Key.
        /// </summary>
        public Dictionary<string, object?> Filtros { get; set; } = new();
        /// <summary>
        /// Filtros ya formateados para mostrar, uno por fila.
        /// </summary>
        public List<FiltroAplicadoDTO> FiltrosAplicados { get; set; } = new();
        /// <summary>
        /// Codificacion a aplicar al grabar el archivo (ver CodificacionesDeTexto).
        /// Opcional. Si viene null, se usa la default del tipo de archivo.
        /// </summary>
        public string? Codificacion { get; set; }
        /// <summary>
        /// Si true, la codificacion elegida se persiste para que la proxima
        /// exportacion del esquema la herede.
        /// </summary>
        public bool RecordarCodificacion { get; set; }
    }
}
