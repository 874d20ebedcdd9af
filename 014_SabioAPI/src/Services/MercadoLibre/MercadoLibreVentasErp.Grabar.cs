/*
 * Turns a marketplace sale into a non-accounting sales order in the ERP database named by the
 * alias. First it checks that every line is linked to an article and that an order voucher type
 * exists. If an active order with the sale's mark is already there, it returns that order.
 * Otherwise it resolves the buyer account, price list, status, deposit and payment form, builds
 * the order lines and a matching cart, and computes totals from the cart before submitting. Every
 * failure comes back as a message in the result rather than as an exception.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

public sealed partial class MercadoLibreVentasErp
{
    /// <summary>
    /// Grabá el pedido de la venta. Si ya hay un pedido vigente con la <see cref="Marca"/> de la venta devuelve su
    /// número; si no, arma el carrito, lo calcula y lo graba.
    /// </summary>
    public async Task<MercadoLibreGrabado> GrabarAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, CancellationToken ct)
    {
        // A single unlinked line stops the whole sale before the database is opened; the message
        // names the first such publication, with its title cut to 50 characters.
        var sinCodart = venta.Renglones.FirstOrDefault(r => r.Codart is null);
        if (sinCodart is not null)
        {
            return new MercadoLibreGrabado(null, null,
                $"La publicación {sinCodart.ItemId} ({MercadoLibreDescriptor.Recortar(sinCodart.Titulo, 50)}"
                + $"{(sinCodart.Combinacion is null ? "" : $" · {sinCodart.Combinacion}")}) no está vinculada a ningún artículo. Vinculala y la venta entra sola.", null);
        }

        await using var db = dbFactory.CreateDbContext(alias);

        var compro = await ComprobantePedidoAsync(db, reglas, ct);
        if (compro is null)
        {
            return new MercadoLibreGrabado(null, null, "No hay un comprobante de pedido de venta (no contable) para las ventas: elegilo en Ajustes.", null);
        }

        // The mark is stored in Atenci and acts as the duplicate check: an uncancelled movement
        // (Fecanu null) with the same voucher and mark means the sale was already saved, so its
        // number is returned and nothing new is written.
        var marca = Marca(venta.Id);
        var ya = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Compro == compro && m.Atenci == marca && m.Fecanu == null)
            .Select(m => new { m.Numint, m.Nrocom })
            .FirstOrDefaultAsync(ct);
        if (ya is not null)
        {
            return new MercadoLibreGrabado(Numero(compro, ya.Nrocom), ya.Numint, null, null);
        }

        var (ctacte, errorCta) = await CuentaAsync(db, venta, reglas, ct);
        // A zero account counts as unresolved; the generic message is used when no error text came
        // back.
        if (ctacte == 0)
        {
            return new MercadoLibreGrabado(null, null, errorCta ?? "No se pudo resolver la cuenta del comprador.", null);
        }

        var discrimina = await DiscriminaAsync(db, ctacte, ct);
        // The null-forgiving operator relies on the early return above, which guarantees every
        // line has a code.
        var codigos = venta.Renglones.Select(r => r.Codart!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var articulos = await db.Articulos.AsNoTracking()
            .Where(a => codigos.Contains(a.Codigo))
            .Select(a => new { a.Codigo, a.Descri, a.Iva, a.Cosrep })
            .ToListAsync(ct);
        // Keys are trimmed and compared ignoring case, so a line's code matches the article
        // regardless of letter case.
        var porCodigo = articulos.ToDictionary(a => a.Codigo.Trim(), StringComparer.OrdinalIgnoreCase);

        var elegible = reglas.Lista;
        var vendedor = await listasComprobante.ObtenerAsync(compro, ctacte, false);
        var lista = ListaDelPedido(elegible, vendedor);

        var estado = await EstadoDelPedidoAsync(alias, compro, reglas);

        var lineas = new List<GrabarNoConLineaDTO>();
        var carrito = new List<LineaCarritoConArticuloDTO>();
        foreach (var r in venta.Renglones)
        {
            if (!porCodigo.TryGetValue(r.Codart!, out var art))
            {
                return new MercadoLibreGrabado(null, null, $"El artículo {r.Codart} ya no existe en el ERP.", null);
            }

            var iva = art.Iva ?? 0m;
            // When the account discriminates VAT and the article has a rate, the sale price is
            // taken as VAT-included and reduced to net, rounded to 6 decimals. For example, 121 at
            // 21% gives 121 / 1.21 = 100. Otherwise the price is used unchanged.
            var unitario = discrimina && iva != 0 ? Math.Round(r.Precio / (1 + iva / 100), 6, MidpointRounding.AwayFromZero) : r.Precio;

            // Orden is the 1-based position of the line.
            lineas.Add(new GrabarNoConLineaDTO
            {
                Orden = (short)(lineas.Count + 1),
                Codart = art.Codigo.Trim(),
                Descri = art.Descri?.Trim(),
                Cantid = r.Cantidad,
                Preuni = unitario,
                Iva = iva,
                Lispre = lista,
                Cosrep = art.Cosrep ?? 0m,
            });
            // The cart carries the same net price and quantity as the saved line, so the computed
            // totals agree with the lines.
            carrito.Add(new LineaCarritoConArticuloDTO
            {
                Articulo = new LineaArticuloDTO { CodigoArticulo = art.Codigo.Trim(), PrecioUnitario = unitario, PorcentajeIVA = iva },
                Cantidad = r.Cantidad,
            });
        }

        // The same discrimination flag is passed here as was used for the net prices, so header
        // totals are consistent with them.
        var totales = NoConCalculoMotor.CalcTot(carrito, new NoConCalculoOptions { DiscriminaIVA = discrimina });
        // The deposit comes from the sales rule, then from the first configured deposit, and
        // finally from the lowest-numbered deposit in the database.
        var deposito = reglas.DepositoVentas
            ?? (reglas.Depositos.Count > 0 ? reglas.Depositos[0] : await db.Depositos.AsNoTracking().OrderBy(d => d.Numero).Select(d => d.Numero).FirstOrDefaultAsync(ct));
        var forpag = reglas.FormaPago ?? await FormaContadoAsync(db, ct);

        var req = new GrabarNoConRequest
        {
            CodigoComprobante = compro,
            IdempotencyKey = $"mercadolibre-{alias}-{venta.Id}",
            Cabecera = new GrabarNoConCabeceraDTO
            {
                Ctacte = ctacte,
                Fecha = venta.Fecha,
                Lispre = lista,
                Vended = reglas.Vendedor ?? 0,
                Estado = estado,
                Deposi = deposito,
                Forpag = forpag,
                Atenci = marca,
                Titula = venta.Fiscal?.Nombre,
                Observ = $"Venta de Mercado Libre {venta.Id} de {venta.Comprador}."
                    + (string.IsNullOrWhiteSpace(venta.Entrega) ? string.Empty : $" Entrega: {venta.Entrega}."),
                Neto1 = totales.Neto1,
                Neto2 = totales.Neto2,
                Nograb = totales.Nograb,
                Iva1 = totales.Iva1,
                Iva2 = totales.Iva2,
                Alicu1 = totales.Alicu1,
                Alicu2 = totales.Alicu2,
                Descue = totales.Descue,
                Impint = totales.Impint,
                Total = totales.Total,
            },
            Lineas = lineas,
        };

        var grabado = await nocon.GrabarContraComprobanteSilenciosoAsync(req);
        // The save is treated as failed unless it succeeded with a positive internal number; the
        // message takes the first available of the error, validation error, field error or
        // confirmation text.
        if (!grabado.Success || grabado.Numint <= 0)
        {
            return new MercadoLibreGrabado(null, null, $"El ERP no grabó el pedido: {grabado.Error ?? grabado.ErroresValidacion.FirstOrDefault() ?? grabado.ErroresCampos.FirstOrDefault()?.Mensaje ?? grabado.Confirmacion?.Mensaje ?? "no dijo por qué."}", null);
        }

        // The voucher number is read back by internal number so the result can show the formatted
        // order number.
        var nro = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Numint == grabado.Numint)
            .Select(m => m.Nrocom)
            .FirstOrDefaultAsync(ct);

        return new MercadoLibreGrabado(Numero(compro, nro), grabado.Numint, null, null);
    }
}
