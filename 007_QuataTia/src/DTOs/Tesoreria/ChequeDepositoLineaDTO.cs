namespace QuataTia.DTOs.Tesoreria;

public class ChequeDepositoLineaDTO
{
    public int Cuenta { get; set; }
    public decimal Monto { get; set; }
    public int Nromov { get; set; }
    public int Numero { get; set; }
    public int Numint { get; set; }
    public string Titula { get; set; } = string.Empty;
}
