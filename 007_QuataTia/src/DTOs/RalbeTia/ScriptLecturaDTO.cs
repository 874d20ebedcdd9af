/*
 * Groups four lists of ScriptReferenciaDTO and a list of bare int Numeros, all starting empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ScriptLecturaDTO
{
    public List<ScriptReferenciaDTO> Carpetas { get; set; } = new();
    public List<ScriptReferenciaDTO> Grupos { get; set; } = new();
    public List<ScriptReferenciaDTO> Logins { get; set; } = new();
    public List<int> Numeros { get; set; } = new();
    public List<ScriptReferenciaDTO> Pantallas { get; set; } = new();
}
