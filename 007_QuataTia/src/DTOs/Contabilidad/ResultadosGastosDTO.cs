/*
 * Pairs an account key, starting as an empty string, with its decimal final balance.
 */
namespace QuataTia.DTOs.Contabilidad;

public class ResultadosGastosDTO
{
    public string KeyCuenta { get; set; } = string.Empty;
    public decimal SaldoFinal { get; set; }
}
