/*
 * Reports the diagnostic for one code. Descripcion and Unineg are nullable, so a missing value can
 * be told apart from empty text or zero. Fallas, Avisos, Grupos and Talonarios all start as empty
 * lists.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteNumeracionDiagnosticoDTO
{
    public string Alias { get; set; } = string.Empty;
    public List<string> Avisos { get; set; } = new();
    public string Codigo { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public bool Existe { get; set; }
    public List<string> Fallas { get; set; } = new();
    public bool Generado { get; set; }
    public List<RetencionGrupoDiagnosticoDTO> Grupos { get; set; } = new();
    public string Principal { get; set; } = string.Empty;
    public List<ComprobanteTalonarioVinculoDTO> Talonarios { get; set; } = new();
    public short? Unineg { get; set; }
}
