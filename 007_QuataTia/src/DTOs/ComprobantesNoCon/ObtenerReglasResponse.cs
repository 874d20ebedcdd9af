/*
 * Carries ReglaLineaDTO lines, with Success defaulting to true and Error to empty.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class ObtenerReglasResponse
{
    public string Error { get; set; } = string.Empty;
    public List<ReglaLineaDTO> Lineas { get; set; } = new();
    public bool Success { get; set; } = true;
}
