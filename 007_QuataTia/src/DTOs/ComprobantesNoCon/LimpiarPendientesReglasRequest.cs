/*
 * Pairs a CodigoComprobante with ReglaLineaDTO lines; both start empty rather than null.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class LimpiarPendientesReglasRequest
{
    public string CodigoComprobante { get; set; } = string.Empty;
    public List<ReglaLineaDTO> Lineas { get; set; } = new();
}
