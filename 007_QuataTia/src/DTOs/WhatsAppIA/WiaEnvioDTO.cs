/*
 * Holds Nombre, Tipo and Url strings, each initialised to empty.
 */
namespace QuataTia.DTOs.WhatsAppIA;

public class WiaEnvioDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
