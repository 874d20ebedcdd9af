using System.Collections.Concurrent;

using QuataTia.DTOs.MercadoLibre;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using SabioAPI.Services.Domain;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>Lo que pasa con una venta una vez que ya se sabe qué es.</summary>
public sealed class MercadoLibreVentasFlujo
{
    public enum Paso
    {
        /// <summary>Según la regla de la cuenta (los procesos automáticos).</summary>
        Segun,
        /// <summary>Solo entrarla como pedido de venta.</summary>
        Entrar,
        /// <summary>Solo facturarla.</summary>
        Facturar,
        /// <summary>Solo subir la factura a Mercado Libre.</summary>
        Subir,
        /// <summary>
        /// Hacer la nota de crédito de una devolución ya recibida, de un
        /// reintegro o de una venta cancelada.
        /// </summary>
        NotaCredito
    }

    /// <summary>
    /// One semaphore per company alias, shared by every instance, so only one sale per company is
    /// worked at a time. The key ignores case, so aliases differing only in case share a turn.
    /// Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Turnos
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Factura +1 MB no la acepta Mercado Libre.</summary>
    private const int TopeFactura = 1024 * 1024;

    private ISabioDbContextFactory _dbFactory;
    private MercadoLibreConexiones _conexiones;
    private MercadoLibreMapa _mapa;
    private MercadoLibreVentasMapa _ventas;
    private MercadoLibreOperador _operador;
    private MercadoLibreActividad _actividad;
    private IReportesConDbContextService _reportes;

    public MercadoLibreVentasFlujo(
        ISabioDbContextFactory dbFactory,
        MercadoLibreConexiones conexiones,
        MercadoLibreMapa mapa,
        MercadoLibreVentasMapa ventas,
        MercadoLibreOperador operador,
        MercadoLibreActividad actividad,
        IReportesConDbContextService reportes)
    {
        _dbFactory = dbFactory;
        _conexiones = conexiones;
        _mapa = mapa;
        _ventas = ventas;
        _operador = operador;
        _actividad = actividad;
        _reportes = reportes;
    }

    /// <summary>
    /// Le dice a cada renglón cuál es el codart que corresponde.
    /// </summary>
    /// <remarks>
    /// Primero el vínculo de la variante, después el de la publicación y, si
    /// no hay ninguno, el del producto cargado con el SKU del renglón.
    /// </remarks>
    public async Task CompletarArticulosAsync(string alias, long vendedor, MercadoLibreVentaDTO venta, CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var vinculos = await MercadoLibreVinculos.ResolverAsync(db, _mapa.Leer(alias, vendedor), ct);

        var skus = venta.Renglones.Select(r => r.Sku)
            .OfType<string>()
            .Select(s => s.Trim())
            .Where(s => s.Length > 0 && s.Length <= 20)
            .ToList();

        var slab = skus.Count == 0
            ? new Dictionary<string, string>()
            : await MercadoLibreVinculos.ExistentesAsync(db, skus, ct);

        foreach (var renglon in venta.Renglones)
        {
            renglon.Codart = (renglon.VarianteId is { } variante
                                  ? vinculos.PorVariante.GetValueOrDefault(MercadoLibreVinculosCuenta.Clave(renglon.ItemId, variante))
                                  : null)
                             ?? vinculos.PorItem.GetValueOrDefault(renglon.ItemId).Item1
                             ?? (renglon.Sku is { } sku && slab.TryGetValue(sku.Trim(), out var cod) ? cod : null);
        }
    }

