using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{
    /// <summary>
    /// Request: ejecuta el generador generico de reportes segun la plantilla FAST/RE.
    /// Formato por defecto "pdf".
    /// </summary>
    public class ReporteExportacionRequestDTO
    {
        /// <summary>
        /// Defaults to "pdf" when the request omits Formato.
        /// </summary>
        public string Formato { get; set; } = "pdf";
        /// <summary>
        /// Filtros/parametros JSON que se inyectan al DataSet del reporte por su Key.
        /// </summary>
        public Dictionary<string, object?> Filtros { get; set; } = new();
        /// <summary>
        /// Filtros ya formateados para mostrar al pie del reporte
        /// (un item por filtro con valor no vacio).
        /// </summary>
        public List<FiltroAplicadoDTO> FiltrosAplicados { get; set; } = new();
    }
}
