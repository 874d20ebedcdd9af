/*
 * Reports a row save with counts named like GrabarFilasRequestDTO's Altas, Bajas and Cambios
 * lists, a list of failed integers for each, and error text.
 */
namespace QuataTia.DTOs.Exportaciones;

public class GrabarFilasResponseDTO
{
    public int Altas { get; set; }
    public List<int> AltasFallidas { get; set; } = new();
    public int Bajas { get; set; }
    public List<int> BajasFallidas { get; set; } = new();
    public int Cambios { get; set; }
    public List<int> CambiosFallidos { get; set; } = new();
    public string ErrorMessage { get; set; } = string.Empty;
    public List<string> Errores { get; set; } = new();
    /// <summary>
    /// Defaults to false, so a response reads as failed until it is set to true.
    /// </summary>
    public bool Success { get; set; }
    public int? Version { get; set; }
}
