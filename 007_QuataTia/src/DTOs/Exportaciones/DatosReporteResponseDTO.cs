using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Exportaciones
{
    /// <summary>
    /// Response de un reporte con los XMLs internos del reporte
    /// (<c>fastre</c> + <c>datosXml</c>).
    /// </summary>
    public class DatosReporteResponseDTO : ResponseModelDTO
    {
        /// <summary>
        /// Both XML strings default to empty rather than null, even when the response reports a
        /// failure.
        /// </summary>
        public string Fastre { get; set; } = string.Empty;
        public string DatosXml { get; set; } = string.Empty;
    }
}
