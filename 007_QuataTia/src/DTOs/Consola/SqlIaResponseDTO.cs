/*
 * Extends ResponseModelDTO with Sql text, its Explicacion, a Riesgo string, Advertencias and a
 * Probada flag that starts false.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Consola;

public class SqlIaResponseDTO : ResponseModelDTO
{
    public List<string> Advertencias { get; set; } = new();
    public string Explicacion { get; set; } = string.Empty;
    public bool Probada { get; set; }
    public string Riesgo { get; set; } = string.Empty;
    public string Sql { get; set; } = string.Empty;
}
