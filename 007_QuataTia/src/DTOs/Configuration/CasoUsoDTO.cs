/*
 * Flat set of CasoUso fields. All are nullable strings except Bloque and EsNodo. Oculta is bool?,
 * so it has three states, unlike CasoUsoDetalleDTO, where Oculta is a plain bool.
 */
namespace QuataTia.DTOs.Configuration;

public class CasoUsoDTO
{
    public bool Bloque { get; set; }
    public string? Codigo { get; set; }
    public string? Config { get; set; }
    public string? Descri { get; set; }
    public bool EsNodo { get; set; }
    public string? Formul { get; set; }
    public string? Image1 { get; set; }
    public string? Image2 { get; set; }
    public string? Label { get; set; }
    public string? Nodo { get; set; }
    public bool? Oculta { get; set; }
    public string? Parame { get; set; }
    public string? Rama { get; set; }
    public string? Webmnu { get; set; }
    public string? Weburl { get; set; }
}
