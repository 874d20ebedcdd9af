/*
 * A request to mail the comprobante of one Asiento to the given account and Vendedor addresses.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class ComprobanteMailEnviarRequest
{
    public int Asiento { get; set; }
    public string MailCuenta { get; set; } = string.Empty;
    public string MailVendedor { get; set; } = string.Empty;
}
