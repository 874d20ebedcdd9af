namespace QuataTia.DTOs.CobrosPagos;

public class CuentaImputableOpcionDTO
{
    public int Cuenta { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public string NombreMoneda { get; set; } = string.Empty;
}
