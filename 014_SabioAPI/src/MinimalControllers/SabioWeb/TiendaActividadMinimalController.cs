/*
 * Maps the store-activity HTTP endpoints. Store users post browser-only events, which
 * ITiendaActividadRegistro records. A separately running store API can push live messages to an
 * anonymous endpoint, which forwards them to open screens. Internal users get a group of read and
 * settings endpoints, guarded by a role plus a per-user permission filter; each calls
 * ITiendaActividadService and turns its ResponseModelDTO into an HTTP result through Responder.
 * The NDJSON stream subscribes to TiendaActividadEnVivo and registers a callback address with
 * TiendaActividadAvisos, so pushed events reach the open screens.
 */
using System.Text.Json;
using System.Threading.Channels;
using Comunes;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.TiendaActividad;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.TiendaActividad;

namespace SabioAPI.MinimalControllers.SabioWeb;

/// <summary>
/// La actividad de la tienda: la tienda manda al vuelo lo que sólo ve el navegador —pantallas, fichas, listas,
/// filtros, anuncios, descargas, cambio de cliente— y los internos consultan hechos, ritmos y tendencias.
/// </summary>
public static class TiendaActividadMinimalController
{
    /// <summary>
    /// Use-case code passed to TienePermisoAsync in ConPermiso; it is only consulted for internal
    /// users without the InternoRoot role.
    /// </summary>
    public const string CasoUso = "B2BACTIVI";

