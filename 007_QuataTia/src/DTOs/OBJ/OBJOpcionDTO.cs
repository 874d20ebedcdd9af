/*
 * One option that pairs a display Texto with a Valor, both strings.
 */
namespace QuataTia.DTOs.OBJ;

public class OBJOpcionDTO
{
    public string Texto { get; set; } = string.Empty;
    public string Valor { get; set; } = string.Empty;
}
