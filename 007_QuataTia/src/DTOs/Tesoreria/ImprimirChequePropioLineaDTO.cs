/*
 * Identifies one own check to print by Cheque and Numero.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ImprimirChequePropioLineaDTO
{
    public short Cheque { get; set; }
    public int Numero { get; set; }
}
