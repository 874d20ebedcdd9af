using Comunes;
using SabioAPI.Services.Diagnostics;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.WhatsApp;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SabioAPI.MinimalControllers.WhatsApp;

/// <summary>
/// Recibe los eventos que Zernio manda por webhook para los canales del CRM. La firma se
/// valida contra el secreto del canal que corresponde al alias.
/// </summary>
public static class ZernioWebhookMinimalController
{
    private const string HeaderFirma = "X-Zernio-Signature";
    private const string HeaderFirmaLegacy = "X-Late-Signature";
    private const string HeaderEventoId = "X-Zernio-Event-Id";

    /// <summary>Techo del cuerpo del evento.</summary>
    private const long MaxBytesDelEvento = 4 * 1024 * 1024;

    /// <summary>
    /// Un webhook más viejo que esto se descarta sin procesar, aun con la firma buena: un
    /// evento demorado no debe entrar como si estuviera pasando ahora. La ventana es de tres
    /// días.
    /// </summary>
    private static readonly TimeSpan AntiguedadMaxima = TimeSpan.FromDays(3);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>Registra los endpoints del webhook de Zernio.</summary>
    public static void Map(WebApplication app)
    {
        // Endpoints sin autenticación de sesión: la firma del cuerpo autentica cada evento.
        var services = app.Services;

        app.MapPost("/webhooks/zernio", (HttpContext context, IConfiguration configuration) => RecibirAsync(context, services, configuration["Settings:SabioIA:WhatsApp:DefaultAlias"]))
            .WithName("ZernioWebhookEventos")
            .WithTags("WhatsApp")
            .WithSummary("Recibe eventos de Zernio del alias por defecto")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status401Unauthorized);

