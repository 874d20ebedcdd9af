/*
 * One transfer line: date, amount, bank account number, Obsolmedorn text, and a Pesos amount held
 * separately from Monto.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class TransferenciaLineaDTO
{
    public DateTime Fecha { get; set; }
    public decimal Monto { get; set; }
    public short NumeroCuentaBanco { get; set; }
    public string Obsolmedorn { get; set; } = string.Empty;
    public decimal Pesos { get; set; }
}
