/*
 * Recomputes a store order's invoice against what the order holds now in the store, and records
 * the difference in the ERP as a credit note, an extra invoice or both. It reads the stored order
 * record and the order from the store API, loads the invoice and its adjustment entries from the
 * ERP, and nets billed quantities per code with a sign per entry. Those are compared with the
 * store's current products and shipping cost: units billed in excess become credit-note lines and
 * missing units become invoice lines. A partial refund that changed no products becomes a single
 * credit line built from the order history. Each group is recorded through GrabarAjusteAsync, then
 * the record is saved, the activity logged and a note written on the store order; null means done
 * or nothing to do, and a string is the message when it stops.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

public sealed partial class TiendanubeFacturacion
{
    // ----- El ajuste de la factura: lo que se anuló en el pedido en la tienda pasa a ser una NC -----

    /// <summary>
    /// Recalcula la factura de un pedido a partir de lo que queda en la tienda. Lo facturado de más
    /// va a una nota de crédito y lo que falta a un comprobante propio. Si en la tienda hubo un
    /// reembolso parcial que no cambió los productos, se acredita con una nota aparte. Acepta varias
    /// notas sobre la misma factura.
    /// </summary>
    public async Task<string?> AjustarFacturaAsync(string alias, TiendanubeConexion conexion, TiendanubeReglasDTO reglas, long pedidoId, string motivo, bool todo, CancellationToken ct)
    {
        var registro = _pedidos.Leer(alias, pedidoId);
        // Nothing is done without a stored record or a recorded invoice, or once the order was
        // already closed with a note (NotaCreditoAsiento set).
        if (registro is null || registro.FacturaAsiento <= 0 || registro.NotaCreditoAsiento > 0) return null;

        var api = _app.Api(conexion.TiendaId, conexion.Token);

        var pedido = await api.LeerAsync($"orders/{pedidoId}", ct);
        if (pedido is not JsonObject order)
            return "No se pudo leer el pedido en la tienda.";
        if (!todo && TiendanubeApp.Texto(order["status"]) == "cancelled")
            return null;

        // This runs on the same order object before TiendanubeEnvio.De reads the shipping cost
        // from it further down.
        await TiendanubeEnvio.CompletarAsync(api, order, ct);

        await using var context = _dbFactory.CreateDbContext(alias);

        // --- Lo que hay hoy sobre la factura, en el ERP ---
        var asientos = registro.Ajustes.Select(a => a.Asiento).Append(registro.FacturaAsiento).ToList();

        // Headers are loaded without filtering out annulled ones, so each entry's Fecanu can be
        // checked on its own below.
        var cabecerasActivas = await context.Movcontables
            .AsNoTracking()
            .Where(m => asientos.Contains(m.Asient))
            .ToListAsync(ct);

        var cabeceras = cabecerasActivas.ToDictionary(m => m.Asient);

        // Every later step works against this header, so an annulled or missing invoice stops the
        // whole adjustment.
        if (!cabeceras.TryGetValue(registro.FacturaAsiento, out var factura) || factura.Fecanu is not null)
            return "La factura ya no está vigente en el ERP.";

        // Child lines and lines without an article code are left out, so only coded lines take
        // part in the quantity balance.
        var renglones = await context.Detmovcontables
            .AsNoTracking()
            .Where(d => asientos.Contains(d.Asient) && d.Eshijo != true && d.Codart != "")
            .ToListAsync(ct);

        // The VAT-discrimination flag comes from the invoice holder and is reused for every line
        // written, including those taken from other entries.
        var titular = LecturaVentaGrabadaHelper.Titular(factura);
        var discrimina = (await LecturaVentaGrabadaHelper.DiscriminaIvaAsync(context, [titular]))
            .GetValueOrDefault(titular);
        // One reading per entry, so prices and internal taxes are read with the header each line
        // belongs to.
        var lecturas = cabeceras.Values.ToDictionary(c => c.Asient, c => LecturaVentaGrabadaHelper.Armar(c, renglones, discrimina));

        // Lo de cada nota vigente resta de lo de la factura; los demás ajustes vigentes suman.
        var signos = new Dictionary<int, decimal> { [registro.FacturaAsiento] = 1m };
        // Refund notes get no sign, so their lines never enter the balance; annulled or missing
        // adjustments are skipped too. Example: invoice with 3 of a code plus a current credit
        // note with 1 gives 3·1 + 1·(−1) = 2 billed.
        foreach (var ajuste in registro.Ajustes.Where(a => a.Tipo != "reembolso"))
        {
            if (cabeceras.TryGetValue(ajuste.Asiento, out var nota) && nota.Fecanu is null)
                signos[ajuste.Asiento] = ajuste.Tipo == "nota-credito" ? -1m : 1m;
        }

        // --- Lo facturado hoy, por código, y lo facturado de envío ---
        var flete = reglas.ArticuloFlete?.Trim();

        // The invoice always has a sign, so its lines are always kept here.
        var renglonesVigentes = renglones
            .Where(d => signos.ContainsKey(d.Asient))
            .ToList();

        // Net billed quantity per trimmed code, case-insensitive, without the shipping article.
        var facturado = renglonesVigentes
            .Where(d => !string.Equals(d.Codart.Trim(), flete, StringComparison.OrdinalIgnoreCase))
            .GroupBy(d => d.Codart.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(d => signos[d.Asient] * d.Cantid), StringComparer.OrdinalIgnoreCase);

        // Billed shipping amount, signed per entry; it stays zero when no shipping article is
        // configured.
        var costoFacturado = renglonesVigentes
            .Where(d => flete is not null && string.Equals(d.Codart.Trim(), flete, StringComparison.OrdinalIgnoreCase))
            .Sum(d => signos[d.Asient] * lecturas[d.Asient].PrecioPantalla(d) * d.Cantid);

        // ¿En qué quedó todo en la tienda? Del pago se lee si hubo reembolso.
        var estadoPago = TiendanubeApp.Texto(order["payment_status"]);
        // In a total annulment the store products are not read, so every billed unit ends up
        // credited.
        var total = todo || estadoPago == "refunded";

        // Variant id to SKU from the stored product map, used when a store item carries no SKU of
        // its own.
        var skus = _mapa.Leer(alias).Productos.Values
            .SelectMany(p => p.Variantes)
            .ToDictionary(v => v.Id, v => v.Sku);

        var vigentes = new Dictionary<string, (decimal Cantidad, decimal Precio, string Descripcion)>(StringComparer.OrdinalIgnoreCase);

        if (!total)
        {
            foreach (var producto in order["products"] as JsonArray ?? [])
            {
                if (producto is not JsonObject item) continue;

                var descripcion = TiendanubeApp.Texto(item["name"]) ?? "Producto";
                var clave = TiendanubeMapa.Clave(TiendanubeApp.Texto(item["sku"]))
                    ?? (long.TryParse(TiendanubeApp.Texto(item["variant_id"]), out var id) ? TiendanubeMapa.Clave(skus.GetValueOrDefault(id)) : null);

                // One uncoded item stops the adjustment before anything is recorded.
                if (clave is null)
                    return $"«{descripcion}» no tiene código en la tienda: el ajuste de la factura hay que hacerlo a mano.";

                // A missing quantity counts as one unit.
                var cantidad = TiendanubeMapa.Numero(item["quantity"]) ?? 1m;

                // Repeated codes add their quantities and keep the price and description of the
                // first item. Example: 2 and then 1 of the same SKU give 3 at the first price.
                vigentes[clave] = vigentes.TryGetValue(clave, out var v)
                    ? (v.Cantidad + cantidad, v.Precio, v.Descripcion)
                    : (cantidad, TiendanubeMapa.Numero(item["price"]) ?? 0m, descripcion);
            }
        }

        // Lo que vale hoy el envío en la tienda; en un pedido anulado entero no queda envío.
        var costoFlete = total || flete is null ? 0m : TiendanubeEnvio.De(order).Costo;

        // --- Lo que queda, contra lo que se cobró ---
        var codigos = facturado.Keys.Union(vigentes.Keys, StringComparer.OrdinalIgnoreCase)
            .Append(flete ?? string.Empty)
            .Where(c => c.Length > 0).ToList();

        // Keys are trimmed and compared ignoring case, matching how codes are grouped above.
        var datosErp = (await context.Articulos
            .AsNoTracking()
            .Where(a => codigos.Contains(a.Codigo))
            .Select(a => new { a.Codigo, a.Iva, a.Cosrep, a.Muestk })
            .ToListAsync(ct)).ToDictionary(a => a.Codigo.Trim(), StringComparer.OrdinalIgnoreCase);

        var lineasNc = new List<GrabarVenComLineaDTO>();
        var lineasFactura = new List<GrabarVenComLineaDTO>();

        // Shipping is left out here and settled by amount further down.
        foreach (var codigo in codigos.Where(c => c != flete))
        {
            // Example: billed 3 and the store now has 1 → a credit line for 2; the store has 5 →
            // an invoice line for 2.
            var queda = facturado.GetValueOrDefault(codigo);
            var hoy = vigentes.TryGetValue(codigo, out var v) ? v.Cantidad : 0m;

            if (hoy < queda)
            {
                // Las unidades se anulan desde un renglón que sumó a lo facturado, con la factura primero.
                var renglon = renglonesVigentes
                    .Where(x => x.Codart.Trim().Equals(codigo, StringComparison.OrdinalIgnoreCase)
                             && signos[x.Asient] > 0)
                    .OrderBy(x => x.Asient == registro.FacturaAsiento ? 0 : 1)
                    .First();

                // Price, VAT, discount and cost are copied from the chosen billed line; a list,
                // location or presentation that is not positive falls back to 1.
                lineasNc.Add(new GrabarVenComLineaDTO
                {
                    Codart = codigo,
                    Descri = renglon.Descri,
                    Cantid = queda - hoy,
                    Preuni = lecturas[renglon.Asient].PrecioPantalla(renglon),
                    Iva = renglon.Iva ?? 0m,
                    Descue = renglon.Descue ?? 0m,
                    Strdes = renglon.Strdes,
                    Lispre = renglon.Lispre > 0 ? renglon.Lispre : (short)1,
                    Cosrep = renglon.Cosrep ?? 0m,
                    Impint = lecturas[renglon.Asient].Impint(renglon),
                    Ubicar = renglon.Ubicar > 0 ? renglon.Ubicar : 1,
                    Presen = renglon.Presen is > 0 ? renglon.Presen.Value : 1m,
                    DiscriminaIva = discrimina,
                    MueveStock = datosErp.GetValueOrDefault(codigo)?.Muestk ?? true,
                });
            }
            else if (hoy > queda)
            {
                // Returning here also drops the credit lines gathered so far, since nothing has
                // been recorded yet.
                if (!datosErp.TryGetValue(codigo, out var datos))
                    return $"El código {codigo} («{v.Descripcion}») no está en el ERP: el ajuste de la factura hay que hacerlo a mano.";

                // New units are priced from the store price, and the description is cut to 100
                // characters.
                lineasFactura.Add(new GrabarVenComLineaDTO
                {
                    Codart = codigo,
                    Descri = v.Descripcion.Length > 100 ? v.Descripcion[..100] : v.Descripcion,
                    Cantid = hoy - queda,
                    Preuni = PrecioConIva(v.Precio, datos.Iva ?? 0m),
                    Iva = datos.Iva ?? 0m,
                    Lispre = reglas.Lista ?? 1,
                    Cosrep = datos.Cosrep ?? 0m,
                    Ubicar = 1,
                    Presen = 1m,
                    DiscriminaIva = discrimina,
                    MueveStock = datos.Muestk ?? false,
                });
            }
        }

        // Differences under one cent are ignored. Example: 1000 billed for shipping and 1200 in
        // the store → an invoice line of 200; a total annulment makes costoFlete 0 → a credit line
        // of 1000.
        if (flete is not null && datosErp.TryGetValue(flete, out var datosFlete) && Math.Abs(costoFlete - costoFacturado) >= 0.01m)
        {
            var diferenciaFlete = costoFlete - costoFacturado;

            (diferenciaFlete < 0 ? lineasNc : lineasFactura).Add(new GrabarVenComLineaDTO
            {
                Codart = flete,
                Descri = "Envío (diferencia)",
                Cantid = 1m,
                Preuni = PrecioConIva(Math.Abs(diferenciaFlete), datosFlete.Iva ?? 0m),
                Iva = datosFlete.Iva ?? 0m,
                Lispre = reglas.Lista ?? 1,
                Ubicar = 1,
                Presen = 1m,
                DiscriminaIva = discrimina,
                MueveStock = false,
            });
        }

        // In a total annulment, the refund notes still current are taken off this note, so the
        // amount they already credited is not credited again.
        if (total && lineasNc.Count > 0)
        {
            // Only lines of refund adjustments whose header exists and is not annulled are taken;
            // the quantity is negated and stock is not moved.
            foreach (var d in renglones.Where(d => registro.Ajustes.Any(a => a.Tipo == "reembolso" && a.Asiento == d.Asient)
                         && cabeceras.TryGetValue(d.Asient, out var n) && n.Fecanu is null))
            {
                lineasNc.Add(new GrabarVenComLineaDTO
                {
                    Codart = d.Codart.Trim(),
                    Descri = d.Descri,
                    Cantid = -d.Cantid,
                    Preuni = lecturas[d.Asient].PrecioPantalla(d),
                    Iva = d.Iva ?? 0m,
                    Lispre = d.Lispre > 0 ? d.Lispre : (short)1,
                    Ubicar = 1,
                    Presen = 1m,
                    DiscriminaIva = discrimina,
                    MueveStock = false,
                });
            }
        }

        // Reembolso parcial hecho en la tienda sin tocar los productos: se acredita lo que falta
        // acreditar de él, según el historial del pedido.
        var reembolso = 0m;

        // The refund is only looked at when the product and shipping balance left nothing to
        // record.
        if (estadoPago == "partially_refunded" && lineasNc.Count == 0 && lineasFactura.Count == 0)
        {
            var valores = await api.LeerAsync($"orders/{pedidoId}/history/values", ct);
            var ediciones = await api.LeerAsync($"orders/{pedidoId}/history/editions", ct);

            var editado = ediciones is JsonArray lista
                ? lista.OfType<JsonObject>().Sum(e => DiferenciaPagoNegativa(e["transaction_information"]))
                : 0m;

            // Example: if the values history gives −500, the editions add up to −200 and 100 was
            // credited already, then −(−500 − (−200)) − 100 = 200.
            reembolso = Math.Round(-(DiferenciaPagoNegativa(valores) - editado) - registro.ReembolsoAcreditado, 2);

            if (reembolso >= 0.01m)
            {
                // The refund line borrows code, VAT and price list from a billed line, preferring
                // the invoice.
                var referencia = renglonesVigentes
                    .Where(d => signos[d.Asient] > 0)
                    .OrderBy(d => d.Asient == registro.FacturaAsiento ? 0 : 1)
                    .FirstOrDefault();

                if (referencia is null)
                    return "No queda nada facturado para acreditar el reembolso.";

                lineasNc.Add(new GrabarVenComLineaDTO
                {
                    Codart = referencia.Codart.Trim(),
                    Descri = $"Reembolso del pedido #{registro.Numero}",
                    Cantid = 1m,
                    Preuni = PrecioConIva(reembolso, referencia.Iva ?? 0m),
                    Iva = referencia.Iva ?? 0m,
                    Lispre = referencia.Lispre > 0 ? referencia.Lispre : (short)1,
                    Ubicar = 1,
                    Presen = 1m,
                    DiscriminaIva = discrimina,
                    MueveStock = false,
                });
            }
        }

        // --- Nada que ajustar: si se anuló todo, el pedido queda cerrado con el último ajuste ---
        if (lineasNc.Count == 0 && lineasFactura.Count == 0)
        {
            if (!todo)
                return null;

            var cambioPago = registro.Ajustes.LastOrDefault(a => a.Tipo != "factura");
            if (cambioPago is null)
                return null;

            registro.NotaCreditoAsiento = cambioPago.Asiento;
            registro.NotaCredito = cambioPago.Comprobante;
            registro.Estado = TiendanubePedidoEnErp.Facturado;
            await _pedidos.GuardarAsync(alias, registro, ct);
            return null;
        }

        var noComprado = new List<string>();

        if (lineasNc.Count > 0)
        {
            if (string.IsNullOrWhiteSpace(reglas.ComprobanteNotaCredito))
                return "Falta elegir el comprobante de la nota de crédito en Ajustes › Pedidos y facturas.";

            // reembolso is only positive when the branch above ran, and then this note holds just
            // the refund line.
            var tipo = reembolso > 0 ? "reembolso" : "nota-credito";

            var (ajuste, error) = await GrabarAjusteAsync(
                alias, context, registro, factura, reglas.ComprobanteNotaCredito,
                tipo, motivo, lineasNc, pedidoId, ct);

            if (error is not null) return error;

            // The credited amount is kept on the record so the next run subtracts it in the refund
            // calculation.
            if (reembolso > 0) registro.ReembolsoAcreditado += reembolso;
            // Within one cent of the note's amount counts as fully applied; otherwise the text
            // says how much stays in the customer's favour.
            noComprado.Add($"{ajuste.Comprobante} por {TiendanubeVistaErp.Pesos(ajuste.Importe)}{(ajuste.Aplicado >= ajuste.Importe - 0.01m ? ", aplicada a lo facturado" : ajuste.Aplicado > 0 ? $", aplicada por {TiendanubeVistaErp.Pesos(ajuste.Aplicado)} (el resto queda a favor del cliente)" : " (lo facturado estaba cobrado: queda a favor del cliente)")}");
        }

        if (lineasFactura.Count > 0)
        {
            // Missing lines use the configured invoice voucher, or the original invoice's own
            // voucher when none is set.
            var (ajuste, error) = await GrabarAjusteAsync(
                alias, context, registro, factura, reglas.ComprobanteFactura ?? factura.Compro.Trim(), "factura",
                motivo, lineasFactura, pedidoId, ct);

            if (error is not null) return error;
            noComprado.Add($"{ajuste.Comprobante} por {TiendanubeVistaErp.Pesos(ajuste.Importe)} en cuenta corriente");
        }

        if (todo)
        {
            // El pedido queda cerrado con el último ajuste que no sea una factura.
            var captura = registro.Ajustes.Last(a => a.Tipo != "factura");
            // Setting NotaCreditoAsiento makes later calls stop at the first check.
            registro.NotaCreditoAsiento = captura.Asiento;
            registro.NotaCredito = captura.Comprobante;
            registro.Estado = TiendanubePedidoEnErp.Facturado;
        }

        // Saved once after both recordings, so the refund total and the closing fields are stored
        // together.
        await _pedidos.GuardarAsync(alias, registro, ct);

        _actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Salida,
            Resultado = TiendanubeResultado.Ok,
            Que = $"Pedido #{registro.Numero}: factura ajustada",
            Detalle = $"Por {motivo} en la tienda: {string.Join("; ", noComprado)}.",
            Evento = "order/ajuste",
            Recurso = pedidoId.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });

        // The note is written on the store order only after the record has been saved.
        await AnotarEnLaTiendaAsync(api, pedidoId, Anotacion(registro), ct);

        return null;
    }

    /// <summary>
    /// El precio de un renglón nuevo a partir de lo que cobra la tienda, que ya trae el IVA (a la alícuota
    /// <paramref name="iva"/>): va tal cual, a 4 decimales como los precios que graba el ERP.
    /// </summary>
    private static decimal PrecioConIva(decimal precio, decimal iva) => Math.Round(precio, 4, MidpointRounding.AwayFromZero);
}
