namespace QuataTia.DTOs.Comprobantes;

public class ListasPreciosComprobanteDTO
{
    public List<ListaPrecioOpcionDTO> Cabecera { get; set; } = new();
    public bool PorDefecto { get; set; }
    public List<ListaPrecioOpcionDTO> Renglon { get; set; } = new();
    public bool Success { get; set; }
}
