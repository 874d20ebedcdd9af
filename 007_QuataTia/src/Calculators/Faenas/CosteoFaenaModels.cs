/*
 * Plain data containers for a costing calculation: CosteoFaenaEntradaDTO carries carcass totals,
 * freight amounts, kilos per Cuarto and the outgoing articles, and CosteoFaenaResultadoDTO carries
 * cost totals, KgNoble and KgSubproducto kilos, and one CosteoProductoDTO per product. The only
 * computed member is the average cost per KgNoble kilo, and nothing here fills or checks the
 * lists.
 */
namespace QuataTia.Calculators.Faenas;

public class CosteoIngresoCuartoDTO
{
    public string Cuarto { get; set; } = string.Empty;
    public decimal Kilos { get; set; }
}

public class CosteoEgresoDTO
{
    public string Articulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal Kilos { get; set; }
    public string Cuarto { get; set; } = string.Empty;
    public bool EsSubproducto { get; set; }
    public decimal ManoObra { get; set; }
    public decimal Bolsas { get; set; }
    public decimal Cajas { get; set; }
}

public class CosteoFaenaEntradaDTO
{
    public decimal KgCanalTotal { get; set; }
    public decimal ImporteCanalTotal { get; set; }
    public int MediasCuarteadas { get; set; }
    public decimal KgTrozadoEntrada { get; set; }
    public decimal KgTrozadoObtenido { get; set; }
    public decimal FleteEntregaCordoba { get; set; }
    public decimal FleteEntregaMendoza { get; set; }

    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate or add without a null
    /// check unless someone assigns null.
    /// </summary>
    public List<CosteoIngresoCuartoDTO> IngresosPorCuarto { get; set; } = new();
    public List<CosteoEgresoDTO> Egresos { get; set; } = new();
}

public class CosteoProductoDTO
{
    public string Articulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Cuarto { get; set; } = string.Empty;

    public decimal Kilos { get; set; }
    public decimal CampoKg { get; set; }
    public decimal FletePrimarioKg { get; set; }
    public decimal GanchoKg { get; set; }
    public decimal CuarteoKg { get; set; }
    public decimal ProduccionKg { get; set; }
    public decimal BaseKg { get; set; }
    public decimal PrecioCordoba { get; set; }
    public decimal PrecioMendoza { get; set; }
    public decimal CostoTotal { get; set; }
}

public class CosteoFaenaResultadoDTO
{
    public decimal TotalCanal { get; set; }
    public decimal TotalFletePrimario { get; set; }
    public decimal TotalCuarteo { get; set; }
    public decimal TotalManoObra { get; set; }
    public decimal TotalBolsas { get; set; }
    public decimal TotalCajas { get; set; }
    public decimal TotalCosto { get; set; }
    public decimal KgNoble { get; set; }
    public decimal KgSubproducto { get; set; }
    /// <summary>
    /// Computed on each read as TotalCosto / KgNoble, e.g. 1200 / 400 = 3. It returns 0 when
    /// KgNoble is zero or negative, which avoids the DivideByZeroException that decimal division by
    /// zero throws.
    /// </summary>
    public decimal CostoPromedioKgNoble => KgNoble > 0 ? (TotalCosto / KgNoble) : 0m;

    /// <summary>
    /// Starts empty and has no link to the totals above, so keeping them consistent is up to
    /// whoever fills it.
    /// </summary>
    public List<CosteoProductoDTO> Productos { get; set; } = new();
}
