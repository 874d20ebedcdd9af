/*
 * Calculated result with a Comprobante, a Descripcion, a decimal Total and a Detalle list of
 * RetencionFormulaPasoDTO steps that is empty by default.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class RetencionCalculadaDTO
{
    public string Comprobante { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public List<RetencionFormulaPasoDTO> Detalle { get; set; } = new();
    public decimal Total { get; set; }
}
