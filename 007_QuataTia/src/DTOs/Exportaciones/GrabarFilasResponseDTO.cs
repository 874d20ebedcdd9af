namespace QuataTia.DTOs.Exportaciones;

public class GrabarFilasResponseDTO
{
    public string Altas { get; set; } = string.Empty;
    public List<int> AltasFallidas { get; set; } = new();
    public string Bajas { get; set; } = string.Empty;
    public List<int> BajasFallidas { get; set; } = new();
    public string Cambios { get; set; } = string.Empty;
    public List<int> CambiosFallidos { get; set; } = new();
    public string ErrorMessage { get; set; } = string.Empty;
    public List<string> Errores { get; set; } = new();
    public bool Success { get; set; }
    public bool Version { get; set; }
}
