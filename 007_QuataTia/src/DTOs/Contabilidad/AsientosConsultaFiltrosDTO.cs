/*
 * Gathers the filters for querying entries: number, date, account and Cencos ranges, branch
 * exclusions, budget switches and paging values. Range bounds come in two shapes. AsientoDesde and
 * AsientoHasta are plain ints that default to 0. NumeroDesde, NumeroHasta and the three date
 * fields are nullable and can be left null. Code reading the filters has to use the matching pair.
 * Some yes/no options, such as ExcluirTraspasos and VerAsientosOcultos, are strings here, while
 * the balance and ledger filters hold them as bools.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientosConsultaFiltrosDTO
{
    public string Alias { get; set; } = string.Empty;
    public int AsientoDesde { get; set; }
    public int AsientoHasta { get; set; }
    public bool BuscarEnDetalle { get; set; }
    public int CenCos { get; set; }
    /// <summary>
    /// Typed as a list of object, so its items have no fixed shape and must be inspected or
    /// converted before use.
    /// </summary>
    public List<object> CentrosCosto { get; set; } = new();
    public string Comprobante { get; set; } = string.Empty;
    public string? Concepto { get; set; }
    public int Cuenta { get; set; }
    public string CuentaDesde { get; set; } = string.Empty;
    public string CuentaHasta { get; set; } = string.Empty;
    public string? CuentaIncluida { get; set; }
    public List<short> ExcluirSucursales { get; set; } = new();
    public string ExcluirTraspasos { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public int NroAsiento { get; set; }
    public int? NumeroDesde { get; set; }
    public int? NumeroHasta { get; set; }
    /// <summary>
    /// Both PageSize and Pagina default to 0 when not sent, and SinPaginacion is a separate switch.
    /// </summary>
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public bool Pendientes { get; set; }
    public bool Presupuesto { get; set; }
    public bool SinPaginacion { get; set; }
    public bool SoloPresupuesto { get; set; }
    public short Sucursal { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public int? TipoAsiento { get; set; }
    public string UniNeg { get; set; } = string.Empty;
    public bool UsarFechaIngreso { get; set; }
    public string VerAsientosOcultos { get; set; } = string.Empty;
}
