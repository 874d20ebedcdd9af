/*
 * Filters and paging for listing pending delivery notes, where each nullable filter may be left
 * null.
 */
namespace QuataTia.DTOs.Repartos;

public class FiltrosRemitosPendientesDTO
{
    public int? Cliente { get; set; }
    public DateTime? FechaPedidoDesde { get; set; }
    public DateTime? FechaPedidoHasta { get; set; }
    public int? Localidad { get; set; }
    /// <summary>
    /// PageSize and Pagina are plain ints and stay 0 if the caller sets neither.
    /// </summary>
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public short? Provincia { get; set; }
    public int? Transporte { get; set; }
    public int? Vendedor { get; set; }
    public short? Zona { get; set; }
}
