/*
 * Carries only an Alias, which starts empty rather than null.
 */
namespace QuataTia.DTOs.Consola.Estructura;

public class EstructuraAnalisisRequestDTO
{
    public string Alias { get; set; } = string.Empty;
}
