/*
 * Reports a screen grant. Its Numero is a non-nullable short, unlike the nullable Numero of
 * UsuarioOtorgarPantallasRequestDTO. The Pantallas rows and the PistasSinMatch and Reservadas
 * lists all start empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioOtorgarPantallasResultDTO
{
    public bool Aplicado { get; set; }
    public bool HayBorrador { get; set; }
    public string Login { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public short Numero { get; set; }
    public List<UsuarioPantallaFilaDTO> Pantallas { get; set; } = new();
    public List<string> PistasSinMatch { get; set; } = new();
    public List<string> Reservadas { get; set; } = new();
    public bool Success { get; set; }
}
