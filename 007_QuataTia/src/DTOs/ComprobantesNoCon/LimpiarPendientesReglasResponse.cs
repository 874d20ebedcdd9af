/*
 * Success starts true and Error empty; Renglones is an int that defaults to zero.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class LimpiarPendientesReglasResponse
{
    public string Error { get; set; } = string.Empty;
    public int Renglones { get; set; }
    public bool Success { get; set; } = true;
}
