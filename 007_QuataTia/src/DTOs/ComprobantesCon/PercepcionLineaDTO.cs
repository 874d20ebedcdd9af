namespace QuataTia.DTOs.ComprobantesCon;

/// <summary>
/// One perception the voucher carries: the tax (number, type, account and description), the base
/// it was taken on, its rate and the amount.
/// </summary>
public class PercepcionLineaDTO
{
    public int NumImp { get; set; }
    public short Tipo { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public decimal BaseIm { get; set; }
    public decimal Alicuo { get; set; }
    public decimal Monto { get; set; }
}
