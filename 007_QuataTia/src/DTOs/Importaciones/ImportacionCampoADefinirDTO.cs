/*
 * Holds one field definition: Campdb, Campo, Tabla, Tipdat, Formul and Label strings, all
 * defaulting to empty, plus the integers Detimp, Numcam and Orden.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionCampoADefinirDTO
{
    public string Campdb { get; set; } = string.Empty;
    public string Campo { get; set; } = string.Empty;
    public int Detimp { get; set; }
    public string Formul { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Numcam { get; set; }
    public int Orden { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public string Tipdat { get; set; } = string.Empty;
}
