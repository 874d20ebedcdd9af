/*
 * Filters and paging for listing deliveries by date range, time, client, place, carrier, vehicle,
 * driver, salesperson and state.
 */
namespace QuataTia.DTOs.Repartos;

public class FiltrosRepartosDTO
{
    public int? Cliente { get; set; }
    public short? Estado { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    /// <summary>
    /// This is a time of day as a TimeSpan, kept apart from the date range, and it is null when not
    /// given.
    /// </summary>
    public TimeSpan? Hora { get; set; }
    public int? Localidad { get; set; }
    /// <summary>
    /// PageSize and Pagina stay 0 if the caller sets neither.
    /// </summary>
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public short? Provincia { get; set; }
    public short? Repartidor { get; set; }
    public int? Transporte { get; set; }
    public short? Vehiculo { get; set; }
    public int? Vendedor { get; set; }
    public short? Zona { get; set; }
}
