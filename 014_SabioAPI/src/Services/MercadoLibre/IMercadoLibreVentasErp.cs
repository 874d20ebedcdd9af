using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Lo que el puente de Mercado Libre graba en el ERP de una venta: el pedido, la factura, el cobro,
/// la nota de crédito y la anulación del pedido.
/// </summary>
public interface IMercadoLibreVentasErp
{
    Task<MercadoLibreGrabado> EntrarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default);

    Task<MercadoLibreGrabado> FacturarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default);

    Task<MercadoLibreGrabado> CobrarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default);

    Task<MercadoLibreGrabado> NotaCreditoAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct = default,
        IReadOnlyDictionary<string, decimal>? cantidades = null, bool mueveStock = true, string? clave = null, string? porque = null, decimal? importe = null);

    Task<string> AnularPedidoAsync(string alias, MercadoLibreVentaDTO venta, CancellationToken ct = default);

    Task<bool> TieneCaeAsync(string alias, int asiento, CancellationToken ct = default);
}
