/*
 * Full detail view of one article, built from the DatosGenerales, Precios and Stock sub-objects
 * plus lists of attributes, competitors, families and per-warehouse stock, all created non-null on
 * construction.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMDetalleDTO
{
    public List<ArticuloABMAtributoEdicionDTO> AtributosCaracteristicas { get; set; } = new();
    public string Codart { get; set; } = string.Empty;
    public List<ArticuloABMCompetidorDTO> Competidores { get; set; } = new();
    public ArticuloABMDatosGeneralesDTO DatosGenerales { get; set; } = new();
    public string Descri { get; set; } = string.Empty;
    public string DescriLarga { get; set; } = string.Empty;
    public bool FacturableSinStock { get; set; }
    public List<ArticuloABMFamiliaEdicionDTO> Familias { get; set; } = new();
    public bool MercaderiaEnTransito { get; set; }
    /// <summary>
    /// Modelo and Ubicacion are plain ints and read 0 when not set.
    /// </summary>
    public int Modelo { get; set; }
    public string NomMar { get; set; } = string.Empty;
    public string NomMod { get; set; } = string.Empty;
    public string NomRub { get; set; } = string.Empty;
    public string NomSub { get; set; } = string.Empty;
    public ArticuloABMPreciosDTO Precios { get; set; } = new();
    public string Proveedor { get; set; } = string.Empty;
    public ArticuloABMStockDTO Stock { get; set; } = new();
    public decimal StockConsolidadoCentral { get; set; }
    public decimal StockConsolidadoVisualizacion { get; set; }
    /// <summary>
    /// StockPorDepositos exists both here and inside Stock as separate list instances, so filling
    /// one does not fill the other.
    /// </summary>
    public List<ArticuloABMStockDepositoDTO> StockPorDepositos { get; set; } = new();
    public int Ubicacion { get; set; }
}
