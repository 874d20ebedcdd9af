namespace QuataTia.DTOs.Repartos;

public class FiltrosRepartosDTO
{
    public string? Cliente { get; set; }
    public bool? Estado { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public string? Hora { get; set; }
    public string? Localidad { get; set; }
    public byte PageSize { get; set; }
    public byte Pagina { get; set; }
    public string? Provincia { get; set; }
    public string? Repartidor { get; set; }
    public string? Transporte { get; set; }
    public string? Vehiculo { get; set; }
    public int? Vendedor { get; set; }
    public string? Zona { get; set; }
}
