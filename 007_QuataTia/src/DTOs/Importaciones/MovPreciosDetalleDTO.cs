namespace QuataTia.DTOs.Importaciones;

public class MovPreciosDetalleDTO
{
    public string Archivos { get; set; } = string.Empty;
    public MovPreciosItemDTO Cabecera { get; set; }
    public string Lineas { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public string Pedido { get; set; } = string.Empty;
}
