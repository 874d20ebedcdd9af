/*
 * Registers the HTTP routes of a mobile warehouse-picking app: one anonymous discovery route, and
 * a group under buho/v2 that needs a Bearer token with the Interno role and passes through two
 * endpoint filters. Most handlers call an injected service and hand its DTO to Responder, which
 * returns failures as a JSON error with a status code and successes as 200. Master lists go
 * through Maestro, which sets ETag headers and can answer 304. The stream route holds a
 * server-sent events connection open for the caller, keyed by the lowercase Alias claim, and
 * unsubscribes it when the connection ends.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services;
using SabioAPI.Services.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.BuhoV2;

// Superficie de la app multi-depósito, con token Bearer.
//
// Los maestros (productos, ubicaciones, códigos) llevan ETag y Cache-Control privado:
// si el celular ya tiene la misma versión, un 304 alcanza.
public static class BuhoV2MinimalController
{
    /// <summary>
    /// Web defaults write camelCase property names without indentation. They are used only for the
    /// SSE event payloads in Stream.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    public static void Map(WebApplication app)
    {
        // Fuera de la red local, o sin empresas con Búho Picking, devuelve 404.
        app.MapGet("buho/descubrir", (HttpContext ctx, IConfiguration configuracion) =>
        {
            // The network check runs first, so a caller outside the local network gets the same
            // bare 404 as a network where no company has the feature.
            if (!BuhoDescubrimiento.EsDeLaRedLocal(ctx)) return Results.NotFound();
            List<EmpresaBuhoDTO> empresas = BuhoDescubrimiento.Empresas(configuracion);
            // An empty company list is answered with 404, not with an empty 200.
            return empresas.Count == 0
                ? Results.NotFound()
                : Results.Ok(new BuhoDescubrirDTO { Empresas = empresas });
        })
        .WithTags("BuhoPicking v2")
        .WithDescription("La app confirma que encontró una API de MelvaZa en la red local y ve qué empresas tienen Búho Picking.")
        .AllowAnonymous();

        // Endpoint filters run in the order they are added, so BuhoEquiposFiltro wraps
        // BuhoPermisos. Both run only after the Bearer scheme and the Interno role have been
        // checked.
        RouteGroupBuilder g = app.MapGroup("buho/v2")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"))
            .AddEndpointFilter(BuhoEquiposFiltro.Filtrar)
            .AddEndpointFilter(BuhoPermisos.Filtrar)
            .WithTags("BuhoPicking v2");

        // Estado del celular, para la pantalla Equipos Búho del portal.
        g.MapPost("equipo/estado", (HttpContext ctx, EstadoEquipoBuhoRequest estado,
                IBuhoEquiposEnVivo equipos) =>
        {
            // When Leer returns null, the handler answers 400 SIN_EQUIPO before the live registry
            // is touched.
            BuhoEquipoCabecera? equipo = BuhoEquipoCabecera.Leer(ctx.Request);
            if (equipo == null)
                return Results.Json(new ErrorModelDTO
                    { ErrorTitle = "SIN_EQUIPO", Detail = "Falta el encabezado X-Buho-Equipo con el id del equipo.", StatusCode = 400 }, statusCode: 400);
            // The state is stored under the caller's alias and the device id from the header. A
            // token without an Alias claim stores it under the empty string.
            equipos.Pantalla(Alias(ctx), equipo.Id, estado);
            return Results.Ok(new ResponseModelDTO());
        })
        .WithDescription("La app avisa en qué pantalla o tarea está (para la pantalla Equipos Búho del portal). Batería, señal y envíos sin subir van en el encabezado.");

        // The handler itself records nothing and always returns an empty success body.
        g.MapPost("equipo/latido", () => Results.Ok(new ResponseModelDTO()))
        .WithDescription("Respuesta de la app a cada latido del canal en vivo: confirma que el equipo sigue con señal (lo registra el encabezado).");

        // Responder turns a failed service result into an error status; a successful one becomes
        // 200 with the whole DTO.
        g.MapGet("arranque", async (IBuhoArranqueService s) => Responder(await s.ObtenerAsync()))
            .WithDescription("Usuario, depósito y módulos habilitados de la app según la configuración de la empresa.");

        // The service returns the list already serialized with its ETag, and Maestro only decides
        // between 304, an error and the bytes.
        g.MapGet("maestros/productos", async (HttpContext ctx, IBuhoMaestrosService s) =>
            Maestro(ctx, await s.ProductosAsync()))
            .WithDescription("Artículos con foto principal. Con If-None-Match responde 304 si no cambió.");

        g.MapGet("maestros/ubicaciones", async (HttpContext ctx, IBuhoMaestrosService s) =>
            Maestro(ctx, await s.UbicacionesAsync()))
            .WithDescription("Posiciones en uso. Con If-None-Match responde 304 si no cambió.");

        g.MapGet("maestros/codigos", async (HttpContext ctx, IBuhoMaestrosService s) =>
            Maestro(ctx, await s.CodigosAsync()))
            .WithDescription("Formatos de código de barras. Con If-None-Match responde 304 si no cambió.");

        // The :int constraint rejects non-numeric photo numbers during routing. Unlike Responder,
        // the error status is taken from the service as it is, with no floor.
        g.MapGet("fotos/{numero:int}", async (int numero, HttpContext ctx, IBuhoMaestrosService s) =>
        {
            (string? ruta, ErrorModelDTO? error) = await s.FotoAsync(numero);
            if (error != null)
                return Results.Json(error, statusCode: error.StatusCode);
            // La foto de un artículo casi no cambia: se cachea una semana.
            ctx.Response.Headers.CacheControl = "private,max-age=604800";
            // The null-forgiving operator relies on FotoAsync giving a path whenever error is
            // null. The file is served as image/jpeg, and the max-age above is 7 × 86,400 =
            // 604,800 seconds.
            return Results.File(ruta!, "image/jpeg");
        })
        .WithDescription("Foto de un artículo, sólo de la empresa del token.");

        // buscar is an optional query value and reaches the service as null when absent.
        g.MapGet("pedidos", async (string? buscar, IBuhoPedidosService s) =>
            Responder(await s.ListarAsync(buscar)))
            .WithDescription("Pedidos con líneas de picking pendientes (los tomados por otro no aparecen).");

        // Conflicts such as the 409 come back as the service's error and get their status from
        // Responder.
        g.MapPost("pedidos/{pedido:int}/tomar", async (int pedido, IBuhoPedidosService s) =>
            Responder(await s.TomarAsync(pedido)))
            .WithDescription("Toma el pedido: sus líneas pendientes pasan a en proceso a nombre del operario. 409 si lo tiene otro.");

        // The :int constraint keeps a literal path such as pedidos/stream from matching this route
        // as a pedido number.
        g.MapGet("pedidos/{pedido:int}", async (int pedido, IBuhoPedidosService s) =>
            Responder(await s.DetalleAsync(pedido)))
            .WithDescription("Detalle del pedido sin modificar nada (para continuar uno ya tomado).");

        // Both route values and the JSON body go to the service together; the limit on quantities
        // is applied there, not here.
        g.MapPost("pedidos/{pedido:int}/lineas/{linea:int}", async (int pedido, int linea,
            LineaCambioBuhoRequest cambio, IBuhoPedidosService s) =>
            Responder(await s.CambiarLineaAsync(pedido, linea, cambio)))
            .WithDescription("Línea preparada (con cantidad y seriales), salteada o sin stock. Nunca más de lo pedido.");

        g.MapPost("pedidos/{pedido:int}/finalizar", async (int pedido, IBuhoPedidosService s) =>
            Responder(await s.FinalizarAsync(pedido)))
            .WithDescription("Termina la parte de la app. Cierra el pedido si no queda nada por preparar aparte; si no, lo dice.");

        g.MapPost("pedidos/{pedido:int}/devolver", async (int pedido, IBuhoPedidosService s) =>
            Responder(await s.DevolverAsync(pedido)))
            .WithDescription("Devuelve el pedido: lo en proceso o salteado vuelve a pendiente; lo preparado queda.");

        // Canal en vivo: SSE sobre GET con los eventos de pedidos y los avisos.
        g.MapGet("pedidos/stream", Stream)
            .WithDescription("Canal en vivo (SSE): avisa cuando alguien toma, devuelve o termina un pedido (event: pedido) y los avisos de faltantes y reposiciones (event: aviso).");

        // The body is nullable, so the route also accepts a request with no body.
        g.MapPost("pedidos/{pedido:int}/lineas/{linea:int}/faltante", async (int pedido, int linea,
            FaltanteBuhoRequest? req, IBuhoProactivoService s) =>
            Responder(await s.FaltanteAsync(pedido, linea, req)))
            .WithDescription("Faltante en la línea: trae lo que falta de otra posición (reaprovisionamiento a la de la línea) o la deja corta. Queda en LOGS y se avisa en vivo.");

        // desde is optional and reaches TareasAsync unparsed; no date handling happens here.
        g.MapGet("tareas", async (HttpContext ctx, string? desde, IBuhoProactivoService s, ISistemaConfigService sistemaConfig) =>
        {
            TareasBuhoDTO tareas = await s.TareasAsync(desde);
            // Permissions are read only for a successful result; a failed one goes to Responder
            // unfiltered and without the extra lookup.
            if (tareas.Success && tareas.Error == null)
            {
                // Lo que cada operario puede hacer (permisos del portal): el pedido y la
                // reposición se arman igual, pero no recibe lo que no le toca.
                BuhoPermisos.Niveles permisos = await BuhoPermisos.LeerAsync(sistemaConfig, Alias(ctx));
                // Its return value is not used, so any filtering acts on the same tareas object
                // that is returned below.
                BuhoPermisos.FiltrarTareas(tareas, permisos);
            }
            return Responder(tareas);
        })
            .WithDescription("Próxima tarea del operario: ahora, en el camino y después (pedidos y reposiciones urgentes).");
        // Reposición proactiva: qué hay que traer a la posición de picking para los
        // pedidos que se vienen, y el candado para no traer dos veces lo mismo.
        g.MapGet("reposiciones", async (IBuhoProactivoService s) =>
            Responder(await s.ReposicionesAsync()))
            .WithDescription("Posiciones de picking que no alcanzan para los pedidos que se vienen y de dónde traer.");

        // Taking and releasing share one service method; the soltar flag is the only difference
        // between this route and the next.
        g.MapPost("reposiciones/tomar", async (ReposicionTomarBuhoRequest req, IBuhoProactivoService s) =>
            Responder(await s.TomarReposicionAsync(req, soltar: false)))
            .WithDescription("Toma una reposición sugerida para que no la haga otro a la vez (20 min o hasta grabarla). 409 REPOSICION_TOMADA si la tiene otro.");

        g.MapPost("reposiciones/soltar", async (ReposicionTomarBuhoRequest req, IBuhoProactivoService s) =>
            Responder(await s.TomarReposicionAsync(req, soltar: true)))
            .WithDescription("Suelta una reposición tomada (si era del operario).");

        // Movimientos de stock desde el celular. Con clave de idempotencia, un reintento
        // devuelve lo ya grabado.
        g.MapPost("movimientos/ajuste", async (AjusteBuhoRequest req, IBuhoMovimientosService s) =>
            Responder(await s.AjusteAsync(req)))
            .WithDescription("Pickeo de stock subido. Con idempotencyKey, un reintento devuelve lo ya grabado.");

        g.MapPost("movimientos/reaprovisionamiento", async (ReaproBuhoRequest req, IBuhoMovimientosService s) =>
            Responder(await s.ReaprovisionamientoAsync(req)))
            .WithDescription("Mueve de una posición a otra (salida y entrada).");

        // This route and the next one share ConteoAsync. The grabar flag decides whether the
        // differences are only computed or also saved.
        g.MapPost("movimientos/conteo/diferencias", async (ConteoBuhoRequest req, IBuhoMovimientosService s) =>
            Responder(await s.ConteoAsync(req, grabar: false)))
            .WithDescription("Diferencias de un conteo contra el sistema, sin grabar.");

        // The same method as the diferencias route, with grabar true so the adjustment is saved.
        g.MapPost("movimientos/conteo", async (ConteoBuhoRequest req, IBuhoMovimientosService s) =>
            Responder(await s.ConteoAsync(req, grabar: true)))
            .WithDescription("Graba el ajuste por las diferencias del conteo.");

        // Consultar is synchronous and its result is always wrapped in 200, whatever state it
        // reports.
        g.MapGet("grabacion/{clave}", (string clave, IBuhoMovimientosService s) =>
            Results.Ok(s.Consultar(clave)))
            .WithDescription("Qué pasó con una grabación que se cortó (grabada, en curso o desconocida).");

        g.MapGet("stock/ubicacion/{codigo}", async (string codigo, IBuhoStockService s) =>
            Responder(await s.UbicacionAsync(codigo)))
            .WithDescription("Lo que hay en una posición.");

        g.MapGet("stock/articulo/{codigo}", async (string codigo, IBuhoStockService s) =>
            Responder(await s.DondeHayAsync(codigo)))
            .WithDescription("Dónde hay un artículo: por depósito y posición.");

        // When dias is absent it defaults to 1. Zero or negative values are passed on unchanged.
        g.MapGet("productividad", async (int? dias, IBuhoStockService s) =>
            Responder(await s.ProductividadAsync(dias ?? 1)))
            .WithDescription("Lo hecho por cada operario (pedidos, líneas, pickeos, reaprovisionamientos, conteos).");

        // Seguimiento operativo: qué pasó con un pedido, con un producto, con un lugar
        // y en el depósito, desde el celular.
        g.MapGet("seguimiento/pedidos", async (string? buscar, IBuhoSeguimientoService s) =>
            Responder(await s.PedidosAsync(buscar)))
            .WithDescription("Pedidos del último mes para ver su seguimiento, por número o cliente.");

        g.MapGet("pedidos/{pedido:int}/seguimiento", async (int pedido, IBuhoSeguimientoService s) =>
            Responder(await s.PedidoAsync(pedido)))
            .WithDescription("Todo lo que pasó con un pedido: alta, LOGS, remitos y facturas, bultos y reparto.");

        // All three filters are optional query values. usuario binds as a short, so a non-numeric
        // value fails binding.
        g.MapGet("actividad", async (string? antesDe, string? categoria, short? usuario, IBuhoSeguimientoService s) =>
            Responder(await s.ActividadAsync(antesDe, categoria, usuario)))
            .WithDescription("Historial del depósito (LOGS de todos los usuarios, último mes), lo más nuevo primero.");

        g.MapGet("movimientos/articulo/{codigo}", async (string codigo, IBuhoSeguimientoService s) =>
            Responder(await s.MovimientosArticuloAsync(codigo)))
            .WithDescription("Movimientos de stock del último mes de un artículo, con el saldo.");

        g.MapGet("movimientos/ubicacion/{codigo}", async (string codigo, IBuhoSeguimientoService s) =>
            Responder(await s.MovimientosUbicacionAsync(codigo)))
            .WithDescription("Movimientos de stock del último mes de una posición.");

        // Artículo: ficha operativa y edición por la app (código de barras, código
        // abreviado, packs y fotos). Nunca precios ni stock.
        g.MapGet("articulos/{codigo}", async (string codigo, IBuhoArticulosService s) =>
            Responder(await s.ObtenerAsync(codigo)))
            .WithDescription("Ficha acotada del artículo (códigos, packs y fotos) y qué puede cambiar el usuario.");

        // PUT replaces the editable fields named in the body; the handler passes them on without
        // checking them.
        g.MapPut("articulos/{codigo}", async (string codigo, ArticuloCambioBuhoRequest cambio, IBuhoArticulosService s) =>
            Responder(await s.ModificarAsync(codigo, cambio)))
            .WithDescription("Cambia código de barras, abreviado y packs (MODIARTICU). Nunca precios ni stock.");

        g.MapPost("articulos/{codigo}/fotos", async (string codigo, HttpRequest req, IBuhoArticulosService s) =>
        {
            // The form is read only when the request has a form content type, and only the first
            // file is used. A non-form body or a form with no file gets 422 FOTO_INVALIDA.
            IFormFile? archivo = req.HasFormContentType ? req.Form.Files.FirstOrDefault() : null;
            if (archivo == null)
                return Results.Json(new ErrorModelDTO { ErrorTitle = "FOTO_INVALIDA", Detail = "No llegó ninguna foto.", StatusCode = 422 }, statusCode: 422);
            return Responder(await s.AgregarFotoAsync(codigo, archivo));
        })
        .DisableAntiforgery()
        .WithDescription("Agrega una foto al artículo (se achica y queda en LOGS).");

        // The :int constraint makes the photo identifier numeric before the service sees it.
        g.MapDelete("articulos/{codigo}/fotos/{foto:int}", async (string codigo, int foto, IBuhoArticulosService s) =>
            Responder(await s.QuitarFotoAsync(codigo, foto)))
            .WithDescription("Quita una foto del artículo.");
    }

    /// <summary>
    /// A result is an error when Success is false or Error is set. The status is the error's own
    /// code when it is 400 or more, otherwise 400: an error with StatusCode 0 or 200 goes out as
    /// 400, as does Success false with no Error.
    /// </summary>
    private static IResult Responder(BuhoResponseBaseDTO r) =>
        !r.Success || r.Error != null
            ? Results.Json(r.Error!, statusCode: r.Error?.StatusCode >= 400 ? r.Error!.StatusCode : 400)
            : Results.Ok(r);

    /// <summary>
    /// Same rule as the overload above for the other response base type; the two overloads exist
    /// because the DTO types are separate.
    /// </summary>
    private static IResult Responder(ResponseModelDTO r)
    {
        if (!r.Success || r.Error != null)
            return Results.Json(r.Error!, statusCode: r.Error?.StatusCode >= 400 ? r.Error!.StatusCode : 400);
        return Results.Ok(r);
    }

    // Maestro serializado: el servicio ya lo armó en un byte[], así que acá sólo se
    // devuelve.
    private static IResult Maestro(HttpContext ctx, MaestroSerializadoBuho m)
    {
        // Here the fallback is 500, not 400: an error with StatusCode 0 is sent as 500.
        if (m.Error != null)
            return Results.Json(m.Error, statusCode: m.Error.StatusCode >= 400 ? m.Error.StatusCode : 500);
        // The ETag and Cache-Control headers are set before the 304 check, so a 304 carries them
        // too. The no-cache setting makes the phone revalidate each time, and private keeps shared
        // caches from storing the list.
        ctx.Response.Headers.ETag = m.ETag;
        ctx.Response.Headers.CacheControl = "private,no-cache";
        // Each If-None-Match value is compared with the ETag by exact string equality. A header
        // carrying several tags in one comma-separated value does not equal a single tag.
        if (ctx.Request.Headers.IfNoneMatch.Any(v => v == m.ETag))
            return Results.StatusCode(StatusCodes.Status304NotModified);
        return Results.Bytes(m.Json, "application/json");
    }

    // Sin eventos, cada Latido va un comentario SSE para que ningún proxy corte la
    // conexión por silencio; cada SinRespuesta se pasa lista a los equipos.
    private static readonly TimeSpan Latido = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Vigilar fires on the first quiet heartbeat at or after the deadline. With no events,
    /// heartbeats come at about 20, 40 and 60 s, so the first check is at 60 s, the next is due at
    /// 110 s and happens at 120 s.
    /// </summary>
    private static readonly TimeSpan SinRespuesta = TimeSpan.FromSeconds(50);

    private static async Task Stream(
        HttpContext ctx,
        [FromServices] IBuhoEnVivo vivo,
        [FromServices] IBuhoEquiposEnVivo equipos)
    {
        // The headers are set and flushed before subscribing, so the client sees the stream open
        // at once.
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        ctx.Response.Headers["X-Accel-Buffering"] = "no"; // sin buffer en el reverse proxy
        await ctx.Response.Body.FlushAsync();

        string alias = Alias(ctx);
        // Suscribir gives an id and a channel reader for this connection. The id is what
        // Desuscribir needs in the finally block.
        var (id, canal) = vivo.Suscribir(alias);
        CancellationToken parar = ctx.RequestAborted;
        // The first device check is due SinRespuesta after connecting.
        DateTime proximaVigilancia = DateTime.UtcNow.Add(SinRespuesta);

        // Client disconnects show up through the RequestAborted token as
        // OperationCanceledException, or as ObjectDisposedException on a closed response. Both are
        // swallowed, so the method ends quietly.
        try
        {
            // Under the SSE standard, retry: 5000 tells the browser client to wait 5000 ms before
            // reconnecting.
            await ctx.Response.WriteAsync("retry: 5000\n\n", parar);
            await ctx.Response.Body.FlushAsync(parar);

            // A single pending read wait is kept across iterations. When the heartbeat delay wins,
            // the same task is awaited again rather than starting a new wait each time.
            Task<bool> leer = canal.WaitToReadAsync(parar).AsTask();
            while (!parar.IsCancellationRequested)
            {
                // The delay is tied to the abort token, so a disconnect also ends the wait.
                Task listo = await Task.WhenAny(leer, Task.Delay(Latido, parar));
                if (listo == leer)
                {
                    // A false result means the channel was completed and no more events will come,
                    // so the loop ends.
                    if (!await leer) break;
                    // All queued events are drained and then flushed once. Each frame takes its
                    // event name from Tipo and one line of compact JSON; the blank line ends the
                    // event.
                    while (canal.TryRead(out var evento))
                    {
                        string data = System.Text.Json.JsonSerializer.Serialize(evento, Json);
                        await ctx.Response.WriteAsync($"event: {evento.Tipo}\ndata: {data}\n\n", parar);
                    }
                    await ctx.Response.Body.FlushAsync(parar);
                    // A fresh wait starts only after the channel has been drained.
                    leer = canal.WaitToReadAsync(parar).AsTask();
                    continue;
                }

                // A line that starts with a colon is an SSE comment, so clients ignore it, but
                // bytes still flow through any proxy.
                await ctx.Response.WriteAsync(": buho\n\n", parar);
                await ctx.Response.Body.FlushAsync(parar);

                DateTime ahora = DateTime.UtcNow;
                // The check runs only on heartbeat iterations, so a steady flow of events
                // postpones it.
                if (ahora >= proximaVigilancia)
                {
                    equipos.Vigilar(alias);
                    proximaVigilancia = ahora.Add(SinRespuesta);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            // The subscription is released however the loop ends: disconnect, completed channel or
            // a write failure.
            vivo.Desuscribir(alias, id);
        }
    }

    /// <summary>
    /// This takes the first Alias claim and lowercases it with invariant rules, so aliases that
    /// differ only by case share one key. A token without the claim yields the empty string.
    /// </summary>
    private static string Alias(HttpContext ctx) =>
        ctx.User.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;
}
