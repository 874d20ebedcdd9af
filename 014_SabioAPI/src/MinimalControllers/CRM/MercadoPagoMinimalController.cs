using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM
{
    /// <summary>
    /// Endpoints que no llevan los datos de la empresa en la dirección:
    /// "volver" de Mercado Pago (la central reenvía al servidor de la empresa) y
    /// los avisos de su aplicación en Mercado Pago.
    /// </summary>
    public static class MercadoPagoMinimalController
    {
        /// <summary>Marca que deja la central al pasar un aviso: no se vuelve a pasar.</summary>
        private const string HeaderReenviado = "X-Sabio-Reenviado";

        public static void Map(WebApplication app)
        {
            // Con sesión de supervisor, sin la empresa en la dirección
            app.MapPost("crm/cobros/mercadopago/conectar-app", async ([FromBody] CrmMercadoPagoConectarAppDTO pedido, HttpContext http, IMercadoPagoConexionService conexion) =>
                await CrmComercialMinimalController.EjecutarAsync(http, "conectar Mercado Pago", alias => conexion.UrlConectarAsync(alias, UrlApi(http), pedido.Volver)))
                .RequireAuthorization("RequireInterno")
                .WithName("CrmCobrosMercadoPagoConectarApp")
                .WithTags("CRM - Cobros")
                .WithSummary("La página de Mercado Pago donde el dueño de la cuenta le da el permiso a la aplicación de Sabio (supervisores)")
                .Produces<CrmMercadoPagoUrlDTO>()
                .Produces(StatusCodes.Status400BadRequest)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status403Forbidden);

            // Con sesión: graba la conexión con el código que volvió y devuelve el estado de cobros
            app.MapPost("crm/cobros/mercadopago/confirmar", async ([FromBody] CrmMercadoPagoConfirmarDTO pedido, HttpContext http, IMercadoPagoConexionService conexion, ICrmCobrosService cobros, CancellationToken ct) =>
                await CrmComercialMinimalController.EjecutarAsync(http, "guardar la conexión de Mercado Pago", async alias =>
                {
                    // The connection is saved first, so the state returned next already shows the
                    // new account.
                    await conexion.ConfirmarAsync(alias, pedido.Codigo, UrlApi(http), ct);
                    return await cobros.EstadoAsync(alias, ct);
                }))
                .RequireAuthorization("RequireInterno")
                .WithName("CrmCobrosMercadoPagoConfirmar")
                .WithTags("CRM - Cobros")
                .WithSummary("Graba la cuenta de Mercado Pago que volvió con el permiso (la confirma la sesión que la pidió)")
                .Produces<CrmMercadoPagoEstadoDTO>()
                .Produces(StatusCodes.Status400BadRequest)
                .Produces(StatusCodes.Status401Unauthorized);

            // El dueño de la cuenta, cuando dio el permiso; la central le pasa la vuelta al servidor de la empresa
            app.MapGet("mercadopago/volver", async (string? code, string? state, string? error, HttpContext http, IMercadoPagoConexionService conexion, CancellationToken ct) =>
            {
                // When Reenviar is set, this is the central receiving a return that belongs to
                // another server, and the browser is sent there before any headers or page are
                // built.
                var vuelta = await conexion.VolverAsync(code, state, error, UrlApi(http), ct);
                if (vuelta.Reenviar is not null)
                    return Results.Redirect(vuelta.Reenviar);

                // A dónde volver: a la solapa de cobros del front que pidió el permiso
                var volver = vuelta.Volver is null
                    ? null
                    : vuelta.Volver.TrimEnd('/') + "/crm/alertas?solapa=cobros" + (vuelta.Conexion != null ? "&mpconexion=" + Uri.EscapeDataString(vuelta.Conexion) : string.Empty);

                // La respuesta no se guarda ni deja la dirección como referencia
                http.Response.Headers.CacheControl = "no-store";
                http.Response.Headers["Referrer-Policy"] = "no-referrer";

                // Si conectó y sabemos a dónde volver: se redirige ahí
                if (vuelta.Ok && vuelta.Conexion is not null && volver is not null)
                    return Results.Redirect(volver);

                // The return URL and the message are HTML-encoded because both come from the
                // return request and are written into the page.
                var boton = volver is null ? string.Empty
                    : "<p><a href='" + WebUtility.HtmlEncode(volver) + "' style='display:inline-block;padding:10px 18px;border-radius:10px;background:#bf5512;color:#fff;font-weight:700;text-decoration:none;'>Volver a MelvaZa</a></p>";

                var html = "<!doctype html><html lang='es'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>"
                         + "<title>No se conectó</title></head>"
                         + "<body style='font-family:system-ui,Segoe UI,Arial,sans-serif;display:flex;min-height:100vh;align-items:center;justify-content:center;margin:0;background:#f5f5f5;color:#1a1a1a;'>"
                         + "<div style='max-width:420px;margin:16px;padding:28px;border-radius:16px;background:#fff;border:1px solid #e0e0e0;text-align:center;'>"
                         + "<p style='margin:0 0 6px;font-size:13px;font-weight:700;color:#009ee3;'>Mercado Pago · MelvaZa</p>"
                         + "<h1 style='margin:0 0 10px;font-size:20px;'>No se conectó</h1>"
                         + "<p style='font-size:15px;line-height:1.5;margin:0 0 16px;'>" + WebUtility.HtmlEncode(vuelta.Mensaje) + "</p>" + boton + "</div></body></html>";
                // The page is shown whenever the connection did not complete, or did complete but
                // there is no front to return to.
                return Results.Content(html, "text/html; charset=utf-8");
            })
                .AllowAnonymous()
                .WithName("MercadoPagoVolver")
                .WithTags("CRM - Cobros")
                .WithSummary("Vuelta de Mercado Pago al dar el permiso a la aplicación de Sabio (la central la reenvía al servidor de la empresa)");

            // Lo que pasa por la aplicación de Sabio en Mercado Pago (lo firman sus claves, no hay sesión). Si una orden
            // es de una cuenta conectada acá, se acredita; si no, se le pasa al servidor que anotó la cuenta en
            // "central/anotar" o se ignora. Los avisos que no son de órdenes no se atienden.
            app.MapPost("webhooks/mercadopago", async (HttpContext http, MercadoPagoApp mercadoPago, MercadoPagoCuentas cuentas, IHttpClientFactory clientes, IServiceScopeFactory scopes) =>
            {
                // El cuerpo se guarda entero para poder pasarlo; el id y el tipo vienen en la URL o en el cuerpo
                using var buffer = new MemoryStream();
                // The body is read to the end and kept as raw bytes because the same bytes are
                // forwarded later. Reading it a second time from the request is not possible.
                await http.Request.Body.CopyToAsync(buffer);
                var cuerpo = buffer.ToArray();

                // The query string is checked first. The body only fills in id or type when the
                // query lacks them.
                var id = (string?)http.Request.Query["data.id"];
                var tipo = (string?)http.Request.Query["type"];
                long usuario = 0;
                try
                {
                    using var json = JsonDocument.Parse(cuerpo);
                    var raiz = json.RootElement;
                    // data.id is read with ToString, so a numeric id and a string id both turn
                    // into the same text.
                    if (string.IsNullOrWhiteSpace(id) && raiz.TryGetProperty("data", out var data) && data.TryGetProperty("id", out var idEnCuerpo))
                        id = idEnCuerpo.ToString();
                    if (string.IsNullOrWhiteSpace(tipo) && raiz.TryGetProperty("type", out var tipoEnCuerpo))
                        tipo = tipoEnCuerpo.GetString();
                    // If user_id is missing or does not parse, usuario stays 0 and the check below
                    // drops the notice.
                    if (raiz.TryGetProperty("user_id", out var userId))
                        long.TryParse(userId.ToString(), out usuario);
                }
                catch (JsonException)
                {
                    // Only a body that is not valid JSON is rejected. Every other problem ends in
                    // 200.
                    return Results.BadRequest();
                }

                // Anything that is not an order notice, lacks an id, or carries no positive
                // user_id is answered 200 and dropped, so the sender treats it as delivered and
                // stops sending it again. The signature is not checked on this path.
                if (string.IsNullOrWhiteSpace(id) || !string.Equals(tipo, "order", StringComparison.OrdinalIgnoreCase) || usuario <= 0)
                    return Results.Ok();

                // La firma antes de tocar nada
                if (!MercadoPagoFirma.Valida(mercadoPago.ClaveAvisos, http.Request.Headers["x-signature"], http.Request.Headers["x-request-id"], id))
                    return Results.Unauthorized();

                // Si la cuenta es de este servidor, se acredita; si es de otro, se le pasa
                // (un aviso ya pasado no se vuelve a pasar).
                var alias = cuentas.Alias(usuario);
                // An account connected on this server is credited here and is never forwarded,
                // even when the notice already carries the forwarded mark.
                if (alias is not null)
                {
                    // The credit runs after the response is sent so the notice is answered at
                    // once. It gets its own async scope because the request scope, and its
                    // services, are disposed once the 200 goes out.
                    _ = Task.Run(async () =>
                    {
                        await using var scope = scopes.CreateAsyncScope();
                        try { await scope.ServiceProvider.GetRequiredService<ICrmCobrosService>().AcreditarAsync(alias, id); }
                        catch (Exception ex) { MyLogger.logger.Error(ex, "[CRM-Cobros] Falló el aviso de la orden {Orden} de {Alias}", id, alias); }
                    });
                }
                else if (!http.Request.Headers.ContainsKey(HeaderReenviado))
                {
                    var servidor = cuentas.Servidor(usuario);
                    if (servidor is not null)
                    {
                        var consulta = http.Request.QueryString.Value;
                        var firma = http.Request.Headers["x-signature"].ToString();
                        var pedido = http.Request.Headers["x-request-id"].ToString();
                        // The headers, the query and the body bytes are copied into locals before
                        // starting the task. The request object must not be read once the response
                        // has been sent.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // servidor is the absolute http/https URL checked in
                                // "central/anotar". The original query, which includes data.id and
                                // type, is kept so the receiver reads the same values.
                                using var mensaje = new HttpRequestMessage(HttpMethod.Post, servidor + "/webhooks/mercadopago" + consulta);
                                mensaje.Content = new ByteArrayContent(cuerpo);
                                mensaje.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                                // The original signature and request id are passed unchanged. The
                                // receiving server checks them against the same id, so a notice
                                // forwarded this way validates like a direct one.
                                mensaje.Headers.TryAddWithoutValidation("x-signature", firma);
                                mensaje.Headers.TryAddWithoutValidation("x-request-id", pedido);
                                // This mark is what the else-if branch checks. A server that gets
                                // a passed notice and does not own the account drops it instead of
                                // passing it on again, so two servers pointing at each other never
                                // loop.
                                mensaje.Headers.TryAddWithoutValidation(HeaderReenviado, "1");
                                using var respuesta = await clientes.CreateClient("mercadopago").SendAsync(mensaje);
                                if (!respuesta.IsSuccessStatusCode)
                                    MyLogger.logger.Warning("[CRM-Cobros] {Servidor} no tomó el aviso de la orden {Orden} ({Estado}): lo ve al revisar sus links", servidor, id, (int)respuesta.StatusCode);
                            }
                            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                            {
                                // Only network errors and timeouts are caught here. Any other
                                // exception escapes the discarded task unlogged.
                                MyLogger.logger.Warning("[CRM-Cobros] No se le pudo pasar a {Servidor} el aviso de la orden {Orden}: lo ve al revisar sus links ({Motivo})", servidor, id, ex.Message);
                            }
                        });
                    }
                }

                // The answer is 200 whether the notice was credited, forwarded or ignored.
                // Failures inside the tasks are only logged, and the log text says the order is
                // picked up when its links are checked.
                return Results.Ok();
            })
                .AllowAnonymous()
                .WithName("WebhookMercadoPagoApp")
                .WithTags("CRM - Cobros")
                .WithSummary("Avisos de la aplicación de Sabio en Mercado Pago (una orden de una cuenta conectada): se atienden acá o se pasan al servidor de la cuenta")
                .Produces(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized);

            // Lo llama un servidor para anotar que una cuenta de Mercado Pago es suya (firmado). La central guarda el usuario
            // y el servidor, y le pasa los avisos de esa cuenta. Sin la empresa en la dirección.
            app.MapPost("mercadopago/central/anotar", ([FromBody] CrmMercadoPagoAnotarDTO pedido, MercadoPagoApp mercadoPago, MercadoPagoCuentas cuentas) =>
            {
                // The server must be an absolute http or https URL before the signature is
                // checked. Anything else, such as javascript: or a relative path, is rejected with
                // 400.
                if (pedido.Usuario <= 0 || !Uri.TryCreate(pedido.Servidor, UriKind.Absolute, out var origen) || origen.Scheme is not ("http" or "https"))
                    return Results.BadRequest();
                // The signature covers user, server and Momento. Without it, anyone could redirect
                // another account's notices to their own server.
                if (!mercadoPago.FirmaValida(pedido.Usuario, pedido.Servidor, pedido.Momento, pedido.Firma))
                    return Results.Unauthorized();

                // A later valid registration for the same user replaces the earlier server, since
                // the notices of an account go to a single server.
                cuentas.AnotarServidor(pedido.Usuario, pedido.Servidor);
                return Results.Ok();
            })
                .AllowAnonymous()
                .WithName("MercadoPagoCentralAnotar")
                .WithTags("CRM - Cobros")
                .WithSummary("Central: un servidor de Sabio anota que los avisos de una cuenta de Mercado Pago son suyos (firmado con el secreto de la aplicación)")
                .Produces(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status400BadRequest)
                .Produces(StatusCodes.Status401Unauthorized);
        }

        /// <summary>Dirección base del servidor que recibe el pedido.</summary>
        private static string UrlApi(HttpContext http)
            => $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}";
    }
}
