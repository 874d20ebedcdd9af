/*
 * Pairs an account Codigo with its SaldoFinal amount.
 */
namespace QuataTia.DTOs.Contabilidad;

public class MayorCuentaDTO
{
    public string Codigo { get; set; } = string.Empty;
    public decimal SaldoFinal { get; set; }
}
