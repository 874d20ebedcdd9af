using System.Globalization;
using System.Runtime.ExceptionServices;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using SabioAPI.Extensions;
using QuataTia.DTOs.Tiendanube;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube;

/// <summary>Los pedidos que se venden en la tienda: qué se vendió, a nombre de quién, qué se tiene que preparar y qué ya salió. Cruza los pedidos de Tiendanube con los que el ERP tiene importados, que llevan su número, el pago y la factura.</summary>
public sealed class TiendanubePedidosService : TiendanubeServicioBase, ITiendanubePedidosService
{
    private ISabioDbContextFactory dbFactory;
    private TiendanubeApp app;
    private TiendanubePedidosMapa pedidos;
    private TiendanubeActividad actividad;
    private TiendanubePedidosErp erp;
    private TiendanubeFacturacion facturacion;
    private TiendanubeEnvios envios;
    private TiendanubeMapa mapa;
    private TiendanubeSalida salida;

    /// <summary>Los pedidos por página, y el tope de los que se leen o se procesan de una vez.</summary>
    private const int PorPagina = 30;

    /// <param name="httpContextAccessor">El pedido en curso: de ahí sale el usuario.</param>
    /// <param name="dbFactory">La base del cliente, de la que se leen los artículos.</param>
    /// <param name="app">La app de Sabio en Tiendanube: el hilo por el que se entra a las tiendas.</param>
    /// <param name="conexiones">Para saber con qué tienda está conectado el cliente y a cuál hay que pegarle.</param>
    /// <param name="pedidos">Los pedidos que ya se pasaron al ERP.</param>
    /// <param name="actividad">La actividad registrada por día, para el historial del pedido.</param>
    /// <param name="erp">Trae un pedido de la tienda al ERP.</param>
    /// <param name="facturacion">Factura los pedidos y les hace la nota de crédito.</param>
    /// <param name="envios">Mueve el envío en la tienda a petición.</param>
    /// <param name="mapa">Los códigos de los artículos: para contar los repetidos.</param>
    /// <param name="salida">Los cambios que quedan por enviar a la tienda.</param>
    public TiendanubePedidosService(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
                                    ISabioDbContextFactory dbFactory,
                                    TiendanubeApp app,
                                    TiendanubeConexiones conexiones,
                                    TiendanubePedidosMapa pedidos,
                                    TiendanubeActividad actividad,
                                    TiendanubePedidosErp erp,
                                    TiendanubeFacturacion facturacion,
                                    TiendanubeEnvios envios,
                                    TiendanubeMapa mapa,
                                    TiendanubeSalida salida) : base(httpContextAccessor, conexiones)
    {
        this.dbFactory = dbFactory;
        this.app = app;
        this.pedidos = pedidos;
        this.actividad = actividad;
        this.erp = erp;
        this.facturacion = facturacion;
        this.envios = envios;
        this.mapa = mapa;
        this.salida = salida;
    }

    /// <summary>El código del usuario logueado, 0 si no hay, para estampar en los pedidos que se importan desde acá.</summary>
    private int Usuario()
    {
        var cx = Http.HttpContext;
        return int.TryParse(cx?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out var u) ? u : 0;
    }

