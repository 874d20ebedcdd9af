/*
 * Result of one user-preparation call, with success and applied flags, whether a draft exists, the
 * login and number, and a list of changes.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioPrepararWebResultDTO
{
    public bool Aplicado { get; set; }
    public List<string> Cambios { get; set; } = new();
    public bool HayBorrador { get; set; }
    public string Login { get; set; } = string.Empty;
    public string? Mensaje { get; set; }
    public short Numero { get; set; }
    public bool Success { get; set; }
}
