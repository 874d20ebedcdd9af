/*
 * Describes one article as computed for a voucher line: prices, tax, cost and discount figures,
 * pricing operators, stock levels, presentation and unit, composition parts, serial and location
 * data, the list and currency used, offer details, and account and cost-center names. Every string
 * starts empty and IdsDescuentos starts as an empty list. After construction, only UnidadVenta and
 * Componentes are null.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class LineaArticuloDTO
{
    public string CodigoArticulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public bool MueveStock { get; set; }

    public decimal Peso { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal PrecioFinal { get; set; }
    public decimal CostoReposicion { get; set; }
    public decimal PorcentajeIVA { get; set; }
    public decimal PorcentajeImpInt { get; set; }
    public decimal MontoImpInt { get; set; }
    public decimal MontoNeto { get; set; }
    public decimal MontoDtoLinea { get; set; }
    public decimal ImpIvaUnitario { get; set; }
    public decimal TotIvaUnitario { get; set; }

    public decimal Descuento { get; set; }
    public string StringDescuentos { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty rather than null, so callers can add discount ids without a null check.
    /// </summary>
    public List<int> IdsDescuentos { get; set; } = new();

    public decimal PorcentajeUtilidad { get; set; }
    public string OperBonificacion { get; set; } = string.Empty;
    public decimal BonificacionMaxima { get; set; }
    public string OtraBonificacion { get; set; } = string.Empty;
    public string OperUtilidad { get; set; } = string.Empty;
    public decimal Comision { get; set; }
    public string OtraUtilidad { get; set; } = string.Empty;

    /// <summary>
    /// The three stock figures are stored side by side. This type does not derive StockDisponible
    /// from the other two.
    /// </summary>
    public decimal StockFisico { get; set; }
    public decimal StockComprometido { get; set; }
    public decimal StockDisponible { get; set; }
    public decimal UnidadesPresentacion { get; set; }
    public short NroPresentacion { get; set; }
    public short Unidad { get; set; }
    public int? UnidadVenta { get; set; }

    public bool EsComposicion { get; set; }
    public short TipoComposicion { get; set; }
    /// <summary>
    /// Starts null even when EsComposicion is true, because nothing here ties the two together.
    /// </summary>
    public List<ComponenteArticuloDTO>? Componentes { get; set; }

    public bool RequiereSerial { get; set; }
    public int Ubicacion { get; set; }
    public string NombreUbicacion { get; set; } = string.Empty;
    public short ListaPreciosUsada { get; set; }
    public short MonedaArticulo { get; set; }

    public bool TieneOferta { get; set; }
    public string DescripcionOferta { get; set; } = string.Empty;

    /// <summary>
    /// DiscriminaIVA is the only flag here that defaults to true. MueveStock, EsComposicion,
    /// RequiereSerial and TieneOferta start false.
    /// </summary>
    public bool DiscriminaIVA { get; set; } = true;

    public string CuentaContable { get; set; } = string.Empty;
    public string CuentaContableDescri { get; set; } = string.Empty;
    public string TipoCuentaNombre { get; set; } = string.Empty;
    public short CentroCosto { get; set; }
    public string CentroCostoNombre { get; set; } = string.Empty;
}

/// <summary>
/// One part of a composed article, with its quantity, price and weight.
/// </summary>
public class ComponenteArticuloDTO
{
    public string CodigoArticulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public decimal Precio { get; set; }
    public decimal Peso { get; set; }
}
