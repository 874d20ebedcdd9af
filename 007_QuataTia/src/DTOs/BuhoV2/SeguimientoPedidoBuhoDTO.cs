namespace QuataTia.DTOs.BuhoV2;

public class SeguimientoPedidoBuhoDTO : DTOModels.ResponseModelDTO
{
    public int Numint { get; set; }
    public string Compro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string? Cliente { get; set; }
    public string? Estado { get; set; }
    /// <summary>Lo que pasó con el pedido, del más viejo al más nuevo.</summary>
    public List<ActividadItemBuhoDTO> Eventos { get; set; } = new();
}
