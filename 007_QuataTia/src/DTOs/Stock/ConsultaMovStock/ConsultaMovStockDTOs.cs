/*
 * Shapes for the stock movement query: filters with paging, rows carrying each movement with a
 * running total, lookups for depósitos and ubicaciones, and a response with one page, paging
 * counts and an overall quantity.
 */
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Stock.ConsultaMovStock
{
    public class ConsultaMovStockFiltrosDTO
    {
        /// <summary>
        /// Every filter is nullable except Pagina and PageSize, which default to 1 and 50. Deposito
        /// is a short, while Ubicacion is an int.
        /// </summary>
        public string? SearchText { get; set; }
        public string? Codart { get; set; }
        public string? Descri { get; set; }
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public short? Deposito { get; set; }
        public int? Ubicacion { get; set; }
        public int Pagina { get; set; } = 1;
        public int PageSize { get; set; } = 50;
    }

    public class ConsultaMovStockItemDTO
    {
        public string Compro { get; set; } = string.Empty;
        public string Nrocom { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        public string NomDep { get; set; } = string.Empty;
        public string NomUbi { get; set; } = string.Empty;
        public string Codart { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        public string TipoMov { get; set; } = string.Empty;
        public string Observ { get; set; } = string.Empty;
        public decimal Cantid { get; set; }
        public decimal TotalAcum { get; set; }                  // running total de cantid con signo
        public int Id { get; set; }
    }

    public class ConsultaMovStockLookupsDTO
    {
        public List<FiltroOpcionDTO> Depositos { get; set; } = new();
        public List<FiltroOpcionDTO> Ubicaciones { get; set; } = new();
        /// <summary>
        /// Each MovStockUbicacionDTO carries its Deposito, so these ubicaciones can be narrowed to
        /// a chosen depósito, unlike the flat Ubicaciones list.
        /// </summary>
        public List<MovStockUbicacionDTO> UbicacionesDeposito { get; set; } = new();
    }

    public class MovStockUbicacionDTO
    {
        public int Numero { get; set; }
        public short Deposito { get; set; }
        public string Nombre { get; set; } = string.Empty;
    }

    public class ConsultaMovStockResponseDTO : ResponseModelDTO
    {
        public List<ConsultaMovStockItemDTO> Items { get; set; } = new();
        public int TotalCount { get; set; }
        public int Pagina { get; set; }
        public int PageSize { get; set; }
        public int TotalPaginas { get; set; }
        /// <summary>
        /// Totales starts as a new instance, so CantidadTotal reads 0 when nothing sets it.
        /// </summary>
        public ConsultaMovStockTotalesDTO Totales { get; set; } = new();
    }

    public class ConsultaMovStockTotalesDTO
    {
        public decimal CantidadTotal { get; set; }
    }
}
