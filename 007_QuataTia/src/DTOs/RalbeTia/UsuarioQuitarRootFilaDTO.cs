/*
 * One row of a root-removal outcome, with the user's number, login and name, the action and reason
 * text, and two flags for that row.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioQuitarRootFilaDTO
{
    public string Accion { get; set; } = string.Empty;
    public bool EsSoporteSabio { get; set; }
    public bool FantasmaB2B { get; set; }
    public string Login { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public short Numero { get; set; }
}
