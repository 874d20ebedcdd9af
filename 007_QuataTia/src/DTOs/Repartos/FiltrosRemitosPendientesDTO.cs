namespace QuataTia.DTOs.Repartos;

public class FiltrosRemitosPendientesDTO
{
    public string? Cliente { get; set; }
    public DateTime? FechaPedidoDesde { get; set; }
    public DateTime? FechaPedidoHasta { get; set; }
    public string? Localidad { get; set; }
    public byte PageSize { get; set; }
    public byte Pagina { get; set; }
    public string? Provincia { get; set; }
    public string? Transporte { get; set; }
    public int? Vendedor { get; set; }
    public string? Zona { get; set; }
}
