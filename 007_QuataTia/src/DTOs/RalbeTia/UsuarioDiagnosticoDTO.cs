/*
 * Reports a diagnostic lookup. Usuario is nullable and Identidad has no initializer, so both are
 * null until filled. The row lists start empty, so a lookup that finds nothing still returns empty
 * collections, and the int counts default to zero.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioDiagnosticoDTO
{
    public string Alias { get; set; } = string.Empty;
    public List<UsuarioIdentidadHalladaDTO> Candidatos { get; set; } = new();
    public int CompartenElMail { get; set; }
    public bool Encontrado { get; set; }
    public List<UsuarioDiagnosticoFilaDTO> Homonimos { get; set; } = new();
    public UsuarioIdentidadHalladaDTO Identidad { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public List<UsuarioDiagnosticoFilaDTO> MismoMail { get; set; } = new();
    public List<UsuarioDiagnosticoFilaDTO> OtrosConLaPista { get; set; } = new();
    public List<UsuarioDiagnosticoFilaDTO> Roots { get; set; } = new();
    public List<UsuarioDiagnosticoFilaDTO> Tienda { get; set; } = new();
    public int UseCasesBloqueados { get; set; }
    public int UseCasesEnBase { get; set; }
    public UsuarioDiagnosticoFilaDTO? Usuario { get; set; }
}
