/*
 * Result with a Success flag, the string lists Aplicados, Hecho and Errores, and NoAplicados
 * entries that each carry a Motivo.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundAjustesResultDTO
{
    public List<string> Aplicados { get; set; } = new();
    public List<string> Errores { get; set; } = new();
    public List<string> Hecho { get; set; } = new();
    public List<PlaygroundAjusteFallidoDTO> NoAplicados { get; set; } = new();
    public bool Success { get; set; }
}