    public static void Map(WebApplication app)
    {
        // ── La tienda: registra lo que pasa al vuelo ────────────────────────────────────────────

        app.MapPost("tienda/eventos",
            (HttpContext http, TiendaEventosPortalRequestDTO pedido, ITiendaActividadRegistro registro)
                => Results.Ok(new { Registrados = registro.RegistrarDelPortal(http, pedido) }))
            .WithTags("Actividad de la tienda")
            .WithDescription("La tienda manda lo que sólo ve el navegador (pantallas, fichas, filtros, anuncios, descargas, cambio de cliente). Para un interno no anota nada.")
            .RequireAuthorization(p => p
                .AddAuthenticationSchemes("Bearer")
                .RequireRole("Cliente", "Vendedor", "Interno"));

        // Lo en vivo que graba la API de la tienda cuando corre aparte (misma base) llega acá y pasa a las pantallas
        // abiertas; la clave la anotó esta API.
        app.MapPost("tienda/actividad/aviso/{alias}",
            (string alias, HttpContext http, List<TiendaStreamDTO> mensajes, TiendaActividadAvisos avisos, TiendaActividadEnVivo vivo) =>
            {
                // When nobody has a screen open for this alias, the request ends with 204 before
                // the key is checked, so a bad key gets 204 rather than 401 in that case.
                if (!vivo.HayPantallas(alias)) return Results.NoContent();
                // The key comes from the X-Tienda-Aviso header; a missing header reaches
                // ClaveValida as an empty string.
                if (!avisos.ClaveValida(alias, http.Request.Headers["X-Tienda-Aviso"].ToString())) return Results.Unauthorized();
                // Only messages with Tipo "evento" and a non-null Evento are forwarded, at most
                // 500 per request; with 600 such messages the first 500 are published and the rest
                // dropped.
                vivo.Publicar(alias, mensajes.Where(m => m.Tipo == "evento" && m.Evento != null).Take(500));
                return Results.NoContent();
            })
            .WithTags("Actividad de la tienda")
            .WithDescription("Recibe lo en vivo que graba la API de la tienda cuando corre aparte (misma base): lo pasa a las pantallas abiertas. Sin usuario: la clave la anotó esta API en PARAMETROS B2BVIVO.")
            .AllowAnonymous();

        // ── Lo que miran los internos ───────────────────────────────────────────────────────────

        var ver = app.MapGroup("tienda/actividad")
            .AddEndpointFilter(ConPermiso)
            .RequireAuthorization(p => p
                .AddAuthenticationSchemes("Bearer")
                .RequireRole("Interno"))
            .WithTags("Actividad de la tienda");

        // Nullable desde/hasta are passed through unchanged, so the service picks the period when
        // they are omitted; the shared filters are normalized by ADto first.
        ver.MapGet("resumen",
            async (DateTime? desde, DateTime? hasta, [AsParameters] FiltrosQuery f, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.ResumenAsync(desde, hasta, f.ADto(), ct)))
            .WithDescription("Números del período contra el anterior, serie diaria, embudo, horas, dispositivos, origen, quién pide, lo más visto y buscado, y lo que conviene mirar.");

        ver.MapGet("vivo", async (ITiendaActividadService s, CancellationToken ct) => Responder(await s.VivoAsync(ct)))
            .WithDescription("Las visitas abiertas (movimiento en los últimos 30 minutos), los últimos eventos y los números de hoy.");

        // Stream is bound as a method group; it writes the response itself and returns no IResult.
        ver.MapGet("stream", Stream)
           .WithDescription("Canal en vivo (application/x-ndjson): cada evento nuevo con cómo quedó su visita. «base» es la dirección pública de esta API como la usa el navegador: con ella la API se anota para recibir lo que graba la tienda si corre aparte.");

        ver.MapGet("clientes",
            async (DateTime? desde, DateTime? hasta, [AsParameters] FiltrosQuery f, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.ClientesAsync(desde, hasta, f.ADto(), ct)))
            .WithDescription("Los clientes que usaron la tienda en el período y los que pidieron antes y dejaron, con su segmento.");

        // The int constraint means a non-numeric cuenta matches no route here instead of reaching
        // the handler.
        ver.MapGet("clientes/{cuenta:int}",
            async (int cuenta, DateTime? desde, DateTime? hasta, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.ClienteAsync(cuenta, desde, hasta, ct)))
            .WithDescription("La ficha de un cliente: números, últimas visitas, artículos, búsquedas, carrito y actividad por día.");

        ver.MapGet("visitas/{numero:int}",
            async (int numero, ITiendaActividadService s, CancellationToken ct) => Responder(await s.VisitaAsync(numero, ct)))
            .WithDescription("Una visita paso a paso.");

        ver.MapGet("articulos",
            async (DateTime? desde, DateTime? hasta, [AsParameters] FiltrosQuery f, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.ArticulosAsync(desde, hasta, f.ADto(), ct)))
            .WithDescription("Los artículos con fichas, agregados, quitados y pedidos, y lo que se buscó o quiso y no se llevó.");

        ver.MapGet("busquedas",
            async (DateTime? desde, DateTime? hasta, [AsParameters] FiltrosQuery f, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.BusquedasAsync(desde, hasta, f.ADto(), ct)))
            .WithDescription("Los términos buscados, con resultados, búsquedas sin resultado y si después agregaron algo.");

        ver.MapGet("carritos",
            async (DateTime? desde, DateTime? hasta, [AsParameters] FiltrosQuery f, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.CarritosAsync(desde, hasta, f.ADto(), ct)))
            .WithDescription("Los carritos con algo que cambiaron en el período (por defecto los últimos 30 días; los de quien está en la tienda, siempre): abiertos, frenados y abandonados, del más reciente al más viejo. Trae los importes ya calculados; los demás se piden con carritos/importes.");

        // Account numbers come in the JSON body; any limit on how many is applied by the service,
        // not here.
        ver.MapPost("carritos/importes",
            async ([FromBody] TiendaCarritosImportesRequestDTO pedido, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.ImportesAsync(pedido.Cuentas, ct)))
            .WithDescription("El importe de unos pocos carritos (hasta 6), como los ve cada cliente: la lista sale sin importes nuevos y los pide de a tandas.");

        ver.MapGet("carritos/{cuenta:int}",
            async (int cuenta, ITiendaActividadService s, CancellationToken ct) => Responder(await s.CarritoAsync(cuenta, ct)))
            .WithDescription("Un carrito con sus renglones valorizados y el mensaje sugerido para el cliente.");

        ver.MapPost("carritos/{cuenta:int}/recordatorio",
            async (int cuenta, [FromBody] TiendaRecordatorioRequestDTO pedido, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.RecordatorioAsync(cuenta, pedido, ct)))
            .WithDescription("Manda por mail el recordatorio del carrito al mail de la cuenta (queda en el registro).");

        ver.MapGet("vendedores",
            async (DateTime? desde, DateTime? hasta, [AsParameters] FiltrosQuery f, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.VendedoresAsync(desde, hasta, f.ADto(), ct)))
            .WithDescription("Los vendedores: lo que cargaron ellos y lo que pidieron solos sus clientes, con la serie por día.");

        // The route binds an int and casts it to short, the same type the vendedores filter parses
        // to.
        ver.MapGet("vendedores/{vendedor:int}",
            async (int vendedor, DateTime? desde, DateTime? hasta, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.VendedorAsync((short)vendedor, desde, hasta, ct)))
            .WithDescription("Un vendedor con sus cuentas y sus últimas visitas.");

        // Omitted pagina and tamanio default to 1 and 50; other paging checks are left to the
        // service.
        ver.MapGet("registro",
            async (DateTime? desde, DateTime? hasta, string? tipo, int? cuenta, int? visita, string? texto, int? pagina, int? tamanio,
                   [AsParameters] FiltrosQuery f, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.RegistroAsync(desde, hasta, tipo, cuenta, visita, texto, pagina ?? 1, tamanio ?? 50, f.ADto(), ct)))
            .WithDescription("Una página del registro de eventos, con filtros por tipo, cuenta, visita y texto.");

        ver.MapGet("opciones", async (ITiendaActividadService s, CancellationToken ct) => Responder(await s.OpcionesAsync(ct)))
            .WithDescription("Las opciones fijas de los filtros: vendedores, rubros, subrubros y marcas.");

        ver.MapGet("ajustes", async (ITiendaActividadService s, CancellationToken ct) => Responder(await s.AjustesAsync(ct)))
            .WithDescription("Qué se registra (vendedores, cuentas y direcciones excluidas), cuánto se guarda y el texto del recordatorio.");

        ver.MapPut("ajustes",
            async ([FromBody] TiendaAjustesDTO ajustes, ITiendaActividadService s, CancellationToken ct)
                => Responder(await s.GrabarAjustesAsync(ajustes, ct)))
            .WithDescription("Graba los ajustes del registro de la tienda.");
    }

