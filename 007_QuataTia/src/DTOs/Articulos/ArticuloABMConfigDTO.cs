/*
 * Configuration reply for the article screen; it keeps its own Success and Error rather than
 * deriving from ResponseModelDTO, and Error stays null unless set.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMConfigDTO
{
    public List<string> AtributosHabilitados { get; set; } = new();
    public string CamposHabilitados { get; set; } = string.Empty;
    public string? Error { get; set; }
    public string Grilla { get; set; } = string.Empty;
    public bool PuedeImagenes { get; set; }
    public bool PuedeModificar { get; set; }
    public bool Success { get; set; }
    public string UseCaseCodigo { get; set; } = string.Empty;
}
