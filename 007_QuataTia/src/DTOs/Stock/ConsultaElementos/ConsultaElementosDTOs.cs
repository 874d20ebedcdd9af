/*
 * Shapes for the stock item query. Filters with paging select items, and the export request wraps
 * the same filters with extra column switches. Lookups feed the filter choices, and the response
 * returns one page of items with paging counts and totals.
 */
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Stock.ConsultaElementos
{
    public class ConsultaElementosFiltrosDTO
    {
        /// <summary>
        /// Most filters are nullable, so null stays distinct from 0. SoloAptoWeb and Valuac are
        /// plain shorts that default to 0, and Pagina and PageSize default to 1 and 50.
        /// </summary>
        public string? SearchText { get; set; }
        public string? Codart { get; set; }
        public string? Descri { get; set; }
        public short? Rubro { get; set; }
        public short? Subrubro { get; set; }
        public int? Marca { get; set; }
        public short? Modelo { get; set; }
        public short? TipoProducto { get; set; }
        public List<short>? Depositos { get; set; }
        public DateTime? Fecha { get; set; }
        public short SoloAptoWeb { get; set; }
        public short Valuac { get; set; }
        public short? Moneda { get; set; }
        public short? Lista { get; set; }
        public int Pagina { get; set; } = 1;
        public int PageSize { get; set; } = 50;
    }

    public class ConsultaElementosExportRequestDTO
    {
        public ConsultaElementosFiltrosDTO Filtros { get; set; } = new();
        public bool ConKgTotales { get; set; }
        public bool ConUbicaciones { get; set; }
        /// <summary>
        /// ConStkComprometido defaults to true while the other two switches default to false, so a
        /// request that omits it still has the committed-stock flag set.
        /// </summary>
        public bool ConStkComprometido { get; set; } = true;
    }

    public class ConsultaElementoItemDTO
    {
        public string Codart { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        public string NomRub { get; set; } = string.Empty;
        public decimal StkFis { get; set; }
        public decimal StkEgr { get; set; }
        public decimal StkDis { get; set; }
        public decimal Kg { get; set; }
        public decimal Valor { get; set; }
        /// <summary>
        /// NomUbi is the only nullable string in the row.
        /// </summary>
        public string? NomUbi { get; set; }
    }

    public class ConsultaElementosLookupsDTO
    {
        public List<FiltroOpcionDTO> Rubros { get; set; } = new();
        public List<FiltroSubRubroOpcionDTO> SubRubros { get; set; } = new();
        public List<FiltroOpcionDTO> Marcas { get; set; } = new();
        public List<FiltroModeloOpcionDTO> Modelos { get; set; } = new();
        public List<FiltroOpcionDTO> TiposProducto { get; set; } = new();
        public List<FiltroOpcionDTO> Depositos { get; set; } = new();
        public List<FiltroOpcionDTO> Monedas { get; set; } = new();
        public List<FiltroOpcionDTO> ListasPrecios { get; set; } = new();
        public List<FiltroOpcionDTO> Ubicaciones { get; set; } = new();
        public List<FiltroOpcionDTO> OpcionesValuacion { get; set; } = new();
    }

    public class ConsultaElementosResponseDTO : ResponseModelDTO
    {
        public List<ConsultaElementoItemDTO> Items { get; set; } = new();
        public int TotalCount { get; set; }
        public int Pagina { get; set; }
        public int PageSize { get; set; }
        public int TotalPaginas { get; set; }
        /// <summary>
        /// Totales starts as a new instance, so its fields read 0 even for an empty page.
        /// </summary>
        public ConsultaElementosTotalesDTO Totales { get; set; } = new();
    }

    public class ConsultaElementosTotalesDTO
    {
        public decimal TotFis { get; set; }
        public decimal TotDis { get; set; }
        public decimal Valuac { get; set; }
    }
}
