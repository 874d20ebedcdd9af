/*
 * Describes one account row of a balance. It pairs a Cuenta that may be null with its
 * CuentaFormateada, Nivel, Imputable flag, and Debe, Haber and Saldo amounts.
 */
namespace QuataTia.DTOs.Contabilidad;

public class BalanceCuentaDTO
{
    public string? Cuenta { get; set; }
    public string CuentaFormateada { get; set; } = string.Empty;
    public decimal Debe { get; set; }
    public string Descri { get; set; } = string.Empty;
    public decimal Haber { get; set; }
    public bool Imputable { get; set; }
    public int Nivel { get; set; }
    public decimal Saldo { get; set; }
}
