namespace QuataTia.DTOs.RalbeTia;

public class UsuarioCatalogoPantallasResultDTO
{
    public List<string> Carpetas { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public string Pantallas { get; set; } = string.Empty;
    public bool Success { get; set; }
}
