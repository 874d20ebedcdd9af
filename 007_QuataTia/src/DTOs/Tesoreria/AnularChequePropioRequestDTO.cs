/*
 * Identifies one own check to void by its Cheque and Numero values.
 */
namespace QuataTia.DTOs.Tesoreria;

public class AnularChequePropioRequestDTO
{
    public short Cheque { get; set; }
    public int Numero { get; set; }
}
