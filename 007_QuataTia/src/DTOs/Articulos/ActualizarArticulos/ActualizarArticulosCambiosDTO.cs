/*
 * Bulk change to articles. Most settings come as a boolean Aplicar switch paired with a nullable
 * value, such as AplicarLista with Lista. The switch and the value carry separate information: a
 * null value with its switch on differs from a switch left off. Cost, price and utility changes
 * use percentage and amount fields plus flags that name which figure is recalculated from which.
 */
namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

public class ActualizarArticulosCambiosDTO
{
    /// <summary>
    /// ActualizarPrecioProveedor is a switch with no paired value field.
    /// </summary>
    public bool ActualizarPrecioProveedor { get; set; }
    public decimal? Alicuota { get; set; }
    public bool AplicarAlicuota { get; set; }
    public bool AplicarAptoWeb { get; set; }
    public bool AplicarComision { get; set; }
    public bool AplicarFechaAlta { get; set; }
    public bool AplicarGarantiaCliente { get; set; }
    public bool AplicarGarantiaProveedor { get; set; }
    public bool AplicarLista { get; set; }
    public bool AplicarModelo { get; set; }
    public bool AplicarMoneda { get; set; }
    public bool AplicarMueveStock { get; set; }
    public bool AplicarNivelMinimo { get; set; }
    public bool AplicarNivelOptimo { get; set; }
    public bool AplicarNivelReposicion { get; set; }
    public bool AplicarObsolmedorn { get; set; }
    public bool AplicarOcultarLista { get; set; }
    public bool AplicarPerfil { get; set; }
    public bool AplicarPresentacion { get; set; }
    public bool AplicarSeriales { get; set; }
    public bool AplicarSubrubro { get; set; }
    public bool AplicarTipoMovimiento { get; set; }
    public bool AplicarTipoProducto { get; set; }
    public bool AplicarUbicacion { get; set; }
    public bool AplicarUnidad { get; set; }
    public int? AptoWeb { get; set; }
    public decimal? Bonificacion { get; set; }
    /// <summary>
    /// Clave is a non-null string that starts empty.
    /// </summary>
    public string Clave { get; set; } = string.Empty;
    public decimal? Comision { get; set; }
    /// <summary>
    /// The six recalculation flags cover each ordered pair among Costo, Precio and Utilidad, giving
    /// 3 × 2 = 6. Each flag is set on its own.
    /// </summary>
    public bool CostoRecalculaPrecio { get; set; }
    public bool CostoRecalculaUtilidad { get; set; }
    public bool CostoReemplaza { get; set; }
    public DateTime? FechaAlta { get; set; }
    public short? GarantiaCliente { get; set; }
    public short? GarantiaProveedor { get; set; }
    /// <summary>
    /// Lista, Moneda, Perfil and the other short? values cannot hold numbers above 32,767. The int?
    /// values such as Modelo and Ubicacion can.
    /// </summary>
    public short? Lista { get; set; }
    public int? Modelo { get; set; }
    public short? Moneda { get; set; }
    public decimal? MontoCosto { get; set; }
    public int? MueveStock { get; set; }
    public decimal? NivelMinimo { get; set; }
    public decimal? NivelOptimo { get; set; }
    public decimal? NivelReposicion { get; set; }
    public string? Obsolmedorn { get; set; }
    public int? OcultarLista { get; set; }
    public short? Perfil { get; set; }
    public decimal? PorcentajeCosto { get; set; }
    public decimal? PorcentajeLista { get; set; }
    public decimal? PorcentajePrecio { get; set; }
    public bool PrecioRecalculaCosto { get; set; }
    public bool PrecioRecalculaUtilidad { get; set; }
    public short? Presentacion { get; set; }
    public int? Seriales { get; set; }
    public short? Subrubro { get; set; }
    public short? TipoMovimiento { get; set; }
    public short? TipoProducto { get; set; }
    /// <summary>
    /// TipoValor is the only non-nullable int value here, so it reads 0 when not sent.
    /// </summary>
    public int TipoValor { get; set; }
    public int? Ubicacion { get; set; }
    public short? Unidad { get; set; }
    public decimal? Utilidad { get; set; }
    public bool UtilidadRecalculaCosto { get; set; }
    public bool UtilidadRecalculaPrecio { get; set; }
    /// <summary>
    /// UtilidadSuma is a plain flag that sits beside Utilidad and does not change its type or
    /// range.
    /// </summary>
    public bool UtilidadSuma { get; set; }
}
