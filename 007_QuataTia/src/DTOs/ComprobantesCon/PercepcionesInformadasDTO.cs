/*
 * Holds a base and an amount for two separate cases, each with its own Hay flag. The flags are
 * separate fields, so nothing here stops an amount from being nonzero while its flag is false.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class PercepcionesInformadasDTO
{
    public bool HayIibb { get; set; }
    public bool HayMunicipal { get; set; }
    public decimal IibbBase { get; set; }
    public decimal IibbMonto { get; set; }
    public decimal MunicipalBase { get; set; }
    public decimal MunicipalMonto { get; set; }
}
