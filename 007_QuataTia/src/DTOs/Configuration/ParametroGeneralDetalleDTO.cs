/*
 * Detail of a general parameter made of paired slots (Boole1/2, Fecha1/2, Numer1/2, Memo1/2,
 * Texto1/2), plus CamposConValor, Avisos and descriptive text. The bool, date and decimal slots
 * are nullable, so null stays distinct from false, zero or a default date. The memo and text slots
 * default to empty strings.
 */
namespace QuataTia.DTOs.Configuration;

public class ParametroGeneralDetalleDTO
{
    public List<string> Avisos { get; set; } = new();
    public bool? Boole1 { get; set; }
    public bool? Boole2 { get; set; }
    public List<string> CamposConValor { get; set; } = new();
    public string Codigo { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public bool EnCatalogoDelProducto { get; set; }
    public DateTime? Fecha1 { get; set; }
    public DateTime? Fecha2 { get; set; }
    public string Memo1 { get; set; } = string.Empty;
    public string Memo2 { get; set; } = string.Empty;
    public decimal? Numer1 { get; set; }
    public decimal? Numer2 { get; set; }
    public string Proposito { get; set; } = string.Empty;
    public string Texto1 { get; set; } = string.Empty;
    public string Texto2 { get; set; } = string.Empty;
}
