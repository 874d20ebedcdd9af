/*
 * Response model that carries Alias, Usuario, Clave, a Url that may be null, and a Vence date.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground;

public class PlaygroundAccesoClienteDTO : ResponseModelDTO
{
    public string Alias { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public DateTime Vence { get; set; }
}
