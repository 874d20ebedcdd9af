/*
 * Holds three strings, Campo, Mensaje and Tab, each starting empty rather than null.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class GrabarVenComErrorCampoDTO
{
    public string Campo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Tab { get; set; } = string.Empty;
}
