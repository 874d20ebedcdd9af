/*
 * Filters and paging for third-party checks: bank, register, cost center, client, branch, state,
 * date range, check number, holder and search text, plus flags that choose which kinds to include.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ChequesTercerosFiltrosDTO
{
    /// <summary>
    /// Banco is the only nullable number here, while Caja, CenCos, Cliente and Sucursal stay 0 when
    /// unset.
    /// </summary>
    public int? Banco { get; set; }
    public int Caja { get; set; }
    public int CenCos { get; set; }
    public int Cliente { get; set; }
    public short ECheque { get; set; }
    public short Estado { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    /// <summary>
    /// The six Incluir flags each start false and select kinds of document independently.
    /// </summary>
    public bool IncluirALaOrden { get; set; }
    public bool IncluirCheques { get; set; }
    public bool IncluirDocumentos { get; set; }
    public bool IncluirNoALaOrden { get; set; }
    public bool IncluirPropios { get; set; }
    public bool IncluirTerceros { get; set; }
    public string? NroCheque { get; set; }
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public bool Presupuesto { get; set; }
    public bool Reales { get; set; }
    public string? SearchText { get; set; }
    public int Sucursal { get; set; }
    public short TipoFecha { get; set; }
    public string? Titular { get; set; }
}
