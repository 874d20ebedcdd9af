/*
 * Registers the Agenda's HTTP routes on ASP.NET Core minimal APIs. Most handlers pass route, query
 * and body values to a service and turn its `Success` flag into 200 or 400 with the same DTO as
 * the body. `Map` puts the pending-items route, the anonymous authorization-return page and the
 * mail notices straight on the app. Everything else goes under an `agenda` group whose endpoint
 * filter answers 400 when `AgendaService.Habilitada` is false. `EnVivoAsync` keeps one response
 * open per panel and writes NDJSON lines fed by a channel that `AgendaService.AbrirEnVivo` hands
 * out and `CerrarEnVivo` releases. The automations live in a separate group with its own filter,
 * which passes when either the Agenda or the Selrovik is on.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.SabioIA.Services.Empresas;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers;

/// <summary>Agenda del Sabio: ABM, calendario del Selrovik e iCal suscribible de cada dueño.</summary>
public static class AgendaMinimalController
{
    /// <summary>
    /// Registration order decides which routes the group filter covers. Routes mapped on `app`
    /// before `group` exists (pendientes, the videollamadas return page and the mail notices) run
    /// without the Habilitar check. Routes added to `group` all run behind it.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Mapped on the app rather than the group, so pending items are answered even when the
        // Agenda is turned off for the alias.
        app.MapGet("agenda/pendientes",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async ([FromServices] IAgendaService service) =>
                {
                    AgendaPendientesDTO pendientes = await service.PendientesAsync();
                    return Results.Ok(pendientes);
                });

        // The authorization return is anonymous and sits outside the group, so the Habilitar
        // filter never runs for it.
        MapVuelta(app);
        AgendaMailMinimalController.MapAvisos(app);

        // The alias comes from the JWT first and only falls back to the `alias` route value when
        // that yields null. The fallback is what lets the anonymous iCal route
        // (`ical/{alias}/...`) be checked against the right installation.
        RouteGroupBuilder group = app.MapGroup("agenda")
            .AddEndpointFilter(async (ctx, next) =>
            {
                // La agenda es opt-in: con Habilitar en false toda la API responde 400, aunque el
                // usuario esté logueado (mismo criterio que la vitrina del Selrovik).
                if (!AgendaService.Habilitada(
                        ctx.HttpContext.RequestServices.GetRequiredService<IConfiguration>(),
                        ctx.HttpContext.User.GetAlias() ?? ctx.HttpContext.GetRouteValue("alias") as string))
                {
                    // The rejection uses the same `ResponseModelDTO` shape the handlers return, so
                    // the panel reads `Error.Detail` the same way for a disabled Agenda as for any
                    // service error.
                    return Results.BadRequest(new ResponseModelDTO
                    {
                        Success = false,
                        Error = new ErrorModelDTO
                        {
                            Detail = "La Agenda no está habilitada en esta instalación. Pedile al administrador que la " +
                                     "active en la configuración de la API (Agenda → Habilitar la Agenda)."
                        }
                    });
                }
                // The Agenda is enabled for this alias, so the request continues to its handler
                // unchanged.
                return await next(ctx);
            });

        // ---- ABM (el dueño sale del JWT del panel) ----
        group.MapGet("",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IAgendaService service) =>
            {
                AgendaDTO r = await service.ObtenerAsync();
                // This is the pattern shared by nearly every handler here: the service always
                // returns a DTO, `Success` picks 200 or 400, and the body is the same object
                // either way.
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapGet("vinculos",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (AgendaVinculo tipo, string? q, [FromServices] IAgendaService service) =>
            {
                // `tipo` binds from the query string as an `AgendaVinculo` enum value, and `q` may
                // be absent, in which case the service receives null.
                AgendaVinculosDTO r = await service.BuscarVinculosAsync(tipo, q);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapPost("recordatorios",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] AgendaGuardarRequestDTO request, [FromServices] IAgendaService service) =>
            {
                AgendaRespuestaDTO r = await service.GuardarAsync(request);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        // The `{numero:int}` constraint means a non-numeric segment matches no route at all. Such
        // a request gets 404 from routing before this handler or the service sees it.
        group.MapPost("recordatorios/{numero:int}/accion",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] AgendaAccionRequestDTO request, [FromServices] IAgendaService service) =>
            {
                AgendaRespuestaDTO r = await service.AccionAsync(numero, request);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapDelete("recordatorios/{numero:int}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromServices] IAgendaService service) =>
            {
                AgendaRespuestaDTO r = await service.EliminarAsync(numero);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapPost("recordatorios/{numero:int}/probar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromServices] IAgendaService service, CancellationToken ct) =>
            {
                // The request's cancellation token is handed to the service, so a test run can
                // observe the client going away.
                AgendaRespuestaDTO r = await service.ProbarAsync(numero, ct);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapPost("recordatorios/{numero:int}/vinculos",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] AgendaVinculoItemDTO vinculo, [FromServices] IAgendaService service, CancellationToken ct) =>
            {
                AgendaRespuestaDTO r = await service.VincularAsync(numero, vinculo, ct);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapDelete("recordatorios/{numero:int}/vinculos/{tipo:int}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, int tipo, [FromServices] IAgendaService service, CancellationToken ct) =>
            {
                // The path segment arrives as a plain int and is cast straight to `AgendaVinculo`.
                // The value is not checked against the enum's members here.
                AgendaRespuestaDTO r = await service.DesvincularAsync(numero, (AgendaVinculo)tipo, ct);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        // ---- Tarjeta del Selrovik y archivos del recordatorio ----
        group.MapGet("selrovik/{id}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string id, [FromServices] AgendaSelrovikService selrovik) =>
            {
                // Unlike the reminder routes, the Selrovik card id is an unconstrained string
                // segment.
                AgendaSelrovikTarjetaDTO r = await selrovik.TarjetaAsync(id);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapPost("selrovik/{id}/accion",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string id, [FromBody] AgendaSelrovikAccionRequestDTO request, [FromServices] AgendaSelrovikService selrovik) =>
            {
                AgendaSelrovikTarjetaDTO r = await selrovik.TarjetaAccionAsync(id, request);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        // Las rutas de archivos tienen dots en el nombre (URL-encodeados): el DefaultEndpointDataSource las
        // tomaba como extensión .{format} y mandaba a buscar un endpoint `format`.
        // multipart SIN [FromForm]: el open API de .NET 10 no acepta el tipo IFormFile en este tipo de parámetro.
        group.MapPost("recordatorios/{numero:int}/archivos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (int numero, IFormFile archivo, [FromServices] IAgendaService service, CancellationToken ct) =>
                {
                    // The upload stream is disposed when the handler returns, so
                    // `SubirArchivoAsync` must finish reading it within this call. The length is
                    // passed separately from the stream. `DisableAntiforgery` on this route turns
                    // off the antiforgery check that ASP.NET Core applies by default when it binds
                    // form files.
                    await using Stream contenido = archivo.OpenReadStream();
                    AgendaRespuestaDTO r = await service.SubirArchivoAsync(numero, archivo.FileName, contenido, archivo.Length, ct);
                    return r.Success ? Results.Ok(r) : Results.BadRequest(r);
                })
            .DisableAntiforgery();

        group.MapDelete("recordatorios/{numero:int}/archivos",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, string nombre, [FromServices] IAgendaService service) =>
            {
                // Delete and download share one path and differ only by verb. The file name
                // travels in the `nombre` query parameter, not in the path.
                AgendaRespuestaDTO r = await service.QuitarArchivoAsync(numero, nombre);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapGet("recordatorios/{numero:int}/archivos",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, string nombre, [FromServices] IAgendaService service) =>
            {
                var archivo = await service.ArchivoAsync(numero, nombre);
                // A null from `ArchivoAsync` becomes 404. Otherwise `Results.File` serves the path
                // in `ruta` as `application/octet-stream` and names the download with `nombre`, so
                // browsers save it rather than display it.
                return archivo is { } a ? Results.File(a.ruta, "application/octet-stream", a.nombre) : Results.NotFound();
            });

        group.MapGet("eventos/contacto",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string mail, [FromServices] IAgendaService service, CancellationToken ct) =>
            {
                // `mail` is a non-nullable query parameter, so the minimal-API binder rejects a
                // request without it with 400 before this code runs.
                AgendaContactoDTO r = await service.EventosDeContactoAsync(mail, ct);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        // Los eventos del vínculo elegido en el alta/edición.
        group.MapGet("eventos/vinculo",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (AgendaVinculo tipo, int id, [FromServices] IAgendaService service, CancellationToken ct) =>
            {
                // `tipo` and `id` both come from the query string and identify the link whose
                // events are listed.
                AgendaContactoDTO r = await service.EventosDeVinculoAsync(tipo, id, ct);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        // The stream route hands control to `EnVivoAsync`. The token here is the request's abort
        // token, which ends that loop when the panel disconnects.
        group.MapGet("stream",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, CancellationToken ct) => await EnVivoAsync(http, ct));

        group.MapGet("mails",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string? q, int? cliente, int? vendedor, [FromServices] IAgendaService service) =>
            {
                // Missing client or seller filters reach the service as 0, so 0 is how "no filter"
                // is expressed to `BuscarMailsAsync`.
                AgendaMailsDTO r = await service.BuscarMailsAsync(q, cliente ?? 0, vendedor ?? 0);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapGet("calendario",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, [FromServices] IAgendaService service) =>
            {
                // The API's own base URL is passed in so the service can build addresses relative
                // to this host.
                AgendaCalendarioDTO r = await service.CalendarioAsync(UrlApi(http));
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapPost("calendario/regenerar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, [FromServices] IAgendaService service) =>
            {
                // This is the same service call as the GET above, with `regenerar: true`. It is a
                // POST because it changes the stored calendar.
                AgendaCalendarioDTO r = await service.CalendarioAsync(UrlApi(http), regenerar: true);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        // Herramientas de videollamada del dueño de la agenda: estado, conectar, desconectar y crear reunión.
        group.MapGet("videollamadas",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IAgendaVideollamadasService service) =>
            {
                AgendaVideollamadasDTO r = await service.EstadoAsync();
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapPost("videollamadas/{clave}/conectar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            (string clave, string? volver, HttpContext http, [FromServices] IAgendaVideollamadasService service) =>
            {
                // `Conectar` is synchronous. It receives the API base URL and the optional
                // `volver` address taken from the query string.
                AgendaVideoConectarDTO r = service.Conectar(clave, UrlApi(http), volver);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapDelete("videollamadas/{clave}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string clave, [FromServices] IAgendaVideollamadasService service) =>
            {
                ResponseModelDTO r = await service.DesconectarAsync(clave);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        group.MapPost("videollamadas/{clave}/reunion",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string clave, [FromBody] AgendaVideoReunionRequestDTO request, [FromServices] IAgendaVideollamadasService service) =>
            {
                AgendaVideoReunionDTO r = await service.CrearReunionAsync(clave, request.Titulo, request.Inicio, request.Duracion);
                // `FaltaConectar` still answers 200 even though `Success` is false. The panel then
                // gets the DTO as a normal response and can offer the connect step instead of
                // treating it as an error.
                return r.Success || r.FaltaConectar ? Results.Ok(r) : Results.BadRequest(r);
            });

        // Both of these register on `group`, so their routes inherit the Habilitar filter.
        MapConexion(group);
        AgendaMailMinimalController.Map(group);

        // ---- Suscripción iCal (sin login, con clave: es un link público para la app nativa) ----
        group.MapGet("ical/{alias}/{usuario:int}/{clave}.ics",
            [AllowAnonymous]
            async (string alias, int usuario, string clave,
                   HttpContext http,
                   [FromServices] IAgendaService service,
                   [FromServices] IConfiguration configuration) =>
            {
                // `UrlPortal` is read from configuration on every request and may be null. A null
                // result from `IcsAsync` becomes 404, so a wrong key and an unknown user look the
                // same from outside.
                string? ics = await service.IcsAsync(alias, usuario, clave, configuration["Settings:Agenda:UrlPortal"]);
                if (ics is null) return Results.NotFound();
                // `no-cache, max-age=0` makes calendar clients revalidate on each poll instead of
                // keeping a stale copy of the feed.
                http.Response.Headers.CacheControl = "no-cache, max-age=0";
                return Results.Text(ics, "text/calendar; charset=utf-8");
            });

        // The automations use their own `app.MapGroup`, not `group`, so the Agenda filter above
        // does not apply to them. Only the filter inside `MapAutomatizaciones` does.
        MapAutomatizaciones(app);
    }

    // Tope de espera entre latidos: por debajo del idle timeout de Kestrel (2 min) y de HTTP/2.
    private static readonly TimeSpan LatidoEnVivo = TimeSpan.FromSeconds(25);

    /// <summary>Stream NDJSON de refrescos para el panel (reemplaza el polling): un .Cambio por cada
    /// mutación y un .Latido cada 25 s que mantienen viva la conexión.</summary>
    private static async Task<IResult> EnVivoAsync(HttpContext http, CancellationToken ct)
    {
        // The alias and user come from the caller's claims. A null alias returns 401 before any
        // streaming header is set, so nothing has been sent yet.
        var (alias, usuario) = AgendaMailService.Usuario(http.User);
        if (alias is null)
        {
            return Results.Unauthorized();
        }

        // All headers must be set here, before the first write. The first `FlushAsync` in
        // `Escribir` commits them to the client.
        http.Response.ContentType = "application/x-ndjson";
        http.Response.Headers.CacheControl = "no-cache, no-store";
        http.Response.Headers["X-Accel-Buffering"] = "no"; // por si pasa por un proxy que bufferea

        // Responder de a poco, no acumular: si quedara un buffer, el browser no recibiría nada en
        // tiempo real (el panel deduce la caída del bus por el silencio de latidos).
        http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        // Each message is one serialized `AgendaEnVivoDTO` followed by a newline, which is the
        // NDJSON framing. The flush after every write pushes the line out at once instead of
        // waiting for more output.
        async Task Escribir(string tipo)
        {
            string mensaje = JsonSerializer.Serialize(new AgendaEnVivoDTO { Tipo = tipo }) + "\n";
            await http.Response.WriteAsync(mensaje, ct);
            await http.Response.Body.FlushAsync(ct);
        }

        // Ack de apertura (latido): el front lo usa para confirmar que está en línea sin esperar.
        // El WhenAny contra Task.Delay de abajo mantiene el tope de 25 s entre latidos.
        (Guid id, System.Threading.Channels.ChannelReader<bool> lector) = AgendaService.AbrirEnVivo(alias, usuario);
        // `AbrirEnVivo` runs before the `try`, so the `finally` only unsubscribes a registration
        // that actually exists. From here on, every exit calls `CerrarEnVivo` with the same id:
        // cancellation, a closed channel or any other exception.
        try
        {
            // The first heartbeat goes out immediately, before any change or timer.
            await Escribir("Latido");
            ValueTask<bool> lectura = lector.ReadAsync(ct);
            // Task existente: el ValueTask de canal no admite múltiples awaits (Task.WhenAny ya pide .Result).
            Task<bool> leer = lectura.AsTask();
            // The loop only ends through cancellation or an exception caught below, so the
            // response stays open for as long as the panel is connected.
            while (!ct.IsCancellationRequested)
            {
                // A new linked source is created on each pass. Cancelling it stops only this
                // pass's `Task.Delay`, and a request abort still cancels it through the link.
                using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Worked example: a change arriving 10 s into a pass makes `leer` win. A Cambio
                // line is written and the next pass starts a fresh 25 s delay. A heartbeat is
                // therefore written only after 25 s with no message at all.
                Task gana = await Task.WhenAny(leer, Task.Delay(LatidoEnVivo, espera.Token));
                // Comparing by reference is how the loop tells which of the two tasks finished
                // first.
                bool llego = ReferenceEquals(gana, leer);
                await espera.CancelAsync(); // cortar la Task.Delay perdedora: no dejarla vivir 25 s
                if (llego)
                {
                    await leer; // re-lanza si el canal se cerró
                    await Escribir("Cambio");
                    // A new channel read starts only after the previous one has completed and been
                    // consumed, so at most one read is ever pending on the channel.
                    lectura = lector.ReadAsync(ct);
                    leer = lectura.AsTask();
                }
                else
                {
                    // On a timeout the pending `leer` is kept for the next pass rather than
                    // replaced. A change that arrives during the heartbeat write is therefore not
                    // lost.
                    await Escribir("Latido");
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Threading.Channels.ChannelClosedException)
        {
            // El panel de la agenda se cerró.
        }
        finally
        {
            // `alias` and `usuario` are passed along with the subscription's `id`, which picks out
            // this connection's registration to remove.
            AgendaService.CerrarEnVivo(alias, usuario, id);
        }

        // The body has already been written directly to the response, so the result adds nothing
        // of its own.
        return Results.Empty;
    }

    /// <summary>Vuelta de la autorización de cada herramienta (?code&amp;state): anónimo, la identificación
    /// sale del "state". Si el service pide reenviar, redirige; si no, devuelve una página con el resultado
    /// y el link de vuelta al portal.</summary>
    private static void MapVuelta(WebApplication app)
    {
        // This route is anonymous and outside the `agenda` group. `code`, `state` and `error` are
        // optional query values, and all of them are forwarded to the service.
        app.MapGet("agenda/videollamadas/{clave}/volver",
            [AllowAnonymous]
            async (string clave, string? code, string? state, string? error, HttpContext http,
                   [FromServices] IAgendaVideollamadasService service) =>
            {
                var vuelta = await service.VolverAsync(clave, code, state, error, UrlApi(http));
                if (vuelta.Reenviar is not null)
                {
                    // With `permanent: false` and `preserveMethod: false`, this redirect is a 302.
                    return Results.Redirect(vuelta.Reenviar, permanent: false, preserveMethod: false);
                }

                bool ok = vuelta.Ok;
                string mensaje = vuelta.Mensaje;
                string? volver = vuelta.Volver;
                string? conexion = vuelta.Conexion;
                // `Esc` HTML-encodes every value that reaches the page from the service or the
                // query, namely the message and the link. `titulo` and `icono` are fixed literals
                // chosen below.
                static string Esc(string texto) => WebUtility.HtmlEncode(texto);

                // "vista=mail" abre la agenda en la pestaña de mails; "conexion=<mail>" lleva la conexión
                // pendiente de confirmar.
                List<string> extra = [];
                if (vuelta.Mail) extra.Add("vista=mail");
                if (conexion is not null) extra.Add("conexion=" + Uri.EscapeDataString(conexion));
                // With no `volver` there is no destination, and the page shows no return link.
                string? destino = volver is null ? null
                    : volver.TrimEnd('/') + "/agenda" + (extra.Count > 0 ? "?" + string.Join('&', extra) : "");
                // A successful return is still headed "Falta un paso" because the connection is
                // only saved after the panel confirms it.
                string titulo = ok ? "Falta un paso" : "No se conectó";
                string icono = ok ? "&#9989;" : "&#9888;&#65039;";

                // HTML plano autocontenido (sin layout de Razor): la página de la vuelta de la autorización.
                string html = "<!doctype html><html lang='es'><head><meta charset='utf-8'>" +
                              "<meta name='viewport' content='width=device-width,initial-scale=1'>" +
                              "<title>" + titulo + "</title></head>" +
                              "<body style='font-family:system-ui,Segoe UI,Arial,sans-serif;display:flex;" +
                              "min-height:100vh;align-items:center;justify-content:center;margin:0;" +
                              "background:#f8fafc;color:#1f2937;'>" +
                              "<div style='max-width:420px;padding:28px;border-radius:16px;background:#fff;" +
                              "box-shadow:0 10px 30px -18px #0005;text-align:center;'>" +
                              "<div style='font-size:40px;'>" + icono + "</div>" +
                              "<p style='font-size:16px;line-height:1.5;'>" + Esc(mensaje) + "</p>" +
                              (destino is not null
                                  ? "<p><a href='" + Esc(destino) + "' style='color:#4f46e5;font-weight:700;'>" +
                                    "Volver a la agenda</a></p>"
                                  : string.Empty) +
                              "<p style='font-size:13px;color:#6b7280;'>" +
                              Esc(conexion is not null
                                  ? "Tocá «Volver a la agenda» para terminar: hasta entonces no se guarda " +
                                    "nada (el permiso espera " + (int)AgendaOAuth.VidaConexionPendiente.TotalMinutes +
                                    " minutos)."
                                  : "Si la agenda quedó abierta en otra pestaña, ya podés cerrar esta.") + "</p>" +
                              "</div></body></html>";

                // `no-store` keeps the page out of caches. The `(int)` cast in the text above
                // truncates the pending-connection lifetime to whole minutes, so 10.5 minutes is
                // shown as 10.
                http.Response.Headers.CacheControl = "no-store";
                http.Response.Headers["Referrer-Policy"] = "no-referrer"; // el code/state viven en esta URL
                return Results.Content(html, "text/html; charset=utf-8");
            });
    }

    /// <summary>Paso "Falta conectar" del picker de mails: el panel toca Conectar, abre la autorización y
    /// confirma con su propia sesión tras la vuelta.</summary>
    private static void MapConexion(RouteGroupBuilder g)
    {
        // The confirmation requires the panel's own Bearer session. It is added to `agenda`, so
        // the Habilitar filter also applies.
        g.MapPost("conexion/confirmar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] AgendaConexionConfirmarRequestDTO request, [FromServices] IAgendaVideollamadasService service) =>
            {
                // Only the `Codigo` from the body is passed to the service.
                AgendaConexionConfirmadaDTO r = await service.ConfirmarConexionAsync(request.Codigo);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });
    }

    private static string UrlApi(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}";

    /// <summary>Automatizaciones: disparadores agendados que juntan registros de un informe y le encargan al
    /// Selrovik una tarea (dueño del JWT).</summary>
    private static void MapAutomatizaciones(WebApplication app)
    {
        // This is a separate route group, so the `agenda` group's filter does not run here. Only
        // this filter does.
        RouteGroupBuilder g = app.MapGroup("agenda/automatizaciones")
            .AddEndpointFilter(async (ctx, next) =>
            {
                // Con la Agenda apagada toda la API responde 400, aunque el usuario esté logueado (mismo
                // criterio que `agenda` y la vitrina del Selrovik) — pero una automatización sigue viva con la
                // Agenda apagada y el Selrovik prendido.
                IServiceProvider sp = ctx.HttpContext.RequestServices;
                IConfiguration configuration = sp.GetRequiredService<IConfiguration>();
                // Only the JWT alias is read. An anonymous caller therefore reaches the checks
                // below with a null alias.
                string? alias = ctx.HttpContext.User.GetAlias();
                // Either flag is enough: a request is rejected only when the Agenda is off and the
                // Selrovik is also off for this alias. This group has no route alias, so only the JWT
                // alias is used.
                if (!AgendaService.Habilitada(configuration, alias)
                    && !AccionEncargoSelrovik.SelrovikPrendido(configuration, sp.GetRequiredService<IaEmpresaConfig>(), alias))
                {
                    // The rejection body is the same as the `agenda` group's, so the panel cannot
                    // tell which gate refused the request.
                    return Results.BadRequest(new ResponseModelDTO
                    {
                        Success = false,
                        Error = new ErrorModelDTO
                        {
                            Detail = "La Agenda no está habilitada en esta instalación. Pedile al administrador que la " +
                                     "active en la configuración de la API (Agenda → Habilitar la Agenda)."
                        }
                    });
                }
                // At least one of the two switches is on for this alias, so the request continues
                // to its handler.
                return await next(ctx);
            });

        g.MapGet("",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IAutomatizacionesService service) =>
            {
                // Lists the automations for the owner taken from the JWT, with the usual
                // `Success`-to-200/400 translation.
                AutomatizacionesDTO r = await service.ObtenerAsync();
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        g.MapGet("informes/{informe:int}/entradas",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int informe, [FromServices] IAutomatizacionesService service) =>
            {
                // `informe` must be an integer path segment; anything else finds no route.
                AutomatizacionEntradasDTO r = await service.EntradasInformeAsync(informe);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        g.MapPost("",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] AutomatizacionGuardarRequestDTO request, [FromServices] IAutomatizacionesService service) =>
            {
                // Create and update share this endpoint.
                AutomatizacionRespuestaDTO r = await service.GuardarAsync(request);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        g.MapPost("activar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] AutomatizacionActivarRequestDTO request, [FromServices] IAutomatizacionesService service) =>
            {
                // Activation takes its own request DTO rather than the full definition.
                AutomatizacionRespuestaDTO r = await service.ActivarAsync(request);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        g.MapPost("probar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] AutomatizacionGuardarRequestDTO request, [FromServices] IAutomatizacionesService service, CancellationToken ct) =>
            {
                // Probar takes the same request shape as Guardar, so the form's current contents
                // can be sent. The cancellation token lets the service observe the client going
                // away.
                AutomatizacionRespuestaDTO r = await service.ProbarAsync(request, ct);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        g.MapPost("audiencia",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] AutomatizacionGuardarRequestDTO request, [FromServices] IAutomatizacionesService service) =>
            {
                // Audiencia also takes the Guardar request shape rather than a stored code.
                AutomatizacionAudienciaDTO r = await service.AudienciaAsync(request);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        g.MapDelete("{codigo}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, [FromServices] IAutomatizacionesService service) =>
            {
                // Automations are addressed by a string `codigo`, unlike reminders, which use an
                // int `numero`.
                AutomatizacionRespuestaDTO r = await service.EliminarAsync(codigo);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        g.MapGet("{codigo}/detalle",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, [FromServices] IAutomatizacionesService service) =>
            {
                // The detail is looked up by the same string code used for delete.
                AutomatizacionDetalleDTO r = await service.DetalleAsync(codigo);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });

        g.MapGet("{codigo}/corridas/{chatId}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, string chatId, [FromServices] IAutomatizacionesService service) =>
            {
                // A single run is identified by the automation's code together with its `chatId`;
                // both come from the path as strings.
                AutomatizacionCorridaDTO r = await service.CorridaAsync(codigo, chatId);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            });
    }
}
