/*
 * Result of a bill query, with a success flag, optional error text and rows.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasBilletesDTO
{
    public string? Error { get; set; }
    public bool Success { get; set; }
    public List<CajasBilleteFilaDTO> Filas { get; set; } = new();
}
