/*
 * Records a credit note in the ERP for a cancelled Tiendanube order that was already invoiced,
 * built from the article lines of the invoice's accounting entry. The flow reads the stored order
 * record, checks it, and loads the invoice header and lines. It then works out prices, taxes and
 * stock flags, picks the numbering series, and sends the request to the sales service. On success
 * it updates the order record, logs the activity and annotates the order in the store. The method
 * returns null when done or when there is nothing left to do; otherwise it returns a message for
 * the user.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

public sealed partial class TiendanubeFacturacion
{
    /// <summary>
    /// El pedido facturado se canceló en la tienda: se graba en el ERP la nota de crédito con los
    /// renglones de artículos de la factura. Si el pedido tiene ajustes pendientes, se ajusta en su lugar.
    /// </summary>
    public async Task<string?> AnularConNotaDeCreditoAsync(
        string alias,
        long pedidoId,
        TiendanubeReglasDTO reglas,
        TiendanubeConexion conexion,
        CancellationToken ct)
    {
        var registro = _pedidos.Leer(alias, pedidoId);
        // A missing record or a non-positive invoice entry number means there is no invoice to
        // reverse.
        if (registro is null || registro.FacturaAsiento <= 0)
        {
            return "El pedido no está facturado.";
        }

        // Ya tiene nota de crédito: no hay nada más que hacer.
        if (registro.NotaCreditoAsiento > 0)
        {
            // A repeated call after success ends here with null, as if it had succeeded, so a
            // second credit note is never attempted.
            return null;
        }

        if (string.IsNullOrWhiteSpace(reglas.ComprobanteNotaCredito))
        {
            return "Falta elegir el comprobante de la nota de crédito en Ajustes › Pedidos y facturas.";
        }

        // When the order has pending adjustments, the adjustment routine replaces the whole
        // credit-note path, and its result is returned unchanged.
        if (registro.Ajustes.Count > 0)
        {
            return await AjustarFacturaAsync(alias, conexion, reglas, pedidoId, "cancelación", true, ct);
        }

        // Los renglones de artículos del asiento de la factura.
        await using var db = _dbFactory.CreateDbContext(alias);

        var asiento = await db.Movcontables.AsNoTracking()
            .FirstOrDefaultAsync(m => m.Asient == registro.FacturaAsiento, ct);
        // A voiding date on the invoice entry means the invoice was already voided in the ERP.
        if (asiento is null || asiento.Fecanu is not null)
        {
            return "La factura ya no está vigente en el ERP.";
        }

        // The null-forgiving operator is backed by the blank check above.
        var comprobanteNC = reglas.ComprobanteNotaCredito!;
        var configuracion = await _config.GetConfigComprobanteContableAsync(alias, comprobanteNC);

        // Keeps only top-level rows with an article code (Eshijo null counts as top-level), sorted
        // by line number so the note follows the invoice's line order.
        var detalles = await db.Detmovcontables.AsNoTracking()
            .Where(d => d.Asient == registro.FacturaAsiento && d.Eshijo != true && d.Codart != "")
            .OrderBy(d => d.Reglon)
            .ToListAsync(ct);
        if (detalles.Count == 0)
        {
            return "La factura no tiene renglones de artículos.";
        }

        var titular = LecturaVentaGrabadaHelper.Titular(asiento);
        // If the holder is missing from the returned map, GetValueOrDefault gives false, so VAT is
        // treated as not itemised.
        var discrimina = (await LecturaVentaGrabadaHelper.DiscriminaIvaAsync(db, [titular])).GetValueOrDefault(titular);
        var lectura = LecturaVentaGrabadaHelper.Armar(asiento, detalles, discrimina);

        var codigos = detalles.Select(d => d.Codart.Trim()).Distinct().ToList();
        // The map is keyed by trimmed code and ignores case. Articles missing from it get false in
        // LineaDeNota, so those lines do not move stock.
        var mueve = (await db.Articulos.AsNoTracking().Where(a => codigos.Contains(a.Codigo))
                .Select(a => new { a.Codigo, a.Muestk })
                .ToListAsync(ct))
            .ToDictionary(a => a.Codigo.Trim(), a => a.Muestk ?? false, StringComparer.OrdinalIgnoreCase);

        // El talonario de la nota para la cuenta de la factura.
        var (lj, letra, errorTalonario) = await TalonarioAsync(db, comprobanteNC, configuracion, asiento.Ctacte, ct);
        // Any series error stops the process before anything is written.
        if (errorTalonario is not null)
        {
            return errorTalonario;
        }

        // The deposit is the configured default when it is positive, otherwise the first line's
        // deposit. Line order comes from the position in the sorted list, so a 3-line invoice
        // yields orders 1, 2 and 3 even if the stored line numbers have gaps.
        var requerido = new GrabarVenComRequest
        {
            CodigoComprobante = comprobanteNC,
            // Una por pedido: si Tiendanube avisa dos veces de la misma devolucion no nos duplica la
            // nota de credito.
            IdempotencyKey = $"tiendanube-nc-{pedidoId}",
            Cabecera = new GrabarVenComCabeceraDTO
            {
                Cuenta = asiento.Ctacte,
                Fecha = DateTime.Today,
                Moneda = 1,
                Tasa = 1,
                Lispre = asiento.Lispre > 0 ? asiento.Lispre : (short)1,
                Vendedor = 1,
                Deposito = configuracion.DepositoXDef > 0 ? (short)configuracion.DepositoXDef : detalles[0].Deposi,
                DepositoAsiento = configuracion.DepositoXDef > 0 ? (short)configuracion.DepositoXDef : detalles[0].Deposi,
                Forpag = 2,
                Obsolmedorn = $"Pedido de Tiendanube #{registro.Numero} cancelado ({registro.Factura})",
                Talonario = lj,
                TalonarioLetra = letra!,
                Pordes = asiento.Pordes ?? 0,
                Strdes = asiento.Strdes,
                NombreConsumidorFinal = string.IsNullOrWhiteSpace(asiento.Titula) ? null : asiento.Titula.Trim(),
            },
            Lineas = detalles.Select((d, renglon) => LineaDeNota(d, renglon, lectura, mueve, discrimina)).ToList(),
            // Si la factura esta cobrada, el credito queda a favor del cliente.
            Aplicaciones = Cobrada(registro)
                ? new List<VenComAplicacionDTO>()
                : new List<VenComAplicacionDTO>
                {
                    new()
                    {
                        // Applied only when the invoice is unpaid, and for the full invoice total.
                        AsientoDestino = registro.FacturaAsiento,
                        Monto = asiento.Total,
                    },
                },
        };

        var grabado = await _ventas.GrabarComprobanteVentaAsync(requerido);

        if (!grabado.Success || grabado.NumeroAsiento <= 0)
        {
            // A CAE that was authorised but not saved gets its own warning. Otherwise the first
            // message available is used, in this order: error detail, first validation error,
            // first field error, then a generic text.
            var error = grabado.CaeAutorizadoSinGrabar
                ? "ARCA autorizó el CAE pero la nota de crédito no se pudo grabar: no la hagas a mano todavía, avisá a soporte."
                : grabado.Error?.Detail
                  ?? grabado.ErroresValidacion.FirstOrDefault()
                  ?? grabado.ErroresCampos.FirstOrDefault()?.Mensaje
                  ?? "El ERP no aceptó la nota de crédito.";
            return error;
        }

        registro.NotaCreditoAsiento = grabado.NumeroAsiento;
        // With comprobante "NC", an empty letter and number N, the text would contain two spaces.
        // Replace turns that into "NC N", and Trim strips spaces left at the ends by empty parts.
        registro.NotaCredito = $"{comprobanteNC} {letra} {TiendanubeVistaErp.Nrocom(grabado.Nrocom)}"
            .Replace("  ", " ").Trim();
        registro.Estado = TiendanubePedidoEnErp.Anulado;
        registro.Problema = null;
        registro.QueHacer = null;
        // The record is saved only after the ERP accepted the note, so a failure above leaves
        // NotaCreditoAsiento at zero and a later call retries.
        await _pedidos.GuardarAsync(alias, registro, ct);

        _actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Salida,
            Resultado = TiendanubeResultado.Ok,
            Que = $"Pedido #{registro.Numero}: nota de crédito",
            Detalle = $"{registro.NotaCredito} por {TiendanubeVistaErp.Pesos(grabado.Total)}"
                      + (Cobrada(registro)
                          ? ": la factura estaba cobrada, queda a favor del cliente (la plata se devuelve por la tienda)."
                          : ", aplicada a la factura."),
            Evento = "order/nota-credito",
            Recurso = pedidoId.ToString(CultureInfo.InvariantCulture),
        });

        var api = _app.Api(conexion.TiendaId, conexion.Token);
        // The store is annotated only after the record is saved and the activity is logged.
        await AnotarEnLaTiendaAsync(api, pedidoId, Anotacion(registro), ct);

        return null;
    }

    /// <summary>
    /// El renglón de la nota de crédito que devuelve el renglón <paramref name="renglon"/> de la factura tal como se grabó:
    /// el precio que se ve en pantalla, su IVA, descuento e impuesto interno.
    /// </summary>
    private static GrabarVenComLineaDTO LineaDeNota(DetmovcontablesModel d, int renglon, LecturaVentaGrabadaHelper.Lectura lectura,
        Dictionary<string, bool> mueve, bool discrimina) => new()
    {
        Orden = (short)(renglon + 1),
        Codart = d.Codart.Trim(),
        Descri = d.Descri,
        Cantid = d.Cantid,
        Preuni = lectura.PrecioPantalla(d),
        Iva = d.Iva ?? 0m,
        Descue = d.Descue ?? 0m,
        Strdes = d.Strdes,
        Lispre = d.Lispre > 0 ? d.Lispre : (short)1,
        Cosrep = d.Cosrep ?? 0m,
        Impint = lectura.Impint(d),
        Ubicar = d.Ubicar > 0 ? d.Ubicar : 1,
        Presen = d.Presen is > 0 ? d.Presen.Value : 1m,
        DiscriminaIva = discrimina,
        MueveStock = mueve.GetValueOrDefault(d.Codart.Trim()),
    };
}
