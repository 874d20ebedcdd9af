namespace QuataTia.DTOs.CobrosPagos;

public class CuentaDescuentoOpcionDTO
{
    public int Cuenta { get; set; }
    public string Descripcion { get; set; } = string.Empty;
}
