namespace QuataTia.DTOs.ComprobantesNoCon;

public class AplicarReglasRequest
{
    public string CodigoComprobante { get; set; } = string.Empty;
    public short? Deposito { get; set; }
    public string Lineas { get; set; } = string.Empty;
    public int NroCuenta { get; set; }
}
