/*
 * Keeps Success and Aplicado as separate flags, next to a message and output lines that start
 * empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioAplicarPreviaResultDTO
{
    public bool Aplicado { get; set; }
    public List<string> Lineas { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public bool Success { get; set; }
}
