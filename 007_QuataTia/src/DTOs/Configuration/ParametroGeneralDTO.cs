/*
 * Carries one general parameter: a code and a description, plus two nullable slots each for a
 * number, date, flag, text and memo, and a config string.
 */
namespace QuataTia.DTOs.Configuration;

public class ParametroGeneralDTO
{
    /// <summary>
    /// Codigo and Descri start as empty strings rather than null, while every other value stays
    /// null until it is set.
    /// </summary>
    public string Codigo { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public decimal? Numer1 { get; set; }
    public decimal? Numer2 { get; set; }
    public DateTime? Fecha1 { get; set; }
    public DateTime? Fecha2 { get; set; }
    public bool? Boole1 { get; set; }
    public bool? Boole2 { get; set; }
    public string? Texto1 { get; set; }
    public string? Texto2 { get; set; }
    public string? Memo1 { get; set; }
    public string? Memo2 { get; set; }
    public string? Config { get; set; }
}
