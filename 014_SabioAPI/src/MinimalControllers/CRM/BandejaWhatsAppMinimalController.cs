/*
 * Registers the HTTP endpoints of the CRM WhatsApp inbox. Each handler resolves the caller's
 * company alias, and most then check that the alias is set up for the CRM channel. Action
 * endpoints also require the user to be a registered CRM agent before they hand the work to the
 * inbox service or the provider client. Most handlers log failures and turn them into a response
 * body instead of letting them escape. The stream endpoint writes newline-delimited JSON events
 * with an optional heartbeat, and the two share one semaphore so their writes never overlap. The
 * attachment and profile-photo endpoints resolve the alias through the media URL signer and keep
 * downloaded bytes in a shared, size-limited in-memory cache.
 */
using Comunes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Options;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs;
using QuataTia.DTOs.CRM;
using SabioAPI.Services;
using SabioAPI.Services.WhatsApp;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace SabioAPI.MinimalControllers.CRM
{
    /// <summary>
    /// Bandeja de WhatsApp del CRM: lista los chats del proveedor con su cuenta y ticket
    /// del CRM, muestra los mensajes y permite reaccionar, responder, tomar o rechazar un
    /// chat, además del stream de novedades y los adjuntos y fotos de perfil.
    /// </summary>
    public static class BandejaWhatsAppMinimalController
    {
        /// <summary>
        /// Call this once at startup with the built application. Each MapGet or MapPost adds one
        /// route guarded by the named authorization policy, except the two media routes, which
        /// allow anonymous access and depend on the signer to resolve an alias.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapGet("crm/bandeja", async (IBandejaWhatsAppService bandeja, IHttpContextAccessor httpCtx, IConfiguration configuration,
                bool? refrescar, bool? soloIndice, CancellationToken ct) =>
            {
                // If there is no current HttpContext or no alias claim, alias is null or empty and
                // the request gets 401 before any service is called.
                string? alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // Here a missing channel returns 200 with the message in the Error field, so the
                // client has to read the failure from the body rather than from the status code.
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Ok(new BandejaRespuestaDTO { Error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." });

                try
                {
                    // The nullable flags become plain booleans: omitted or false means no refresh.
                    // soloIndice is passed as the refrescarIndice named argument.
                    var resultado = await bandeja.ObtenerAsync(alias, refrescar == true, ct, refrescarIndice: soloIndice == true);
                    return Results.Ok(resultado);
                }
                catch (Exception ex)
                {
                    // Any failure is logged and reported as 200 with an Error text, so no
                    // exception reaches the client.
                    MyLogger.logger.Error(ex, "[CRM-API] GET /crm/bandeja");
                    return Results.Ok(new BandejaRespuestaDTO { Error = "No se pudo armar la bandeja de WhatsApp." });
                }
            })
            .RequireAuthorization("RequireInterno")
            .WithName("ObtenerBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Lista los chats de WhatsApp con su cuenta y ticket del CRM")
            .Produces<BandejaRespuestaDTO>(200);

            app.MapGet("crm/bandeja/mensajes", async (IBandejaWhatsAppService bandeja, IHttpContextAccessor httpCtx, IConfiguration configuration, string chatId, bool? leer, CancellationToken ct) =>
            {
                string? alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(new { error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: 403);

                // A blank or whitespace chatId is rejected with 400 before the service is called.
                if (string.IsNullOrWhiteSpace(chatId))
                    return Results.BadRequest("Falta el identificador del chat.");

                try
                {
                    // When leer is omitted it is treated as true.
                    var mensajes = await bandeja.ObtenerMensajesAsync(alias, chatId, leer ?? true, ct);
                    return Results.Ok(mensajes);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] GET /crm/bandeja/mensajes de {ChatId}", chatId);
                    // On failure the client gets an empty list with status 200, which looks the
                    // same as a chat with no messages.
                    return Results.Ok(new List<MensajeChatDTO>());
                }
            })
            .RequireAuthorization("RequireInterno")
            .WithName("ObtenerMensajesBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Historial de un chat de WhatsApp leído del proveedor")
            .Produces<List<MensajeChatDTO>>(200);

            app.MapPost("crm/bandeja/reaccion", async (IBandejaWhatsAppService bandeja, ICRMTicketsService tickets,
                IHttpContextAccessor httpCtx, IConfiguration configuration, ReaccionarMensajeRequestDTO dto, CancellationToken ct) =>
            {
                string? alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // On this route a missing channel gives 400 with plain text, not the 403 JSON body
                // that several other endpoints use.
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.BadRequest("Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.");

                // The null-conditional covers a missing body: a null dto makes the first test
                // true, so dto.MensajeId is only read when dto exists.
                if (string.IsNullOrWhiteSpace(dto?.ChatId) || string.IsNullOrWhiteSpace(dto.MensajeId))
                    return Results.BadRequest("Falta el chat o el mensaje.");

                // A null result from the ticket service means the current user is not a CRM agent,
                // and the action stops here.
                var agenteValidacion = await tickets.ValidarAgenteActualAsync();
                if (agenteValidacion is null)
                    return Results.BadRequest("No estás registrado como agente CRM. Pedile al administrador que te dé de alta.");

                try
                {
                    // ReaccionarAsync returns null on success or an error text, which becomes the
                    // 400 body. Emoji is passed on as received, with no blank check at this level.
                    var error = await bandeja.ReaccionarAsync(alias, dto.ChatId, dto.MensajeId, dto.Emoji, ct);
                    return error is null ? Results.Ok() : Results.BadRequest(error);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] POST /crm/bandeja/reaccion en {ChatId}", dto.ChatId);
                    return Results.BadRequest("No se pudo reralsarenr. Probá de nuevo.");
                }
            })
            .RequireAuthorization("RequireInterno")
            .WithName("ReralsarenrMensajeBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Reralsaren a un mensaje de un chat con un emoji")
            .Produces(200)
            .Produces(400);

            // chatId comes from the query string, while the text and the optional reply target
            // come from the JSON body.
            app.MapPost("crm/bandeja/responder", async (IBandejaWhatsAppService bandeja, ICRMTicketsService tickets,
                IHttpContextAccessor httpCtx, IConfiguration configuration, string chatId, ResponderChatRequestDTO dto, CancellationToken ct) =>
            {
                string? alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // The body uses the ResponderChatResultDTO shape, so the client reads Error the
                // same way for 403, 400 and 200.
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(new ResponderChatResultDTO { Error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: 403);

                if (string.IsNullOrWhiteSpace(chatId))
                    return Results.BadRequest("Falta el identificador del chat.");
                // dto?.Texto is null when the body is missing, so a missing body and an empty text
                // both give 400.
                if (string.IsNullOrWhiteSpace(dto?.Texto))
                    return Results.BadRequest("El mensaje está vacío.");

                var agenteValidacion = await tickets.ValidarAgenteActualAsync();
                if (agenteValidacion is null)
                    return Results.Json(new ResponderChatResultDTO { Error = "No estás registrado como agente CRM. Pedile al administrador que te dé de alta." }, statusCode: 403);

                try
                {
                    // The validated agent's number is passed along with the text.
                    // ReplyToPlatformMessageId is passed through as received.
                    var resultado = await bandeja.ResponderAsync(alias, chatId, dto.Texto, agenteValidacion.AgenteNumero, dto.ReplyToPlatformMessageId, ct);
                    // A result with a non-null Error is sent as 400 with the same DTO, so the
                    // client gets the message in either case.
                    return resultado.Error is null ? Results.Ok(resultado) : Results.BadRequest(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] POST /crm/bandeja/responder a {ChatId}", chatId);
                    // The exception's own message goes into the Error field of the 400 response.
                    return Results.BadRequest(new ResponderChatResultDTO { Error = ex.Message });
                }
            })
            .RequireAuthorization("RequireInterno")
            .WithName("ResponderChatBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Responde un chat y abre el ticket del CRM")
            .Produces<ResponderChatResultDTO>(200)
            .Produces(400)
            .Produces(403);

            app.MapPost("crm/bandeja/tomar", async (IBandejaWhatsAppService bandeja, ICRMTicketsService tickets,
                IHttpContextAccessor httpCtx, IConfiguration configuration, string chatId, CancellationToken ct) =>
            {
                string? alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(new ResponderChatResultDTO { Error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: 403);

                if (string.IsNullOrWhiteSpace(chatId))
                    return Results.BadRequest("Falta el identificador del chat.");

                var agenteValidacion = await tickets.ValidarAgenteActualAsync();
                if (agenteValidacion is null)
                    return Results.Json(new ResponderChatResultDTO { Error = "No estás registrado como agente CRM. Pedile al administrador que te dé de alta." }, statusCode: 403);

                try
                {
                    // The validated agent's number is passed to TomarAsync. The result follows the
                    // same Error-to-400 convention as the responder route.
                    var resultado = await bandeja.TomarAsync(alias, chatId, agenteValidacion.AgenteNumero, ct);
                    return resultado.Error is null ? Results.Ok(resultado) : Results.BadRequest(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] POST /crm/bandeja/tomar {ChatId}", chatId);
                    return Results.BadRequest(new ResponderChatResultDTO { Error = ex.Message });
                }
            })
            .RequireAuthorization("RequireInterno")
            .WithName("TomarChatBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Toma el chat y abre o reclama el ticket")
            .Produces<ResponderChatResultDTO>(200)
            .Produces(400)
            .Produces(403);

            // This handler takes no IConfiguration and runs no channel check. It needs only an
            // alias, a chatId and a registered agent.
            app.MapPost("crm/bandeja/rechazar", async (IBandejaWhatsAppService bandeja, ICRMTicketsService tickets,
                IHttpContextAccessor httpCtx, string chatId, bool rechazar, CancellationToken ct) =>
            {
                string? alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                if (string.IsNullOrWhiteSpace(chatId))
                    return Results.BadRequest(new { error = "Falta el identificador del chat." });

                var agenteValidacion = await tickets.ValidarAgenteActualAsync();
                if (agenteValidacion is null)
                    return Results.Json(new { error = "No estás registrado como agente CRM." }, statusCode: 403);

                try
                {
                    // The rechazar flag is required in the query and passed on unchanged. A
                    // non-null result is an error text, sent back wrapped as { error }.
                    var error = await bandeja.RechazarAsync(alias, chatId, rechazar, ct);
                    return error is null ? Results.Ok() : Results.BadRequest(new { error });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] POST /crm/bandeja/rechazar {ChatId}", chatId);
                    return Results.BadRequest(new { error = "No se pudo rechazar el chat." });
                }
            })
            .RequireAuthorization("RequireInterno")
            .WithName("RechazarChatBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Rechaza un chat de Entrantes o lo devuelve")
            .Produces(200)
            .Produces(400)
            .Produces(403);

            // ── Presencia: qué chat está mirando el agente ──
            // Solo registra al que mira; no toma el chat ni cambia el ticket.
            app.MapPost("crm/bandeja/presencia", async (IBandejaWhatsAppService bandeja, ICRMTicketsService tickets,
                IHttpContextAccessor httpCtx, IConfiguration configuration, PresenciaChatRequestDTO dto) =>
            {
                string? alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(new { error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: 403);

                var agenteValidacion = await tickets.ValidarAgenteActualAsync();
                if (agenteValidacion is null)
                    return Results.Json(new { error = "No estás registrado como agente CRM." }, statusCode: 403);

                // Only records presence and then returns 204. dto?.ChatId is null when the body is
                // missing and is passed on as is, and an agent with no name is recorded as
                // "Agente". There is no try/catch here, so a failure in RegistrarPresencia escapes
                // to the pipeline.
                bandeja.RegistrarPresencia(alias, dto?.ChatId, agenteValidacion.AgenteNumero,
                    agenteValidacion.AgenteNombre ?? "Agente");
                return Results.NoContent();
            })
            .RequireAuthorization("RequireInterno")
            .WithName("RegistrarPresenciaBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Avisa qué chat está mirando el agente");

            // ── Stream de novedades: NDJSON ──
            // Empuja los eventos de la bandeja, uno por línea, sin búfer. Con `latido`
            // (segundos, entre 10 y 120) se escribe además una línea vacía periódica para
            // mantener viva la conexión; sin el parámetro no hay latido.
            app.MapGet("crm/bandeja/stream", async (IBandejaWhatsAppService bandeja, HttpContext context, IConfiguration configuration, int? latido, CancellationToken ct) =>
            {
                // Works on HttpContext directly because it writes the body itself. The headers
                // below must be set before the first write.
                string? alias = context.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(new { error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: 403);

                // The content type, no-cache headers and X-Accel-Buffering header ask clients and
                // proxies not to store or hold back lines. DisableBuffering keeps the server from
                // batching writes.
                context.Response.ContentType = "application/x-ndjson";
                context.Response.Headers.CacheControl = "no-cache, no-store";
                context.Response.Headers.Connection = "keep-alive";
                context.Response.Headers["X-Accel-Buffering"] = "no";
                context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

                // Serializa las escrituras al cuerpo: el bucle de eventos y el latido corren
                // concurrentes y no deben escribir a la vez.
                using var escritura = new SemaphoreSlim(1, 1);
                // Linked to the request token, so the heartbeat stops when the client disconnects.
                // It can also be cancelled on its own once the event loop ends.
                using var finLatidos = CancellationTokenSource.CreateLinkedTokenSource(ct);

                // Latido opcional: se cancela al terminar el bucle de eventos.
                Task? tareaLatidos = null;
                // A null, zero or negative latido skips the heartbeat entirely.
                if (latido is > 0)
                {
                    // Starting the response here sends the headers at once, before the first
                    // heartbeat or event.
                    await context.Response.StartAsync(ct);
                    // For example, latido=5 gives a 10 s interval, latido=60 stays 60 s and
                    // latido=300 is cut to 120 s.
                    var intervalo = TimeSpan.FromSeconds(Math.Clamp(latido.Value, 10, 120));
                    tareaLatidos = Task.Run(async () =>
                    {
                        using var reloj = new PeriodicTimer(intervalo);
                        // WaitForNextTickAsync throws once finLatidos is cancelled, which ends
                        // this task. That exception is swallowed where the task is awaited below.
                        while (await reloj.WaitForNextTickAsync(finLatidos.Token))
                        {
                            // Waits on the semaphore with the heartbeat token, so a cancelled
                            // heartbeat stops waiting instead of queueing behind an event write.
                            await escritura.WaitAsync(finLatidos.Token);
                            try
                            {
                                // A bare newline carries no event; it only keeps bytes moving on
                                // an idle connection.
                                await context.Response.WriteAsync("\n", finLatidos.Token);
                                await context.Response.Body.FlushAsync(finLatidos.Token);
                            }
                            finally { escritura.Release(); }
                        }
                    }, finLatidos.Token);
                }

                // Holds any failure other than cancellation, so the heartbeat can be shut down
                // before the failure is rethrown.
                Exception? errorLectura = null;
                try
                {
                    // The loop lasts until the subscription ends or ct is cancelled. Cancellation
                    // lands in the empty catch below, and the handler then returns normally.
                    await foreach (var evento in bandeja.SuscribirseAsync(alias, ct))
                    {
                        // Takes the same semaphore as the heartbeat, so an event line and a
                        // heartbeat newline are never interleaved in the body.
                        await escritura.WaitAsync(ct);
                        try
                        {
                            // Each event is one camelCase JSON object followed by a newline. It is
                            // flushed at once so the client sees it without delay.
                            await context.Response.WriteAsync(JsonSerializer.Serialize(evento, JsonEventos) + "\n", ct);
                            await context.Response.Body.FlushAsync(ct);
                        }
                        finally
                        {
                            // Released in finally so a failed write does not leave the heartbeat
                            // blocked.
                            escritura.Release();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Se guarda el error para relanzarlo después de apagar el latido.
                    errorLectura = ex;
                }

                // Apagar el latido antes de esperarlo.
                finLatidos.Cancel();
                // Awaiting the task ensures no heartbeat write is still running when the handler
                // returns. Its cancellation exception is ignored.
                if (tareaLatidos is not null)
                {
                    try { await tareaLatidos; } catch { }
                }
                // Capture().Throw() rethrows the saved exception with its original stack trace.
                if (errorLectura is not null) ExceptionDispatchInfo.Capture(errorLectura).Throw();
                // The body has already been written directly, so Results.Empty adds nothing more.
                return Results.Empty;
            })
            .RequireAuthorization("RequireInterno")
            .WithName("StreamBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Stream de novedades de la bandeja de WhatsApp");

            // The route is anonymous at the routing level. The signer must resolve an alias from
            // the request, or the call gets 401.
            app.MapGet("crm/bandeja/media", async (IZernioApiClient zernio, ICrmMediaUrlSigner mediaUrlSigner,
                IConfiguration configuration, HttpContext ctx, string conversacion, string mensaje, CancellationToken ct) =>
            {
                // El alias lo resuelve el firmante de URLs de media a partir del request.
                if (!mediaUrlSigner.TryResolverAlias(ctx, out var alias))
                    return Results.Unauthorized();

                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(new { error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: 403);

                if (string.IsNullOrWhiteSpace(conversacion) || string.IsNullOrWhiteSpace(mensaje))
                    return Results.BadRequest("Faltan la conversación y el mensaje del adjunto.");

                // The key combines alias, conversation and message, so the same message id under
                // another alias or conversation is cached separately.
                string clave = $"media|{alias}|{conversacion}|{mensaje}";
                try
                {
                    // A cache hit skips the provider entirely. Only a miss lists the messages and
                    // downloads the file.
                    if (!MediaCache.TryGetValue(clave, out AdjuntoCacheado? archivo) || archivo is null)
                    {
                        // Rebinds the injected client to this alias before any provider call.
                        zernio = zernio.ParaAlias(alias);
                        var mensajes = await zernio.ListarMensajesAsync(conversacion, 100, ct);
                        // The message id is matched ignoring case, and only the first attachment
                        // with a non-blank URL is used. A message with several attachments serves
                        // just that one.
                        var adjunto = mensajes.FirstOrDefault(m => string.Equals(m.Id, mensaje, StringComparison.OrdinalIgnoreCase))
                            ?.Attachments.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.Url));
                        // An unknown message, a message with no attachments or an attachment with
                        // no URL all give 404.
                        if (adjunto?.Url is null)
                            return Results.NotFound();

                        var archivoBytes = await zernio.DescargarMediaAsync(adjunto.Url, ct);
                        // A null download or zero bytes also gives 404, and nothing is cached.
                        if (archivoBytes is null || archivoBytes.Contenido.Length == 0)
                            return Results.NotFound();

                        // Nombre original del adjunto; si no lo trae, el de la descarga.
                        string? nombreOriginal = ContenidoMensajeWhatsApp.NombreDelAdjunto(adjunto)
                            ?? archivoBytes.NombreArchivo;

                        archivo = new AdjuntoCacheado(archivoBytes.Contenido, archivoBytes.MimeType, nombreOriginal);
                        // Uses a sliding 20-minute expiry, so each hit pushes the expiry back.
                        // Files over the 16 MiB cap are still served but never cached.
                        GuardarEnCache(clave, archivo, TimeSpan.FromMinutes(20));
                    }

                    // Imágenes, audio y video se muestran en línea; el resto se descarga con su nombre.
                    bool inline = archivo.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                        || archivo.MimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
                        || archivo.MimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
                    // The browser may keep the response privately for an hour. Passing a null
                    // download name sends no file name, so images, audio and video open in place,
                    // while other types download under their name.
                    ctx.Response.Headers.CacheControl = "private, max-age=3600";

                    // enableRangeProcessing: permite pedir el archivo por partes (audio y video).
                    return Results.File(archivo.Contenido, archivo.MimeType, inline ? null : archivo.Nombre, enableRangeProcessing: true);
                }
                catch (Exception ex)
                {
                    // Any listing or download failure is logged and reported as 404, the same as a
                    // missing attachment.
                    MyLogger.logger.Error(ex, "[CRM-API] GET /crm/bandeja/media mensaje={MensajeId}", mensaje);
                    return Results.NotFound();
                }
            })
            .AllowAnonymous()
            .WithName("ObtenerMediaBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Adjunto de un mensaje de WhatsApp");

            app.MapGet("crm/bandeja/foto", async (IBandejaWhatsAppService bandeja, IZernioApiClient zernio,
                ICrmMediaUrlSigner mediaUrlSigner, IConfiguration configuration, HttpContext ctx, string chat, CancellationToken ct) =>
            {
                if (!mediaUrlSigner.TryResolverAlias(ctx, out var alias))
                    return Results.Unauthorized();

                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(new { error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: 403);

                if (string.IsNullOrWhiteSpace(chat))
                    return Results.BadRequest("Falta el chat.");

                // The photo URL comes from the inbox service for this chat. A blank result gives
                // 404 without contacting the provider.
                var fotoUrl = bandeja.ObtenerFotoUrl(alias, chat);
                if (string.IsNullOrWhiteSpace(fotoUrl))
                    return Results.NotFound();

                // La URL de la foto la da la bandeja para ese chat, no la pide el cliente.
                try
                {
                    // Keyed by alias and URL, so when a chat's photo URL changes, the cache misses
                    // and the new photo is downloaded.
                    string clave = "foto|" + alias + "|" + fotoUrl;
                    if (!MediaCache.TryGetValue(clave, out AdjuntoCacheado? archivo) || archivo is null)
                    {
                        var descargada = await zernio.ParaAlias(alias).DescargarMediaAsync(fotoUrl, ct);
                        if (descargada is null || descargada.Contenido.Length == 0)
                            return Results.NotFound();

                        // A content type that does not start with image/ is replaced by
                        // image/jpeg. For example, application/octet-stream is served as
                        // image/jpeg.
                        string mime = descargada.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                            ? descargada.MimeType : "image/jpeg";
                        archivo = new AdjuntoCacheado(descargada.Contenido, mime, null);
                        // Cached with a 30-minute sliding expiry and no file name. The same 16 MiB
                        // per-file cap applies.
                        GuardarEnCache(clave, archivo, TimeSpan.FromMinutes(30));
                    }

                    // A max-age of 1800 seconds matches the 30-minute cache window.
                    ctx.Response.Headers.CacheControl = "private, max-age=1800";
                    return Results.File(archivo.Contenido, archivo.MimeType);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] GET /crm/bandeja/foto chat={ChatId}", chat);
                    return Results.NotFound();
                }
            })
            .AllowAnonymous()
            .WithName("ObtenerFotoPerfilBandejaWhatsApp")
            .WithTags("CRM - Bandeja")
            .WithSummary("Foto de perfil del contacto de WhatsApp");
        }

        /// <summary>
        /// Tope total del caché de adjuntos: 128 MiB.
        /// </summary>
        private const long TopeCacheMediaBytes = 134_217_728;

        /// <summary>
        /// Caché en memoria de adjuntos y fotos de perfil ya descargados, con claves
        /// `media|alias|conversacion|mensaje` y `foto|alias|url`. Al llenarse compacta un 25%.
        /// </summary>
        private static readonly MemoryCache MediaCache = new(new MemoryCacheOptions
        {
            SizeLimit = TopeCacheMediaBytes,
            CompactionPercentage = 0.25
        });
        /// <summary>
        /// Los archivos de más de 16 MiB no se guardan en el caché.
        /// </summary>
        private const int TopeArchivoCacheBytes = 16_777_216; // 16 MiB

        /// <summary>
        /// Each entry's Size is its byte count, which is the unit of the cache SizeLimit. With a
        /// SizeLimit set, every entry must carry a Size, and both cache writes go through here. For
        /// example, a 2 MiB audio file takes 2,097,152 of the 134,217,728 units, while a 20 MiB
        /// video returns early and is not stored.
        /// </summary>
        private static void GuardarEnCache(string clave, AdjuntoCacheado archivo, TimeSpan vigencia)
        {
            // The check is strictly greater than, so a file of exactly 16,777,216 bytes is still
            // cached.
            if (archivo.Contenido.Length > TopeArchivoCacheBytes) return;
            MediaCache.Set(clave, archivo, new MemoryCacheEntryOptions
            {
                Size = archivo.Contenido.Length,
                SlidingExpiration = vigencia
            });
        }

        /// <summary>
        /// Holds what one cached download needs to be served again: the bytes, the content type and
        /// an optional download name, which is null for profile photos.
        /// </summary>
        private sealed record AdjuntoCacheado(byte[] Contenido, string MimeType, string? Nombre);

        /// <summary>
        /// Used by the stream endpoint so event properties are written in camelCase; for example, a
        /// property named ChatId would be written as chatId.
        /// </summary>
        private static readonly JsonSerializerOptions JsonEventos = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    }
}
