/*
 * Result of an article lookup, holding the matched codes and description, the Lineas found, the
 * MetodoBusqueda and an int Total; Total is set on its own and is not derived from Lineas.Count
 * here.
 */
namespace QuataTia.DTOs.Catalogo;

public class ArticuloCatalogoMatchDTO
{
    public string Codabr { get; set; } = string.Empty;
    public string Codart { get; set; } = string.Empty;
    public string Codbar { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public List<ArticuloCatalogoMatchLineaDTO> Lineas { get; set; } = new();
    public string MetodoBusqueda { get; set; } = string.Empty;
    public int Total { get; set; }
}
