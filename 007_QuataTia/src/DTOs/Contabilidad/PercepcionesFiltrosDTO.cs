/*
 * Holds the perceptions report filters. Dates appear twice, as Desde and Hasta and as FechaDesde
 * and FechaHasta, all nullable. The comprobante also appears twice, as Compro and as Comprobante.
 * Cuenta and CuentaIibb are strings, while Impuesto, Tipo and CtaCte are ints. SoloIva, SoloIibb,
 * SoloMunicipalGanancias and IncluyeLibroBanco all default to false.
 */
namespace QuataTia.DTOs.Contabilidad;

public class PercepcionesFiltrosDTO
{
    public string Compro { get; set; } = string.Empty;
    public string Comprobante { get; set; } = string.Empty;
    public int CtaCte { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public string CuentaIibb { get; set; } = string.Empty;
    public DateTime? Desde { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public DateTime? Hasta { get; set; }
    public int Impuesto { get; set; }
    public bool IncluyeLibroBanco { get; set; }
    public bool SoloIibb { get; set; }
    public bool SoloIva { get; set; }
    public bool SoloMunicipalGanancias { get; set; }
    public int Tipo { get; set; }
}
