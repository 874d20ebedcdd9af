namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentaItemDTO
{
    public string CajaNombre { get; set; } = string.Empty;
    public string CajaNumero { get; set; } = string.Empty;
    public string CajaUnineg { get; set; } = string.Empty;
    public string Cuecaj { get; set; } = string.Empty;
    public string Cuedes { get; set; } = string.Empty;
    public string Cuenta { get; set; } = string.Empty;
    public string CuentaFormateada { get; set; } = string.Empty;
    public string? Descri { get; set; }
    public string Gencta { get; set; } = string.Empty;
    public string Habili { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public string NombreMoneda { get; set; } = string.Empty;
    public string NombreTipoCuenta { get; set; } = string.Empty;
    public string NombreUnineg { get; set; } = string.Empty;
    public string Percep { get; set; } = string.Empty;
    public string Presup { get; set; } = string.Empty;
    public string Prorra { get; set; } = string.Empty;
    public string Resumi { get; set; } = string.Empty;
    public string Tipcue { get; set; } = string.Empty;
    public string Unineg { get; set; } = string.Empty;
}