        app.MapPost("/webhooks/zernio/{alias}", (HttpContext context, string alias) => RecibirAsync(context, services, alias))
            .WithName("ZernioWebhookEventosEmpresa")
            .WithTags("WhatsApp")
            .WithSummary("Recibe eventos de Zernio del canal de una empresa")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status401Unauthorized);
    }

    private static async Task<IResult> RecibirAsync(HttpContext context, IServiceProvider appServices, string? alias)
    {
        var firmaPresente =
            !string.IsNullOrWhiteSpace(context.Request.Headers[HeaderFirma]) ||
            !string.IsNullOrWhiteSpace(context.Request.Headers[HeaderFirmaLegacy]);

        // Sin firma no hay nada que procesar.
        if (!firmaPresente)
        {
            return Results.Unauthorized();
        }

        var limiteTamano = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (limiteTamano is { IsReadOnly: false })
        {
            // Kestrel only honours this while the body is unread, so the limit must be set before
            // the copy below; if another middleware already read the body, the feature is
            // read-only and the size is not capped here.
            limiteTamano.MaxRequestBodySize = MaxBytesDelEvento;
        }

        // The raw bytes are kept because the HMAC is computed over exactly what was sent;
        // re-serializing the parsed DTO would change the bytes and break the comparison.
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        var cuerpo = buffer.ToArray();

        // The channel is resolved only after reading the body, and an unknown or inactive alias
        // answers 401 just like a bad signature, so a caller cannot tell the two apart.
        var canal = appServices.GetRequiredService<ICrmCanales>().Obtener(alias);
        if (canal == null)
        {
            return Results.Unauthorized();  // alias desconocido o inactivo
        }

        var secreto = canal.WebhookSecret ?? string.Empty;

        // Sin secreto no hay forma de autenticar y se rechaza en vez de aceptar a ciegas.
        if (string.IsNullOrWhiteSpace(secreto))
        {
            MyLogger.logger.Error("[Zernio-Webhook] {Alias}: {Mensaje}", alias, "Falta el secreto del webhook de Zernio: el webhook no se acepta sin firma.");
            return Results.Unauthorized();
        }

        var firmaRecibida = context.Request.Headers[HeaderFirma].ToString();
        if (string.IsNullOrWhiteSpace(firmaRecibida))
        {
            firmaRecibida = context.Request.Headers[HeaderFirmaLegacy].ToString();
        }

        // Signature check happens before any JSON parsing, so an unsigned or forged body never
        // reaches the deserializer.
        if (!FirmaValida(cuerpo, secreto, firmaRecibida))
        {
            MyLogger.logger.Warning("[Zernio-Webhook] Evento rechazado: la firma {Header} no coincide", HeaderFirma);
            return Results.Unauthorized();
        }

        ZernioWebhookEventoDTO? evento;
        try
        {
            evento = JsonSerializer.Deserialize<ZernioWebhookEventoDTO>(cuerpo, JsonOptions);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Zernio-Webhook] No se pudo interpretar el cuerpo del evento");
            return Results.BadRequest();
        }

        // A body that parses but has no event name is acknowledged with 200 and ignored, instead
        // of being rejected.
        if (evento?.Event == null)
        {
            return Results.Ok();
        }

        // A los eventos viejos: solo ignorar.
        if (evento.Timestamp.HasValue)
        {
            var momento = evento.Timestamp.Value;
            // ToUniversalTime treats a value without offset according to its Kind; with a
            // three-day window, an event stamped four days ago is dropped but still answered 200
            // so the gateway stops retrying.
            if (DateTime.UtcNow - momento.ToUniversalTime() > AntiguedadMaxima)
            {
                MyLogger.logger.Warning(
                    "[Zernio-Webhook] Evento {Evento} descartado: es del {Momento:u}, más viejo que la ventana de reintentos",
                    evento.Id,
                    momento);

                return Results.Ok();
            }
        }

        // Evento real firmado y vigente: se anota que el webhook está llegando.
        var salud = appServices.GetRequiredService<IZernioHealthState>();
        // Health is recorded for every valid, current event, including those the switch below
        // ignores, so it reflects delivery rather than processing.
        salud.RegistrarEventoWebhook(canal.Alias);

        switch (evento.Event.Trim().ToLowerInvariant())
        {
            // The guard requires at least one of message, reaction or comment; an event of a
            // listed type with none of them falls through and is only acknowledged.
            case "message.received" or "comment.received"
                or "message.sent" or "message.read"
                or "conversation.started" or "message.delivered"
                or "reaction.received" or "message.failed"
                or "message.edited"
                when evento.Message != null || evento.Reaction != null || evento.Comment != null:
            {
                var eventoId = IdDelEvento(context, evento, cuerpo);
                // Guardar returning false means this id was already stored for the alias, so a
                // retried delivery is neither processed nor logged twice.
                if (!appServices.GetRequiredService<IZernioEventosStore>().Guardar(canal.Alias, eventoId, cuerpo))
                {
                    break;  // ya se recibió este evento: Zernio reintentó y no hay nada nuevo
                }

                // Processing is fire-and-forget, so the 200 goes back without waiting; failures
                // are recorded in the store, not in the HTTP response.
                ProcesarEnBackground(appServices, canal.Alias, eventoId, evento);

                AnotarEnLogs(appServices, canal.Alias, evento);
                break;
            }

            case "whatsapp.automatic_event"
                when !string.IsNullOrWhiteSpace(evento.CtwaClid) && !string.IsNullOrWhiteSpace(evento.ConversationId):
            {
                // Solo el que trae ctwa_clid y conversación se procesa.
                var eventoId = IdDelEvento(context, evento, cuerpo);
                if (!appServices.GetRequiredService<IZernioEventosStore>().Guardar(canal.Alias, eventoId, cuerpo))
                {
                    break;
                }

                ProcesarEnBackground(appServices, canal.Alias, eventoId, evento);
                break;
            }

            case "account.disconnected":
            {
                // When the event carries no account, or the channel account cannot be resolved,
                // the disconnection is treated as belonging to this channel.
                var esLaCuenta = await EsCuentaDeLaEmpresaAsync(appServices, canal, evento.Account?.Cuenta);
                if (esLaCuenta)
                {
                    MyLogger.logger.Warning("[Zernio-Webhook] La cuenta {Cuenta} se desconectó: el CRM no puede enviar ni recibir WhatsApp hasta reconectarla", evento.Account?.Cuenta);

                    salud.RegistrarDesconexion(canal.Alias);

                    AvisarDesconexion(appServices, canal.Alias);

                    appServices.GetRequiredService<EventosEnLogs>().AnotarDelSistema(
                        canal.Alias, "WAFALLA",
                        "El WhatsApp del CRM se desconectó en Zernio: no entran ni salen mensajes hasta reconectarlo.",
                        "desconectado", null);
                }
                break;
            }
        }

        // Zernio exige 200 para no reintentar: el error propio va a los logs, no al webhook.
        return Results.Ok();
    }

    /// <summary>
    /// Compara la firma que manda Zernio contra el HMAC-SHA256 del cuerpo en crudo.
    /// </summary>
    private static bool FirmaValida(byte[] cuerpo, string secreto, string firmaRecibida)
    {
        if (string.IsNullOrWhiteSpace(firmaRecibida))
        {
            return false;
        }

        // Se acepta "sha256=hexa" o el hexa a secas.
        var hex = firmaRecibida.Contains('=') ? firmaRecibida[(firmaRecibida.IndexOf('=') + 1)..] : firmaRecibida;

        // Hexa siempre en minúsculas de los dos lados. FixedTimeEquals evita el ataque por
        // tiempo de respuesta.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secreto));
        // Both sides are lowercased before comparing, so uppercase hex from the sender still
        // matches. FixedTimeEquals returns false at once when lengths differ, so a truncated
        // signature fails without a per-byte comparison.
        var esperado = Convert.ToHexString(hmac.ComputeHash(cuerpo)).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(esperado),
            Encoding.UTF8.GetBytes(hex.Trim().ToLowerInvariant()));
    }

    /// <summary>
    /// ¿El evento es de la cuenta del canal? Si el evento no trae cuenta, o no se puede
    /// resolver la del canal, no se puede comparar: se acepta.
    /// </summary>
    private static async Task<bool> EsCuentaDeLaEmpresaAsync(IServiceProvider services, CanalCrm canal, string cuenta)
    {
        if (string.IsNullOrWhiteSpace(cuenta))
        {
            return true;
        }

        // Sin consulta: las cuentas que el canal ya conoce.
        if (canal.CuentasRedes.Values.Any(x => string.Equals(x, cuenta, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A fresh scope is created because the API client is resolved from the root provider,
        // which is shared across requests.
        using var scope = services.CreateScope();
        var cuentaCrm = await scope.ServiceProvider
            .GetRequiredService<IZernioApiClient>()
            .ParaAlias(canal.Alias)
            .ResolverCuentaAsync();

        // A null resolved account counts as a match, in line with the rule that an uncomparable
        // event is accepted.
        return cuentaCrm == null || string.Equals(cuentaCrm, cuenta, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// El id único del evento para la cola: el que manda Zernio, con el hash del cuerpo de
    /// respaldo para los que no lo traen.
    /// </summary>
    private static string IdDelEvento(HttpContext context, ZernioWebhookEventoDTO evento, byte[] cuerpo)
    {
        // Priority is header, then body id, then a lowercase SHA-256 of the body; the hash
        // fallback means two identical bodies without an id share one id in the store.
        var id = context.Request.Headers[HeaderEventoId].ToString();

        if (string.IsNullOrWhiteSpace(id))
        {
            id = evento.Id ?? string.Empty;
        }

        return !string.IsNullOrWhiteSpace(id)
            ? id.Trim()
            : Convert.ToHexString(SHA256.HashData(cuerpo)).ToLowerInvariant();
    }

    /// <summary>
    /// Procesa el evento en segundo plano con un scope propio, sin reutilizar los servicios
    /// del request. El resultado marca el evento en la cola como procesado o fallido.
    /// </summary>
    private static void ProcesarEnBackground(IServiceProvider services, string alias, string eventoId, ZernioWebhookEventoDTO evento)
    {
        // The root provider is captured instead of the request services, because the request scope
        // is disposed once the 200 is sent.
        Task.Run(async () =>
        {
            var cola = services.GetRequiredService<IZernioEventosStore>();
            try
            {
                using var scope = services.CreateScope();

                var service = scope.ServiceProvider.GetRequiredService<IZernioInboxService>();
                var procesado = await service.ProcesarEventoAsync(alias, evento);

                // When the service returns false without throwing, the event is marked neither
                // processed nor failed and stays as stored.
                if (procesado)
                {
                    cola.MarcarProcesado(alias, eventoId);
                }
            }
            catch (Exception ex)
            {
                // Marking it failed leaves it in the store for a later retry, as the log message
                // says.
                cola.MarcarFallido(alias, eventoId);
                MyLogger.logger.Error(ex, "[Zernio-Webhook] Error al procesar el mensaje {MensajeId} de la conversación {Conversacion}; queda para reintentar", evento.Message?.Id, evento.Message?.ConversationId);
            }
        });
    }

    /// <summary>Deja en el historial una línea por cada mensaje entrante y de cada falla, con el canal de donde vino.</summary>
    private static void AnotarEnLogs(IServiceProvider services, string alias, ZernioWebhookEventoDTO evento)
    {
        var mensaje = evento.Message;

        if (mensaje == null)
        {
            return;
        }

        var eventos = services.GetRequiredService<EventosEnLogs>();

        // An empty platform is reported as WhatsApp, so older payloads without the field still get
        // a readable channel name.
        var canal = string.IsNullOrWhiteSpace(mensaje.Platform) || mensaje.Platform.Equals("whatsapp", StringComparison.OrdinalIgnoreCase)
            ? "WhatsApp"
            : mensaje.Platform.Trim();

        var quien = string.Join(" ", new[]
        {
            mensaje.Sender?.Name ?? evento.Conversation?.ParticipantName,
            mensaje.Sender?.PhoneNumber is { } telefono ? $"({telefono})" : null
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // Safe to dereference here only because RecibirAsync returns early when Event is null.
        var tipo = evento.Event!.Trim().ToLowerInvariant();

        if (tipo == "message.received")
        {
            if (!eventos.Escuchan(alias, "WAMENSAJE"))
            {
                return;  // nadie pidió "Mensaje entrante"
            }

            // Attachments is read without a null check, so it must always be non-null on the
            // message DTO.
            var texto = string.IsNullOrWhiteSpace(mensaje.Text)
                ? (mensaje.Attachments.Count > 0 ? "(un adjunto)" : "(sin texto)")
                : mensaje.Text.Trim();

            // Text over 2000 characters is cut to 2000 and gets "...", keeping each log line
            // bounded.
            eventos.AnotarDelSistema(alias, "WAMENSAJE",
                $"Entró un mensaje de {canal} de {(quien.Length > 0 ? quien : "un contacto")}: «{(texto.Length <= 2000 ? texto : texto[..2000] + "...")}».{(mensaje.Attachments.Count > 0 ? $" Trae {mensaje.Attachments.Count} adjunto(s)." : string.Empty)} Conversación {mensaje.ConversationId}.",
                pktext: mensaje.Sender?.PhoneNumber ?? canal);

            return;
        }

        // Failures are always written, with no Escuchan check, unlike incoming messages.
        if (tipo == "message.failed")
        {
            var motivo = evento.Error?.Explanation
                ?? evento.Error?.Message
                ?? evento.Error?.Title
                ?? "sin detalle";

            eventos.AnotarDelSistema(alias, "WAFALLA",
                $"No llegó un mensaje de {canal}{(quien.Length > 0 ? " a " + quien : string.Empty)}: {motivo}. Conversación {mensaje.ConversationId}.",
                pktext: mensaje.Sender?.PhoneNumber ?? "rebotado");
        }
    }

    /// <summary>
    /// Avisa en segundo plano que el canal se desconectó: en la bandeja de WhatsApp y por push
    /// a los agentes.
    /// </summary>
    private static void AvisarDesconexion(IServiceProvider services, string alias)
    {
        Task.Run(async () =>
        {
            try
            {
                using var scope = services.CreateScope();
                var bandeja = scope.ServiceProvider.GetRequiredService<IBandejaWhatsAppService>();

                // The inbox notice goes first, so if the push call throws, agents looking at the
                // inbox have still been told.
                bandeja.AvisarEstadoDelCanal(alias);

                await scope.ServiceProvider.GetRequiredService<ICrmWebPushService>().NotificarAgentesAsync(
                    alias,
                    "WhatsApp desconectado",
                    "El número del CRM se desconectó en Zernio: no entran ni salen mensajes hasta reconectarlo.",
                    "/crm/chat",
                    tag: "crm-canal-desconectado");
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[Zernio-Webhook] No se pudo avisar la desconexión del canal");
            }
        });
    }
}
