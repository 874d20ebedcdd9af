/*
 * One check line to deposit, with its amount, account, holder, check number, internal number,
 * movement number and register number.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ChequeDepositoLineaDTO
{
    public string Cuenta { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public int Nromov { get; set; }
    public short Numcaj { get; set; }
    public int Numero { get; set; }
    public int Numint { get; set; }
    public string Titula { get; set; } = string.Empty;
}
