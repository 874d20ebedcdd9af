/*
 * Same shape as the expense result: an account key, empty by default, and a decimal final balance.
 */
namespace QuataTia.DTOs.Contabilidad;

public class ResultadosIngresosDTO
{
    public string KeyCuenta { get; set; } = string.Empty;
    public decimal SaldoFinal { get; set; }
}
