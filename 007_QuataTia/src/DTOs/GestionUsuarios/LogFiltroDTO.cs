/*
 * Holds log search filters, all of them nullable. Accion, Casous, Maquina, Modulo, Observ, Tabla
 * and Usuari default to an empty string, while Direccion, Orden, the dates, the numbers and the
 * flags default to null. An omitted filter therefore arrives as either empty or null, depending on
 * the property.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class LogFiltroDTO
{
    public string? Accion { get; set; } = string.Empty;
    public int? Ano { get; set; }
    public string? Casous { get; set; } = string.Empty;
    public DateTime? DesdeFecha { get; set; }
    public string? Direccion { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public DateTime? HastaFecha { get; set; }
    public string? Maquina { get; set; } = string.Empty;
    public string? Modulo { get; set; } = string.Empty;
    public string? Observ { get; set; } = string.Empty;
    public string? Orden { get; set; }
    /// <summary>
    /// Page, PageSize, Pagina and TamanoPagina are four independent nullable ints; nothing in this
    /// type relates them.
    /// </summary>
    public int? Page { get; set; }
    public int? PageSize { get; set; }
    public int? Pagina { get; set; }
    public bool? SoloCriticos { get; set; }
    public bool? SoloDetallados { get; set; }
    public string? Tabla { get; set; } = string.Empty;
    public int? TamanoPagina { get; set; }
    public string? Usuari { get; set; } = string.Empty;
    public int? Usuario { get; set; }
}
