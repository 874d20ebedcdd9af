/*
 * Holds three strings, Texto, Detalle and Estado, each initialised to empty.
 */
namespace QuataTia.DTOs.WhatsAppIA;

public class WiaAltaPasoDTO
{
    public string Detalle { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
}
