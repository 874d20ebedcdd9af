/*
 * Card coupon line with IdWeb, Monto, NumIntCupon and the Tarjeta and TipoPago codes as shorts,
 * plus an optional NumeroCupon and Titular that stay null when omitted.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CuponTarjetaLineaDTO
{
    public string IdWeb { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public int NumIntCupon { get; set; }
    public string? NumeroCupon { get; set; }
    public short Tarjeta { get; set; }
    public short TipoPago { get; set; }
    public string? Titular { get; set; }
}
