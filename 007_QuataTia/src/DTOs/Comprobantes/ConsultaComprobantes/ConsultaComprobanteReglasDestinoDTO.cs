/*
 * Lists the destination rule codes for an origin Compro, with an optional CodigoContra.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteReglasDestinoDTO
{
    public string? CodigoContra { get; set; }
    public string ComproOrigen { get; set; } = string.Empty;
    public List<string> ReglasDestino { get; set; } = new();
}
