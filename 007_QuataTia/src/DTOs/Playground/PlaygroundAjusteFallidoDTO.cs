/*
 * One failed Operacion with its Motivo, both empty by default.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundAjusteFallidoDTO
{
    public string Motivo { get; set; } = string.Empty;
    public string Operacion { get; set; } = string.Empty;
}
