/*
 * Holds the filters for a balance: fiscal year, a required FechaDesde to FechaHasta period, an
 * optional account range, and scope by Sucursal, UniNeg and CenCos with branch exclusions. It also
 * carries switches for budget data, hidden entries, currency, zero saldo and report output.
 */
namespace QuataTia.DTOs.Contabilidad;

public class BalanceFiltrosDTO
{
    public string Alcance { get; set; } = string.Empty;
    public int AnioFiscal { get; set; }
    public short CenCos { get; set; }
    /// <summary>
    /// Declared as decimal, while the neighbouring CenCos, Sucursal and UniNeg scope values are
    /// shorts.
    /// </summary>
    public decimal CentrosCosto { get; set; }
    public string? CuentaDesde { get; set; }
    public string? CuentaHasta { get; set; }
    /// <summary>
    /// Held as a string, while ExcluirTraspasos and the other yes/no options in this type are
    /// bools.
    /// </summary>
    public string ExcluirAsientosCierre { get; set; } = string.Empty;
    public List<short> ExcluirSucursales { get; set; } = new();
    public bool ExcluirTraspasos { get; set; }
    /// <summary>
    /// Not nullable, so an unset bound holds DateTime.MinValue. The entry and ledger filters use
    /// nullable dates instead.
    /// </summary>
    public DateTime FechaDesde { get; set; }
    public DateTime FechaHasta { get; set; }
    public bool MonedaLocal { get; set; }
    public bool OcultarSaldoCero { get; set; }
    public bool Presupuesto { get; set; }
    public bool Reporte { get; set; }
    public bool SoloPresupuesto { get; set; }
    public short Sucursal { get; set; }
    public int? SucursalId { get; set; }
    public short UniNeg { get; set; }
    public bool UsarFechaIngreso { get; set; }
    public bool VerAsientosOcultos { get; set; }
}
