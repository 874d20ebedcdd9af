/*
 * Reports a user save with an action text, a Diff list that starts empty, a nullable Numero, and
 * separate Success, Aplicado and HayBorrador flags.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioGrabarResultDTO
{
    public string Accion { get; set; } = string.Empty;
    public bool Aplicado { get; set; }
    public List<string> Diff { get; set; } = new();
    public bool HayBorrador { get; set; }
    public string Login { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public short? Numero { get; set; }
    public bool Success { get; set; }
}
