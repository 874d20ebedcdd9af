/*
 * Exposes the board ("tablero") HTTP API under /tableros as ASP.NET Core minimal endpoints and
 * hands each request to ITablerosService. Nearly every route first builds a TableroQuien from the
 * request, answers 401 when that fails, and otherwise runs one service call. The result then goes
 * through R, which turns a failed ResponseModelDTO into an HTTP status. The live route is
 * different: it keeps the response open and writes newline-delimited JSON from a channel reader
 * that TablerosEnVivo opens for the caller's alias, sending a heartbeat whenever it has been quiet
 * for a while.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Tableros;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.MinimalControllers
{
    /// <summary>
    /// Holds no state of its own beyond the three static readonly values below, which all requests
    /// share.
    /// </summary>
    public static class TablerosMinimalController
    {
        /// <summary>
        /// Passed to the group's feature filter as its message for companies where "Tableros" is
        /// not enabled.
        /// </summary>
        private const string MsgSinFuncion = "Los tableros no están habilitados para esta empresa.";
        /// <summary>
        /// The longest quiet gap on the live stream: if no event arrives within 25 seconds, a
        /// "latido" line is written so the connection keeps carrying traffic.
        /// </summary>
        private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);
        /// <summary>
        /// Web defaults give camelCase property names, so every ndjson line uses the same JSON
        /// shape as the regular API responses.
        /// </summary>
        private static readonly JsonSerializerOptions JsonEventos = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Route resolution prefers literal segments, so "diseno" and "diseno/ramas" are matched
        /// before the "{codigo}" and "diseno/{codigo}" templates below.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // Los tableros que van al inicio del usuario. Van sueltos (no en el grupo
            // de abajo) por el mismo motivo que /menu-inicial: en el gateway no viaja
            // la cabecera de empresa y este filtro la necesita para despejar el alias.
            app.MapGet("/tableros/inicio", [Authorize(AuthenticationSchemes = "Bearer")] async (
                    HttpContext http,
                    [FromServices] IConfiguration configuracion,
                    [FromServices] ISistemaConfigService sistema,
                    [FromServices] ITablerosService tableros,
                    CancellationToken ct) =>
                {
                    var alias = http.User.GetAlias();
                    // A company without the feature gets 200 with an empty DTO rather than an
                    // error, so the home page just shows no boards.
                    if (!FuncionesEmpresaHelper.Habilitada(configuracion, "Tableros", alias))
                        return Results.Ok(new TablerosInicioDTO());

                    // A null TableroQuien means the caller could not be identified, which is
                    // answered with 401 before the service is called.
                    var q = await TableroQuien.DesdeHttpAsync(http, sistema);
                    return q == null ? Results.Unauthorized() : R(await tableros.InicioAsync(q, ct));
                })
                .WithTags("Tableros")
                .WithSummary("Tableros que van al inicio del usuario");

            // Every route in this group requires a Bearer token and passes through the "Tableros"
            // feature filter, and the live stream below is one of them.
            var grupo = app.MapGroup("/tableros")
                .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer" })
                .AddEndpointFilter(FuncionesEmpresaHelper.Filtro("Tableros", MsgSinFuncion))
                .WithTags("Tableros");

            // ---- en vivo ----
            grupo.MapGet("stream", async (HttpContext http, [FromServices] TablerosEnVivo vivo, CancellationToken ct) =>
                {
                    var alias = http.User.GetAlias();
                    // An empty or missing alias gets 401 here, before any headers are set or a
                    // channel is opened.
                    if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                    // Respuesta sin buffering: se sigue mandando línea a línea
                    // mientras la conexión esté abierta.
                    http.Response.ContentType = "application/x-ndjson";
                    // Together with the X-Accel-Buffering header and DisableBuffering, this lets
                    // each line reach the client as soon as it is flushed instead of being held by
                    // a cache, proxy or the server.
                    http.Response.Headers.CacheControl = "no-cache, no-store";
                    http.Response.Headers["X-Accel-Buffering"] = "no"; // por si hay un proxy adelante
                    http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()
                        ?.DisableBuffering();

                    // Writes one event as a single JSON line and then flushes, so the client can
                    // parse every line on its own as soon as it arrives.
                    async Task Escribir(TableroEventoDTO e)
                    {
                        await http.Response.WriteAsync(JsonSerializer.Serialize(e, JsonEventos) + "\n", ct);
                        await http.Response.Body.FlushAsync(ct);
                    }

                    // The id identifies this one connection, so several open tabs for the same
                    // alias each get their own reader and can be closed separately.
                    var (id, lector) = vivo.Abrir(alias);
                    try
                    {
                        // Sent before any real event so the client knows the stream is live.
                        await Escribir(new TableroEventoDTO { Tipo = "listo" });

                        // Only one read is left pending at a time. The ValueTask is turned into a
                        // Task once, because it must not be awaited twice and Task.WhenAny only
                        // accepts Tasks.
                        ValueTask<TableroEventoDTO> leer = lector.ReadAsync(ct);
                        var esperandoEvento = leer.AsTask();
                        while (!ct.IsCancellationRequested)
                        {
                            using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            // A race between the pending read and the heartbeat timer. For
                            // example, with no event for 25 seconds the Delay wins: a heartbeat is
                            // written and the same read stays pending, so no event is lost.
                            var ganador = await Task.WhenAny(esperandoEvento, Task.Delay(Latido, espera.Token));
                            var llego = ganador == esperandoEvento;
                            // Runs whether or not the Delay won, so a finished read does not leave
                            // a timer running for up to 25 seconds.
                            await espera.CancelAsync(); // corta el Delay pendiente
                            if (llego)
                            {
                                // Awaiting the read rethrows if it failed, for example
                                // ChannelClosedException once the channel has been completed. That
                                // exception is caught below and ends the stream.
                                await Escribir(await esperandoEvento);
                                leer = lector.ReadAsync(ct);
                                esperandoEvento = leer.AsTask();
                                continue;
                            }
                            await Escribir(new TableroEventoDTO { Tipo = "latido" });
                        }
                    }
                    catch (Exception ex) when (ex is OperationCanceledException
                                                 or System.Threading.Channels.ChannelClosedException
                                                 or IOException)
                    {
                        // La pestaña se cerró, se canceló la petición, o se cerró
                        // el canal de la conexión.
                    }
                    finally
                    {
                        // Runs on every exit path, including client disconnect, so the reader for
                        // this id is handed back to TablerosEnVivo.
                        vivo.Cerrar(alias, id);
                    }
                    // The body has already been written directly, so an empty result is returned
                    // and nothing more is added.
                    return Results.Empty;
                })
                .WithSummary("Canal en vivo de los tableros (ndjson)");

            // ---- diseño ----
            // Lo que ve la página de gestión: todos los tableros, aunque estén archivados.
            grupo.MapGet("diseno",
                    (HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.ListaDisenoAsync(q, ct)))
                .WithSummary("Tableros de la empresa para el diseñador");

            // Las ramas posibles de Menu.Id, leídas del menú real de la empresa.
            grupo.MapGet("diseno/ramas",
                    (HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.RamasAsync(q, ct)))
                .WithSummary("Ramas del menú para publicar un tablero");

            // Only the name from the body is forwarded to the service.
            grupo.MapPost("diseno",
                    (HttpContext http, [FromBody] TableroNuevoRequestDTO body, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.NuevoAsync(q, body.Nombre, ct)))
                .WithSummary("Crea un tablero vacío (borrador)");

            grupo.MapPost("diseno/migrar",
                    (HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.MigrarDashboardsAsync(q, ct)))
                .WithSummary("Pasa los Dashboard viejos al motor nuevo");

            // Returns the editable draft, while GET "{codigo}" further down returns the published
            // board.
            grupo.MapGet("diseno/{codigo}",
                    (string codigo, HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.DisenoAsync(q, codigo, ct)))
                .WithSummary("Un tablero para editar (borrador, consultas y avisos)");

            grupo.MapPut("diseno/{codigo}",
                    (string codigo, HttpContext http, [FromBody] TableroDefinicionDTO body, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                    {
                        // The route value replaces any code sent in the body, so a PUT cannot
                        // write a draft under another board's code.
                        body.Codigo = codigo;
                        return ConQuienAsync(http, s, q => t.GuardarAsync(q, body, ct));
                    })
                .WithSummary("Graba el borrador");

            grupo.MapPost("diseno/{codigo}/probar",
                    (string codigo, HttpContext http, [FromBody] TableroProbarRequestDTO body, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.ProbarAsync(q, codigo, body, ct)))
                .WithSummary("Prueba la consulta de una página del borrador");

            grupo.MapPost("diseno/{codigo}/datos",
                    (string codigo, HttpContext http, [FromBody] TableroDatosRequestDTO body, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                    {
                        // The server forces draft mode here, and false on the public
                        // "{codigo}/datos" route, so the client cannot choose whether draft or
                        // published data is read.
                        body.Borrador = true;
                        return ConQuienAsync(http, s, q => t.DatosAsync(q, codigo, body, ct));
                    })
                .WithSummary("Números de una página del borrador");

            grupo.MapPost("diseno/{codigo}/publicar",
                    (string codigo, HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.PublicarAsync(q, codigo, ct)))
                .WithSummary("Publica el borrador como caso de uso");

            grupo.MapPost("diseno/{codigo}/descartar",
                    (string codigo, HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.DescartarAsync(q, codigo, ct)))
                .WithSummary("Descarta el borrador");

            // The archivado query flag is passed through unchanged, so this one route both
            // archives and unarchives.
            grupo.MapPost("diseno/{codigo}/archivar",
                    (string codigo, [FromQuery] bool archivado, HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.ArchivarAsync(q, codigo, archivado, ct)))
                .WithSummary("Archiva o desarchiva un tablero");

            // The summary states that the definition, use case and data are all removed for good.
            grupo.MapDelete("diseno/{codigo}",
                    (string codigo, HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.EliminarAsync(q, codigo, ct)))
                .WithSummary("Elimina un tablero para siempre (definición, caso de uso y datos)");

            // ---- vista previa y actualización ----
            grupo.MapGet("{codigo}",
                    (string codigo, HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.VistaAsync(q, codigo, ct)))
                .WithSummary("Un tablero publicado para mostrarlo");

            // Same request DTO as the draft data route, but with Borrador cleared.
            grupo.MapPost("{codigo}/datos",
                    (string codigo, HttpContext http, [FromBody] TableroDatosRequestDTO body, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                    {
                        body.Borrador = false;
                        return ConQuienAsync(http, s, q => t.DatosAsync(q, codigo, body, ct));
                    })
                .WithSummary("Números de una página con los filtros puestos (desde la instantánea)");

            grupo.MapPost("{codigo}/actualizar",
                    (string codigo, HttpContext http, [FromServices] ISistemaConfigService s, [FromServices] ITablerosService t, CancellationToken ct) =>
                        ConQuienAsync(http, s, q => t.ActualizarAsync(q, codigo, ct)))
                .WithSummary("Pide leer ya las consultas (con el piso de 15 minutos)");
        }

        // ---------- auxiliares ----------

        private static async Task<IResult> ConQuienAsync<T>(HttpContext http,
                                                            ISistemaConfigService sistema,
                                                            Func<TableroQuien, Task<T>> accion) where T : ResponseModelDTO
        {
            // The shared path for the group routes: identify the caller, return 401 on failure,
            // and only then run the service delegate.
            var q = await TableroQuien.DesdeHttpAsync(http, sistema);
            if (q == null) return Results.Unauthorized();
            return R(await accion(q));
        }

        /// <summary>Respuesta según el código que traiga el error adentro.</summary>
        private static IResult R<T>(T dto) where T : ResponseModelDTO
        {
            // Success is always 200 with the DTO as the body, whatever Error holds.
            if (dto.Success) return Results.Ok(dto);

            // Maps the service's own code to HTTP: 401 and 403 both become 403, 404 stays, 500 and
            // above become 500, and anything else becomes 400. For example, 409 gives 400 and 502
            // gives 500. A null Error also gives 400, because the >= 500 test fails on null.
            var status = dto.Error?.StatusCode switch
            {
                401 or 403 => 403,
                404 => 404,
                _ when dto.Error?.StatusCode is >= 500 => 500,
                _ => 400
            };
            // The failed DTO is still sent as the body, so the client can read the error details
            // together with the status.
            return Results.Json(dto, statusCode: status);
        }
    }
}
