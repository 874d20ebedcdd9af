using System.Collections.Concurrent;
using Comunes;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Multimodal;
using SabioAPI.RalbeTia;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.RalbeTia.WhatsAppIA;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.WhatsApp;
using QuataTia.DTOs.WhatsAppIA;

namespace SabioAPI.Services.WhatsAppIA;

/// <summary>
/// Lo que pasa con un evento de Zernio recibido. Separado del endpoint (decide
/// el estado 200/500 y prende el fondo) y del controlador (solo hospeda el
/// agente).
/// </summary>
public sealed class WiaInbox
{
    /// <summary>Zernio reintenta un evento que no llegó a 200: sin esto el mismo
    ///   mensaje se contesta dos veces y el contacto recibe el doble, con los
    ///   gastos (IA, número) también por dos.</summary>
    private static readonly TimeSpan VidaDuplicado = TimeSpan.FromMinutes(15);

    private readonly IWiaConfig _config;
    private readonly WiaZernio _zernio;
    private readonly WiaAgente _agente;
    private readonly WiaCharlas _charlas;
    private readonly IOptions<RalbeTiaOptions> _opciones;

    private readonly ConcurrentDictionary<string, DateTime> _vistos = new(StringComparer.Ordinal);

    public WiaInbox(
        IWiaConfig config,
        WiaZernio zernio,
        WiaAgente agente,
        WiaCharlas charlas,
        IOptions<RalbeTiaOptions> opciones)
    {
        _config = config;
        _zernio = zernio;
        _agente = agente;
        _charlas = charlas;
        _opciones = opciones;
    }

