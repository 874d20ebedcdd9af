/*
 * Request to remove root status, choosing users by login, by number or all roots at once, with
 * logins to exclude and a group name.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioQuitarRootRequestDTO
{
    public List<string> ExceptLogins { get; set; } = new();
    public List<string> FilasEtiquetas { get; set; } = new();
    public string GrupoNombre { get; set; } = string.Empty;
    public List<string> Logins { get; set; } = new();
    public List<short> Numeros { get; set; } = new();
    public bool TodosLosRoots { get; set; }
}
