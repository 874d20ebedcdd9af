/*
 * One application line with the Compro and Asient values, the decimal amount Aplica, a
 * SaldoReferencia and a Signo held as a string.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class AplicacionLineaDTO
{
    public decimal Aplica { get; set; }
    public int Asient { get; set; }
    public string Compro { get; set; } = string.Empty;
    public decimal SaldoReferencia { get; set; }
    public string Signo { get; set; } = string.Empty;
}
