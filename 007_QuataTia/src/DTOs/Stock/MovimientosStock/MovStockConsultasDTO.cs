/*
 * Defines the paged query of stock movements. MovStockConsultaFiltrosDTO carries the type, date
 * range, depot, search text and paging, and MovStockConsultaResponseDTO returns the page with its
 * totals and one MovStockConsultaItemDTO per movement.
 */
namespace QuataTia.DTOs.Stock.MovimientosStock;

/// <summary>
/// Filtros de la grilla de consulta.
/// </summary>
public class MovStockConsultaFiltrosDTO
{
    public string Compro { get; set; } = string.Empty;            // 'AJU' o 'TRA'
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public short Deposito { get; set; }                           // 0 = todos
    public string? SearchText { get; set; }
    /// <summary>
    /// Paging starts at page 1 with 50 rows unless the caller sends other values.
    /// </summary>
    public int Pagina { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

public class MovStockConsultaItemDTO
{
    public int Nroint { get; set; }
    public DateTime? Fecha { get; set; }
    public string? Nrocom { get; set; }
    public short Deposi { get; set; }
    public string? NomDep { get; set; }
    public string? Observ { get; set; }
    public string? NomRespon { get; set; }
    public int CantidadLineas { get; set; }
    public decimal TotalCantidad { get; set; }
    public string Compro { get; set; } = string.Empty;
    public short Usuario { get; set; }
}

public class MovStockConsultaResponseDTO
{
    /// <summary>
    /// Success starts true, so a response reports failure only when Success is set to false
    /// explicitly.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? Error { get; set; }
    public int TotalCount { get; set; }
    public int Pagina { get; set; }
    public int PageSize { get; set; }
    public int TotalPaginas { get; set; }
    /// <summary>
    /// Starts as an empty list, so an empty page still returns a non-null Items.
    /// </summary>
    public List<MovStockConsultaItemDTO> Items { get; set; } = new();
}
