/*
 * Holds the fields to save a tropa for a Faena. Serie and Tropa are strings, while Cabezas and
 * KgVivo are nullable.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FaenaTropaGuardarRequestDTO
{
    public int? Cabezas { get; set; }
    public int Faena { get; set; }
    public decimal? KgVivo { get; set; }
    public int Numero { get; set; }
    public int Productor { get; set; }
    public string Serie { get; set; } = string.Empty;
    public string Tropa { get; set; } = string.Empty;
}
