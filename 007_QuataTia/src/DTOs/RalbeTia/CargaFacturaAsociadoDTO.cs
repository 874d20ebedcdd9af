namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaAsociadoDTO
{
    public int Numero { get; set; }
    public string PuntoVenta { get; set; } = string.Empty;
    public short TipoAfip { get; set; }
}
