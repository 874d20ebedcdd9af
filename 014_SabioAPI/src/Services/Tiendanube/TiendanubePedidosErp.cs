/*
 * Turns one store order, given as JSON, into a non-accounting voucher in the ERP database of an
 * alias, and keeps a per-order record through `pedidos` so later runs, cancellations and edits
 * know where the order stands. ImportarAsync does the main work in this order: return orders
 * already in the ERP, recover a voucher left by an interrupted run through the mark in its
 * observation, map each product to an ERP article code, resolve or create the buyer's account
 * through CuentaAsync, compute totals with NoConCalculoMotor, spread any gap with the store's
 * total as discounts, and save through `nocon`. Each failure goes through ProblemaAsync, which
 * marks the record ConProblema and logs an activity entry only when the message changed.
 * AnularAsync and RehacerAsync void a saved voucher unless it was invoiced, and RehacerAsync also
 * resets the record to SinEntrar so ImportarAsync can save it again. AnotarReservaAsync keeps
 * per-SKU quantities for orders that have not entered the ERP.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Domain;
using SabioAPI.Interfaces;
using SabioAPI.Services.WhatsApp;
using MyLogger = Comunes.MyLogger;

namespace SabioAPI.Services.Tiendanube;
/// <remarks>
/// Pasa los pedidos de la tienda al ERP como comprobante no contable.
///
/// La cuenta del comprador se busca por CUIT, después por mail y, si no dio
/// CUIT, es la de consumidor final elegida en las reglas. Si no está, se crea
/// con los datos del pedido, y con los de AFIP cuando hay CUIT. Cada producto
/// entra al ERP por su código de artículo (el SKU de la tienda), el envío entra
/// como un renglón más con el artículo de flete, y si el total de la tienda es
/// menor que el del ERP la diferencia entra como descuento.
/// </remarks>
public sealed class TiendanubePedidosErp
{
    /// <summary>
    /// ImportarAsync opens one context per call from this factory and hands it to CuentaAsync and
    /// BuscarPorMarcaAsync, so all reads of one import share it.
    /// </summary>
    private readonly ISabioDbContextFactory dbFactory;
    private readonly ISistemaConfigService config;
    private readonly IComprobantesNoContablesService nocon;
    private readonly ICuentasService cuentas;
    private readonly IAfipConstanciaService arca;
    private readonly IConsultaComprobantesAccionesService acciones;
    private readonly ICrmWebPushService push;
    /// <summary>
    /// The store connection; ImportarAsync reads its products' variants to turn a variant id into a
    /// SKU when an order line has no usable sku.
    /// </summary>
    private readonly TiendanubeMapa mapa;
    /// <summary>
    /// Reads and saves the per-order record, and supplies the mark written into the voucher
    /// observation and searched for later.
    /// </summary>
    private readonly TiendanubePedidosMapa pedidos;
    /// <summary>
    /// Activity log; failures are logged through ProblemaAsync, successes directly in each public
    /// method.
    /// </summary>
    private readonly TiendanubeActividad actividad;

    /// <summary>
    /// Account type every account query here filters on, and the type given to accounts created for
    /// buyers.
    /// </summary>
    private const short TipoCuentaClientes = 1;
    /// <summary>
    /// Tax status for a newly created account; replaced only when the AFIP lookup in CuentaAsync
    /// succeeds with a positive status.
    /// </summary>
    private const short RegIvaConsumidorFinal = 3;
    /// <summary>
    /// Table name passed to the ERP's annul action so it looks for the voucher among non-accounting
    /// movements.
    /// </summary>
    private const string TablaNoContables = "MOVNOCONTABLES";

    /// <summary>
    /// Lo que pasa con un pedido anterior a la conexión de la tienda: no se toca.
    /// </summary>
    public const string SoloConsulta = "Este pedido es anterior a la conexión de la tienda con el ERP: es sólo de consulta, para no repetir lo que ya se hizo a mano.";

    /// <summary>El resultado del intento.</summary>
    public sealed record Resultado(TiendanubePedidoErp Pedido, bool Nuevo);

    /// <summary>La cuenta con que entró el pedido, y si la acaba de generar.</summary>
    private sealed record CuentaPedido(int Numint, int? Numero, string Nombre, short Regiva, short Vended, bool EsConsumidorFinalGenerico, bool Nueva, string? Error);

    public TiendanubePedidosErp(ISabioDbContextFactory dbFactory, ISistemaConfigService config, IComprobantesNoContablesService nocon,
        ICuentasService cuentas, IAfipConstanciaService arca, IConsultaComprobantesAccionesService acciones, ICrmWebPushService push,
        TiendanubeMapa mapa, TiendanubePedidosMapa pedidos, TiendanubeActividad actividad)
    {
        this.dbFactory = dbFactory;
        this.config = config;
        this.nocon = nocon;
        this.cuentas = cuentas;
        this.arca = arca;
        this.acciones = acciones;
        this.push = push;
        this.mapa = mapa;
        this.pedidos = pedidos;
        this.actividad = actividad;
    }

    /// <summary>
    /// Pasa un pedido al ERP. Lo que no se puede entrar se deja dicho como
    /// problema del pedido.
    /// </summary>
    public async Task<Resultado> ImportarAsync(string alias, TiendanubeReglasDTO reglas, JsonObject orden, int usuario,
        CancellationToken ct = default)
    {
        // long.Parse throws when the order has no "id" or it is not numeric, so such an order
        // never reaches any record.
        long id = long.Parse(TiendanubeApp.Texto(orden["id"])!, CultureInfo.InvariantCulture);
        // A missing number becomes 0; it is used only in messages, the notification and the
        // observation text.
        int numero = TiendanubeMapa.Entero(orden["number"]) ?? 0;

        // A new record exists only in memory until a path below calls GuardarAsync, which happens
        // on every return after the early exit just below it.
        TiendanubePedidoErp? registro = pedidos.Leer(alias, id) ?? new TiendanubePedidoErp { Id = id, Numero = numero };

        // Ya entró: no hay que repetirlo.
        if (registro.Numint > 0 && registro.Estado != TiendanubePedidoEnErp.ConProblema)
            return new Resultado(registro, false);

        // The context is disposed when ImportarAsync returns, on every path including the early
        // problem returns.
        await using var db = dbFactory.CreateDbContext(alias);

        // Una corrida anterior pudo grabarse en el ERP y morir antes de guardar el
        // registro: se busca el pedido por su marca antes de grabar otro igual.
        if (await BuscarPorMarcaAsync(db, reglas.ComprobantePedido, id, ct) is { } enErp)
        {
            // Adopting a voucher found by its mark returns Nuevo false, so no success activity or
            // push notification is sent for it a second time.
            registro.Numint = enErp.Numint;
            registro.Nrocom = enErp.Nrocom?.Trim();
            registro.Comprobante = enErp.Compro?.Trim();
            registro.Estado = TiendanubePedidoEnErp.EnErp;
            registro.Problema = registro.QueHacer = null;
            await pedidos.GuardarAsync(alias, registro, ct);
            return new Resultado(registro, false);
        }

        // BuscarPorMarcaAsync already returns null for a blank voucher code, so this check only
        // runs once nothing was recovered.
        if (string.IsNullOrWhiteSpace(reglas.ComprobantePedido))
            return await ProblemaAsync(alias, registro, "Falta elegir con qué comprobante entran los pedidos.",
                "Elegilo en Ajustes › Pedidos y facturas y tocá Pasar al ERP.", ct);

        // Builds variant id → SKU over every connected product; ToDictionary throws if the same
        // variant id appears under two products.
        var conexion = mapa.Leer(alias);
        var variantes = conexion.Productos.Values.SelectMany(p => p.Variantes).ToDictionary(v => v.Id, v => v.Sku);
        var renglones = new List<(string Codigo, string Nombre, decimal Cantidad, decimal Precio)>();
        foreach (var nodo in (orden["products"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
        {
            // The line's own sku wins; only when Clave yields null for it is the variant id parsed
            // and its SKU from the connection map used instead.
            string? codigo = TiendanubeMapa.Clave(TiendanubeApp.Texto(nodo["sku"]))
                ?? (long.TryParse(TiendanubeApp.Texto(nodo["variant_id"]), out long varianteId)
                    ? TiendanubeMapa.Clave(variantes.GetValueOrDefault(varianteId))
                    : null);
            // The name falls back to the code and then to a fixed word, so messages and voucher
            // rows always have some description.
            string nombre = TiendanubeApp.Texto(nodo["name"]) ?? codigo ?? "Producto";
            // The first product without a code stops the whole order: nothing is written to the
            // ERP, and the record keeps the problem until a later retry.
            if (codigo == null)
                return await ProblemaAsync(alias, registro,
                    $"«{nombre}» no tiene código en la tienda.",
                    "Poné el código del artículo del ERP como SKU del producto en Tiendanube y tocá Pasar al ERP.", ct);
            // A missing quantity counts as 1 and a missing price as 0; the price is the final
            // price per unit as the store charged it.
            renglones.Add((codigo, nombre, TiendanubeMapa.Numero(nodo["quantity"]) ?? 1m, TiendanubeMapa.Numero(nodo["price"]) ?? 0m));
        }
        // Returned as a problem rather than saving an empty voucher.
        if (renglones.Count == 0)
            return await ProblemaAsync(alias, registro, "El pedido no tiene productos.", null, ct);

        // Codes to look up in one query: every product code plus the freight article when set,
        // blanks dropped, duplicates removed ignoring case.
        var codigos = renglones.Select(r => r.Codigo).Append(reglas.ArticuloFlete ?? "").Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var articulos = await db.Articulos.AsNoTracking().Where(a => codigos.Contains(a.Codigo))
            .Select(a => new { a.Codigo, a.Iva, a.Cosrep }).ToListAsync(ct);
        // Keys are trimmed and compared ignoring case, so a stored code with trailing padding
        // still matches the SKU; two articles equal after trimming would make ToDictionary throw.
        var diccionario = articulos.ToDictionary(a => a.Codigo.Trim(), a => a, StringComparer.OrdinalIgnoreCase);

        // FirstOrDefault over tuples gives a default tuple whose Codigo is null when every code
        // exists, which is what the next line tests.
        var inexistente = renglones.FirstOrDefault(r => !diccionario.ContainsKey(r.Codigo));
        if (inexistente.Codigo != null)
            return await ProblemaAsync(alias, registro, $"El código {inexistente.Codigo} («{inexistente.Nombre}») no está en el ERP.",
                "Corregí el SKU en la tienda o creá el artículo en el ERP, y tocá Pasar al ERP.", ct);

        // Either an existing account, a new one, or an error text; errors become a problem and
        // nothing is saved.
        CuentaPedido cuenta = await CuentaAsync(db, alias, reglas, orden, ct);
        if (cuenta.Error != null)
            return await ProblemaAsync(alias, registro, cuenta.Error, "Revisá los datos del comprador y tocá Pasar al ERP.", ct);

        ComprobanteNoContableConfigDTO detalle = await config.GetConfigComprobanteNoContableAsync(alias, reglas.ComprobantePedido);
        // IVA is shown apart when the account's tax status is 1 or its row in Regiva has Disiva
        // set; a missing row or null Disiva counts as false.
        bool discriminaIva = cuenta.Regiva == 1 || (await db.Regiva.AsNoTracking()
            .Where(r => (int)r.Numero == (int)cuenta.Regiva).Select(r => r.Disiva).FirstOrDefaultAsync(ct) ?? false);

        // One line per product in order; an article with no IVA rate gets 0. The order matters:
        // the first renglones.Count lines are the products.
        var lineas = renglones.Select(r => Linea(r.Codigo, r.Cantidad, r.Precio, diccionario[r.Codigo].Iva ?? 0m)).ToList();

        // El envío entra como renglón sólo si hay artículo de flete elegido y existe en el ERP.
        var envio = TiendanubeEnvio.De(orden);
        // When this cost does not become a row, it is still written in the observation as the
        // charged shipping, through the last argument of Obsolmedornes.
        decimal costoEnvio = envio.Costo;
        // All three must hold: a positive cost, a freight article in the rules, and that article
        // found in the ERP; otherwise the total has no shipping row.
        bool conFlete = costoEnvio > 0 && reglas.ArticuloFlete is { } flete && diccionario.ContainsKey(flete);
        if (conFlete)
            lineas.Add(Linea(reglas.ArticuloFlete!, 1m, costoEnvio, diccionario[reglas.ArticuloFlete!].Iva ?? 0m));

        // These options are reused by every recalculation below and are read again when filling
        // the header's general discount fields.
        var opciones = new NoConCalculoOptions { DiscriminaIVA = discriminaIva, MuestraPrecioFinal = true };
        var t = NoConCalculoMotor.CalcTot(lineas, opciones);

        // Si la tienda cobró menos que la lista del ERP, la diferencia entra como descuento.
        decimal totalTienda = TiendanubeMapa.Numero(orden["total"]) ?? t.Total;
        // Example: ERP total 1100.004 rounds to 1100.00; with a store total of 1000 the gap is
        // 100. Only gaps over one cent are handled, and a store total higher than the ERP's is
        // left as is.
        decimal sobra = Math.Round(t.Total, 2) - totalTienda;
        if (t.Total > 0 && sobra > 0.01m)
        {
            // Only product lines get discounts; the freight line, appended after them, keeps its
            // full price.
            var productos = lineas.Take(renglones.Count).ToList();
            // Example: products worth 1000 and a gap of 100 give a 10% discount written on every
            // product line, then the totals are recomputed.
            decimal importe = productos.Sum(l => l.Cantidad * l.Articulo.PrecioFinal);
            if (importe > sobra)
            {
                decimal descuento = Math.Round(sobra / importe * 100, 6);
                foreach (var l in productos)
                    l.Articulo.Descuento = descuento;
                t = NoConCalculoMotor.CalcTot(lineas, opciones);

                // The product line with the smallest positive amount takes the rounding
                // corrections; null when every product line is 0, which skips the loop.
                var ajuste = productos.Where(l => l.Cantidad * l.Articulo.PrecioFinal > 0)
                    .OrderBy(l => l.Cantidad * l.Articulo.PrecioFinal).FirstOrDefault();
                // At most 12 passes; each adds PasoDeDescuento of the remaining rounded gap
                // relative to that line's amount, and a negative gap lowers the discount again. It
                // stops once the rounded total equals the store's.
                for (int i = 0; i < 12 && ajuste != null && Math.Round(t.Total, 2) != totalTienda; i++)
                {
                    ajuste.Articulo.Descuento += PasoDeDescuento(Math.Round(t.Total, 2) - totalTienda, ajuste.Cantidad * ajuste.Articulo.PrecioFinal);
                    t = NoConCalculoMotor.CalcTot(lineas, opciones);
                }
            }
            else
            {
                // When the gap is not smaller than the product amount, a general discount over the
                // whole total is used instead, freight included. Example: gap 100 on a total of
                // 400 gives 25%, rounded to 4 decimals.
                opciones.DescuentoGeneralPorcentaje = Math.Round(sobra / t.Total * 100, 4);
                t = NoConCalculoMotor.CalcTot(lineas, opciones);
            }
        }

        // First deposit of any configured location, or 0 when none is configured.
        short deposito = reglas.Ubicaciones.SelectMany(u => u.Depositos).FirstOrDefault();

        // Deposit comes from the voucher's default, then the rules' location, then 1; payment form
        // from the voucher default or 1. The observation carries the mark BuscarPorMarcaAsync
        // searches for, and Titula holds the buyer's name only on the generic consumer account.
        // Row descriptions past the products read "Envío:" plus the shipping option, and each
        // row's cost comes from the looked-up articles.
        var grabado = await nocon.GrabarContraComprobanteSilenciosoAsync(new GrabarNoConRequest
        {
            CodigoComprobante = reglas.ComprobantePedido!,
            Cabecera = new GrabarNoConCabeceraDTO
            {
                Ctacte = cuenta.Numint,
                Fecha = Fecha(orden["created_at"]) ?? DateTime.Today,
                Moneda = 1,
                Tasa = 1,
                Lispre = reglas.Lista ?? (short)1,
                Vended = cuenta.Vended > 0 ? cuenta.Vended : (short)1,
                Deposi = detalle.DepositoXDef > 0 ? (short)detalle.DepositoXDef : deposito > 0 ? deposito : (short)1,
                Forpag = detalle.ForPagXDef > 0 ? (short)detalle.ForPagXDef : (short)1,
                Observ = Obsolmedornes(orden, id, numero, envio, conFlete ? 0m : costoEnvio),
                Titula = cuenta.EsConsumidorFinalGenerico ? Recortar(Comprador(orden), 100) : null,
                Neto1 = t.Neto1, Neto2 = t.Neto2, Nograb = t.Nograb,
                Iva1 = t.Iva1, Iva2 = t.Iva2, Alicu1 = t.Alicu1, Alicu2 = t.Alicu2,
                Descue = t.Descue, Impint = t.Impint,
                Pordes = opciones.DescuentoGeneralPorcentaje,
                Strdes = opciones.DescuentoGeneralPorcentaje > 0 ? opciones.DescuentoGeneralPorcentaje.ToString("0.####", CultureInfo.GetCultureInfo("es-AR")) : null,
                Total = t.Total,
                Canti1 = lineas.Sum(l => l.Cantidad),
            },
            Lineas = lineas.Select((l, i) => new GrabarNoConLineaDTO
            {
                Orden = (short)(i + 1),
                Codart = l.Articulo.CodigoArticulo!,
                Descri = Recortar(i < renglones.Count ? renglones[i].Nombre : "Envío: " + (envio.Opcion ?? "a domicilio"), 100),
                Cantid = l.Cantidad,
                Preuni = l.Articulo.PrecioUnitario,
                Iva = l.Articulo.PorcentajeIVA,
                Descue = l.Articulo.Descuento,
                Lispre = reglas.Lista ?? (short)1,
                Cosrep = diccionario[l.Articulo.CodigoArticulo!].Cosrep ?? 0,
                Ubicar = 1,
            }).ToList(),
        });

        // A voucher the database voided right away is reported as a problem without storing its
        // Numint; BuscarPorMarcaAsync skips voided vouchers, so a retry saves a new one.
        if (grabado.Success && grabado.Numint > 0 && await db.Movnocontables.AsNoTracking()
            .Where(m => m.Numint == grabado.Numint).Select(m => m.Fecanu).FirstOrDefaultAsync(ct) != null)
            return await ProblemaAsync(alias, registro,
                "La base anuló el pedido apenas se grabó (un control propio de la empresa: por ejemplo, otro pedido igual de la misma cuenta, fecha y total).",
                "Revisalo en la consulta de comprobantes; si no es un repetido, pedile a soporte que revise ese control.", ct);

        // Covers both an explicit failure and a success with no voucher number.
        if (!grabado.Success || grabado.Numint <= 0)
        {
            // Message priority: uncertain result, then the error, the first validation error, the
            // first field error, and a generic text. An uncertain save is retried safely because
            // the mark search runs first.
            string aviso = grabado.ResultadoIncierto
                ? "Se cortó la conexión con la base al grabar y no se sabe si quedó."
                : grabado.Error ?? grabado.ErroresValidacion.FirstOrDefault() ?? grabado.ErroresCampos.FirstOrDefault()?.Mensaje ?? "El ERP no lo aceptó.";
            return await ProblemaAsync(alias, registro, aviso,
                "Tocá Pasar al ERP para probar de nuevo (si quedó grabado, lo encuentra y no lo repite).", ct);
        }

        // From here the order counts as in the ERP; the top-of-method check will return it
        // unchanged on later calls.
        registro.Numint = grabado.Numint;
        registro.Comprobante = reglas.ComprobantePedido;
        // The voucher number is read back from the saved row, since the save result gives only its
        // internal number.
        registro.Nrocom = (await db.Movnocontables.AsNoTracking().Where(m => m.Numint == grabado.Numint)
            .Select(m => m.Nrocom).FirstOrDefaultAsync(ct))?.Trim();
        registro.CuentaNumint = cuenta.Numint;
        registro.Cuenta = $"{cuenta.Numero} · {cuenta.Nombre}";
        registro.Estado = TiendanubePedidoEnErp.EnErp;
        registro.Grabado = DateTime.Now;
        registro.Problema = registro.QueHacer = null;
        // Reservations apply only while the order is outside the ERP, so they are dropped once it
        // is saved.
        registro.Reservas.Clear();
        await pedidos.GuardarAsync(alias, registro, ct);

        // Logged only after the record is saved, so the log never reports a voucher the record
        // does not hold.
        string plata = TiendanubeVistaErp.Pesos(t.Total);
        actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Salida,
            Resultado = TiendanubeResultado.Ok,
            Que = $"Pedido #{numero}",
            Detalle = $"Entró al ERP como {registro.Comprobante} {registro.Nrocom}, a nombre de {cuenta.Nombre}" + (cuenta.Nueva ? " (cuenta nueva)" : "") + $": {plata}.",
            Evento = "order/erp", Recurso = id.ToString(CultureInfo.InvariantCulture),
        });

        // The notification goes after the record is saved; only these three exception types are
        // swallowed and logged, and any other one propagates with the voucher already stored.
        try
        {
            await push.NotificarUsuarioAsync(alias, usuario, $"Pedido #{numero} de la tienda", $"{Comprador(orden)} · {plata}",
                "/usecase/TIENDANUBE", $"tiendanube-pedido-{id}", ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo avisar el pedido {Numero} de {Alias}", numero, alias);
        }

        // The only path that reports Nuevo true.
        return new Resultado(registro, true);
    }

    /// <summary>
    /// Anota lo que reserva el pedido mientras no está en el ERP: la cantidad
    /// de cada código, salvo que el pedido esté cancelado.
    /// </summary>
    public async Task AnotarReservaAsync(string alias, JsonObject orden, CancellationToken ct = default)
    {
        // Same id rule as ImportarAsync: a missing or non-numeric id throws.
        long id = long.Parse(TiendanubeApp.Texto(orden["id"])!, CultureInfo.InvariantCulture);
        var registro = pedidos.Leer(alias, id)
            ?? new TiendanubePedidoErp { Id = id, Numero = TiendanubeMapa.Entero(orden["number"]) ?? 0 };

        var reservas = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Only orders not yet saved in the ERP and not cancelled reserve stock; otherwise the map
        // stays empty, which clears any earlier reservations.
        if (registro.Numint == 0 && TiendanubeApp.Texto(orden["status"]) != "cancelled")
        {
            foreach (var nodo in (orden["products"] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>())
            {
                // Only the line's own sku is used here, without the variant fallback ImportarAsync
                // has; lines without one reserve nothing.
                string? codigo = TiendanubeMapa.Clave(TiendanubeApp.Texto(nodo["sku"]));
                if (codigo != null)
                    reservas[codigo] = reservas.GetValueOrDefault(codigo) + (TiendanubeMapa.Numero(nodo["quantity"]) ?? 0m);
            }
        }

        // Equal counts plus every new code matching the stored value means nothing changed, so no
        // save happens; a new record with no reservations is never saved.
        if (reservas.Count == registro.Reservas.Count
            && reservas.All(r => registro.Reservas.GetValueOrDefault(r.Key) == r.Value))
            return;
        registro.Reservas = reservas;
        await pedidos.GuardarAsync(alias, registro, ct);
    }

    /// <summary>
    /// Anula en el ERP el pedido traído de la tienda, salvo que ya esté facturado.
    /// </summary>
    /// <remarks>
    /// <paramref name="paraRehacer"/> lo usa la edición del pedido, que lo
    /// anula para volver a pasarlo.
    /// </remarks>
    public async Task<TiendanubePedidoErp?> AnularAsync(string alias, long id, int numero,
        CancellationToken ct = default, bool paraRehacer = false)
    {
        // Label for activity entries, telling an edit apart from a cancellation.
        string que = paraRehacer ? $"Pedido #{numero} editado" : $"Pedido #{numero} cancelado";
        var registro = pedidos.Leer(alias, id);
        // Nothing to void when there is no record, it never reached the ERP, or it is already
        // voided; the record, possibly null, is returned unchanged.
        if (registro == null || registro.Numint <= 0 || registro.Estado == TiendanubePedidoEnErp.Anulado)
            return registro;

        // Un pedido facturado no se toca: la nota de crédito es de la factura.
        if (registro.FacturaAsiento > 0)
        {
            // Only a warning is logged; the record is not changed or saved.
            actividad.Registrar(alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Salida,
                Resultado = TiendanubeResultado.Atencion,
                Que = $"Pedido #{numero} cancelado",
                Detalle = $"Se canceló en la tienda pero ya está facturado ({registro.Factura}).",
                QueHacer = "Hacé la nota de crédito desde Pedidos.",
                Evento = "order/cancelled", Recurso = id.ToString(CultureInfo.InvariantCulture),
            });
            // Returns with the voucher still in the ERP, so RehacerAsync's state check sees it as
            // not voided.
            return registro;
        }

        // El propio ERP decide si el pedido se puede anular.
        var resultado = await acciones.AnularRecuperarAsync(new ConsultaComprobanteAccionRequestDTO
        {
            Asient = registro.Numint, Tabla = TablaNoContables, Anular = true,
        });
        // On failure the state stays as it was, so the voucher still counts as in the ERP and the
        // problem text asks for a manual void.
        if (!resultado.Success)
        {
            // The message takes the ERP's text, or failing that the error detail.
            registro.Problema = $"{(paraRehacer ? "Se editó" : "Se canceló")} en la tienda y no se pudo anular {registro.Comprobante} {registro.Nrocom}: {resultado.Mensaje ?? resultado.Error?.Detail}";
            registro.QueHacer = "Anulalo a mano desde la consulta de comprobantes.";
            await pedidos.GuardarAsync(alias, registro, ct);
            actividad.Registrar(alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Error, Que = que,
                Detalle = registro.Problema, QueHacer = registro.QueHacer,
                Evento = "order/cancelled", Recurso = id.ToString(CultureInfo.InvariantCulture),
            });
            return registro;
        }

        // Problem fields are cleared, so an earlier void failure no longer shows once it succeeds.
        registro.Estado = TiendanubePedidoEnErp.Anulado;
        registro.Problema = registro.QueHacer = null;
        await pedidos.GuardarAsync(alias, registro, ct);
        actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Ok, Que = que,
            Detalle = paraRehacer
                ? $"Se anuló {registro.Comprobante} {registro.Nrocom} para hacerlo de nuevo con lo que cambió."
                : $"Se anuló {registro.Comprobante} {registro.Nrocom} en el ERP: el stock comprometido quedó libre.",
            Evento = "order/cancelled", Recurso = id.ToString(CultureInfo.InvariantCulture),
        });
        // The returned record is what RehacerAsync inspects to decide whether to reset it.
        return registro;
    }

    /// <summary>
    /// Anula el pedido que ya está en el ERP y lo deja sin entrar, para volver
    /// a pasarlo después de editarse en la tienda.
    /// </summary>
    public async Task RehacerAsync(string alias, long id, int numero,
        CancellationToken ct = default)
    {
        // Edits of orders with no record, not in the ERP, with a problem or already voided are
        // ignored.
        var registro = pedidos.Leer(alias, id);
        if (registro == null || registro.Numint <= 0
            || registro.Estado is TiendanubePedidoEnErp.ConProblema or TiendanubePedidoEnErp.Anulado)
            return;

        // An invoiced order is only reported; the voucher stays and the record is not touched.
        if (registro.FacturaAsiento > 0)
        {
            actividad.Registrar(alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Salida,
                Resultado = TiendanubeResultado.Atencion,
                Que = $"Pedido #{numero} editado",
                Detalle = $"Se editó en la tienda pero ya está facturado ({registro.Factura}).",
                QueHacer = "Si cambió lo que se entrega, hacé la nota de crédito o la factura de la diferencia.",
                Evento = "order/edited", Recurso = id.ToString(CultureInfo.InvariantCulture),
            });
            return;
        }

        // Continues only when the void succeeded; any other outcome leaves the record as
        // AnularAsync left it.
        var anulado = await AnularAsync(alias, id, numero, ct, true);
        if (anulado is not { Estado: TiendanubePedidoEnErp.Anulado }) return;
        // Zeroing Numint lifts the early return at the start of ImportarAsync, so the next import
        // saves the edited order again; the voucher code and account fields are kept.
        anulado.Numint = 0;
        anulado.Nrocom = null;
        anulado.Estado = TiendanubePedidoEnErp.SinEntrar;

        // Saved after AnularAsync's own save, so the stored record ends as SinEntrar rather than
        // Anulado.
        await pedidos.GuardarAsync(alias, anulado, ct);
    }

    /// <summary>La cuenta del comprador del pedido.</summary>
    private async Task<CuentaPedido> CuentaAsync(SabioDbContext.SabioDbContext db, string alias, TiendanubeReglasDTO reglas,
        JsonObject orden, CancellationToken ct)
    {
        // Keeps only digits of the contact identification, or else the customer's. Example:
        // "20-12345678-9" becomes "20123456789", 11 digits.
        string cuit = new(
            (TiendanubeApp.Texto(orden["contact_identification"]) ?? TiendanubeApp.Texto(orden["customer"]?["identification"]) ?? string.Empty)
            .Where(char.IsDigit).ToArray());
        string? mail = (TiendanubeApp.Texto(orden["contact_email"]) ?? TiendanubeApp.Texto(orden["customer"]?["email"]))?.Trim();
        // Only 11 digits count as a CUIT; 7 to 10 digits are still searched and stored on a new
        // account, but they allow the consumer account and skip AFIP.
        bool tieneCuit = cuit.Length == 11;

        // Every search below is restricted to customer accounts and read without tracking.
        IQueryable<CuentasModel> desde = db.Cuentas.AsNoTracking().Where(c => c.Tipo == TipoCuentaClientes);

        if (cuit.Length >= 7)
        {
            // Stored formats tried: 11 digits plain or as 2-8-1 with dashes; 8 digits plain or
            // dotted 2.3.3; other lengths plain or dotted from the first digit in groups of 1 and
            // 3. The lowest account number wins.
            var formatos = Formatos(cuit);
            var c = await desde.Where(c => c.Cuit != null && formatos.Contains(c.Cuit))
                .OrderBy(c => c.Numero).Select(c => new { c.Numint, c.Numero, c.Nombre, c.Regiva, c.Vended })
                .FirstOrDefaultAsync(ct);
            if (c != null)
                return new CuentaPedido(c.Numint, c.Numero, c.Nombre.Trim(), c.Regiva, c.Vended, false, false, null);
        }

        if (!string.IsNullOrWhiteSpace(mail))
        {
            // Upper-cased so the database filter and the exact check below compare without case;
            // the filter narrows by substring and the exact match happens in memory.
            string buscado = mail.ToUpperInvariant();
            // The mail field can hold several addresses; the order's mail must equal one of them,
            // ignoring case. The lowest account number wins.
            var candidatos = await desde.Where(c => c.Mail != null && c.Mail.ToUpper().Contains(buscado))
                .OrderBy(c => c.Numero).Select(c => new { c.Numint, c.Numero, c.Nombre, c.Regiva, c.Vended, c.Mail })
                .ToListAsync(ct);
            // Each stored mail field is split on separators and spaces; an account whose field
            // only contains the address inside a longer one is discarded, and the next lowest
            // number is tried.
            var c = candidatos.FirstOrDefault(x => x.Mail!.ToUpperInvariant()
                .Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Contains(buscado));
            if (c != null)
                return new CuentaPedido(c.Numint, c.Numero, c.Nombre.Trim(), c.Regiva, c.Vended, false, false, null);
        }

        // Sin CUIT: la cuenta de consumidor final elegida en las reglas.
        if (!tieneCuit && reglas.CuentaConsumidorFinal is { } cf)
        {
            // The account number chosen in the rules; it is marked generic so the voucher carries
            // the buyer's name. If that number does not exist, a new account is created instead.
            var c = await desde.Where(c => c.Numero == cf)
                .Select(c => new { c.Numint, c.Numero, c.Nombre, c.Regiva, c.Vended }).FirstOrDefaultAsync(ct);
            if (c != null)
                return new CuentaPedido(c.Numint, c.Numero, c.Nombre.Trim(), c.Regiva, c.Vended, true, false, null);
        }

        // No está: se crea con los datos del pedido.
        var envio = TiendanubeEnvio.De(orden);
        // The billing business name, when present and not empty, is preferred over the buyer's
        // name.
        string? razonSocial = TiendanubeApp.Texto(orden["billing_business_name"]);
        // The key is built from the order id, so each order asks for its own account. The address
        // comes from billing, then from shipping unless it is a pickup, and is empty when neither
        // exists.
        var cuenta = new CuentaAltaRapidaRequestDTO
        {
            Clave = "tiendanube-" + TiendanubeApp.Texto(orden["id"]),
            Tipo = TipoCuentaClientes,
            Nombre = Recortar(razonSocial is { Length: > 0 } ? razonSocial : Comprador(orden), 100),
            Cuit = cuit.Length >= 7 ? cuit : null,
            RegIva = RegIvaConsumidorFinal,
            Domici = Recortar(Direccion(TiendanubeApp.Texto(orden["billing_address"]), TiendanubeApp.Texto(orden["billing_number"]),
                TiendanubeApp.Texto(orden["billing_floor"])) ?? (envio.Retiro ? null : envio.Direccion) ?? string.Empty, 100),
            CodPos = TiendanubeApp.Texto(orden["billing_zipcode"]) ?? (envio.Retiro ? null : envio.CodigoPostal),
            Movil = TiendanubeApp.Texto(orden["contact_phone"]) ?? TiendanubeApp.Texto(orden["billing_phone"]),
            Mail = string.IsNullOrWhiteSpace(mail) ? null : mail,
        };
        // With a valid 11-digit CUIT and a successful lookup, AFIP data replaces tax status, name,
        // locality, and address and postal code when present.
        if (tieneCuit)
        {
            CuentaABMInscripcionAfipDTO ins = await arca.ConsultarPersonaAsync(cuit, ct);
            if (ins.Success && ins.RegIva > 0)
            {
                cuenta.RegIva = ins.RegIva;
                cuenta.Nombre = Recortar(ins.RazonSocial ?? cuenta.Nombre, 100);
                cuenta.Locali = ins.LocalidadNumero;
                if (!string.IsNullOrWhiteSpace(ins.Domicilio))
                    cuenta.Domici = Recortar(ins.Domicilio, 100);
                if (!string.IsNullOrWhiteSpace(ins.CodigoPostal))
                    cuenta.CodPos = ins.CodigoPostal;
            }
        }
        // The new account gets the category of the rules' price list; null when that list is
        // missing.
        if (reglas.Lista is { } listaDeLaTienda)
        {
            cuenta.Catego = await db.Listaprecios.AsNoTracking().Where(l => (int)l.Numero == (int)listaDeLaTienda)
                .Select(l => l.Catego).FirstOrDefaultAsync(ct);
        }
        // When creation fails but reports an existing account, that account is used; FirstAsync
        // throws if it is not a customer-type account, since the query filters by type.
        var grabada = await cuentas.AltaRapidaAsync(cuenta);
        if (!grabada.Success && grabada.NumIntExistente is { } existente && existente > 0)
        {
            var existe = await desde.Where(c => c.Numint == existente)
                .Select(c => new { c.Numint, c.Numero, c.Nombre, c.Regiva, c.Vended }).FirstAsync(ct);
            return new CuentaPedido(existe.Numint, existe.Numero, existe.Nombre.Trim(), existe.Regiva, existe.Vended, false, false, null);
        }
        // Numint 0 with an error text; ImportarAsync turns it into a problem and saves nothing.
        if (!grabada.Success)
            return new CuentaPedido(0, 0, string.Empty, 0, 0, false, false, $"No se pudo crear la cuenta del comprador: {grabada.Error?.Detail ?? "el ERP no la aceptó"}.");
        // A new account always gets seller 1 and is flagged new for the success message.
        return new CuentaPedido(grabada.NumInt, grabada.Numero, grabada.Nombre, cuenta.RegIva, 1, false, true, null);
    }

    /// <summary>
    /// Si ya hay un comprobante del pedido en el ERP, lo busca por su marca.
    /// </summary>
    private static async Task<(int Numint, string? Nrocom, string? Compro)?> BuscarPorMarcaAsync(SabioDbContext.SabioDbContext db, string? compro, long id,
        CancellationToken ct)
    {
        // Without a voucher code there is nothing to search.
        if (string.IsNullOrWhiteSpace(compro)) return null;
        // Searches non-voided vouchers of this code whose observation contains the order's mark;
        // the highest internal number wins if several match.
        string marca = TiendanubePedidosMapa.Marca(id);
        var encontrado = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Compro == compro && m.Fecanu == null && m.Observ != null && m.Observ.Contains(marca))
            .OrderByDescending(m => m.Numint)
            .Select(m => new { m.Numint, m.Nrocom, m.Compro })
            .FirstOrDefaultAsync(ct);
        return encontrado == null ? null : (encontrado.Numint, encontrado.Nrocom, encontrado.Compro);
    }

    /// <summary>El pedido que no se puede entrar se deja dicho y en la lista de pendientes.</summary>
    private async Task<Resultado> ProblemaAsync(string alias, TiendanubePedidoErp registro, string problema, string? queHacer,
        CancellationToken ct)
    {
        // Compared before overwriting; the record is always saved, but the activity entry is
        // skipped when the message repeats, so retrying the same failure does not flood the log.
        bool repetido = registro.Problema == problema;
        registro.Estado = TiendanubePedidoEnErp.ConProblema;
        registro.Problema = problema;
        registro.QueHacer = queHacer;
        await pedidos.GuardarAsync(alias, registro, ct);
        if (!repetido)
            actividad.Registrar(alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Error,
                Que = $"Pedido #{registro.Numero}", Detalle = "No entró al ERP: " + problema, QueHacer = queHacer,
                Evento = "order/erp", Recurso = registro.Id.ToString(CultureInfo.InvariantCulture),
            });
        return new Resultado(registro, false);
    }

    /// <summary>Un renglón de artículo.</summary>
    private static LineaCarritoConArticuloDTO Linea(string codigo, decimal cantidad, decimal precioFinal, decimal iva) => new()
    {
        Cantidad = cantidad,
        Articulo = new LineaArticuloDTO { CodigoArticulo = codigo, PrecioFinal = precioFinal, PorcentajeIVA = iva },
    };

    /// <summary>La observación del pedido: la marca que permite reconocerlo.</summary>
    private static string Obsolmedornes(JsonObject orden, long id, int numero, TiendanubeEnvio envio, decimal envioSinRenglon)
    {
        // The first line holds the mark that BuscarPorMarcaAsync looks for, so it must stay in the
        // observation.
        var sb = new StringBuilder($"Pedido de Tiendanube #{numero} {TiendanubePedidosMapa.Marca(id)}");
        // Name, mail, phone and identification are joined with " · ", leaving out blank parts.
        sb.Append($"\nComprador: {string.Join(" · ", new[] { Comprador(orden), TiendanubeApp.Texto(orden["contact_email"]), TiendanubeApp.Texto(orden["contact_phone"]), TiendanubeApp.Texto(orden["contact_identification"]) }.Where(x => !string.IsNullOrWhiteSpace(x)))}");
        // Written only when there is a shipping option or address; a pickup shows "lo retira" and
        // leaves out address, locality and postal code.
        if (envio.Opcion != null || envio.Direccion != null)
            sb.Append($"\nEnvío: {string.Join(" · ", new[] { envio.Opcion, envio.Retiro ? "lo retira" : envio.Direccion, envio.Retiro ? null : envio.Localidad, envio.Retiro ? null : envio.CodigoPostal is { } cp ? $"CP {cp}" : null, envio.Recibe is { } d ? $"recibe {d}" : null }.Where(x => !string.IsNullOrWhiteSpace(x)))}");
        // A positive amount here means shipping was charged but not added as a row.
        if (envioSinRenglon > 0)
            sb.Append($"\nEnvío cobrado: {TiendanubeVistaErp.Pesos(envioSinRenglon)} (no va como renglón: falta elegir el artículo del envío en Ajustes de Tiendanube)");
        if (TiendanubeApp.Texto(orden["note"]) is { Length: > 0 } nota) sb.Append($"\nNota del comprador: {nota}");
        // The text always ends with a newline.
        return sb.Append('\n').ToString();
    }

    /// <summary>
    /// El descuento que lleva cada línea para que el total coincida con el del
    /// pedido — la diferencia es la del precio con lo que se acordó pagar.
    /// </summary>
    public static decimal PasoDeDescuento(decimal sobra, decimal importe)
    {
        // Percent of the line amount, rounded to 6 decimals. Example: a gap of 0.03 on a line of
        // 300 gives 0.01. When that rounds to 0, a step of ±0.000001 keeps the loop moving;
        // callers must pass a nonzero amount.
        decimal paso = Math.Round(sobra / importe * 100, 6);
        return paso != 0 ? paso : sobra > 0 ? 0.000001m : -0.000001m;
    }

    /// <summary>
    /// Si el pedido se creó antes de la fecha desde la que se pasan pedidos,
    /// o si no hay, antes de la conexión de la tienda.
    /// </summary>
    public static bool EsAnterior(TiendanubeReglasDTO reglas, TiendanubeConexion conexion, JsonObject orden)
        => Fecha(orden["created_at"]) is { } creado
        && (reglas.PedidosDesde ?? conexion.Tienda.ConectadaEl) is var desde && creado < desde;

    /// <summary>
    /// Quién compra: el de contacto, y si no el de facturación o el cliente.
    /// </summary>
    public static string Comprador(JsonObject orden)
        => TiendanubeApp.Texto(orden["contact_name"]) is { Length: > 0 } a ? a
            : TiendanubeApp.Texto(orden["billing_name"]) is { Length: > 0 } b ? b
            : TiendanubeApp.Texto(orden["customer"]?["name"]) ?? "Comprador de la tienda";

    /// <summary>Calle, número y depto del comprador, lo que haya.</summary>
    public static string? Direccion(string? calle, string? numero, string? piso)
        => string.IsNullOrWhiteSpace(calle) ? null : string.Join(" ", new[] { calle, numero, string.IsNullOrWhiteSpace(piso) ? null : $"piso {piso}" }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>Una fecha de la tienda.</summary>
    public static DateTime? Fecha(JsonNode? nodo)
        => DateTime.TryParse(TiendanubeApp.Texto(nodo), CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            ? fecha : null;

    /// <summary>El CUIT en las formas en que el ERP lo guarda.</summary>
    private static List<string> Formatos(string digitos) => digitos.Length == 11
        ? [digitos, $"{digitos[..2]}-{digitos[2..10]}-{digitos[10..]}"]
        : [digitos, digitos.Length == 8
            ? $"{digitos[..2]}.{digitos.Substring(2, 3)}.{digitos[5..]}"
            : $"{digitos[..1]}.{digitos.Substring(1, 3)}.{digitos[4..]}"];

    /// <summary>
    /// Cuts to at most `largo` characters; shorter text is returned unchanged.
    /// </summary>
    private static string Recortar(string texto, int largo) => texto.Length <= largo ? texto : texto[..largo];
}
