/*
 * Identifies one own check to recover by Cheque and Numero.
 */
namespace QuataTia.DTOs.Tesoreria;

public class RecuperarChequePropioRequestDTO
{
    public short Cheque { get; set; }
    public int Numero { get; set; }
}