    /// <summary>El permiso de la actividad de la tienda (B2BACTIVI): InternoRoot trae todos los permisos.</summary>
    private static async ValueTask<object?> ConPermiso(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // Root internal users skip the permission lookup entirely.
        var http = ctx.HttpContext;
        if (http.User.IsInRole("InternoRoot"))
        {
            return await next(ctx);
        }

        // With no alias on the user the lookup is not attempted and the request falls through to
        // the 403 below.
        var alias = http.User.GetAlias();
        var config = http.RequestServices.GetRequiredService<ISistemaConfigService>();
        if (!string.IsNullOrEmpty(alias) && await config.TienePermisoAsync(alias, CasoUso))
        {
            return await next(ctx);
        }

        // The refusal uses the same ErrorModelDTO shape as other errors, with 403 both in the body
        // and as the status.
        return Results.Json(new ErrorModelDTO
        {
            ErrorTitle = "SIN_PERMISO",
            Detail = "Tu usuario no tiene permiso para ver la actividad de la tienda. Pedíselo a quien maneja la Seguridad.",
            StatusCode = StatusCodes.Status403Forbidden
        }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Success needs both Success true and no Error. Otherwise the status is Error.StatusCode when
    /// it is at least 400, else 400: Success false with StatusCode 404 gives 404; Success true with
    /// an Error carrying 200 gives 400; Success false with no Error gives 400.
    /// </summary>
    private static IResult Responder(ResponseModelDTO r)
        => r.Success && r.Error is null
            ? Results.Ok(r)
            : Results.Json(r, statusCode: r.Error?.StatusCode is >= 400 ? r.Error.StatusCode : StatusCodes.Status400BadRequest);

    /// <summary>Los filtros que comparten resumen, clientes, artículos, búsquedas, carritos, vendedores y registro.</summary>
    public sealed class FiltrosQuery
    {
        /// <summary>
        /// Each list filter arrives as one raw query string and is only split and parsed in ADto.
        /// </summary>
        [FromQuery(Name = "vendedores")] public string? Vendedores { get; set; }
        [FromQuery(Name = "cuentas")] public string? Cuentas { get; set; }
        [FromQuery(Name = "quien")] public string? Quien { get; set; }
        [FromQuery(Name = "dispositivos")] public string? Dispositivos { get; set; }
        [FromQuery(Name = "rubros")] public string? Rubros { get; set; }
        [FromQuery(Name = "subrubros")] public string? Subrubros { get; set; }
        [FromQuery(Name = "marcas")] public string? Marcas { get; set; }
        [FromQuery(Name = "articulos")] public string? Articulos { get; set; }
        /// <summary>
        /// Nullable so an absent flag can be told apart while binding; ADto turns absent into
        /// false.
        /// </summary>
        [FromQuery(Name = "ofertas")] public bool? Ofertas { get; set; }
        [FromQuery(Name = "liquidacion")] public bool? Liquidacion { get; set; }
        [FromQuery(Name = "destacados")] public bool? Destacados { get; set; }

        /// <summary>
        /// Lists are never null after this: empty input gives empty lists. Articulos splits on '|'
        /// while the rest split on ','. Example: vendedores "3, x,3,7" trims and deduplicates to
        /// "3","x","7", drops "x" as unparseable, and yields [3,7].
        /// </summary>
        public TiendaFiltrosDTO ADto() => new()
        {
            Vendedores = Numeros<short>(Vendedores, short.TryParse),
            Cuentas = Numeros<int>(Cuentas, int.TryParse),
            Quien = string.IsNullOrWhiteSpace(Quien) ? null : Quien.Trim(),
            Dispositivos = Textos(Dispositivos, ','),
            Rubros = Numeros<short>(Rubros, short.TryParse),
            Subrubros = Numeros<short>(Subrubros, short.TryParse),
            Marcas = Numeros<int>(Marcas, int.TryParse),
            Articulos = Textos(Articulos, '|'),
            Ofertas = Ofertas.GetValueOrDefault(),
            Liquidacion = Liquidacion.GetValueOrDefault(),
            Destacados = Destacados.GetValueOrDefault()
        };

        /// <summary>
        /// Unparseable entries are dropped silently. Distinct runs again after parsing because
        /// different texts can give one number ("07" and "7" both give 7). Textos has already
        /// capped the input at 500 entries.
        /// </summary>
        private static List<T> Numeros<T>(string? lista, Lector<T> leer)
            => Textos(lista, ',').Select(t => (ok: leer(t, out var valor), valor)).Where(x => x.ok).Select(x => x.valor).Distinct().Take(500).ToList();

        /// <summary>
        /// Entries are trimmed before Distinct, so " a" and "a" count once; empty pieces are
        /// removed.
        /// </summary>
        private static List<string> Textos(string? lista, char separador)
            => string.IsNullOrWhiteSpace(lista)
                ? new List<string>()
                : lista.Split(separador, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().Take(500).ToList();

        /// <summary>
        /// Func cannot declare an out parameter, so this delegate matches the short.TryParse and
        /// int.TryParse signatures passed to Numeros.
        /// </summary>
        private delegate bool Lector<T>(string texto, out T valor);
    }

    /// <summary>El canal en vivo: cada evento nuevo de la tienda, al vuelo, con cómo quedó su visita. Va de a una línea
    /// (NDJSON) y manda uno cada <see cref="Latido"/> cuando no hay nada, para que ni el proxy ni el navegador le corten.</summary>
    private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Web defaults serialize camelCase property names, which is what each NDJSON line carries.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static async Task Stream(HttpContext http,
        [FromQuery(Name = "base")] string? basePublica,
        [FromServices] TiendaActividadEnVivo vivo,
        [FromServices] TiendaActividadAvisos avisos)
    {
        // Subscriptions and callback registrations are keyed by the trimmed, lower-cased alias; a
        // missing alias becomes an empty string.
        var alias = http.User.GetAlias()?.Trim().ToLowerInvariant() ?? string.Empty;
        var ct = http.RequestAborted;
        // A null address means this stream never registers, renews or drops a callback with
        // TiendaActividadAvisos.
        var aviso = TiendaActividadAvisos.DireccionDeAviso(http, basePublica, alias);

        // One message per line with a trailing newline, flushed at once so the browser can parse
        // each line as it arrives.
        static async Task EscribirAsync(HttpContext http, TiendaStreamDTO mensaje, CancellationToken ct)
        {
            await http.Response.WriteAsync(JsonSerializer.Serialize(mensaje, Json) + "\n", ct);
            await http.Response.Body.FlushAsync(ct);
        }

        http.Response.ContentType = "application/x-ndjson";
        // No-cache headers plus X-Accel-Buffering "no" (the header nginx reads to stop proxy
        // buffering) and DisableBuffering on the server keep events from being held back.
        http.Response.Headers[HeaderNames.CacheControl] = "no-cache, no-store";
        http.Response.Headers["X-Accel-Buffering"] = "no";
        http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();

        // Subscribing before registering the address and sending "listo" means events arriving
        // meanwhile wait in the reader; the id is what finally hands back to Desuscribir.
        var (id, lector) = vivo.Suscribir(alias);
        try
        {
            if (aviso != null) await avisos.AnotarAsync(alias, aviso, ct);
            // The first line tells the client the channel is open before any event or heartbeat.
            await EscribirAsync(http, new TiendaStreamDTO { Tipo = "listo", Ahora = DateTime.Now }, ct);

            // Una lectura queda esperando del otro lado del recorrido; se vuelve a pedir una sola vez cuando llega algo.
            var pendiente = lector.ReadAsync(ct);
            // A ValueTask may be awaited only once, so it becomes one Task that is reused across
            // heartbeat rounds; calling ReadAsync again while waiting would start a second read.
            var leer = pendiente.AsTask();
            // The loop also ends when ReadAsync or a write throws on cancellation, which the first
            // catch absorbs.
            while (!ct.IsCancellationRequested)
            {
                // The linked source lets each round cancel its own Delay once a message wins, so
                // idle 25-second timers do not pile up; it also ends with the request.
                using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var primero = await Task.WhenAny(leer, Task.Delay(Latido, espera.Token));
                var llego = primero == leer;
                await espera.CancelAsync();
                // A message arrived: write it, then start exactly one new read.
                if (llego)
                {
                    var mensaje = await leer;
                    await EscribirAsync(http, mensaje, ct);
                    pendiente = lector.ReadAsync(ct);
                    leer = pendiente.AsTask();
                    continue;
                }

                // Idle for 25 seconds: send a heartbeat, then renew the callback registration only
                // when TocaRenovar says it is due.
                await EscribirAsync(http, new TiendaStreamDTO { Tipo = "latido", Ahora = DateTime.Now }, ct);
                if (aviso != null && avisos.TocaRenovar(alias)) await avisos.AnotarAsync(alias, aviso, ct);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException or IOException)
        {
            // Cerró la pantalla o se cayó la conexión.
        }
        catch (Exception ex)
        {
            // Only unexpected failures are logged; closed screens, closed channels and dropped
            // connections end quietly above.
            MyLogger.logger.Error(ex, "Tienda: se cortó el canal en vivo de la actividad ({Alias})", alias);
        }
        finally
        {
            // Unsubscribing first lets HayPantallas see this screen as gone, so the callback is
            // dropped only when this was the alias's last open screen.
            vivo.Desuscribir(alias, id);
            // La del otro lado deja de recibir lo en vivo cuando no queda ninguna pantalla abierta.
            if (aviso != null && !vivo.HayPantallas(alias)) await avisos.DejarAsync(alias);
        }
    }
}
