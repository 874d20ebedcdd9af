/*
 * A Nombre/Numint pair, both non-null strings by default.
 */
namespace QuataTia.DTOs.Faenas.Comunes;

public class FaenaCuentaDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string Numint { get; set; } = string.Empty;
}
