/*
 * A request to send a comprobante by mail. It extends ComprobanteMailOrigenDTO with a sender, a
 * subject, an HTML body, an Excel attachment flag and a flag for saving the mail on the account.
 */
namespace QuataTia.DTOs.Comprobantes;

public class ComprobanteMailEnviarDTO : ComprobanteMailOrigenDTO
{
    public bool AdjuntoExcel { get; set; }
    public string? Asunto { get; set; }
    /// <summary>
    /// Para, Cc and Cco are nullable sequences, so a caller can omit any of them; each element
    /// holds one address string.
    /// </summary>
    public IEnumerable<string>? Cc { get; set; }
    public IEnumerable<string>? Cco { get; set; }
    public bool GuardarMailEnCuenta { get; set; }
    public string Html { get; set; } = string.Empty;
    public IEnumerable<string>? Para { get; set; }
    public string Remitente { get; set; } = string.Empty;
}
