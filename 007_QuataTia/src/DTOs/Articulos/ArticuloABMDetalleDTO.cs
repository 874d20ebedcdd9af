namespace QuataTia.DTOs.Articulos;

public class ArticuloABMDetalleDTO
{
    public string AtributosCaracteristicas { get; set; } = string.Empty;
    public string Codart { get; set; } = string.Empty;
    public string Competidores { get; set; } = string.Empty;
    public ArticuloABMDatosGeneralesDTO DatosGenerales { get; set; } = new();
    public string Descri { get; set; } = string.Empty;
    public string DescriLarga { get; set; } = string.Empty;
    public bool FacturableSinStock { get; set; }
    public string Familias { get; set; } = string.Empty;
    public bool MercaderiaEnTransito { get; set; }
    public string Modelo { get; set; } = string.Empty;
    public string NomMar { get; set; } = string.Empty;
    public string NomMod { get; set; } = string.Empty;
    public string NomRub { get; set; } = string.Empty;
    public string NomSub { get; set; } = string.Empty;
    public ArticuloABMPreciosDTO Precios { get; set; } = new();
    public string Proveedor { get; set; } = string.Empty;
    public ArticuloABMStockDTO Stock { get; set; } = new();
    public string StockConsolidadoCentral { get; set; } = string.Empty;
    public string StockConsolidadoVisualizacion { get; set; } = string.Empty;
    public List<ArticuloABMStockDepositoDTO> StockPorDepositos { get; set; } = new();
    public string Ubicacion { get; set; } = string.Empty;
}
