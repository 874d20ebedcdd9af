/*
 * Request shape for a flow. Pasos is an IReadOnlyList with no initializer, so it is null unless
 * the caller sets it, unlike Codigos, which starts as an empty dictionary.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobanteFlujoRequestDTO
{
    public short Boca { get; set; }
    public string Circuito { get; set; } = string.Empty;
    public Dictionary<string, string> Codigos { get; set; } = new();
    public bool IncluirNotas { get; set; }
    public string MueveStock { get; set; } = string.Empty;
    public IReadOnlyList<string> Pasos { get; set; }
    public bool ReusarExistentes { get; set; }
}
