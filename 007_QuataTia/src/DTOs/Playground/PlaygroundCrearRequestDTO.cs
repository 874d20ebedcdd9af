/*
 * Creation request with Alias, Modelo, Prospecto and Tipo, an APedido flag, and Nombre and Cuenta,
 * which may be null.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundCrearRequestDTO
{
    public bool APedido { get; set; }
    public string Alias { get; set; } = string.Empty;
    public int? Cuenta { get; set; }
    public string Modelo { get; set; } = string.Empty;
    public string? Nombre { get; set; }
    public string Prospecto { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
}
