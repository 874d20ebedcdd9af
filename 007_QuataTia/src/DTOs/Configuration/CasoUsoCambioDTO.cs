namespace QuataTia.DTOs.Configuration;

public class CasoUsoCambioDTO
{
    public bool Bloque { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public bool EsNodo { get; set; }
    public string Formul { get; set; } = string.Empty;
    public string Image1 { get; set; } = string.Empty;
    public string Image2 { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Nodo { get; set; } = string.Empty;
    public bool Oculta { get; set; }
    public string Original { get; set; } = string.Empty;
    public string Parame { get; set; } = string.Empty;
    public string Rama { get; set; } = string.Empty;
    public string Webmnu { get; set; } = string.Empty;
    public string Weburl { get; set; } = string.Empty;
}
