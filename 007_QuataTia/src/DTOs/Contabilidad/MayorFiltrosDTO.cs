/*
 * Holds the ledger filters: one Cuenta or a CuentaDesde to CuentaHasta range, nullable date
 * bounds, and a fiscal year. Scope is set by Sucursal, SucursalId, UniNeg and CenCos with branch
 * exclusions. It also carries TipoAsiento and Comprobante filters, switches for Acumulado,
 * Mensualizado, Reales, Presupuesto, transfers and hidden entries, plus the Usuario and paging
 * values.
 */
namespace QuataTia.DTOs.Contabilidad;

public class MayorFiltrosDTO
{
    public bool Acumulado { get; set; }
    public int AnioFiscal { get; set; }
    /// <summary>
    /// Declared as a string, not a System.Threading.CancellationToken, so it cannot be handed to
    /// async APIs as it stands.
    /// </summary>
    public string CancellationToken { get; set; } = string.Empty;
    public short CenCos { get; set; }
    public string Comprobante { get; set; } = string.Empty;
    public string Cuenta { get; set; } = string.Empty;
    public string CuentaDesde { get; set; } = string.Empty;
    public string CuentaHasta { get; set; } = string.Empty;
    public List<short> ExcluirSucursales { get; set; } = new();
    public bool ExcluirTraspasos { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public bool Mensualizado { get; set; }
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public bool Presupuesto { get; set; }
    public bool Reales { get; set; }
    public short Sucursal { get; set; }
    public int? SucursalId { get; set; }
    public int? TipoAsiento { get; set; }
    public short UniNeg { get; set; }
    public bool UsarFechaIngreso { get; set; }
    public int Usuario { get; set; }
    public bool VerAsientosOcultos { get; set; }
}
