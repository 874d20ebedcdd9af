/*
 * Holds an Alias and a short Numero for one user.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class GuardarUsuarioMatrizDTO
{
    public string Alias { get; set; } = string.Empty;
    public short Numero { get; set; }
}
