/*
 * Holds a raw ledger record. Account attributes (CuentaFecha, moneda, sucursal, unineg, cencos)
 * are nullable, except CuentaCuentaRaiz. It also carries the entry Numero, Compro, comprobante
 * type, Concepto, Observ, Debe, Haber and an AsientosOculto int.
 */
namespace QuataTia.DTOs.Contabilidad;

public class MayorRegistroDTO
{
    public int AsientosOculto { get; set; }
    public string Compro { get; set; } = string.Empty;
    public short ComprobanteTipo { get; set; }
    public string? Concepto { get; set; }
    public short? CuentaCenCos { get; set; }
    public string CuentaCuentaRaiz { get; set; } = string.Empty;
    public string? CuentaFecha { get; set; }
    public int? CuentaMoneda { get; set; }
    public short? CuentaSucursal { get; set; }
    public short? CuentaUniNeg { get; set; }
    public decimal Debe { get; set; }
    public decimal Haber { get; set; }
    public int Numero { get; set; }
    public string Observ { get; set; } = string.Empty;
}
