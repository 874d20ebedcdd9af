/*
 * A detail view that pairs a header item with its lines.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteDetalleDTO
{
    /// <summary>
    /// Has no initializer, so it is null until assigned, unlike Renglones, which starts empty.
    /// </summary>
    public ConsultaComprobantesItemDTO Cabecera { get; set; }
    public List<ComprobanteDetalleRenglonDTO> Renglones { get; set; } = new();
}
