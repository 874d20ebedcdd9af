/*
 * Line with a short Chequera, a cheque Numero and a decimal Monto.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ChequePropioLineaDTO
{
    public short Chequera { get; set; }
    public decimal Monto { get; set; }
    public int Numero { get; set; }
}
