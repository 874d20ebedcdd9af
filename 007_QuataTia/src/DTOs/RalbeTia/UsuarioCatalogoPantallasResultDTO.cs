/*
 * Returns folder names and screen rows together with a message and a Success flag that starts
 * false.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioCatalogoPantallasResultDTO
{
    public List<string> Carpetas { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public List<UsuarioPantallaFilaDTO> Pantallas { get; set; } = new();
    public bool Success { get; set; }
}
