/*
 * Discount line with an optional Cuenta code and a decimal Monto.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class DescuentoLineaDTO
{
    public string? Cuenta { get; set; }
    public decimal Monto { get; set; }
}
