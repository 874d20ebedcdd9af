/*
 * Request shape for a group save. CopiarDe and Nombre are nullable, and QuitaEtiquetas has no
 * initializer, so it is null unless set while the other lists start empty. Code that reads
 * QuitaEtiquetas must therefore check it for null.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioGrabarGrupoRequestDTO
{
    public string Balance { get; set; } = string.Empty;
    public string? CopiarDe { get; set; }
    public string Modo { get; set; } = string.Empty;
    public string? Nombre { get; set; }
    public List<string> PantallasEtiquetas { get; set; } = new();
    public List<string> Pistas { get; set; } = new();
    public string Quien { get; set; } = string.Empty;
    public List<string> Quienes { get; set; } = new();
    public IReadOnlyList<string> QuitaEtiquetas { get; set; }
    public bool SoloEsteGrupo { get; set; }
    public bool Todas { get; set; }
}
