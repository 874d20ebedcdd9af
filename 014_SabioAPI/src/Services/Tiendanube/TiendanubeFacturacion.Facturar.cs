/*
 * Invoices a store order that is already in the ERP. It reads the local record of the order,
 * checks the order's state in the store and in the ERP, builds a sale request from the order's ERP
 * lines, and decides whether the sale goes out as cash (a card coupon or a bank transfer against
 * an open cash-register shift) or on current account. It then saves the sale and records the
 * outcome. The record held through _pedidos carries state between calls: once FacturaAsiento is
 * set, later calls go down the record-based path instead of invoicing again. The sale is saved
 * first, then the record, then any separate receipt; the store note and the emailed PDF come last.
 */
using SabioAPI.Services.Domain;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube;

public sealed partial class TiendanubeFacturacion
{
    public async Task<string?> FacturarAsync(string alias, TiendanubeConexion conexion, TiendanubeReglasDTO reglas,
        long pedidoId, CancellationToken ct)
    {
        var registro = _pedidos.Leer(alias, pedidoId);
        // A positive FacturaAsiento means an invoice already exists, so it is handed to the
        // overload that takes the record rather than creating a second invoice.
        if (registro is { FacturaAsiento: > 0 })
            return await FacturarAsync(alias, conexion, registro, reglas, ct);
        // The record must exist, carry a positive ERP internal number and be in the EnErp state;
        // any other state is refused here.
        if (registro == null || registro.Numint <= 0 || registro.Estado != TiendanubePedidoEnErp.EnErp)
            return "El pedido todavía no entró al ERP: pasalo primero.";
        if (string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
            return "Falta elegir el comprobante de la factura en Ajustes › Pedidos y facturas.";

        var api = _app.Api(conexion.TiendaId, conexion.Token);
        var pedido = await api.LeerAsync($"orders/{pedidoId}", ct);
        // If the store response is not a JSON object, orden stays null and every check that reads
        // it is skipped instead of failing: cancellation, paid status, charged total and contact
        // email.
        JsonObject? orden = pedido as JsonObject;
        if (orden != null && TiendanubeApp.Texto(orden["status"]) == "cancelled")
            return "El pedido está cancelado en la tienda.";

        await using var bd = _dbFactory.CreateDbContext(alias);
        var cab = await bd.Movnocontables.AsNoTracking().FirstOrDefaultAsync(m => m.Numint == registro.Numint, ct);
        // A non-null Fecanu marks the source voucher as annulled, so nothing may be invoiced
        // against it.
        if (cab == null || cab.Fecanu is { })
            return "El comprobante del pedido ya no está vigente en el ERP.";

        List<string> reglasComp = await TiendanubeFacturacion.ReglasAsync(bd, ct);
        // Without a rule from the source voucher type to the invoice type, the invoice would not
        // settle the order, so it is refused.
        if (!TiendanubeFacturacion.HayRegla(reglasComp, cab.Compro, reglas.ComprobanteFactura))
            return $"Falta la regla {cab.Compro.Trim()}→{reglas.ComprobanteFactura} entre comprobantes: sin ella la factura no da por cumplido el pedido.";
        string comp = reglas.ComprobanteFactura!;
        ComprobanteConfigDTO config = await _config.GetConfigComprobanteContableAsync(alias, comp);
        // Eshijo != true keeps rows where it is null as well as false. Sorting by Orden and then
        // Numint gives a stable order, which is then renumbered.
        List<DetmovnoconartModel> renglones = await bd.Detmovnoconart.AsNoTracking()
            .Where(d => d.Numero == registro.Numint && d.Eshijo != true)
            .OrderBy(d => d.Orden).ThenBy(d => d.Numint).ToListAsync(ct);
        if (renglones.Count == 0)
            return "El pedido no tiene renglones en el ERP.";
        bool discrimina = await TiendanubeFacturacion.DiscriminaAsync(bd, cab.Ctacte, ct);
        List<string> codigos = renglones.Select(d => d.Codart.Trim()).Distinct().ToList();
        var muestra = await bd.Articulos.AsNoTracking().Where(a => codigos.Contains(a.Codigo))
            .Select(a => new { a.Codigo, a.Muestk }).ToListAsync(ct);
        // Lookup is by trimmed code and ignores case; an article code missing from Articulos
        // yields false from GetValueOrDefault, so it moves no stock.
        var mueve = muestra.ToDictionary(a => a.Codigo.Trim(), a => a.Muestk == true, StringComparer.OrdinalIgnoreCase);
        // Lines are renumbered 1, 2, 3… in sorted order. Null amounts become zero, and a location
        // or presentation that is not positive falls back to 1.
        var detalles = renglones.Select((d, j) => new GrabarVenComLineaDTO
        {
            Orden = (short)(j + 1),
            Codart = d.Codart.Trim(),
            Descri = d.Descri,
            Cantid = d.Cantid ?? 0m,
            Preuni = d.Preuni ?? 0m,
            Iva = d.Iva ?? 0m,
            Descue = d.Descue ?? 0m,
            Strdes = d.Strdes,
            Lispre = d.Lispre,
            Cosrep = d.Cosrep ?? 0m,
            Impint = d.Impint ?? 0m,
            Ubicar = d.Ubicar > 0 ? d.Ubicar : 1,
            Presen = d.Presen is > 0 ? d.Presen.Value : 1m,
            Cencos = d.Cencos,
            DiscriminaIva = discrimina,
            MueveStock = mueve.GetValueOrDefault(d.Codart.Trim()),
            Serie = null,
        }).ToList();
        (short talonario, string? letra, string? errorT) =
            await TalonarioAsync(bd, comp, config, cab.Ctacte, ct);
        if (errorT != null)
            return errorT;

        // The idempotency key is derived only from the order id, so the same order always produces
        // the same key. Forpag 2 is the current-account start, which is switched to 1 further down
        // when a cash payment fits. detalles[0] is safe because empty orders returned earlier.
        var request = new GrabarVenComRequest
        {
            CodigoComprobante = comp,
            IdempotencyKey = $"tiendanube-factura-{pedidoId}",
            Cabecera = new GrabarVenComCabeceraDTO
            {
                Cuenta = cab.Ctacte,
                Fecha = DateTime.Today,
                Moneda = 1,
                Tasa = 1m,
                Lispre = cab.Lispre > 0 ? cab.Lispre : (short)1,
                Vendedor = cab.Vended,
                Deposito = config.DepositoXDef > 0 ? (short)config.DepositoXDef : cab.Deposi,
                DepositoAsiento = config.DepositoXDef > 0 ? (short)config.DepositoXDef : cab.Deposi,
                Cencos = detalles[0].Cencos,
                Forpag = 2,
                Obsolmedorn = $"Pedido de Tiendanube #{registro.Numero} ({cab.Compro.Trim()} {cab.Nrocom?.Trim()})",
                Talonario = talonario,
                TalonarioLetra = letra,
                Pordes = cab.Pordes ?? 0,
                Strdes = cab.Strdes,
                NombreConsumidorFinal = string.IsNullOrWhiteSpace(cab.Titula) ? null : cab.Titula.Trim(),
            },
            Lineas = detalles,
        };

        decimal? cobradoTienda = orden == null ? null : TiendanubeMapa.Numero(orden["total"]);
        // The adjusted total is used when AjustarAlCobradoAsync returns one; otherwise the ERP
        // voucher total is used, and zero if that is null too.
        decimal total = await AjustarAlCobradoAsync(request, reglas, cobradoTienda) ?? cab.Total ?? 0m;
        bool pagado = orden != null && TiendanubeApp.Texto(orden["payment_status"]) == "paid";
        bool contado = false;
        string? porQueNoContado = null;

        // A card coupon is only looked up for orders the store reports as paid.
        var cupon = pagado
            ? await TiendanubeFacturacion.CuponAsync(bd, reglas, orden!, registro, total, ct)
            : null;
        int turnoCaja = 0;
        // FormaPagoFactura 1 makes cash mandatory and 2 forces current account; any other value
        // tries cash and quietly falls back.
        bool obligaContado = reglas.FormaPagoFactura == 1;
        if (pagado && reglas.FormaPagoFactura == 2)
            porQueNoContado = "en Ajustes › Pedidos la factura está en cuenta corriente";
        else if (pagado)
        {
            if (cupon == null && reglas.CuentaBancariaCobro == null)
                porQueNoContado = "en Ajustes › Pedidos no hay una tarjeta ni una cuenta bancaria para lo que cobra la tienda";
            else if (reglas.CajaCobro is not { } cajaPago)
                porQueNoContado = "en Ajustes › Pedidos falta elegir la caja";
            else
            {
                // A turn of 0 means no open shift is available, which leaves turnoCaja at 0 and so
                // skips every cash branch below.
                turnoCaja = await _cobros.ObtenerTurnoCajaAbiertaAsync(cajaPago);
                if (turnoCaja == 0)
                    porQueNoContado = $"la caja {cajaPago} no tenía un turno abierto en ese momento (o el usuario que conectó la tienda no la puede usar)";
            }
        }

        // turnoCaja is only positive inside the paid branch. A non-null medios therefore implies
        // pagado, and that implies orden is not null, which is why orden! is used below.
        var medios = turnoCaja > 0
            ? await ComprobantesContablesService.ObtenerMediosContadoVentaAsync(bd, comp, config)
            : null;
        // A card is preferred over a transfer when both are set up. The coupon amount is computed
        // after Forpag and TurnoCaja are switched, so it matches the total the sale will compute.
        if (cupon != null && medios?.AdmiteTarjetas == true)
        {
            contado = true;
            request.Cabecera.Forpag = 1;
            request.Cabecera.TurnoCaja = turnoCaja;
            cupon.Monto = await _ventas.CalcularTotalVentaAsync(request) ?? total;
            request.CuponesTarjeta = [cupon];
        }
        else if (reglas.CuentaBancariaCobro is { } banco
            && medios?.AdmiteTransferencias == true)
        {
            // The coupon is dropped so that the transfer alone carries the payment.
            cupon = null;
            contado = true;
            request.Cabecera.Forpag = 1;
            request.Cabecera.TurnoCaja = turnoCaja;
            decimal totalPrecalculado = await _ventas.CalcularTotalVentaAsync(request) ?? total;
            request.Transferencias =
            [
                new TransferenciaLineaDTO
                {
                    NumeroCuentaBanco = banco,
                    Fecha = TiendanubePedidosErp.Fecha(orden!["paid_at"])?.Date ?? DateTime.Today,
                    Monto = totalPrecalculado,
                    Pesos = totalPrecalculado,
                    Obsolmedorn = $"Tiendanube #{registro.Numero}",
                },
            ];
        }
        else if (medios != null)
        {
            // The voucher type does not accept the chosen cash method, so the reason is recorded
            // and the sale stays on current account.
            porQueNoContado =
                $"{comp} no admite cobrarse de contado con {(cupon != null ? "tarjeta" : "transferencia")}";
        }
        // With cash mandatory, the order is refused instead of being saved on current account. An
        // unpaid order is not affected by this check.
        if (pagado && obligaContado && !contado)
            return $"tiene que salir de contado y {porQueNoContado}. Resolvelo y tocá Facturar.";

        GrabarVenComResponse venta = await _ventas.GrabarComprobanteVentaAsync(request);
        // Only a payment-tab error triggers a retry on current account. The key gets a suffix so
        // that the retry is not taken as a repeat of the cash attempt.
        if (!venta.Success && contado
            && venta.ErroresCampos.FirstOrDefault(e => e.Tab == "pago") is { } errorPago)
        {
            if (obligaContado)
                return $"tiene que salir de contado y el cobro no cerró contra el total de la factura ({errorPago.Mensaje}). Avisá a soporte.";
            porQueNoContado = $"el cobro no cerró contra el total de la factura ({errorPago.Mensaje})";
            contado = false;
            request.Cabecera.Forpag = 2;
            request.Cabecera.TurnoCaja = 0;
            request.Transferencias = null;
            request.CuponesTarjeta = null;
            request.IdempotencyKey = $"tiendanube-factura-{pedidoId}-ctacte";
            venta = await _ventas.GrabarComprobanteVentaAsync(request);
        }

        // Messages are chosen in this order: an authorised CAE that was not saved, an uncertain
        // result, the error detail, the first validation message, the first field message, and
        // finally a generic text.
        if (!venta.Success || venta.NumeroAsiento <= 0)
            return venta.CaeAutorizadoSinGrabar
                ? "ARCA autorizó el CAE pero la factura no se pudo grabar: no la hagas a mano todavía, avisá a soporte."
                : venta.ResultadoIncierto
                    ? "Se cortó la conexión al grabar la factura y no se sabe si quedó: fijate en la consulta de comprobantes antes de repetir."
                    : venta.Error?.Detail ?? venta.ErroresValidacion.FirstOrDefault()
                      ?? venta.ErroresCampos.FirstOrDefault()?.Mensaje ?? "El ERP no aceptó la factura.";

        registro.FacturaAsiento = venta.NumeroAsiento;
        // A null letter leaves a double space, which the Replace collapses; for example "FA  0001"
        // becomes "FA 0001".
        registro.Factura = $"{comp} {letra} {TiendanubeVistaErp.Nrocom(venta.Nrocom)}".Replace("  ", " ").Trim();
        registro.FacturaContado = contado;
        registro.Estado = TiendanubePedidoEnErp.Facturado;
        registro.Problema = registro.QueHacer = null;
        // The record is saved before any receipt is attempted, so a receipt failure cannot lose
        // the invoice reference.
        await _pedidos.GuardarAsync(alias, registro, ct);

        bool cuponCargado = contado && request.CuponesTarjeta is { Count: > 0 };
        // A separate receipt for the invoice total is attempted only for paid orders that did not
        // go out as cash, when a card coupon or a bank account is set and a receipt voucher type
        // is chosen.
        string? cobroError = !contado && pagado
            && (cupon != null || reglas.CuentaBancariaCobro != null)
            && !string.IsNullOrWhiteSpace(reglas.ComprobanteCobro)
                ? await CobrarAsync(alias, reglas, reglas.ComprobanteCobro,
                    reglas.CuentaBancariaCobro, cupon, registro, comp, cab.Ctacte,
                    venta.Total, TiendanubePedidosErp.Fecha(orden!["paid_at"])?.Date ?? DateTime.Today, ct)
                : null;
        // The order counts as uncollected when it was paid in the store, the sale did not go out
        // as cash, and Recibo is still null after the receipt attempt.
        bool sinCobrar = pagado && !contado && registro.Recibo == null;
        // The result is marked Parcial above a 1.00 difference, but the text shows any difference
        // from 0.01. For example, 1000.50 invoiced against 1000 charged shows 0.50 yet stays Ok.
        decimal diferencia = cobradoTienda is { } cobrado
            ? venta.Total - cobrado : 0m;
        _actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Salida,
            Resultado = sinCobrar || Math.Abs(diferencia) > 1m ? TiendanubeResultado.Parcial : TiendanubeResultado.Ok,
            Que = $"Pedido #{registro.Numero} facturado",
            Detalle = $"{registro.Factura}{(venta.Cae is { Length: > 0 } cae ? $" (CAE {cae})" : string.Empty)}, "
                + $"{(cuponCargado ? "de contado con el cupón de la tarjeta" : contado
                    ? "de contado con la transferencia de la tienda" : registro.Recibo != null ? $"cobrada con {registro.Recibo}" : "en cuenta corriente")}: "
                + $"{TiendanubeVistaErp.Pesos(venta.Total)}."
                + (sinCobrar && porQueNoContado != null ? $" No salió de contado porque {porQueNoContado}." : string.Empty)
                + (cobroError != null ? $" El cobro no se pudo registrar: {cobroError}" : string.Empty)
                + (Math.Abs(diferencia) >= 0.01m ? $" La tienda cobró {TiendanubeVistaErp.Pesos(cobradoTienda!.Value)}: {TiendanubeVistaErp.Pesos(Math.Abs(diferencia))} de diferencia." : string.Empty),
            QueHacer = sinCobrar ? "Resolvé el motivo y registrá el cobro desde el pedido (Registrar el cobro): hace falta un comprobante elegido en «Recibo», en Ajustes › Pedidos." : null,
            Evento = "order/factura",
            Recurso = pedidoId.ToString(CultureInfo.InvariantCulture),
        });
        // The invoice reference is written back to the order in the store.
        await TiendanubeFacturacion.AnotarEnLaTiendaAsync(api, pedidoId, TiendanubeFacturacion.Anotacion(registro), ct);
        // When the record has no holder name, the first entry of the account's Mail field that
        // contains "@" is used, splitting on ';', ',' or space. Otherwise, or when no entry is
        // found, the store's contact email is used.
        if (reglas.MandarFacturaPorMail && orden != null
            && ((string.IsNullOrWhiteSpace(cab.Titula) ? (await bd.Cuentas.AsNoTracking()
                .Where(c => c.Numint == cab.Ctacte).Select(c => c.Mail).FirstOrDefaultAsync(ct))
                    ?.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(m => m.Contains('@'))
                : null) ?? TiendanubeApp.Texto(orden["contact_email"]))
                is { Length: > 0 } correo)
            await MandarPdfAsync(alias, conexion, registro, correo.Trim(), ct);
        // Null signals success; every other return is a message meant for the user.
        return null;
    }
}
