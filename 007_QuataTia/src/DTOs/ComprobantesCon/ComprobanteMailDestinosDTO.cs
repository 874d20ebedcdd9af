/*
 * Mail destinations for a comprobante on top of ResponseModelDTO: the account's and the Vendedor's
 * name and address, each with an include flag, along with Corresponde and NoPregunta flags, the
 * Destino and the RedirigidoA text.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.ComprobantesCon;

public class ComprobanteMailDestinosDTO : ResponseModelDTO
{
    public bool Corresponde { get; set; }
    public string Destino { get; set; } = string.Empty;
    public bool IncluyeCuenta { get; set; }
    public bool IncluyeVendedor { get; set; }
    public string MailCuenta { get; set; } = string.Empty;
    public string MailVendedor { get; set; } = string.Empty;
    public bool NoPregunta { get; set; }
    public string NombreCuenta { get; set; } = string.Empty;
    public string NombreVendedor { get; set; } = string.Empty;
    public string RedirigidoA { get; set; } = string.Empty;
}
