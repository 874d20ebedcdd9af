/*
 * Holds raw per-account figures for a balance. It flattens account attributes such as root, Nivel,
 * name, Sucursal, UniNeg, CenCos, Moneda and tipo, together with the comprobante type, an Anterior
 * amount and an OrdenBalance.
 */
namespace QuataTia.DTOs.Contabilidad;

public class BalanceRegistroDTO
{
    public decimal Anterior { get; set; }
    public short ComprobanteTipo { get; set; }
    public string CuentaAjuste { get; set; } = string.Empty;
    public short CuentaCenCos { get; set; }
    public string CuentaCuenta { get; set; } = string.Empty;
    public string CuentaCuentaRaiz { get; set; } = string.Empty;
    public int CuentaMoneda { get; set; }
    public string CuentaNivel { get; set; } = string.Empty;
    public string CuentaNombre { get; set; } = string.Empty;
    public short CuentaSucursal { get; set; }
    public int CuentaTipo { get; set; }
    public short CuentaUniNeg { get; set; }
    /// <summary>
    /// Debe and Haber are nullable doubles, unlike the decimal amounts elsewhere. A reader must
    /// handle null and convert explicitly before doing decimal arithmetic with Anterior.
    /// </summary>
    public double? Debe { get; set; }
    public double? Haber { get; set; }
    public short OrdenBalance { get; set; }
}