    /// <summary>Lista los pedidos de la tienda en el rango pedido, de a una página y según la vista, con lo que dice el ERP de cada uno y los contadores de las columnas.</summary>
    public async Task<TiendanubePedidosDTO> ListarAsync(TiendanubePedidosFiltroDTO filtro, CancellationToken ct = default)
    {
        var dto = new TiendanubePedidosDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(dto, error);

        var api = app.Api(conexion.TiendaId, conexion.Token);
        // The upper bound is midnight after the "to" day, so the whole last day is included: a
        // filter ending on 10 May sends created_at_max as 11 May 00:00.
        var hasta = (filtro.Hasta ?? DateTime.Today).Date.AddDays(1);
        // With no start date the range covers the last 30 days up to today; both ends drop the
        // time of day, so a date picked with a time still counts from midnight.
        var desde = (filtro.Desde ?? DateTime.Today.AddDays(-30)).Date;
        var rango = "created_at_min=" + TiendanubeApp.Momento(desde) + "&created_at_max=" + TiendanubeApp.Momento(hasta);

        try
        {
            var mapa = pedidos.Todos(alias);

            // Los contadores se piden aparte: cuentan pedidos sin traerlos.
            var porPagar = api.ContarAsync("orders?" + rango + "&status=open&payment_status=pending", ct);
            var porPreparar = api.ContarAsync("orders?" + rango + "&status=open&payment_status=paid&shipping_status=unpacked", ct);
            var porDespachar = api.ContarAsync("orders?" + rango + "&status=open&shipping_status=unfulfilled", ct);

            if (filtro.Vista == "problemas")
            {
                // Los que el ERP marcó como problema se leen de la tienda uno por uno: la lista de la tienda no dice nada de eso.
                foreach (var p in mapa.Values.Where(p => p.Estado == TiendanubePedidoEnErp.ConProblema)
                                           .OrderByDescending(p => p.Id).Take(PorPagina))
                {
                    var leido = await api.LeerAsync("orders/" + p.Id, ct);
                    // An order the store no longer returns as an object is skipped silently, so
                    // this view can show fewer rows than there are problem orders.
                    if (leido is JsonObject orden) dto.Pedidos.Add(Pedido(orden, p));
                }
            }
            else
            {
                string estados;
                switch (filtro.Vista)
                {
                    case "pagar":
                        estados = "&status=open&payment_status=pending";
                        break;
                    case "preparar":
                        estados = "&status=open&payment_status=paid&shipping_status=unpacked";
                        break;
                    case "enviar":
                        estados = "&status=open&shipping_status=unfulfilled";
                        break;
                    case "enviados":
                        // Ya salieron, sin importar si están pagos o por cobrarse.
                        estados = "&shipping_status=fulfilled";
                        break;
                    case "cancelados":
                        estados = "&status=cancelled";
                        break;
                    // An unknown or empty view lists every order in the range, in any state.
                    default:
                        estados = string.Empty;
                        break;
                }

                // Page numbers below 1 are read as page 1.
                var lista = await LeerListaAsync(api, $"orders?{rango}{estados}&per_page={PorPagina}&page={Math.Max(1, filtro.Pagina)}", ct);
                var reglas = await Conexiones.LeerReglasAsync(alias, ct);
                // Each row takes what the ERP has on it by order id; an order never imported gets
                // null, and Pedido then only marks whether it predates the connection.
                dto.Pedidos = lista.Select(o => Pedido(o, mapa.GetValueOrDefault(Id(o)), TiendanubePedidosErp.EsAnterior(reglas, conexion, o))).ToList();
                // There is no total from the store, so "more" is guessed from a full page: exactly
                // 30 orders on the last page still shows a next page that comes back empty.
                dto.HayMas = lista.Count == PorPagina;
            }

            dto.PorPagar = await porPagar;
            dto.PorPreparar = await porPreparar;
            dto.PorDespachar = await porDespachar;
            // This counter comes from the ERP map, not the store, so it ignores the date range and
            // the view.
            dto.ConProblema = mapa.Values.Count(p => p.Estado == TiendanubePedidoEnErp.ConProblema);

            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer los pedidos de {Alias}", alias);
            return Fallar(dto, CreateParameterError("No se pudieron leer los pedidos de la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Lee un pedido de la tienda con todo lo que el ERP tiene de él: los renglones con su artículo, la factura y la actividad.</summary>
    public async Task<TiendanubePedidoFichaDTO> FichaAsync(long id, CancellationToken ct = default)
    {
        var dto = new TiendanubePedidoFichaDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(dto, error);

        try
        {
            var api = app.Api(conexion.TiendaId, conexion.Token);
            var orden = await api.LeerAsync("orders/" + id, ct) as JsonObject;
            if (orden is null) return Fallar(dto, CreateNotFoundError("Ese pedido ya no está en la tienda."));
            // Completa los datos del envío que el pedido no trae.
            await TiendanubeEnvio.CompletarAsync(api, orden, ct);

            await LlenarFichaAsync(dto, alias, conexion, orden, ct);
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo leer el pedido {Id} de {Alias}", id, alias);
            return Fallar(dto, CreateParameterError("No se pudo leer el pedido. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Pasa un pedido de la tienda al ERP y le devuelve la ficha con el resultado. Un pedido cancelado o anterior a la conexión no se importa.</summary>
    public async Task<TiendanubePedidoFichaDTO> PasarAlErpAsync(long id, CancellationToken ct = default)
    {
        var dto = new TiendanubePedidoFichaDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(dto, error);

        try
        {
            var api = app.Api(conexion.TiendaId, conexion.Token);
            var orden = await api.LeerAsync("orders/" + id, ct) as JsonObject;
            if (orden is null) return Fallar(dto, CreateNotFoundError("Ese pedido ya no está en la tienda."));

            await TiendanubeEnvio.CompletarAsync(api, orden, ct);  // Los datos del envío que el pedido no trae entero.

            // Cancelled is checked after the shipping data is completed, so a cancelled order
            // still costs that extra read.
            if (TiendanubeApp.Texto(orden["status"]) == "cancelled")
                return Fallar(dto, CreateParameterError("El pedido está cancelado en la tienda: no se pasa al ERP."));

            var reglas = await Conexiones.LeerReglasAsync(alias, ct);

            var enErp = pedidos.Leer(alias, id);
            // An order that predates the connection is refused only if it never got an internal
            // number in the ERP; one that already has one can be imported again.
            if ((enErp is null || enErp.Numint <= 0) && TiendanubePedidosErp.EsAnterior(reglas, conexion, orden))
                return Fallar(dto, CreateParameterError("Este pedido es anterior a la conexión de la tienda con el ERP: es sólo de consulta, para no repetir lo que ya se hizo a mano."));

            // The import is stamped with the logged-in user, or 0 when there is none.
            var r = await erp.ImportarAsync(alias, reglas, orden, Usuario(), ct);
            if (r.Pedido.Estado == TiendanubePedidoEnErp.ConProblema)
                return Fallar(dto, CreateParameterError((r.Pedido.Problema + " " + r.Pedido.QueHacer).Trim()));

            await LlenarFichaAsync(dto, alias, conexion, orden, ct);
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo pasar al ERP el pedido {Id} de {Alias}", id, alias);
            return Fallar(dto, CreateParameterError("No se pudo leer el pedido de la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Factura un pedido, importándolo antes si todavía no está en el ERP, y devuelve la ficha al día.</summary>
    public async Task<TiendanubePedidoFichaDTO> FacturarAsync(long id, CancellationToken ct = default)
    {
        var dto = new TiendanubePedidoFichaDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(dto, error);

        try
        {
            // Any failure reason from invoicing is shown as a parameter error; on success the
            // sheet is read again from scratch, so it reflects what invoicing changed.
            var falla = await FacturarUnoAsync(alias, conexion, id, ct);
            if (falla is not null) return Fallar(dto, CreateParameterError(falla));

            return await FichaAsync(id, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo facturar el pedido {Id} de {Alias}", id, alias);
            return Fallar(dto, CreateParameterError("No se pudo leer el pedido de la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Factura varios pedidos, cada uno por su cuenta: importa primero los que no están en el ERP. La respuesta trae cuántos se facturaron y por qué no el resto.</summary>
    public async Task<TiendanubeResultadoDTO> FacturarVariosAsync(TiendanubeFacturarRequestDTO pedido, CancellationToken ct = default)
    {
        var resultado = new TiendanubeResultadoDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(resultado, error);

        // Duplicate ids are dropped and at most 30 are handled per call; the rest are ignored
        // without being listed as failed.
        foreach (var id in pedido.Ids.Distinct().Take(PorPagina))
        {
            try
            {
                string? falla = await FacturarUnoAsync(alias, conexion, id, ct);
                // Failures name the order by its store number when the ERP knows it, and fall back
                // to the store id otherwise.
                if (falla is not null) resultado.Fallidos.Add($"#{pedidos.Leer(alias, id)?.Numero ?? id}: {falla}");
                else resultado.Hechos++;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                resultado.Fallidos.Add($"{id}: no se pudo leer de la tienda");
            }
        }

        resultado.Mensaje = resultado.Hechos == 0 ? "No se facturó ningún pedido."
            : resultado.Hechos == 1 ? "Se facturó 1 pedido."
            : $"Se facturaron {resultado.Hechos} pedidos.";
        return resultado;
    }

    /// <summary>
    /// Issues the credit note for an order and returns the refreshed sheet, or the reason it could
    /// not be done.
    /// </summary>
    public async Task<TiendanubePedidoFichaDTO> NotaCreditoAsync(long id, CancellationToken ct = default)
    {
        var dto = new TiendanubePedidoFichaDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(dto, error);

        try
        {
            TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);
            var resultado = await facturacion.AnularConNotaDeCreditoAsync(alias, id, reglas, conexion, ct);
            if (resultado is not null) return Fallar(dto, CreateParameterError(resultado));

            return await FichaAsync(id, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo hacer la nota de crédito del pedido {Id} de {Alias}", id, alias);
            return Fallar(dto, CreateParameterError("No se pudo hablar con la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Importa el pedido si todavía no está en el ERP y manda a facturarlo. Null si salió bien; si no, el motivo para mostrar.</summary>
    private async Task<string?> FacturarUnoAsync(string alias, TiendanubeConexion conexion, long id, CancellationToken ct)
    {
        var reglas = await Conexiones.LeerReglasAsync(alias, ct);

        var enErp = pedidos.Leer(alias, id);
        // The order is imported first only if the ERP has nothing for it, or has neither an
        // internal number nor an invoice entry; an order with either goes straight to invoicing.
        if (enErp is null || (enErp.Numint <= 0 && enErp.FacturaAsiento <= 0))
        {
            var api = app.Api(conexion.TiendaId, conexion.Token);
            // Only this path reads the order from the store, so an order already in the ERP is
            // invoiced even if the store no longer has it.
            if (await api.LeerAsync("orders/" + id, ct) is not JsonObject o) return "El pedido ya no está en la tienda.";
            if (TiendanubePedidosErp.EsAnterior(reglas, conexion, o)) return "Este pedido es anterior a la conexión de la tienda con el ERP: es sólo de consulta, para no repetir lo que ya se hizo a mano.";
            await TiendanubeEnvio.CompletarAsync(api, o, ct);

            var r = await erp.ImportarAsync(alias, reglas, o, Usuario(), ct);
            // Only the problem text is returned here, without the "what to do" that
            // PasarAlErpAsync adds.
            if (r.Pedido.Estado == TiendanubePedidoEnErp.ConProblema) return r.Pedido.Problema;
        }

        return await facturacion.FacturarAsync(alias, conexion, reglas, id, ct);
    }

    /// <summary>El pedido leído de la tienda con lo que el ERP tiene de él, más el detalle que la lista no trae: los renglones con su artículo, la forma de envío, el medio de pago y la actividad.</summary>
    private async Task LlenarFichaAsync(TiendanubePedidoFichaDTO dto, string alias, TiendanubeConexion conexion, JsonObject orden, CancellationToken ct)
    {
        var id = Id(orden);
        var enErp = pedidos.Leer(alias, id);
        var reglas = await Conexiones.LeerReglasAsync(alias, ct);

        dto.Pedido = Pedido(orden, enErp, TiendanubePedidosErp.EsAnterior(reglas, conexion, orden));

        var renglones = orden["products"] as JsonArray;
        var lista = renglones?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
        // Codes are normalised with Clave and deduplicated ignoring case; lines whose code
        // normalises to null are left out of the lookup.
        var skus = lista.Select(p => TiendanubeMapa.Clave(TiendanubeApp.Texto(p["sku"])))
                        .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        await using var ctx = dbFactory.CreateDbContext(alias);

        // El nombre con el que el ERP conoce cada artículo.
        Dictionary<string, string> nombres = skus.Count == 0 ? new Dictionary<string, string>() : (await ctx.Articulos.AsNoTracking()
                                                                              .Where(a => skus.Contains(a.Codigo))
                                                                              .Select(a => new { Codigo = a.Codigo, Descri = a.Descri })
                                                                              .ToListAsync(ct))
                                                                    .ToDictionary(a => a.Codigo.Trim(), a => a.Descri.Trim(), StringComparer.OrdinalIgnoreCase);

        TiendanubePedidoRenglonDTO renglon(JsonObject p)
        {
            var codigo = TiendanubeMapa.Clave(TiendanubeApp.Texto(p["sku"]));
            var cantidad = TiendanubeMapa.Numero(p["quantity"]) ?? 0;
            var precio = TiendanubeMapa.Numero(p["price"]) ?? 0;
            return new TiendanubePedidoRenglonDTO
            {
                Nombre = TiendanubeApp.Texto(p["name"]) ?? string.Empty,
                Sku = codigo,
                ArticuloErp = codigo is not null ? nombres.GetValueOrDefault(codigo) : null,
                Cantidad = cantidad,
                Precio = precio,
                Subtotal = cantidad * precio,
                Foto = TiendanubeApp.Texto(p["image"]?["src"])
            };
        }
        dto.Renglones = lista.Select(renglon).ToList();
        // When the store sends no subtotal it is rebuilt from the lines: for example 2 × 150 plus
        // 1 × 80 gives 380.
        dto.Subtotal = TiendanubeMapa.Numero(orden["subtotal"]) ?? dto.Renglones.Sum(r => r.Subtotal);
        dto.Descuento = TiendanubeMapa.Numero(orden["discount"]) ?? 0;

        var envio = TiendanubeEnvio.De(orden);
        dto.CostoEnvio = envio.Costo;
        // Empty parts are dropped before joining, so "Calle 1, CP 1000" appears without a gap
        // where the town is missing.
        dto.Direccion = envio.Retiro ? "Lo retira el comprador" : string.Join(", ", new[] { envio.Direccion, envio.Localidad, envio.CodigoPostal is not null ? "CP " + envio.CodigoPostal : null }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // An address with no parts becomes null, not an empty string.
        if (dto.Direccion.Length == 0) dto.Direccion = null;
        dto.Recibe = envio.Recibe;
        dto.Seguimiento = envio.Seguimiento;
        dto.Despachos = TiendanubeEnvios.Despachos(orden);

        var pago = orden["payment_details"] as JsonObject;
        int? cuotas = TiendanubeMapa.Entero(pago?["installments"]);
        dto.DetallePago = string.Join(" · ", new[] {
            TiendanubeApp.Texto(pago?["credit_card_company"]) is { Length: > 0 } tarjeta ? char.ToUpper(tarjeta[0]) + tarjeta[1..] : null,
            cuotas is > 1 ? $"{cuotas} cuotas" : null
        }.Where(x => x is not null));
        if (dto.DetallePago.Length == 0) dto.DetallePago = null;

        dto.PagadoEl = TiendanubePedidosErp.Fecha(orden["paid_at"]);
        dto.NotaComprador = TiendanubeApp.Texto(orden["note"]);
        dto.NotaInterna = TiendanubeApp.Texto(orden["owner_note"]);
        // El panel de la tienda abre el pedido por su id, no por el número que ve el comprador.
        dto.UrlAdmin = conexion.Tienda.UrlAdmin is { } adm ? $"{adm.TrimEnd('/')}/orders/{id}" : null;

        var clave = id.ToString(CultureInfo.InvariantCulture);
        // The history only looks back seven days, today included, and keeps at most 30 entries, so
        // older activity for the order is not shown.
        dto.Historial = Enumerable.Range(0, 7)
                                  .Select(d => DateTime.Today.AddDays(-d))
                                  .SelectMany(d => actividad.Listar(alias, d).Items)
                                  .Where(a => a.Recurso == clave)
                                  .Take(PorPagina)
                                  .ToList();
    }

    /// <summary>Mueve el envío de un pedido en la tienda y devuelve la ficha al día; si no se puede, el motivo.</summary>
    public async Task<TiendanubePedidoFichaDTO> EnvioAsync(long id, TiendanubeEnvioRequestDTO pedido, CancellationToken ct = default)
    {
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(new TiendanubePedidoFichaDTO(), error);

        try
        {
            // The store client is built inside the try, so a failure while creating it is handled
            // like any other store error.
            var falla = await envios.MoverAsync(alias, app.Api(conexion.TiendaId, conexion.Token), id, pedido, Quien(), ct);
            if (falla is not null) return Fallar(new TiendanubePedidoFichaDTO(), CreateParameterError(falla));

            return await FichaAsync(id, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo mover el envío del pedido {Id} de {Alias}", id, alias);
            return Fallar(new TiendanubePedidoFichaDTO(), CreateParameterError("No se pudo hablar con la tienda. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Mueve varios envíos a la vez. Cada uno va por su cuenta —el que falla no arrastra a los demás— y la respuesta trae cuántos se movieron y por qué no se pudo el resto.</summary>
    public async Task<TiendanubeResultadoDTO> EnvioVariosAsync(TiendanubeEnvioVariosRequestDTO pedido, CancellationToken ct = default)
    {
        var resultado = new TiendanubeResultadoDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(resultado, error);

        // One store client and one author text are reused for the whole batch.
        var api = app.Api(conexion.TiendaId, conexion.Token);
        var quien = Quien();
        foreach (var id in pedido.Ids.Distinct().Take(PorPagina))
        {
            try
            {
                var falla = await envios.MoverAsync(alias, api, id, new TiendanubeEnvioRequestDTO { Accion = pedido.Accion }, quien, ct);
                if (falla is not null) resultado.Fallidos.Add($"#{pedidos.Leer(alias, id)?.Numero ?? id}: {falla}");
                else resultado.Hechos++;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                resultado.Fallidos.Add($"{id}: no se pudo hablar con la tienda");
            }
        }

        resultado.Mensaje = resultado.Hechos == 0 ? "No se movió ningún pedido."
            : resultado.Hechos == 1 ? "Se movió 1 pedido."
            : $"Se movieron {resultado.Hechos} pedidos.";
        return resultado;
    }

    /// <summary>El resumen de la tienda: lo que el ERP marcó, los pedidos y lo vendido hoy, lo que falta preparar y despachar, los carritos de hoy y los cancelados facturados sin nota de crédito. Lo que se lee de la tienda se guarda un par de minutos.</summary>
    public async Task<TiendanubeResumenDTO> ResumenAsync(CancellationToken ct = default)
    {
        var dto = new TiendanubeResumenDTO();
        var (alias, conexion, error) = await TiendaAsync(ct);
        if (error is not null) return Fallar(dto, error);

        // Lo que el ERP marcó al importar no pide nada a la tienda: se dice primero, aunque la tienda no conteste.
        var mapaPedidos = pedidos.Todos(alias);
        dto.ConProblema = mapaPedidos.Values.Count(p => p.Estado == TiendanubePedidoEnErp.ConProblema);
        dto.CodigosRepetidos = mapa.Leer(alias).Repetidos().Count;
        // A negative pending count is shown as 0.
        dto.CambiosPorEnviar = Math.Max(0, salida.Pendientes(alias));

        try
        {
            var api = app.Api(conexion.TiendaId, conexion.Token);
            // The cache key includes the date, so at midnight the summary starts fresh instead of
            // serving yesterday's figures for up to two minutes.
            var t = await TiendanubeMemo.ObtenerAsync(alias, $"resumen|{DateTime.Today:yyyyMMdd}",
                                                      TimeSpan.FromMinutes(2), () => ResumenTiendaAsync(api, ct));
            dto.PedidosHoy = t.PedidosHoy;
            dto.VendidoHoy = t.VendidoHoy;
            dto.PorPreparar = t.PorPreparar;
            dto.PorDespachar = t.PorDespachar;
            dto.CarritosHoy = t.CarritosHoy;
            dto.CarritosHoyTotal = t.CarritosHoyTotal;

            // Cancelados en la tienda que el ERP facturó y todavía no tienen la nota de crédito.
            foreach (var c in t.Cancelados)
            {
                var pedido = mapaPedidos.GetValueOrDefault(c);
                if (pedido is not null && pedido.FacturaAsiento > 0 && pedido.NotaCreditoAsiento <= 0)
                {
                    dto.SinNotaCredito++;
                    dto.SinNotaCreditoNumeros.Add(pedido.Numero);
                }
            }
            // The rate figures are set only when the store client has a reading for this store.
            if (TiendanubeApiTienda.Ritmo(conexion.TiendaId) is var (libre, tope))
            {
                dto.RitmoLibre = libre;
                dto.RitmoTope = tope;
            }
            return dto;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: no se pudo armar el resumen de {Alias}", alias);
            return Fallar(dto, CreateParameterError("No se pudo leer la tienda para el resumen. Probá de nuevo en un rato."));
        }
    }

    /// <summary>Todo lo que se lee de la tienda para el resumen, pedido a la vez: los pedidos de hoy, los contadores de los últimos 30 días, los cancelados y los carritos abiertos hoy.</summary>
    private async Task<ResumenTienda> ResumenTiendaAsync(TiendanubeApiTienda api, CancellationToken ct)
    {
        // Only a lower bound is sent, so the counters cover everything created from 30 days ago up
        // to now.
        var rango = "created_at_min=" + TiendanubeApp.Momento(DateTime.Today.AddDays(-30));
        // Today's orders are read up to 1000 and the cancelled ones up to 400; orders beyond those
        // limits are left out of the figures.
        var hoy = api.TodosAsync("orders?created_at_min=" + TiendanubeApp.Momento(DateTime.Today), 1000, ct);
        var porPreparar = api.ContarAsync("orders?" + rango + "&status=open&payment_status=paid&shipping_status=unpacked", ct);
        var porDespachar = api.ContarAsync("orders?" + rango + "&status=open&shipping_status=unfulfilled", ct);
        var cancelados = api.TodosAsync("orders?" + rango + "&status=cancelled", 400, ct);
        // Only the first 50 abandoned carts are read and then filtered to today, so a busy day can
        // show fewer carts than there really are.
        var checkouts = api.LeerAsync("checkouts?per_page=50", ct);
        // All five reads run at once; if any one fails, WhenAll throws and the caller reports the
        // whole summary as failed.
        await Task.WhenAll([hoy, porPreparar, porDespachar, cancelados, checkouts]);

        // Cancelled orders do not count toward today's orders or today's sales.
        var pedidos = hoy.Result.Where(o => TiendanubeApp.Texto(o["status"]) != "cancelled").ToList();
        var carritos = (checkouts.Result as JsonArray)?.OfType<JsonObject>()
                                                      .Where(c => TiendanubePedidosErp.Fecha(c["created_at"])?.Date == DateTime.Today).ToList()
                       ?? [];
        return new ResumenTienda(pedidos.Count, pedidos.Sum(o => TiendanubeMapa.Numero(o["total"]) ?? 0),
                                 porPreparar.Result, porDespachar.Result,
                                 [.. cancelados.Result.Select(Id)], carritos.Count,
                                 carritos.Sum(c => TiendanubeMapa.Numero(c["total"]) ?? 0));
    }

    /// <summary>Lo que se lee de la tienda para el resumen, que se guarda un rato en memoria.</summary>
    private sealed record ResumenTienda(int PedidosHoy, decimal VendidoHoy, int PorPreparar, int PorDespachar,
                                        List<long> Cancelados, int CarritosHoy, decimal CarritosHoyTotal);

    /// <summary>Quién hizo el cambio, para los mensajes: "por" y el usuario logueado; null si no hay.</summary>
    private string? Quien()
    {
        var u = Http.HttpContext?.User.GetUser();
        return string.IsNullOrEmpty(u) ? null : $"por {u.Trim()}";
    }

    /// <summary>Un pedido de la tienda con, si existe, lo que el ERP tiene de él —el número, el pago y la factura—, y si es uno anterior, que no se importa.</summary>
    private static TiendanubePedidoDTO Pedido(JsonObject o, TiendanubePedidoErp? enErp, bool anterior = false) => new()
    {
        Id = Id(o),
        Numero = TiendanubeMapa.Entero(o["number"]) ?? 0,
        Fecha = TiendanubePedidosErp.Fecha(o["created_at"]) ?? DateTime.MinValue,
        Cliente = TiendanubePedidosErp.Comprador(o),
        Mail = TiendanubeApp.Texto(o["contact_email"]),
        Telefono = TiendanubeApp.Texto(o["contact_phone"]),
        Documento = TiendanubeApp.Texto(o["contact_identification"]),
        Total = TiendanubeMapa.Numero(o["total"]) ?? 0,
        Moneda = TiendanubeApp.Texto(o["currency"]),
        Unidades = (o["products"] as JsonArray)?.OfType<JsonObject>().Sum(p => TiendanubeMapa.Numero(p["quantity"]) ?? 0) ?? 0,
        Estado = TiendanubeApp.Texto(o["status"]) ?? "open",
        Pago = TiendanubeApp.Texto(o["payment_status"]) ?? "pending",
        Envio = TiendanubeApp.Texto(o["shipping_status"]),
        FormaDeEnvio = TiendanubeEnvio.De(o).Opcion,
        FormaDePago = TiendanubeApp.Texto(o["gateway_name"]),
        Erp = enErp is null
            ? new TiendanubePedidoErpDTO { Anterior = anterior }
            : new TiendanubePedidoErpDTO
            {
                Anterior = anterior && enErp.Numint <= 0 && enErp.FacturaAsiento <= 0,
                FacturaMail = enErp.FacturaMail is null ? null : $"{enErp.FacturaMail}{(enErp.FacturaMailFecha is { } cuando ? $" · {cuando:dd/MM/yyyy HH:mm}" : string.Empty)}",
                Estado = enErp.Estado,
                Numint = enErp.Numint,
                Comprobante = enErp.Comprobante,
                Nrocom = enErp.Nrocom,
                Cuenta = enErp.Cuenta,
                Factura = enErp.Factura,
                FacturaAsiento = enErp.FacturaAsiento,
                FacturaContado = enErp.FacturaContado,
                Recibo = enErp.Recibo,
                NotaCredito = enErp.NotaCredito,
                Ajustes = enErp.Ajustes.Select(a => a.Comprobante + " (" + a.Motivo + ")").ToList(),
                Problema = enErp.Problema,
                QueHacer = enErp.QueHacer,
                Grabado = enErp.Grabado
            }
    };

    /// <summary>
    /// Throws if the order has no id or a non-numeric one; the callers do not catch that.
    /// </summary>
    private static long Id(JsonObject o) => long.Parse(TiendanubeApp.Texto(o["id"])!, CultureInfo.InvariantCulture);

    private static async Task<List<JsonObject>> LeerListaAsync(TiendanubeApiTienda api, string ruta, CancellationToken ct)
        => (await api.LeerAsync(ruta, ct)) is JsonArray a ? [.. a.OfType<JsonObject>()] : [];
}