    /// <summary>
    /// Hace o completa lo que corresponde con una venta ya leída.
    /// </summary>
    public async Task<List<string>> ProcesarAsync(
        string alias, MercadoLibreVentaDTO venta, MercadoLibreApi api,
        MercadoLibreConexion conexion, Paso paso, CancellationToken ct = default)
    {
        // Public entry points take the turn and the private *SinTurno methods assume it is held.
        // ProcesarAsync calls those directly, because SemaphoreSlim is not reentrant and taking
        // the turn again would deadlock.
        var turno = Turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
        await turno.WaitAsync(ct);
        try
        {
            // The stored copy is re-read after saving, so this pass works from the state left by
            // earlier passes (order, invoice, receipt numbers) and not only from what was just
            // fetched.
            _ventas.Guardar(alias, venta);
            venta = _ventas.Venta(alias, venta.Id) ?? venta;

            // Con el turno ya tomado: la otra pasada pudo haber cambiado las
            // reglas mientras esta esperaba.
            var reglasJson = await _conexiones.LeerReglasAsync(alias, ct);
            var reglas = MercadoLibreVinculos.Reglas(reglasJson);
            var hecho = new List<string>();

            // La devolución recibida y los reintegros de los reclamos se
            // procesan antes de mirar si la venta está cancelada.
            if (paso == Paso.NotaCredito && venta.Estado != "cancelled")
            {
                // Only a return with the goods delivered and not yet processed gets a credit note
                // here. Other return states fall through to the normal flow.
                if (venta.Devolucion is { Estado: "delivered", Procesada: false })
                {
                    hecho.Add(await DevolucionSinTurnoAsync(alias, venta, conexion, null, ct));
                }

                // Los reintegros de los reclamos anteriores, cada uno con su
                // reclamo de origen para no duplicar.
                foreach (var anterior in venta.Anteriores.Where(a => a.Reintegro.HasValue && !a.Procesada).ToList())
                {
                    hecho.Add(await ReintegroSinTurnoAsync(alias, venta, anterior.ReclamoId, api, conexion, hacer: true, ct)
                              ?? "el reintegro ya estaba hecho");
                }

                // When a return or refund was handled, the pass ends here, so the credit-note step
                // never goes on to enter, invoice, or upload in the same pass. When nothing was
                // handled, the sale goes on through the usual steps.
                if (hecho.Count > 0)
                {
                    return hecho;
                }
            }

            // Una venta cancelada: lo que ya se había grabado se deshace, porque
            // la venta no se concretó y el ERP no puede quedar diciendo que sí.
            if (venta.Estado == "cancelled")
            {
                // An order entered but not invoiced is voided. The sale keeps its Problema if
                // voiding fails, so it shows up again on the next pass.
                if (venta.PedidoNumint is > 0 && venta.FacturaAsiento is null)
                {
                    var error = await _operador.ComoUsuarioAsync(alias, conexion.UsuarioId,
                        sp => sp.GetRequiredService<MercadoLibreVentasErp>().AnularPedidoAsync(alias, venta, ct), ct);
                    hecho.Add(error is null
                        ? $"se anuló el pedido {venta.Pedido}"
                        : $"no se pudo anular el pedido {venta.Pedido}: {error}");
                    if (error is null)
                    {
                        _ventas.Cambiar(alias, venta.Id, v => { v.Problema = null; });
                    }

                    return hecho;
                }

                // Only an invoiced sale without its own credit note gets here. A cancelled sale
                // with neither order nor invoice, or with a credit note already made, returns with
                // no work done.
                if (venta.FacturaAsiento is { } && venta.NotaCreditoAsiento is null)
                {
                    // Credit notes already made for returns or refunds block a full credit note,
                    // so the same amount is never credited twice.
                    var yaEnteraAcreditada = venta.Devolucion?.NotaCreditoAsiento is > 0
                                             || venta.Anteriores.Any(a => a.NotaCreditoAsiento is > 0);

                    if (yaEnteraAcreditada)
                    {
                        // Ya hay notas de crédito por devoluciones o reintegros:
                        // no se hace otra. Se mira si entre todas cubren el total;
                        // si no, queda el aviso para revisarla.
                        var devoluciones = (venta.Devolucion is not null ? venta.Anteriores.Append(venta.Devolucion) : venta.Anteriores)
                            .Where(d => d.NotaCreditoAsiento is > 0).ToList();
                        // Counts as fully refunded only when every credited return carries a
                        // refund amount and together they reach the total. For example, refunds of
                        // 600 and 400 on a total of 1000 pass. A return without an amount fails
                        // the check, even if the amounts sum past the total.
                        var enteraReintegrada = devoluciones.All(d => d.Reintegro is not null)
                                               && devoluciones.Sum(d => d.Reintegro!.Value) >= venta.Total;

                        hecho.Add(enteraReintegrada
                            ? "ya tenía la nota de crédito del reintegro"
                            : "ya tenía notas de crédito por devoluciones o reintegros: no se hace otra");
                        // An earlier Problema is kept rather than overwritten. It is cleared only
                        // when the sale is fully refunded.
                        _ventas.Cambiar(alias, venta.Id, v => v.Problema = enteraReintegrada
                            ? null
                            : v.Problema ?? $"Cancelada con la factura {v.Factura} y notas de crédito por devoluciones: revisá si quedó algo sin acreditar.");
                    }
                    else if ((reglas.NotaCreditoAlCancelar || paso == Paso.NotaCredito)
                             && !string.IsNullOrWhiteSpace(reglas.ComprobanteNotaCredito))
                    {
                        // Cancelada con la mercadería en el comprador (hay un
                        // reclamo y no hay devolución): esta nota de crédito no
                        // reingresa stock.
                        var sinStock = venta.ConReclamo && venta.Devolucion is null;
                        // The ERP work runs in a scope as the connection's user, so the documents
                        // carry that user.
                        var nota = await _operador.ComoUsuarioAsync(alias, conexion.UsuarioId,
                            sp => sp.GetRequiredService<MercadoLibreVentasErp>()
                                .NotaCreditoAsync(alias, venta, reglas, ct, null, !sinStock, null,
                                    sinStock ? "reintegro del reclamo sin devolución" : null), ct);

                        // Success is judged by a positive Id, not by Problema being null.
                        if (nota.Id is > 0)
                        {
                            hecho.Add($"se hizo la nota de crédito {nota.Comprobante}{(nota.Cae is null ? "" : " con CAE")}"
                                      + (sinStock ? " (sin stock: el producto quedó con el comprador)" : ""));
                            _ventas.Cambiar(alias, venta.Id, v =>
                            {
                                v.NotaCredito = nota.Comprobante;
                                v.NotaCreditoAsiento = nota.Id;
                                v.Problema = null;
                            });
                        }
                        else
                        {
                            hecho.Add($"no se pudo hacer la nota de crédito: {nota.Problema}");
                            _ventas.Cambiar(alias, venta.Id, v =>
                                v.Problema = $"Cancelada con la factura {v.Factura}; la nota de crédito no salió: {nota.Problema}");
                        }
                    }
                    else
                    {
                        hecho.Add($"tenía la factura {venta.Factura}: hay que hacer la nota de crédito");
                        _ventas.Cambiar(alias, venta.Id, v => v.Problema =
                            $"Cancelada con la factura {v.Factura}: hacé la nota de crédito.");
                    }
                }

                return hecho;
            }

            // Invoicing by hand also allows entering first, so one Facturar pass can enter and
            // invoice a paid sale that was never entered.
            var entrar = paso == Paso.Entrar || paso == Paso.Facturar
                || (paso == Paso.Segun && reglas.EntrarVentas);
            if (venta.Estado == "paid" && venta.PedidoNumint is null && entrar)
            {
                var entrado = await _operador.ComoUsuarioAsync(alias, conexion.UsuarioId,
                    sp => sp.GetRequiredService<MercadoLibreVentasErp>().EntrarAsync(alias, venta, reglas, ct), ct);
                // Problema is overwritten with this step's result, so a successful entry clears an
                // old problem.
                _ventas.Cambiar(alias, venta.Id, v =>
                {
                    v.Pedido = entrado.Comprobante;
                    v.PedidoNumint = entrado.Id;
                    v.Problema = entrado.Problema;
                });
                venta = _ventas.Venta(alias, venta.Id) ?? venta;
                hecho.Add(entrado.Problema is null ? $"entró como {entrado.Comprobante}" : $"no entró al ERP: {entrado.Problema}");
            }

            // Despachada o entregada, o sin envío.
            bool deEnvio = venta.EstadoEnvio is "shipped" or "delivered"
                           || venta.EnvioId is null;

            // Se factura al pagar o al despachar, según la regla.
            var facturarAhora = paso == Paso.Facturar
                || (paso == Paso.Segun && reglas.Facturar == "al-pagar")
                || (paso == Paso.Segun && reglas.Facturar == "al-despachar" && deEnvio);

            // La Factura A no se hace sola: queda para que el operador la
            // confirme, y el aviso se da una sola vez.
            if (facturarAhora && paso == Paso.Segun && venta.Fiscal?.Letra == "A"
                && venta.FacturaAsiento is null && venta.Estado == "paid"
                && venta.PedidoNumint is > 0)
            {
                facturarAhora = false;
                if (!venta.FacturaAConfirmar)
                {
                    _ventas.Cambiar(alias, venta.Id, v => v.FacturaAConfirmar = true);
                    hecho.Add($"le corresponde Factura A ({venta.Fiscal!.Nombre}, CUIT {venta.Fiscal.Documento}): queda para confirmar");
                }
            }

            // True cuando esta misma pasada la facturó: el cobro se intenta en
            // el acto.
            var recienTrabada = false;
            // A sale only reaches this point with an order, so invoicing never happens without a
            // prior entry. It also needs an invoice voucher type in the rules.
            if (venta.Estado == "paid" && venta.PedidoNumint is > 0 && venta.FacturaAsiento is null && facturarAhora
                && !string.IsNullOrWhiteSpace(reglas.ComprobanteFactura))
            {
                var grabado = await _operador.ComoUsuarioAsync(alias, conexion.UsuarioId,
                    sp => sp.GetRequiredService<MercadoLibreVentasErp>().FacturarAsync(alias, venta, reglas, ct), ct);
                _ventas.Cambiar(alias, venta.Id, v =>
                {
                    // The null-coalescing keeps existing values when the call fails.
                    // FacturaAConfirmar is cleared only once an invoice exists.
                    v.Factura = grabado.Comprobante ?? v.Factura;
                    v.FacturaAsiento = grabado.Id ?? v.FacturaAsiento;
                    v.Problema = grabado.Problema;
                    v.FacturaAConfirmar = grabado.Id is null && v.FacturaAConfirmar;
                });
                venta = _ventas.Venta(alias, venta.Id) ?? venta;
                recienTrabada = grabado.Id is not null;
                hecho.Add(grabado.Problema is null
                    ? $"se facturó con {grabado.Comprobante}{(grabado.Cae is null ? "" : $" (CAE {grabado.Cae})")}"
                    : $"no se facturó: {grabado.Problema}");
            }

            // El cobro de la factura es un paso aparte, pero dentro de la misma
            // pasada: se intenta al facturar (sola o a mano) mientras la venta
            // no tenga recibo ni nota de crédito.
            if (venta.Estado == "paid" && venta.FacturaAsiento is > 0 && venta.ReciboAsiento is null
                && venta.NotaCreditoAsiento is null
                && (recienTrabada || paso == Paso.Facturar))
            {
                var cobro = await _operador.ComoUsuarioAsync(alias, conexion.UsuarioId,
                    sp => sp.GetRequiredService<MercadoLibreVentasErp>().CobrarAsync(alias, venta, reglas, ct), ct);
                // A null result means nothing was attempted, and then neither state nor messages
                // change.
                if (cobro is not null)
                {
                    _ventas.Cambiar(alias, venta.Id, v =>
                    {
                        // A payment failure replaces Problema. A success clears Problema only when
                        // a pending payment was flagged, so the problem belonged to the payment.
                        // Any other problem is left as it was.
                        v.Problema = cobro.Problema is not null
                            ? $"Facturada en cuenta corriente; el cobro no se registró: {cobro.Problema}"
                            : v.CobroPendiente
                                ? null
                                : v.Problema;
                        v.Recibo = cobro.Comprobante ?? v.Recibo;
                        v.ReciboAsiento = cobro.Id ?? v.ReciboAsiento;
                        // Queda pendiente hasta que el cobro se registre.
                        v.CobroPendiente = cobro.Id is null;
                    });
                    venta = _ventas.Venta(alias, venta.Id) ?? venta;
                    hecho.Add(cobro.Problema is null ? $"cobrada con {cobro.Comprobante}" : $"no se registró el cobro: {cobro.Problema}");
                }
            }

            // La factura se sube a la venta de Mercado Libre.
            if (venta.FacturaAsiento is > 0 && !venta.FacturaSubida
                && (paso == Paso.Subir || reglas.SubirFactura))
            {
                var error = await SubirAsync(alias, venta, api, ct);
                if (error is null)
                {
                    _ventas.Cambiar(alias, venta.Id, v => v.FacturaSubida = true);
                }

                hecho.Add(error is null ? "la factura quedó en la venta de Mercado Libre" : $"no se subió la factura: {error}");
            }

            return hecho;
        }
        finally
        {
            turno.Release();
            // The live notice goes out even on failure or cancellation, after the turn is
            // released.
            _actividad.Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "ventas" });
        }
    }

    /// <summary>
    /// Hace lo que corresponde cuando Mercado Libre dice que la mercadería volvió.
    /// </summary>
    /// <remarks>
    /// Si la venta está facturada, se hace la nota de crédito de la devolución
    /// con las unidades devueltas; si solo se entró como pedido, se anula; si
    /// no entró al ERP, alcanza con marcar la devolución como procesada.
    /// </remarks>
    /// <returns>Un mensaje de lo hecho.</returns>
    public async Task<string?> DevolucionAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreConexion conexion, CancellationToken ct = default, bool? stock = null)
    {
        var turno = Turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
        await turno.WaitAsync(ct);
        try
        {
            return await DevolucionSinTurnoAsync(alias, venta, conexion, stock, ct);
        }
        finally
        {
            turno.Release();
            _actividad.Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "ventas" });
        }
    }

    private async Task<string?> DevolucionSinTurnoAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreConexion conexion,
        bool? stock, CancellationToken ct)
    {
        // The sale is re-read from the store, because the caller's copy may be stale once the turn
        // has been awaited.
        venta = _ventas.Venta(alias, venta.Id) ?? venta;
        var devolucion = venta.Devolucion;
        if (devolucion is null or { Procesada: true })
        {
            return "la devolución ya estaba hecha en el ERP";
        }

        var reglasJson = await _conexiones.LeerReglasAsync(alias, ct);
        var reglas = MercadoLibreVinculos.Reglas(reglasJson);
        if (venta.FacturaAsiento is > 0)
        {
            // Si la venta ya está cancelada con su nota de crédito, no se hace
            // otra.
            if (venta.Estado == "cancelled" && venta.NotaCreditoAsiento is > 0)
            {
                _ventas.Cambiar(alias, venta.Id, v => v.Devolucion!.Procesada = true);
                return $"la venta ya estaba anulada con la nota de crédito {venta.NotaCredito}";
            }

            var cantidades = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var unidad in devolucion.Unidades)
            {
                // El detalle trae la variante (si es un número) y el texto, la
                // cantidad devuelta.
                var variante = long.TryParse(unidad.Detalle, out var id) ? (long?)id : null;

                // Tries to match both item and variant first, then falls back to the first line of
                // the same item, so a variant that does not match still finds a line.
                var renglon = venta.Renglones.FirstOrDefault(r => r.ItemId == unidad.Clave
                                                                  && (variante is null || r.VarianteId == variante))
                              ?? venta.Renglones.FirstOrDefault(r => r.ItemId == unidad.Clave);
                var codart = renglon?.Codart;
                // Units without a mapped stock code or with an unreadable quantity are skipped.
                // When none remain, null is passed, which leaves the quantities to
                // NotaCreditoAsync.
                if (codart is null || !decimal.TryParse(unidad.Texto,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var cantidad))
                {
                    continue;
                }

                // Quantities for the same stock code add up. For example, 1 and 2 units of
                // variants mapped to one code give 3. The keys ignore case.
                cantidades[codart] = cantidades.GetValueOrDefault(codart) + cantidad;
            }

            // Lo que vuelve al depósito de Full no toca el stock del ERP; si no,
            // el stock vuelve según se indique o, si no se indica, salvo que la
            // revisión diga que llegó con falla.
            var aFull = devolucion.Destino == "warehouse";
            // An explicit stock value overrides the inspection result, but never for goods
            // returned to the Full warehouse.
            var vuelveStock = !aFull && (stock ?? devolucion.Revision != "falla");
            var nota = await _operador.ComoUsuarioAsync(alias, conexion.UsuarioId,
                sp => sp.GetRequiredService<MercadoLibreVentasErp>()
                    .NotaCreditoAsync(alias, venta, reglas, ct,
                                      cantidades.Count > 0 ? cantidades : null, vuelveStock,
                                      $"D{devolucion.ReclamoId}", $"devolución del reclamo {devolucion.ReclamoId}"), ct);

            // On failure the return stays unprocessed, so a later pass tries the credit note
            // again.
            if (nota.Id is null or <= 0)
            {
                _ventas.Cambiar(alias, venta.Id, v =>
                    v.Problema = $"Devolución recibida: no salió la nota de crédito: {nota.Problema}");
                return $"no se pudo hacer la nota de crédito de la devolución: {nota.Problema}";
            }

            _ventas.Cambiar(alias, venta.Id, v =>
            {
                v.Devolucion!.NotaCredito = nota.Comprobante;
                v.Devolucion.NotaCreditoAsiento = nota.Id;
                v.Devolucion.StockVolvio = vuelveStock;
                v.Devolucion.Procesada = true;
                v.Problema = null;
            });

            return $"se hizo la nota de crédito {nota.Comprobante}{(nota.Cae is null ? "" : " con CAE")}"
                   + (aFull ? " (volvió al depósito de Full: el stock del ERP no cambia)"
                      : vuelveStock ? " y el stock volvió" : " sin el stock (llegó con problemas)");
        }

        // Si la venta ya estaba entrada como pedido de venta, se anula: el ERP
        // no puede quedar mostrando una venta que se deshizo.
        if (venta.PedidoNumint is > 0)
        {
            var error = await _operador.ComoUsuarioAsync(alias, conexion.UsuarioId,
                sp => sp.GetRequiredService<MercadoLibreVentasErp>().AnularPedidoAsync(alias, venta, ct), ct);
            // When voiding fails, the return stays unprocessed so it can be retried.
            if (error is not null)
            {
                return $"no se pudo anular el pedido {venta.Pedido}: {error}";
            }

            _ventas.Cambiar(alias, venta.Id, v => v.Devolucion!.Procesada = true);
            return $"no estaba facturada: se anuló el pedido {venta.Pedido}";
        }

        _ventas.Cambiar(alias, venta.Id, v => v.Devolucion!.Procesada = true);
        return "no había entrado al ERP: no hay nada que deshacer";
    }

    /// <summary>
    /// El reintegro de un reclamo, como nota de crédito sin stock por lo
    /// reintegrado. Lo reintegrado sale de los pagos de las órdenes menos lo
    /// ya imputado a los otros reclamos; cada reclamo se acredita una sola vez.
    /// </summary>
    /// <returns>Un mensaje de lo hecho, o null si no había nada para hacer.</returns>
    public async Task<string?> ReintegroAsync(string alias, MercadoLibreVentaDTO venta, string reclamo,
        MercadoLibreApi api, MercadoLibreConexion conexion, bool hacer, CancellationToken ct = default)
    {
        var turno = Turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
        await turno.WaitAsync(ct);
        try
        {
            return await ReintegroSinTurnoAsync(alias, venta, reclamo, api, conexion, hacer, ct);
        }
        finally
        {
            turno.Release();
            _actividad.Mandar(alias, new MercadoLibreEnVivoDTO { Tipo = "ventas" });
        }
    }

    private async Task<string?> ReintegroSinTurnoAsync(string alias, MercadoLibreVentaDTO venta, string reclamo,
        MercadoLibreApi api, MercadoLibreConexion conexion, bool hacer, CancellationToken ct)
    {
        venta = _ventas.Venta(alias, venta.Id) ?? venta;
        if (venta.Estado == "cancelled")
        {
            // Una venta cancelada se acredita entera al cancelarse: un
            // reintegro posterior no corresponde.
            return null;
        }

        // A claim whose refund is already processed is skipped, so each claim is credited at most
        // once.
        if (venta.Anteriores.FirstOrDefault(a => a.ReclamoId == reclamo && a.Reintegro.HasValue) is { Procesada: true })
        {
            return null;
        }

        // Lo reintegrado: lo devuelto en los pagos de todas las órdenes del
        // pack, menos lo que ya se imputó a los otros reclamos.
        decimal reintegrado = 0;
        // A sale with no order list is read as a single order under its own id.
        foreach (var orden in venta.Ordenes.DefaultIfEmpty(venta.Id))
        {
            var nodo = await api.LeerAsync("orders/" + Uri.EscapeDataString(orden), ct);
            if (nodo is not null)
            {
                // A payment lacking the refunded amount counts as 0.
                reintegrado += nodo["payments"] is System.Text.Json.Nodes.JsonArray payments
                    ? payments.OfType<System.Text.Json.Nodes.JsonNode>()
                        .Sum(p => MercadoLibreApp.Numero(p!["transaction_amount_refunded"]) ?? 0)
                    : 0;
            }
        }

        // Refunds already recorded on other claims are subtracted, so the same money is not
        // credited to two claims. For example, 1500 refunded on the orders with 500 on another
        // claim leaves 1000 for this one. The claim's own earlier amount is not subtracted, so a
        // re-run uses the updated total.
        reintegrado -= venta.Anteriores.Where(a => a.ReclamoId != reclamo && a.Reintegro is not null)
            .Sum(a => a.Reintegro!.Value);

        // Zero or negative leaves no record at all.
        if (reintegrado <= 0)
        {
            return null;
        }

        var pesos = MercadoLibreVentasErp.Pesos(reintegrado);

        if (venta.FacturaAsiento is not > 0)
        {
            // No se facturó: no hay nada que devolver al ERP; la plata volvió
            // en los payments nada más.
            CambiarReintegro(alias, venta.Id, reclamo, reintegrado, r => r.Procesada = true);
            return $"reintegro de {pesos} (la venta no estaba facturada: no hace falta nota de crédito)";
        }

        // Con devoluciones de por medio, o si la regla no la hace sola, la
        // nota de crédito queda para el operador.
        var conDevolucion = venta.Devolucion is not null
                            || venta.Anteriores.Any(a => !a.Reintegro.HasValue);
        if (!hacer || conDevolucion)
        {
            // The amount is recorded but left unprocessed, so the claim stays open for the
            // operator or a later pass.
            CambiarReintegro(alias, venta.Id, reclamo, reintegrado, _ => { });
            _ventas.Cambiar(alias, venta.Id, v => v.Problema = conDevolucion
                ? $"Reintegro de {pesos} del reclamo {reclamo}: la venta también tuvo devoluciones; revisá si falta una nota de crédito."
                : $"Reintegro de {pesos} del reclamo {reclamo}: hacé la nota de crédito (la regla no la hace sola).");
            return $"reintegro de {pesos}: queda para hacer la nota de crédito a mano";
        }

        var reglasJson = await _conexiones.LeerReglasAsync(alias, ct);
        var reglas = MercadoLibreVinculos.Reglas(reglasJson);
        var nota = await _operador.ComoUsuarioAsync(alias, conexion.UsuarioId,
            sp => sp.GetRequiredService<MercadoLibreVentasErp>()
                .NotaCreditoAsync(alias, venta, reglas, ct, null, false, $"R{reclamo}",
                    $"reintegro de {pesos} del reclamo {reclamo}", reintegrado), ct);

        if (nota.Id is null or <= 0)
        {
            CambiarReintegro(alias, venta.Id, reclamo, reintegrado, _ => { });
            // El problema queda a la vista hasta que la nota de crédito salga.
            _ventas.Cambiar(alias, venta.Id, v => v.Problema = $"Reintegro de {pesos}: no salió la nota de crédito: {nota.Problema}");
            return $"no se pudo hacer la nota de crédito del reintegro: {nota.Problema}";
        }

        CambiarReintegro(alias, venta.Id, reclamo, reintegrado, r =>
        {
            r.NotaCredito = nota.Comprobante;
            r.NotaCreditoAsiento = nota.Id;
            r.Procesada = true;
        });
        _ventas.Cambiar(alias, venta.Id, v => v.Problema = null);

        return $"reintegro de {pesos}: se hizo la nota de crédito {nota.Comprobante}{(nota.Cae is null ? "" : " con CAE")} (sin stock: el comprador se queda el producto)";
    }

    /// <summary>
    /// Cambia en la venta el reintegro del reclamo (lo agrega si todavía no
    /// está), con el monto reintegrado.
    /// </summary>
    private void CambiarReintegro(string alias, string ventaId, string reclamo, decimal reintegrado,
        Action<MercadoLibreDevolucionDTO> cambiar)
    {
        _ventas.Cambiar(alias, ventaId, v =>
        {
            var anterior = v.Anteriores.FirstOrDefault(a => a.ReclamoId == reclamo && a.Reintegro.HasValue);
            if (anterior is null)
            {
                anterior = new MercadoLibreDevolucionDTO { ReclamoId = reclamo, Estado = "refunded", Tipo = "reintegro" };
                v.Anteriores.Add(anterior);
            }

            anterior.Reintegro = reintegrado;
            cambiar(anterior);
        });
    }

    /// <summary>Le sube la factura a Mercado Libre — el PDF, no el número.</summary>
    private async Task<string?> SubirAsync(string alias, MercadoLibreVentaDTO venta, MercadoLibreApi api,
        CancellationToken ct)
    {
        // An empty result is read as the voucher having no print design. The size limit is checked
        // before calling the API.
        var pdf = await _reportes.ImprimirComprobante(alias, venta.FacturaAsiento!.Value, true, 0);
        if (pdf.Length == 0)
        {
            return "la factura no tiene un diseño de impresión";
        }

        if (pdf.Length > TopeFactura)
        {
            return "el PDF pesa más de 1 MB (Mercado Libre no lo acepta)";
        }

        try
        {
            // The path uses the sale Id as the pack. Spaces in the voucher number become hyphens
            // for the file name.
            await api.SubirAsync(
                "packs/" + Uri.EscapeDataString(venta.Id) + "/fiscal_documents",
                "fiscal_document", pdf,
                "Factura-" + (venta.Factura ?? venta.Id).Replace(' ', '-') + ".pdf",
                "application/pdf", ct);
            return null;
        }
        catch (MercadoLibreApiException ex) when (ex.Estado == 409)
        {
            // 409 = ya tiene documento fiscal: cuenta como subida.
            return null;
        }
        catch (MercadoLibreApiException ex)
        {
            return ex.Mensaje;
        }
    }
}
