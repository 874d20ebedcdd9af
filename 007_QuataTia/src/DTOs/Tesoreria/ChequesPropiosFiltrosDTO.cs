/*
 * Filters and paging for own checks: checkbook, number range, state, date range and its type,
 * check number, holder and search text.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ChequesPropiosFiltrosDTO
{
    public int? Chequera { get; set; }
    public int? Desde { get; set; }
    public short Estado { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public int? Hasta { get; set; }
    public string? NroCheque { get; set; }
    public int? Numero { get; set; }
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public string? SearchText { get; set; }
    public short TipoFecha { get; set; }
    public string? Titular { get; set; }
    /// <summary>
    /// VerTodaChequera is a plain bool, while the checkbook and range fields are nullable and stay
    /// null when unset.
    /// </summary>
    public bool VerTodaChequera { get; set; }
}
