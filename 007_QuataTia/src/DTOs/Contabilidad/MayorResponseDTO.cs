/*
 * Carries a full ledger result: the header, a log entry, movements, monthly figures, raw records,
 * and per-account and per-branch final balances. It also holds the opening, prior and closing
 * balances, Debe and Haber totals, and paging values. CantidadTotalItems and TotalCount are
 * separate counts.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class MayorResponseDTO : ResponseModelDTO
{
    public decimal Acumulado { get; set; }
    public bool AgruparCentroCostos { get; set; }
    /// <summary>
    /// Bitacora and Cabecera have no initializer, so they are null until assigned. The lists, by
    /// contrast, start empty, so readers must check these two before dereferencing them.
    /// </summary>
    public ConsultaBitacoraDTO Bitacora { get; set; }
    public CabeceraDTO Cabecera { get; set; }
    public int CantidadTotalItems { get; set; }
    public List<MayorCuentaDTO> Cuentas { get; set; } = new();
    public List<MayorMesDTO> Meses { get; set; } = new();
    public List<MayorMovimientoDTO> Movimientos { get; set; } = new();
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public List<MayorRegistroDTO> Registros { get; set; } = new();
    public decimal Saldo { get; set; }
    public decimal SaldoAnterior { get; set; }
    public decimal SaldoAnteriorPeriodos { get; set; }
    public decimal SaldoFinal { get; set; }
    public decimal SaldoInicial { get; set; }
    public List<MayorSucursalCuentaDTO> SucursalCuentas { get; set; } = new();
    public int TotalCount { get; set; }
    public decimal TotalDebe { get; set; }
    public decimal TotalHaber { get; set; }
}
