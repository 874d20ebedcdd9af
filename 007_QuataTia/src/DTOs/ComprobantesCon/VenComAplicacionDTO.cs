/*
 * Pairs a decimal Monto with an int AsientoDestino; both default to zero.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class VenComAplicacionDTO
{
    public int AsientoDestino { get; set; }
    public decimal Monto { get; set; }
}
