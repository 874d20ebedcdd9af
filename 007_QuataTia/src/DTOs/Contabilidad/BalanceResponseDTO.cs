/*
 * Carries a full balance result: formatted account rows, raw registros, sections and ratios, and
 * the TotalDebe, TotalHaber, Saldo and Totales amounts. It also holds the fiscal year, the
 * Sucursal id and name, and an item count. Renglones is a single string, not a list.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class BalanceResponseDTO : ResponseModelDTO
{
    public int AnioFiscal { get; set; }
    public int CantidadTotalItems { get; set; }
    public List<BalanceCuentaDTO> Cuentas { get; set; } = new();
    public List<RatioDTO> Ratios { get; set; } = new();
    public List<BalanceRegistroDTO> Registros { get; set; } = new();
    public string Renglones { get; set; } = string.Empty;
    public decimal Saldo { get; set; }
    public List<BalanceSeccionDTO> Secciones { get; set; } = new();
    /// <summary>
    /// Declared as a plain int that defaults to 0, while BalanceFiltrosDTO.SucursalId is nullable.
    /// A null filter value must therefore be given a number before it lands here.
    /// </summary>
    public int SucursalId { get; set; }
    public string SucursalNombre { get; set; } = string.Empty;
    public decimal TotalDebe { get; set; }
    public decimal TotalHaber { get; set; }
    public decimal Totales { get; set; }
}
