namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// The retentions of one imputation, in the order they are numbered: the number book's boca
/// passes from one step to the next inside the group.
/// </summary>
public class RetencionGrupoDiagnosticoDTO
{
    public short Codimp { get; set; }

    /// <summary>The imputation's name; null when it has none.</summary>
    public string? Imputacion { get; set; }

    public List<RetencionPasoDiagnosticoDTO> Pasos { get; set; } = new();
}
