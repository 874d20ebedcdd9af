/*
 * Holds one import field. Espk is a required short while Escons is nullable. Reemplazos is a
 * nullable list that starts empty, so it can arrive as either null or an empty list.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionCampoDTO
{
    public string Campdb { get; set; } = string.Empty;
    public string Campo { get; set; } = string.Empty;
    public int Detimp { get; set; }
    public short? Escons { get; set; }
    public short Espk { get; set; }
    public string? Format { get; set; }
    public string? Formul { get; set; }
    public int Numero { get; set; }
    public List<ImportacionReemplazoDTO>? Reemplazos { get; set; } = new();
    public string? Tipdat { get; set; }
}
