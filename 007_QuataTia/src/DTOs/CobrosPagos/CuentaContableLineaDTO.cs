/*
 * Ledger line with an optional Cuenta code, CentroCosto, Moneda, a decimal Monto and a decimal
 * Tasa.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CuentaContableLineaDTO
{
    public int CentroCosto { get; set; }
    public string? Cuenta { get; set; }
    public int Moneda { get; set; }
    public decimal Monto { get; set; }
    public decimal Tasa { get; set; }
}
