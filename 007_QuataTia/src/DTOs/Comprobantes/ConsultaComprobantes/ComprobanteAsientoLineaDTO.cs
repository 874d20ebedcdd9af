/*
 * One accounting entry line: an account code and name with a nullable Debe and Haber, so either
 * side may be absent.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteAsientoLineaDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public decimal? Debe { get; set; }
    public decimal? Haber { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
