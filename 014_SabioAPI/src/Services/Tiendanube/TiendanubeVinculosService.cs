using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Los vínculos "título oculto": que un artículo, un comprobante o una cuenta de la ficha
/// muestren si están en la tienda y enlacen a su lugar.
/// <para>
/// Solo se hace cuando la tienda de la empresa está conectada. Los artículos vienen del MAPA
/// (lo que se exportó), y los comprobantes, del registro de pedidos (que es el que los recuerda).
/// No hay llamada a la tienda: una ficha nunca se puede frenar por la red hacia Tiendanube.
/// </para>
/// </summary>
public sealed class TiendanubeVinculosService : TiendanubeServicioBase, ITiendanubeVinculosService
{
    private readonly TiendanubeMapa _mapa;
    private readonly TiendanubePedidosMapa _pedidos;

    public TiendanubeVinculosService(IHttpContextAccessor httpContextAccessor,
        TiendanubeConexiones conexiones,
        TiendanubeMapa mapa,
        TiendanubePedidosMapa pedidos)
        : base(httpContextAccessor, conexiones)
    {
        _mapa = mapa;
        _pedidos = pedidos;
    }

    public async Task<TiendanubeVinculoArticuloDTO> ArticuloAsync(string codigo, CancellationToken ct = default)
    {
        var dto = new TiendanubeVinculoArticuloDTO();
        var alias = Alias();
        // Without an alias there is nothing to read, so this counts as not connected and the DTO
        // goes back with every flag false.
        var conexion = alias != null ? await Conexiones.LeerAsync(alias, ct) : null;
        if (conexion == null)
        {
            return dto; //  no conectada: no hay nada que mostrar, ni se mira el mapa
        }
        dto.Conectada = true;

        var tienda = _mapa.Leer(alias!);
        var sku = TiendanubeMapa.Clave(codigo);
        // A code with no SKU key, or one missing from the map, counts as not published, but the
        // DTO still reports Conectada.
        if (sku == null || !tienda.PorSku().TryGetValue(sku, out var encontrado))
        {
            return dto; // el artículo no está en la tienda
        }

        dto.Publicado = true;
        // Más de un producto tiene este mismo SKU.
        dto.Repetido = tienda.Repetidos().Contains(sku!);
        dto.ProductoId = encontrado.Producto.Id;
        // The variant values follow the product name: "Remera" with ["Rojo", "M"] gives "Remera ·
        // Rojo · M".
        dto.Nombre = encontrado.Variante.Valores.Count > 0
            ? encontrado.Producto.Nombre + " · " + string.Join(" · ", encontrado.Variante.Valores)
            : encontrado.Producto.Nombre;
        // Both are needed: the product must have visibility exactly "visible" (case-sensitive) and
        // the variant must also be visible.
        dto.Visible = encontrado.Producto.Visibilidad == "visible" && encontrado.Variante.Visible;
        dto.Precio = encontrado.Variante.Precio;
        dto.Promocional = encontrado.Variante.Promocional;
        dto.Stock = encontrado.Variante.Stock;
        // If the product has no link of its own, this falls back to the store's home page.
        dto.Url = encontrado.Producto.Url ?? conexion.Tienda.Url;
        return dto;
    }

    public async Task<TiendanubeVinculoPedidoDTO> PedidoAsync(int? numint, int? asiento, CancellationToken ct = default)
    {
        var dto = new TiendanubeVinculoPedidoDTO();
        var alias = Alias();
        if (alias == null || await Conexiones.LeerAsync(alias, ct) == null)
        {
            return dto;
        }
        // Zero or negative counts as absent. With neither value there is nothing to match, so this
        // skips scanning every saved order.
        if ((numint is null or <= 0) && (asiento is null or <= 0))
        {
            return dto;
        }

        // The first order that matches wins. The checks go in a fixed order: the order number,
        // then the invoice, receipt and credit-note entries. So one order with the same entry in
        // two places always reports the earlier role.
        foreach (var pedido in _pedidos.Todos(alias!).Values)
        {
            string? papel = null;
            if (numint is > 0 && pedido.Numint == numint)
            {
                papel = "pedido";
            }
            else if (asiento is > 0 && pedido.FacturaAsiento == asiento)
            {
                papel = "factura";
            }
            else if (asiento is > 0 && pedido.ReciboAsiento == asiento)
            {
                papel = "cobro";
            }
            else if (asiento is > 0 && pedido.NotaCreditoAsiento == asiento)
            {
                papel = "nota de crédito";
            }
            if (papel != null)
            {
                // Unlike the other two lookups, this DTO never sets Conectada; it only says
                // whether a match was found.
                dto.Encontrado = true;
                dto.Id = pedido.Id;
                dto.Numero = pedido.Numero;
                dto.Papel = papel;
                break;
            }
        }
        return dto;
    }

    public async Task<TiendanubeVinculoCuentaDTO> CuentaAsync(int numint, CancellationToken ct = default)
    {
        var dto = new TiendanubeVinculoCuentaDTO();
        var alias = Alias();
        if (alias == null || await Conexiones.LeerAsync(alias, ct) == null)
        {
            return dto;
        }
        dto.Conectada = true;
        // A non-positive account number gives an empty list. Orders with no save date sort last,
        // and ties go by highest number first.
        dto.Pedidos = _pedidos.Todos(alias!).Values
            .Where(p => numint > 0 && p.CuentaNumint == numint)
            .OrderByDescending(p => p.Grabado ?? DateTime.MinValue)
            .ThenByDescending(p => p.Numero)
            .Select(p => new TiendanubeVinculoPedidoDTO
            {
                Encontrado = true,
                Id = p.Id,
                Numero = p.Numero,
                Papel = "pedido",
            })
            .ToList();
        return dto;
    }
}
