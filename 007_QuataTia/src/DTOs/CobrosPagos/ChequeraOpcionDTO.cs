namespace QuataTia.DTOs.CobrosPagos;

public class ChequeraOpcionDTO
{
    public string Banco { get; set; } = string.Empty;
    public string CuentaBancaria { get; set; } = string.Empty;
    public string CuentaBanco { get; set; } = string.Empty;
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public int Numero { get; set; }
    public int ProximoNumero { get; set; }
    public string Rango { get; set; } = string.Empty;
}
