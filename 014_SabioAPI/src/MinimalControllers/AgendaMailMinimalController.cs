using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Apis.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using SabioAPI.Services;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.MinimalControllers;

/// <summary>
/// Endpoints del mail tipo Gmail de la Agenda: cuentas conectadas, carpetas, mensajes, hilos,
/// adjuntos, envío, pedidos a la IA, limpieza y el stream de eventos en vivo. Sólo para
/// usuarios internos y cuando la empresa tiene habilitada la función AgendaMail.
/// </summary>
public static class AgendaMailMinimalController
{
    /// <summary>Latido del <c>/stream</c>: un evento de latido cada 25 s para que ni el
    /// servidor ni un proxy corten por inactividad una conexión que no lleva tráfico.</summary>
    private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);

    /// <summary>Cada cuánto el <c>/stream</c> vuelve a verificar el aviso en vivo.</summary>
    private static readonly TimeSpan Revisar = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions JsonEventos = new(JsonSerializerDefaults.Web);

    public const string MsgNoHabilitado = "El mail en la Agenda todavía no está habilitado para esta empresa.";

    public static void Map(RouteGroupBuilder agenda)
    {
        // Every route in this group requires a Bearer token with the "Interno" role, and the
        // company feature filter runs on each call.
        var mail = agenda.MapGroup("mail").RequireAuthorization(new AuthorizeAttribute
        {
            AuthenticationSchemes = "Bearer",
            Roles = "Interno",
        }).AddEndpointFilter(FuncionesEmpresaHelper.Filtro("AgendaMail", MsgNoHabilitado))
            .WithTags("Agenda");

        mail.MapGet("cuentas", Cuentas);
        mail.MapPost("conectar", Conectar);
        mail.MapDelete("cuentas", Desconectar);
        mail.MapPost("compartidos", AgregarCompartido);
        mail.MapDelete("compartidos", QuitarCompartido);
        mail.MapGet("carpetas", Carpetas);
        mail.MapGet("mensajes", Mensajes);
        mail.MapGet("hilo", Hilo);
        mail.MapGet("adjunto", Adjunto);
        mail.MapPost("accion", Accion);
        mail.MapPost("enviar", Enviar);
        mail.MapGet("selrovik/{id}", Selrovik);
        mail.MapPost("selrovik/{id}/enviar", SelrovikEnviar);
        mail.MapPost("selrovik/{id}/descartar", SelrovikDescartar);
        mail.MapGet("novedades", Novedades);
        mail.MapPut("firma", Firma);
        mail.MapPost("fotos", Fotos);
        mail.MapGet("contactos", Contactos);
        mail.MapGet("quien", Quien);
        mail.MapGet("sugerencias", Sugerencias);
        mail.MapPost("ia", Ia);
        mail.MapPost("ia/ordenar", IaOrdenar);
        mail.MapPost("ia/buscar", IaBuscar);
        mail.MapGet("esperando", IaEsperando);
        // Ordenador y Limpieza.
        mail.MapPost("ordenar", Ordenar);
        mail.MapGet("limpieza", Limpieza);
        mail.MapPost("limpieza/baja", LimpiezaBaja);
        mail.MapPost("limpieza/archivar", LimpiezaArchivarRemitente);
        mail.MapPut("ordenar/auto", OrdenAuto);
        mail.MapPost("etiquetar", Etiquetar);
        mail.MapGet("stream", Stream);
    }

    /// <summary>Los endpoints de aviso se mapean fuera del grupo autenticado de
    /// <c>agenda/mail</c>: los llama el proveedor de correo, no el usuario.</summary>
    public static void MapAvisos(WebApplication app)
    {
        app.MapPost("agenda/mail/notificaciones", Notificacion).WithTags("Agenda");
        app.MapPost("agenda/mail/gmail/avisos", Gmail).WithTags("Agenda");
    }

    /// <summary>
    /// This is the API's own base URL as seen in this request, including PathBase, so it is correct
    /// behind a path prefix.
    /// </summary>
    private static string UrlApi(HttpContext http) =>
        $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}";

    /// <summary>
    /// Every service response is returned in full. Only the HTTP status changes with `Success`: 200
    /// or 400.
    /// </summary>
    private static IResult Resenhar<T>(T r) where T : QuataTia.DTOs.DTOModels.ResponseModelDTO =>
        r.Success ? Results.Ok(r) : Results.BadRequest(r);

    // La lista indica si se le puede pedir a la IA del Selrovik: sin proveedor de IA
    // queda desactivado.
    private static async Task<IResult> Cuentas([FromServices] IAgendaMailService s, [FromServices] IAgendaMailIa ia)
    {
        MailCuentasDTO r = await s.CuentasAsync();
        // The `&&` short-circuits, so the AI provider is not queried when the account list failed.
        // In that case `Selrovik` stays false.
        r.Selrovik = r.Success && await ia.DisponibleAsync();
        return Resenhar(r);
    }

    private static async Task<IResult> Conectar(string volver, string? cuenta,
        bool? compartidos, string? proveedor, HttpContext http, [FromServices] IAgendaMailService s) =>
        Resenhar(await s.ConectarAsync(UrlApi(http), volver, cuenta, compartidos == true, proveedor == "google"));

    private static async Task<IResult> Desconectar(string cuenta, [FromServices] IAgendaMailService s) =>
        Resenhar(await s.DesconectarAsync(cuenta));

    private static async Task<IResult> AgregarCompartido(string cuenta, [FromBody] MailCompartidoRequestDTO request,
        [FromServices] IAgendaMailService s) =>
        Resenhar(await s.AgregarCompartidoAsync(cuenta, request.Direccion));

    private static async Task<IResult> QuitarCompartido(string cuenta, string direccion, [FromServices] IAgendaMailService s) =>
        Resenhar(await s.QuitarCompartidoAsync(cuenta, direccion));

    private static async Task<IResult> Carpetas(string buzon, [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.CarpetasAsync(buzon, ct));

    private static async Task<IResult> Mensajes(string buzon, string? carpeta, string? foco, string? q,
        MailFiltro? filtro, string? siguiente, string? etiqueta, [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.MensajesAsync(buzon, carpeta, foco, q, filtro.GetValueOrDefault(), siguiente, ct,
            etiqueta));

    // El hilo siempre va completo.
    private static async Task<IResult> Hilo(string buzon, string id, [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.HiloAsync(buzon, id, ct, true, true, true));

    private static async Task<IResult> Adjunto(string buzon, string mensaje, string id,
        [FromServices] IAgendaMailService s, CancellationToken ct)
    {
        (byte[] bytes, string nombre, string tipo)? adjunto = await s.AdjuntoAsync(buzon, mensaje, id, ct);
        // A null result from the service means the attachment was not found, and is answered with
        // 404.
        return adjunto is { } a ? Results.File(a.bytes, a.tipo, a.nombre) : Results.NotFound();
    }

    private static async Task<IResult> Accion([FromBody] MailAccionRequestDTO request,
        [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.AccionAsync(request, ct));

    private static async Task<IResult> Enviar([FromBody] MailEnviarRequestDTO request,
        [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.EnviarAsync(request, ct));

    private static IResult Selrovik(string id, [FromServices] SelrovikMailService s) => Resenhar(s.Tarjeta(id));

    private static async Task<IResult> SelrovikEnviar(string id, [FromBody] MailEnviarRequestDTO request,
        [FromServices] SelrovikMailService s, CancellationToken ct) =>
        Resenhar(await s.EnviarAsync(id, request, ct));

    private static IResult SelrovikDescartar(string id, [FromServices] SelrovikMailService s) =>
        Resenhar(s.Descartar(id));

    private static async Task<IResult> Novedades(DateTime? desde, [FromServices] IAgendaMailService s,
        CancellationToken ct) =>
        Resenhar(await s.NovedadesAsync(desde ?? DateTime.MinValue, ct));

    private static async Task<IResult> Firma(string cuenta, [FromBody] MailFirmaRequestDTO request,
        [FromServices] IAgendaMailService s) => Resenhar(await s.FirmaAsync(cuenta, request.Html));

    private static async Task<IResult> Fotos([FromBody] MailFotosRequestDTO request,
        [FromServices] IPerfilInternoService p, CancellationToken ct) =>
        Resenhar(await p.FotosDeMailsAsync(request.Direcciones, ct));

    private static async Task<IResult> Contactos(string? q, [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.ContactosAsync(q ?? string.Empty, ct));

    private static async Task<IResult> Quien(string direccion, [FromServices] IAgendaMailService s) =>
        Resenhar(await s.QuienAsync(direccion));

    // Sugerencias de destinatarios; si no se envía sinBuzon vale false.
    private static async Task<IResult> Sugerencias(string? texto, bool? sinBuzon,
        [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.SugerenciasAsync(texto ?? string.Empty, sinBuzon == true, ct));

    // "Pedirle a la IA" desde la composición de un mail.
    private static async Task<IResult> Ia([FromBody] MailIaRequestDTO request,
        [FromServices] IAgendaMailIa ia, CancellationToken ct) =>
        Resenhar(await ia.PedirAsync(request, ct));

    // Ordena con la IA los mails del buzón.
    private static async Task<IResult> IaOrdenar(string buzon, [FromServices] IAgendaMailIa ia, CancellationToken ct) =>
        Resenhar(await ia.OrdenarAsync(buzon, ct));

    // Búsqueda en lenguaje natural.
    private static async Task<IResult> IaBuscar([FromBody] MailBuscarIaRequestDTO request,
        [FromServices] IAgendaMailIa ia, CancellationToken ct) =>
        Resenhar(await ia.BuscarAsync(request, ct));

    // Mails en espera del buzón.
    private static async Task<IResult> IaEsperando(string buzon, [FromServices] IAgendaMailIa ia, CancellationToken ct) =>
        Resenhar(await ia.EsperandoAsync(buzon, ct));

    // Ordenador en lote.
    private static async Task<IResult> Ordenar([FromBody] MailOrdenarRequestDTO request,
        [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.OrdenarAsync(request, ct));

    // Limpieza del buzón.
    private static async Task<IResult> Limpieza(string buzon, [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.LimpiezaAsync(buzon, ct));

    // Darse de baja de un remitente.
    private static async Task<IResult> LimpiezaBaja([FromBody] MailBajaRequestDTO request,
        [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.DarseDeBajaAsync(request, ct));

    // Archivar todo lo de un remitente.
    private static async Task<IResult> LimpiezaArchivarRemitente([FromBody] MailBajaRequestDTO request,
        [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.ArchivarRemitenteAsync(request, ct));

    // Orden automático de la cuenta.
    private static async Task<IResult> OrdenAuto([FromBody] MailOrdenAutoRequestDTO request,
        [FromServices] IAgendaMailService s) => Resenhar(await s.OrdenAutoAsync(request));

    private static async Task<IResult> Etiquetar([FromBody] MailEtiquetarRequestDTO request,
        [FromServices] IAgendaMailService s, CancellationToken ct) =>
        Resenhar(await s.EtiquetarAsync(request, ct));

    private static async Task<IResult> Stream(HttpContext http, [FromServices] IAgendaMailService s,
        [FromServices] AgendaMailEnVivo vivo, CancellationToken ct)
    {
        (string? alias, int usuario) = AgendaMailService.Usuario(http.User);
        // `Abrir` and `Cerrar` key on the alias and the user, so without an alias there is nothing
        // to subscribe to.
        if (alias is null) return Results.Unauthorized();

        http.Response.ContentType = "application/x-ndjson";
        // "no-cache" por sí solo no evita que un proxy junte eventos en el buffer; "no-store"
        // descarta también las copias cacheadas y "X-Accel-Buffering: no" lo avisa a nginx.
        http.Response.Headers.CacheControl = "no-cache, no-store";
        http.Response.Headers["X-Accel-Buffering"] = "no";
        // Without this, the server could hold small writes such as heartbeats in its buffer, and
        // they would not reach the client in time.
        http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        (Guid id, System.Threading.Channels.ChannelReader<MailEventoDTO> lector) =
            vivo.Abrir(alias, usuario);
        try
        {
            // Al abrir: el estado del aviso en vivo.
            string urlApi = UrlApi(http);
            MailEventoDTO estado = new() { Tipo = MailEventoTipo.Listo,
                EnVivo = await s.EnVivoAsync(urlApi, ct) };
            await Escribir(estado);

            DateTime prxRevision = DateTime.UtcNow.Add(Revisar);
            // The pending read task is kept across loop turns and replaced only after its event
            // has been written. If a new `ReadAsync` were started on every heartbeat, an event
            // already taken from the channel by the abandoned read would be lost.
            Task<MailEventoDTO> leer = lector.ReadAsync(ct).AsTask();
            while (!ct.IsCancellationRequested)
            {
                using CancellationTokenSource espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The delay uses a token linked to the request token, so a disconnect also ends
                // the wait instead of leaving it for up to 25 s.
                Task terminado = await Task.WhenAny(leer, Task.Delay(Latido, espera.Token));
                // `WhenAny` returns the task that finished, so comparing by reference tells an
                // event apart from a heartbeat timeout.
                bool llego = ReferenceEquals(terminado, leer);
                // Cancelling the linked source stops the pending `Task.Delay` as soon as an event
                // arrives, so each turn leaves no timer behind.
                await espera.CancelAsync();

                if (llego)
                {
                    // Awaiting the finished read rethrows its failure. If the writer completed the
                    // channel, this is a `ChannelClosedException`, which ends the stream below.
                    await Escribir(await leer);
                    leer = lector.ReadAsync(ct).AsTask();
                }
                else await Escribir(new MailEventoDTO { Tipo = MailEventoTipo.Latido });

                // La revisión corre a lo sumo una vez por hora, también con tráfico.
                if (DateTime.UtcNow > prxRevision)
                {
                    // The next check is counted from when this one runs, not from the previous
                    // deadline, so a late turn never triggers two checks in a row. The result is
                    // not sent to the client; only the opening status event carries it.
                    prxRevision = DateTime.UtcNow.Add(Revisar);
                    await s.EnVivoAsync(urlApi, ct);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Threading.Channels.ChannelClosedException) { }
        finally { vivo.Cerrar(alias, usuario, id); }
        // The body has already been written and flushed. `Results.Empty` adds nothing more,
        // because headers can no longer be changed.
        return Results.Empty;

        async Task Escribir(MailEventoDTO e)
        {
            // Un evento por línea: el cliente parte por "\n" y descarta un objeto
            // truncado por la red.
            await http.Response.WriteAsync(JsonSerializer.Serialize(e, JsonEventos) + "\n", ct);
            // Flushing after each line sends the event immediately instead of when some buffer
            // fills.
            await http.Response.Body.FlushAsync(ct);
        }
    }

    /// <summary>Notificación de cambios del proveedor de correo. El aviso se entrega a
    /// <see cref="AgendaMailEnVivo"/>; un cuerpo mal formado se rechaza.</summary>
    [AllowAnonymous]
    private static async Task<IResult> Notificacion(string? validationToken, HttpContext http,
        [FromServices] AgendaMailEnVivo vivo)
    {
        // Handshake de suscripción: el proveedor manda el token y espera el
        // mismo valor de vuelta como texto.
        if (!string.IsNullOrEmpty(validationToken)) return Results.Text(validationToken);

        // A missing Content-Length does not match the pattern and passes on to the read limit
        // below.
        if (http.Request.ContentLength is > MaxCuerpoAvisos) return Results.StatusCode(413);
        // Sin Content-Length el tope se aplica también a la lectura del cuerpo.
        if (http.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limite)
            limite.MaxRequestBodySize = MaxCuerpoAvisos;
        try
        {
            // If the body goes past the limit set above, the read throws
            // `BadHttpRequestException`, which becomes a 413. Malformed JSON becomes a 400
            // instead.
            JsonNode? body = await JsonNode.ParseAsync(http.Request.Body, cancellationToken: http.RequestAborted);
            vivo.Recibir(body);
        }
        catch (JsonException) { return Results.BadRequest(); }
        catch (BadHttpRequestException) { return Results.StatusCode(413); }

        // 202 acknowledges receipt only. Handling happens inside `Recibir`.
        return Results.Accepted();
    }

    // Google Pub/Sub manda el aviso con un token de identidad (OIDC) de la cuenta
    // de servicio fijada al registrar la suscripción; acá se valida la firma,
    // el audience y la cuenta.
    private const string CuentaGmailAvisos = "notifier@mail-relay.iam.gserviceaccount.com";

    [AllowAnonymous]
    private static async Task<IResult> Gmail(HttpContext http, [FromServices] AgendaMailEnVivo vivo)
    {
        string cabecera = http.Request.Headers.Authorization.ToString();
        // The scheme prefix is compared exactly, including case and the space, so the slice below
        // removes exactly that prefix.
        if (!cabecera.StartsWith("Bearer ", StringComparison.Ordinal)) return Results.Unauthorized();

        GoogleJsonWebSignature.Payload e;
        try
        {
            // `ValidateAsync` checks the signature, expiry and audience. Any failure throws
            // `InvalidJwtException`, which becomes a 401.
            e = await GoogleJsonWebSignature.ValidateAsync(cabecera["Bearer ".Length..], new()
            {
                Audience = ["YOUR_PUBSUB_AUDIENCE"],
            });
            // A valid signature alone is not enough: only a verified email matching the
            // subscription's service account, compared case-insensitively, is accepted.
            if (!e.EmailVerified || !string.Equals(e.Email, CuentaGmailAvisos, StringComparison.OrdinalIgnoreCase))
                return Results.Unauthorized();
        }
        catch (InvalidJwtException) { return Results.Unauthorized(); }

        // A missing Content-Length does not match the pattern and passes this check.
        if (http.Request.ContentLength is > MaxCuerpoAvisos) return Results.StatusCode(413);
        try
        {
            JsonNode? cuerpo = await JsonNode.ParseAsync(http.Request.Body, cancellationToken: http.RequestAborted);
            // La dirección y el historial vienen en message.data, en base64.
            string? datos = cuerpo?["message"]?["data"]?.GetValue<string>();
            // Invalid base64 throws `FormatException`, and invalid inner JSON throws
            // `JsonException`. Both are caught below, so the notice is dropped.
            JsonNode? aviso = datos is null ? null : JsonNode.Parse(Convert.FromBase64String(datos));
            // `ToString` accepts `historyId` whether it comes as a JSON number or as a string. An
            // empty address, or a history value that does not parse as `ulong`, silently skips
            // delivery.
            if (aviso?["emailAddress"]?.GetValue<string>() is { Length: > 0 } direccion
                && ulong.TryParse(aviso["historyId"]?.ToString(), out ulong historial))
                vivo.RecibirGmail(direccion, historial);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // Un aviso mal formado se ignora; el 204 es el acuse que Pub/Sub espera.
        }

        // This always returns 204 once the token is valid, even when the notice was dropped, so
        // that Pub/Sub treats the message as acknowledged.
        return Results.NoContent();
    }

    /// <summary>Tope del cuerpo de los avisos (1 MiB).</summary>
    private const long MaxCuerpoAvisos = 1024 * 1024;
}
