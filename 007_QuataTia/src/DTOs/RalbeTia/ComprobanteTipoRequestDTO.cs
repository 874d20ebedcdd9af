/*
 * Request shape with an action text, a short Boca that defaults to zero, and a Cambios dictionary
 * of string pairs that starts empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteTipoRequestDTO
{
    public string Accion { get; set; } = string.Empty;
    public short Boca { get; set; }
    public Dictionary<string, string> Cambios { get; set; } = new();
    public string Codigo { get; set; } = string.Empty;
    public string Familia { get; set; } = string.Empty;
    public string MueveStock { get; set; } = string.Empty;
}