    /// <summary>Devuelve <c>true</c> si el evento quedó resuelto: respondido,
    ///   ignorado a propósito (apagado, fuera de horario, duplicado) o fallido
    ///   durante el turno. Solo <c>false</c> si falta la configuración o la clave
    ///   del alias, para que el fondo del endpoint lo reintente.</summary>
    public async Task<bool> ProcesarAsync(string alias, ZernioWebhookEventoDTO evento, CancellationToken ct)
    {
        // Las confirmaciones y cambios de estado llegan por este mismo evento y no
        // traen mensaje que contestar.
        if (evento.Event is not ("message.received" or "conversation.started"))
        {
            return true;
        }

        var mensaje = evento.Message;
        if (mensaje is null || !mensaje.EsEntrante)
        {
            return true;
        }

        // A missing platform is treated as WhatsApp.
        var platform = mensaje.Platform ?? evento.Account?.Platform ?? "whatsapp";
        if (!string.Equals(platform, "whatsapp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // El perfil y la clave salen de la configuración guardada de este mismo
        // alias: dos universidades no se mezclan ni por accidente.
        var guardada = _config.Leer(alias);
        // The only false result: the caller marks the event failed so it is retried later.
        if (guardada is null || string.IsNullOrWhiteSpace(guardada.ApiKey))
        {
            return false;
        }

        // La cuenta manda sobre el teléfono desde el que escriben: una línea secundaria
        // responde por su propia cuenta.
        var linea = guardada.Lineas.FirstOrDefault(
            l => string.Equals(l.Cuenta, evento.Account?.Cuenta, StringComparison.OrdinalIgnoreCase));
        if (linea is null)
        {
            // Evento de una cuenta de WhatsApp que no es de esta. Reintentar no
            // la va a volver nuestra.
            return true;
        }

        var modo = WiaModos.Normalizar(linea.Modo);
        if (modo == "apagado")
        {
            return true; // tomada por un humano: el asistente calla.
        }

        // In "fuera-horario" the assistant answers only while the policy says closed.
        if (modo == "fuera-horario"
            && WiaHorario.Abierto(_config.Politica(alias, linea.Id), DateTime.Now))
        {
            return true; // abierto con horario: atendió un humano.
        }

        // Este evento concreto se mira una sola vez (MessageId único del mensaje).
        var idMensaje = mensaje.Id ?? mensaje.PlatformMessageId ?? evento.Id ?? Guid.NewGuid().ToString("N");
        var ahora = DateTime.UtcNow;
        if (_vistos.TryGetValue(idMensaje, out var visto) && ahora - visto < VidaDuplicado)
        {
            return true;
        }

        // Marked before the turn runs, so a retry during a failed turn is still dropped as a
        // duplicate.
        _vistos[idMensaje] = ahora;
        // Pruning only removes entries past VidaDuplicado; with over 5000 recent ids the map keeps
        // growing until they age out.
        if (_vistos.Count > 5000)
        {
            // Sin límite el mapa crece mientras el contenedor viva.
            foreach (var viejo in _vistos
                         .Where(v => ahora - v.Value > VidaDuplicado)
                         .Select(v => v.Key)
                         .ToList())
            {
                _vistos.TryRemove(viejo, out _);
            }
        }

        // La conversación es de Zernio: todo vuelve por su API y la clave.
        var conversacion = mensaje.ConversationId ?? evento.Conversation?.Id;
        // Without a conversation or account there is nowhere to reply; retrying would not change
        // that, hence true.
        if (string.IsNullOrWhiteSpace(conversacion) || string.IsNullOrWhiteSpace(linea.Cuenta))
        {
            return true;
        }

        var telefono = TelefonoWhatsApp.Normalizar(mensaje.Sender?.PhoneNumber)
                       ?? TelefonoWhatsApp.Normalizar(mensaje.Sender?.Id)
                       ?? TelefonoWhatsApp.Normalizar(evento.Conversation?.ParticipantId);
        // Con el teléfono, una persona que escribió desde un número sin el + del mismo
        // contacto, vuelve a su ficha: el asistente no lo trata como nuevo. Sin
        // teléfono queda el id del contacto de WhatsApp, o la conversación.
        var contacto = telefono ?? mensaje.Sender?.BusinessScopedUserId ?? conversacion;
        var clave = guardada.ApiKey;

        var candado = _charlas.Candado(alias, linea.Id, contacto);
        // Serialises turns of the same contact so history reads and writes do not interleave.
        await candado.WaitAsync(ct);
        try
        {
            // La charla se avisa primero, la respuesta después — el usuario ve
            // que lo escuchamos, no un chat muerto.
            await _zernio.EscribiendoAsync(clave, conversacion, linea.Cuenta, ct);

            // Lo que llegó encima: una nota de voz o la imagen de una tarjeta.
            var adjuntos = await AdjuntosAsync(clave, mensaje, ct);
            var dicho = (mensaje.Text ?? string.Empty).Trim();
            // Priority: typed text, then a voice note prompt, then a generic file prompt, then the
            // interactive button id.
            var pedido = dicho.Length > 0
                ? dicho
                : adjuntos.Any(a => a.Kind == AgentAttachmentKind.Audio)
                    ? "(Te mandé una nota de voz: respondé lo que dice.)"
                    : adjuntos.Count > 0
                        ? "(Te mandé un archivo.)"
                        : mensaje.Metadata?.InteractiveId ?? string.Empty;
            // Returns inside try, so the finally still releases the semaphore.
            if (pedido.Length == 0)
            {
                return true; // ponen like, emojis o adjuntos sin texto: nada que contestar.
            }

            var charla = _charlas.Historial(alias, linea.Id, contacto);

            var respuesta = await _agente.ResponderAsync(new WiaPedidoTurno(
                Alias: alias,
                Linea: linea,
                Telefono: telefono,
                CuentaPrueba: null,
                Prueba: false,
                Historial: charla,
                Mensaje: pedido,
                Adjuntos: adjuntos,
                Sesion: $"linea-{linea.Id}-{contacto}"), ct);

            // Partir el texto: un solo sendText con varios párrafos llega como
            // bomba a la bandeja del espejo y a WhatsApp.
            if (!string.IsNullOrWhiteSpace(respuesta.Texto))
            {
                foreach (var parte in SelrovikWhatsAppTexto.Partir(respuesta.Texto))
                {
                    var enviado = await _zernio.EnviarTextoAsync(clave, conversacion, linea.Cuenta, parte, ct);
                    if (!enviado.Ok)
                    {
                        MyLogger.logger.Warning(
                            "WhatsApp IA: no salió la respuesta de la línea {Linea} ({Alias}): {Error}",
                            linea.Id, alias, enviado.Error);
                    }
                }
            }

            // Los archivos que el agente decidió mandar van por la misma conversación.
            foreach (var envio in respuesta.Envios)
            {
                var mandado = await _zernio.EnviarArchivoAsync(
                    clave, conversacion, linea.Cuenta, envio.Url, envio.Tipo, envio.Nombre, null, ct);
                if (!mandado.Ok)
                {
                    MyLogger.logger.Warning(
                        "WhatsApp IA: no salió el archivo {Archivo} de la línea {Linea} ({Alias}): {Error}",
                        envio.Nombre, linea.Id, alias, mandado.Error);
                }
            }

            // Lo registrado es lo que se le dijo: si el envío falla igual fue la
            // respuesta del turno, y no contarla dejaría la siguiente sin contexto.
            _charlas.Sumar(alias, linea.Id, contacto, pedido, respuesta.Texto);

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Error(ex,
                "WhatsApp IA: falló el mensaje de la línea {Linea} ({Alias})", linea.Id, alias);
            // No vuelve a entrar: un reintento de Zernio repetiría el turno y el
            // contacto recibiría la misma respuesta dos veces.
            return true;
        }
        finally
        {
            candado.Release();
        }
    }

    /// <summary>El primer adjunto del mensaje, listo para el interprete
    ///   multimodal. Con adjuntos apagados no se baja nada y el mensaje entra
    ///   sin avisos falsos. Una baja que falla cae a lo que diga el texto del
    ///   mensaje; no es razón para no contestar.</summary>
    private async Task<IReadOnlyList<AgentAttachment>> AdjuntosAsync(
        string clave, ZernioWebhookMensajeDTO mensaje, CancellationToken ct)
    {
        // Only the first attachment with a URL is used; the rest are ignored.
        var adjunto = mensaje.Attachments.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.Url));
        if (adjunto is null || !_opciones.Value.Multimodal.Habilitado)
        {
            return [];
        }

        var bajado = await _zernio.DescargarAsync(clave, adjunto.Url!, ct);
        // Null or empty downloads are treated as no attachment, falling back to the text.
        if (bajado is not ({ Length: > 0 } datos, var tipo))
        {
            return [];
        }

        // A provided Filename wins; otherwise the type plus an extension, e.g. "audio" + ".ogg".
        var nombre = adjunto.Filename ?? (adjunto.Type ?? "archivo") + Extension(tipo);
        var kind = RalbeTiaAttachmentInterpreter.Clasificar(tipo, nombre);
        return kind is { } clasificado
            ? [new AgentAttachment(clasificado, nombre, tipo, Convert.ToBase64String(datos))]
            : [];
    }

    /// <summary>La extensión que corresponde al tipo del adjunto, para su nombre
    ///   por defecto.</summary>
    private static string Extension(string tipo) => tipo switch
    {
        "audio/ogg" or "audio/ogg; codecs=opus" => ".ogg",
        "audio/mpeg" => ".mp3",
        "image/jpeg" => ".jpg",
        "image/png" => ".png",
        "image/webp" => ".webp",
        "application/pdf" => ".pdf",
        _ => string.Empty,
    };
}
