namespace QuataTia.DTOs.CobrosPagos;

public class CuentaBancoItemDTO
{
    public string Banco { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
