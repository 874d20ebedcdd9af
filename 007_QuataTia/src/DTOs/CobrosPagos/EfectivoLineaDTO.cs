/*
 * Cash line with CuentaCaja, Moneda, Monto, Pesos and an int Tasa; Pesos is stored rather than
 * computed from Monto and Tasa here.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class EfectivoLineaDTO
{
    public string CuentaCaja { get; set; } = string.Empty;
    public int Moneda { get; set; }
    public decimal Monto { get; set; }
    public decimal Pesos { get; set; }
    public int Tasa { get; set; }
}
