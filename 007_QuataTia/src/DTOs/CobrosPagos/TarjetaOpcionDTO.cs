namespace QuataTia.DTOs.CobrosPagos;

public class TarjetaOpcionDTO
{
    public int CuentaContable { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Tipo { get; set; } = string.Empty;
}
