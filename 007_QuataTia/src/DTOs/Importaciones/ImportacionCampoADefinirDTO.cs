namespace QuataTia.DTOs.Importaciones;

public class ImportacionCampoADefinirDTO
{
    public string Campdb { get; set; } = string.Empty;
    public string Campo { get; set; } = string.Empty;
    public string Detimp { get; set; } = string.Empty;
    public string Formul { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Numcam { get; set; } = string.Empty;
    public int Orden { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public string Tipdat { get; set; } = string.Empty;
}
