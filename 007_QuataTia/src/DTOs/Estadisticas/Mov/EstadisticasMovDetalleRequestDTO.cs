/*
 * Gathers the parameters of a statistics detail request: Anio and Mes integers, Dimension and
 * ValorMetrica values, several string filters and two numeric identifiers.
 */
namespace QuataTia.DTOs.Estadisticas.Mov;

public class EstadisticasMovDetalleRequestDTO
{
    public int Anio { get; set; }
    public EstadisticasMovDimension Dimension { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until a caller or deserializer assigns it.
    /// </summary>
    public EstadisticasMovFiltrosDTO Filtros { get; set; }
    public string FiltrosRubro { get; set; } = string.Empty;
    public string FiltrosVendedor { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public int Mes { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int NumeroComprobante { get; set; }
    public int NumeroSucursal { get; set; }
    public string Periodos { get; set; } = string.Empty;
    public EstadisticasMovValorMetrica ValorMetrica { get; set; }
}
