/*
 * Filter values: optional Desde and Hasta dates, text fields that default to empty, and an integer
 * Usuario that defaults to 0.
 */
namespace QuataTia.DTOs.Versiones;

public class VersionesFiltroDTO
{
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    public string Origen { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public int Usuario { get; set; }
}
