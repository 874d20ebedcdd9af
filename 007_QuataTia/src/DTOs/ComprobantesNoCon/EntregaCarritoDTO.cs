/*
 * Holds a cart's delivery settings and computes the freight charge from the cart total. Every
 * other method builds on FleteDe. It charges nothing for counter pickup, for a zero or negative
 * CostoFlete, or for an empty total. It also charges nothing once the total reaches a positive
 * MinimoCompra.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class EntregaCarritoDTO
{
    public int TransporteMostrador { get; set; }
    public string? MensajeAdvertencia { get; set; }
    public string? ArticuloFlete { get; set; }

    public decimal CostoFlete { get; set; }
    public decimal AlicuotaFlete { get; set; }
    public bool OcultarSugerencia { get; set; }

    public decimal MinimoCompra { get; set; }

    public bool TieneValores => CostoFlete != 0m || MinimoCompra != 0m;
    /// <summary>
    /// Takes the percentage tax out of the freight cost: a cost of 121 at 21 gives 121 / 1.21 =
    /// 100.
    /// </summary>
    public decimal NetoFlete => CostoFlete / (1m + (AlicuotaFlete / 100m));

    public decimal FleteDe(decimal totalCarrito, bool retiraXMostrador)
    {
        if (retiraXMostrador || CostoFlete <= 0m || totalCarrito <= 0m) return 0m;
        // Reaching the minimum exactly also waives freight: with a minimum of 5000 and a total of
        // 5000, the result is 0.
        if (MinimoCompra > 0m && totalCarrito >= MinimoCompra) return 0m;
        return CostoFlete;
    }

    /// <summary>
    /// True only when freight would be charged and no ArticuloFlete code is set for it.
    /// </summary>
    public bool FaltaArticuloFlete(decimal totalCarrito, bool retiraXMostrador)
        => FleteDe(totalCarrito, retiraXMostrador) > 0m
           && string.IsNullOrEmpty(ArticuloFlete);

    public decimal TotalAPagar(decimal totalCarrito, bool retiraXMostrador)
        => totalCarrito + FleteDe(totalCarrito, retiraXMostrador);

    /// <summary>
    /// Positive only while freight has a cost and the minimum is above the total: a minimum of 5000
    /// and a total of 3200 give 1800.
    /// </summary>
    public decimal FaltaParaNoPagarFlete(decimal totalCarrito)
        => (CostoFlete > 0m && MinimoCompra > totalCarrito)
            ? MinimoCompra - totalCarrito
            : 0m;
}
