/*
 * Rule with a DiasDesde to DiasHasta day window, a Porcentaje, a Tipo, an optional Compro and the
 * EsDescuento, TomaFecVen and TomaNeto flags; the window is not checked here, so DiasDesde can
 * exceed DiasHasta.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class DescuentoCobranzaReglaDTO
{
    public string? Compro { get; set; }
    public int Cuenta { get; set; }
    public int DiasDesde { get; set; }
    public int DiasHasta { get; set; }
    public bool EsDescuento { get; set; }
    public decimal Porcentaje { get; set; }
    public short Tipo { get; set; }
    public bool TomaFecVen { get; set; }
    public bool TomaNeto { get; set; }
}
