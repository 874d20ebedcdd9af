/*
 * Carries three ways to name a target, through Numero, Quien and Quienes, plus a Deshabilitar flag
 * that defaults to false.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioEliminarRequestDTO
{
    public bool Deshabilitar { get; set; }
    public short? Numero { get; set; }
    public string Quien { get; set; } = string.Empty;
    public List<string> Quienes { get; set; } = new();
}
