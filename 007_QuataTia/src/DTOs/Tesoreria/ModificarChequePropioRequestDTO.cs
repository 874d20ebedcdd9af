/*
 * Change to one own check, giving a new due date and holder, keyed by Cheque and Numero.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ModificarChequePropioRequestDTO
{
    public short Cheque { get; set; }
    public DateTime Fecven { get; set; }
    public int Numero { get; set; }
    public string Titula { get; set; } = string.Empty;
}
