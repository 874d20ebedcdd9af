using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.WhatsApp;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.SabioIA.Services.Empresas;
using SabioAPI.Services.WhatsApp;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Persistence;
using RalbeTia.Sdk.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>
/// El canal WhatsApp de Selrovik: la misma persona, el mismo catálogo y las mismas tablas que el chat del
/// portal; lo único que cambia es el canal de entrada (el webhook de Zernio) y el de salida, que pasa por
/// la conexión de la empresa.
/// </summary>
public sealed partial class SelrovikWhatsAppService
{
    // El número de la propia conexión se recuerda 10 min.
    private static readonly TimeSpan VidaNumero = TimeSpan.FromMinutes(10);

    // Una pregunta sin respuesta nunca tiene que trabar la conversación.
    private static readonly TimeSpan VidaEleccion = TimeSpan.FromSeconds(40);

    // Ventana del "deshacer" tras una propuesta de evento por WhatsApp.
    private static readonly TimeSpan VidaDeshacer = TimeSpan.FromHours(2);

    // Acota cuánto puede ocupar la cola del chat un turno trabado: pasada la espera, el chat se libera.
    private static readonly TimeSpan EsperaMaximaTurno = TimeSpan.FromMinutes(30);

    // Un adjunto mandado sin texto se guarda y pasa junto con el siguiente mensaje de texto del mismo chat.
    private static readonly TimeSpan VidaSueltos = TimeSpan.FromMinutes(15);

    // El aviso es del día: el "hecho"/"1 hora" escrito a mano vale contra avisos de las últimas 12 horas.
    private static readonly TimeSpan VidaRespuestaAviso = TimeSpan.FromHours(12);

    private readonly IServiceScopeFactory _scopes;
    private readonly SelrovikWhatsAppVinculos _vinculos;
    private readonly RalbeTiaRunStore _runs;
    private readonly RalbeTiaSessionStore _sesiones;
    private readonly IEleccionPendiente _eleccionPendiente;
    private readonly IAgentTurnMetricsStore _metricas;
    private readonly Microsoft.Extensions.Options.IOptions<RalbeTiaOptions> _opciones;
    private readonly SabioAPI.Services.ISabioDbContextFactory _dbFactory;
    private readonly SabioAPI.SabioIA.Services.Empresas.IaEmpresaConfig _iaEmpresas;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuracion;
    private readonly SabioAPI.RalbeTia.Consumo.CupoIa _cupo;
    private readonly ISelrovikWhatsAppAvisos _avisos;

    // Un turno por chat a la vez.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _colas =
        new(StringComparer.Ordinal);

    // La pregunta abierta de cada chat: mientras esté vigente, el próximo mensaje es la respuesta. Es
    // estado transitorio entre dos mensajes del humano, en memoria.
    private readonly ConcurrentDictionary<string, EleccionAbierta> _elecciones =
        new(StringComparer.Ordinal);

    // La última tarjeta de propuesta de evento mandada por chat: un "deshacer" contra ella resuelve en
    // Cancelar de la propuesta, sin LLM. En memoria: es un gesto de minutos, como la elección abierta.
    private readonly ConcurrentDictionary<string, (string Id, DateTime Cuando)> _ultimaTarjeta =
        new(StringComparer.Ordinal);

    // Adjuntos sueltos esperando su texto (una clave por chat): el adjunto pelado se guarda y viaja con la
    // frase que lo explique.
    private readonly ConcurrentDictionary<string, (List<AgentAttachment> Adjuntos, DateTime Cuando)> _sueltos =
        new(StringComparer.Ordinal);

    // El número de cada conexión, recordado VidaNumero.
    private readonly ConcurrentDictionary<string, (string Numero, DateTime Vence)> _numeroCanal =
        new(StringComparer.OrdinalIgnoreCase);

    private const int MaxSueltos = 5;

    // Lo que se cita de un mensaje viejo: le basta para ubicar a qué se refiere.
    private const int MaxCitado = 1500;

    public SelrovikWhatsAppService(
        IServiceScopeFactory scopes,
        SelrovikWhatsAppVinculos vinculos,
        RalbeTiaRunStore runs,
        RalbeTiaSessionStore sesiones,
        IEleccionPendiente elecciones,
        IAgentTurnMetricsStore metricas,
        Microsoft.Extensions.Options.IOptions<RalbeTiaOptions> opciones,
        SabioAPI.Services.ISabioDbContextFactory dbFactory,
        SabioAPI.SabioIA.Services.Empresas.IaEmpresaConfig iaEmpresas,
        Microsoft.Extensions.Configuration.IConfiguration configuracion,
        SabioAPI.RalbeTia.Consumo.CupoIa cupo,
        ISelrovikWhatsAppAvisos avisos)
    {
        _scopes = scopes;
        _vinculos = vinculos;
        _runs = runs;
        _sesiones = sesiones;
        _eleccionPendiente = elecciones;
        _metricas = metricas;
        _opciones = opciones;
        _dbFactory = dbFactory;
        _iaEmpresas = iaEmpresas;
        _configuracion = configuracion;
        _cupo = cupo;
        _avisos = avisos;
    }

    /// <summary>
    /// Atiende un evento del webhook de Zernio y devuelve si lo tomó. El eco de lo saliente se toma si el
    /// chat está vinculado; un chat sin vínculo solo se atiende con "vincular &lt;código&gt;"; lo demás se
    /// procesa en segundo plano.
    /// </summary>
    public bool Atender(string alias, ZernioWebhookEventoDTO evento)
    {
        var mensaje = evento.Message;
        if (mensaje is null || string.IsNullOrWhiteSpace(mensaje.ConversationId)) return false;

        // El teléfono del chat viene en Message.Sender (entrante) o Conversation.ParticipantId (saliente).
        var telefono = mensaje.EsEntrante
            ? mensaje.Sender?.PhoneNumber ?? mensaje.Sender?.Id
            : evento.Conversation?.ParticipantId;
        var vinculo = _vinculos.Buscar(alias, mensaje.ConversationId, telefono);

        // El eco de lo que salió no se responde.
        if (!mensaje.EsEntrante) return vinculo is not null;

        if (vinculo is null)
        {
            // Un chat sin vínculo solo se atiende si se identifica: "vincular 123456" con el código que
            // muestra el portal, y a partir de ahí ese chat habla como ese usuario.
            var codigo = CodigoVincular(mensaje.Text);
            if (codigo is null) return false;
            // Fire-and-forget: VincularAsync catches and logs its own exceptions, since nobody
            // awaits this task.
            _ = Task.Run(() => VincularAsync(alias, mensaje.ConversationId, telefono, codigo, mensaje.Sender?.Name));
            return true;
        }

        // El chat se mudó de conversación de Zernio: la salida tiene que irse por la conversación actual.
        if (!string.Equals(vinculo.Conversacion, mensaje.ConversationId, StringComparison.Ordinal))
            vinculo = _vinculos.Vincular(alias, vinculo.Usuario, telefono ?? vinculo.Telefono, mensaje.ConversationId);

        _vinculos.AnotarEntrante(alias, vinculo.Usuario);

        // Al proceso en fondo todo, para no comerse el callback del webhook.
        _ = Task.Run(() => ProcesarAsync(alias, vinculo, mensaje));
        return true;
    }

    /// <summary>
    /// El número de la propia conexión de la empresa, normalizado. Se recuerda en memoria VidaNumero.
    /// </summary>
    public async Task<string?> NumeroCanalAsync(string alias, CancellationToken ct)
    {
        // The cache is per alias and case-insensitive; an expired entry is refetched, not removed.
        if (_numeroCanal.TryGetValue(alias, out var recordado) && recordado.Vence > DateTime.UtcNow)
            return recordado.Numero;
        using var scope = _scopes.CreateScope();
        var conexion = await scope.ServiceProvider.GetRequiredService<IZernioApiClient>().ParaAlias(alias)
            .ObtenerConexionAsync(ct);
        var numero = TelefonoWhatsApp.Normalizar(conexion.Numero);
        // La conexión desconocida o sin autenticar no se recuerda: la próxima puede estar ya lista.
        if (numero is not null) _numeroCanal[alias] = (numero, DateTime.UtcNow + VidaNumero);
        return numero;
    }

    private static string? CodigoVincular(string? texto)
    {
        var c = MensajeVincular().Match(texto ?? string.Empty);
        return c.Success ? c.Groups[1].Value : null;
    }

    /// <summary>
    /// Canjea el código del portal y, si el usuario existe y está habilitado, deja el chat vinculado, anota
    /// el número para los avisos de la agenda y le avisa que ya puede escribir o mandar audio.
    /// </summary>
    private async Task VincularAsync(string alias, string chat, string? telefono, string codigo, string? nombreWhatsApp)
    {
        try
        {
            // The block check comes before the code is redeemed, so a blocked chat never uses up a
            // code.
            if (_vinculos.Bloqueado(chat)) return;
            var canje = _vinculos.Canjear(alias, codigo, chat);
            if (canje is null)
            {
                await EnviarAsync(alias, chat, telefono, "Ese código no existe o ya venció. Generá uno nuevo desde Selrovik en el portal (botón de WhatsApp).");
                return;
            }

            var usuario = await LeerUsuarioAsync(alias, canje.Value.Item2);
            if (usuario is null)
            {
                await EnviarAsync(alias, chat, telefono, "Tu usuario no está habilitado en el sistema.");
                return;
            }

            _vinculos.Vincular(alias, usuario.Numero, telefono, chat);

            // Vincular ya es una entrante: el código lo escribió el usuario.
            _vinculos.AnotarEntrante(alias, usuario.Numero);

            // Anota el número para que la agenda pueda avisarle por este canal.
            using (var scopeAviso = _scopes.CreateScope())
            {
                await SabioAPI.Services.Agenda.AgendaServidores.AnotarWhatsAppAsync(
                    scopeAviso.ServiceProvider.GetRequiredService<SabioAPI.Services.ISabioDbContextFactory>(),
                    alias, usuario.Numero, CancellationToken.None);
            }

            var nombre = PrimerNombre(usuario.Nombre) ?? PrimerNombre(nombreWhatsApp);
            var prefijo = nombre is null ? string.Empty : $", {nombre}";
            await EnviarAsync(alias, chat, telefono, $"Listo{prefijo}: este WhatsApp quedó vinculado a tu usuario. Soy Selrovik.\n\nEscribime o mandame un audio, como en el portal. Por ejemplo:\n• ¿Qué tengo hoy?\n• Mañana a las 10 reunión con un cliente, avisame 30 min antes\n• ¿Cuánto se facturó el mes pasado?\n\nLo desvinculás desde Selrovik en el portal.");
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] Falló la vinculación del chat {Chat} (empresa {Alias})", chat, alias);
        }
    }

    private async Task ProcesarAsync(string alias, SelrovikWhatsAppVinculo vinculo, ZernioWebhookMensajeDTO mensaje)
    {
        string chat = vinculo.Conversacion;
        string? telefono = vinculo.Telefono;
        var texto = mensaje.Text?.Trim();
        try
        {
            // La respuesta a una elección abierta no pasa por el agente.
            if (ResponderEleccion(chat, texto)) return;

            // Un mensaje por vez y chat. El SemaphoreSlim nunca se borra del diccionario: un TryRemove al
            // soltar la cola dejaría a otro mensaje del chat entrando con otro objeto en pleno turno.
            var cola = _colas.GetOrAdd(chat, _ => new SemaphoreSlim(1, 1));
            await cola.WaitAsync();
            try
            {
                var usuario = await LeerUsuarioAsync(alias, vinculo.Usuario);
                if (usuario is null)
                {
                    await EnviarAsync(alias, chat, telefono, "Tu usuario no está habilitado en el sistema: no puedo atenderte.");
                    return;
                }

                // Los avisos pendientes salen antes que la respuesta.
                var pendientes = await _avisos.EntregarPendientesAsync(alias, usuario.Numero, CancellationToken.None);

                // "Mandámelo(s)" dicho a mano: lo pendiente ya salió con este mismo turno.
                if (EsPedirLoPendiente(texto) && (pendientes || !string.IsNullOrEmpty(mensaje.Metadata?.QuotedMessageId)))
                {
                    if (!pendientes)
                        await EnviarAsync(alias, chat, telefono,
                            "Ese informe ya te lo mandé (o pasó más de una semana). Si querés uno ahora, pedímelo y te lo armo.");
                    return;
                }

                var contexto = Contexto(alias, usuario);

                // "Deshacer" contra la propuesta de evento de su última tarjeta: nunca va al agente.
                if (EsDeshacer(texto))
                {
                    await DeshacerAsync(alias, chat, telefono, contexto);
                    return;
                }

                // Done/postpone replies are checked before attachments are downloaded, so a
                // matching text never reaches the model.
                if (await ResponderAvisoAsync(alias, usuario.Numero, chat, telefono, texto, mensaje.Metadata?.QuotedMessageId, contexto))
                    return;

                // El adjunto solo (la foto sin frase) queda guardado para la próxima frase del chat, y la frase
                // lleva consigo los adjuntos que quedaron esperando.
                var adjuntos = ConSueltos(chat, texto, await AdjuntosAsync(alias, mensaje));

                var pregunta = !string.IsNullOrWhiteSpace(texto)
                    ? texto
                    : adjuntos.Any(a => a.Kind == AgentAttachmentKind.Voice)
                        ? "(Te mandé una nota de voz: hacé lo que dice.)"
                        : adjuntos.Count > 0 ? "(Te mandé un adjunto.)" : null;
                if (pregunta is null)
                {
                    await EnviarAsync(alias, chat, telefono, "No pude leer ese mensaje. Mandámelo escrito o como audio.");
                    return;
                }

                // Respondiendo a un mensaje viejo: lo que el chat sabe de ese id entra en la pregunta.
                var citado = await TextoCitadoAsync(alias, chat, mensaje.Metadata?.QuotedMessageId);
                // The quoted text is added ahead of the question and is only sent to the model,
                // never shown back in the chat.
                if (citado is not null)
                    pregunta = $"(Le contesto a este mensaje que me llegó por acá: «{citado}»)\n\n{pregunta}";

                await TurnoAsync(alias, usuario, chat, telefono, pregunta, adjuntos, contexto);
            }
            finally
            {
                cola.Release();
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] Falló el mensaje del chat {Chat} (empresa {Alias})", chat, alias);
            await EnviarAsync(alias, chat, telefono, "Se me cortó algo de este lado. Probá de nuevo en un rato.");
        }
    }

    private async Task TurnoAsync(string alias, UsuarioWhatsApp usuario, string chat, string? telefono, string pregunta,
        IReadOnlyList<AgentAttachment> adjuntos, DefaultHttpContext contexto)
    {
        var cfg = _iaEmpresas.Agents(alias, _opciones.Value);
        if (!cfg.Enabled || !cfg.HasConfiguredApiKey())
        {
            await EnviarAsync(alias, chat, telefono, "Selrovik no está habilitado en este servidor.");
            return;
        }

        // El tope de pedidos corriendo mira todos los canales juntos.
        if (_runs.LlegoAlTope(alias, usuario.Login))
        {
            await EnviarAsync(alias, chat, telefono, "Tenés varios pedidos corriendo (acá o en el portal). Esperá a que termine alguno.");
            return;
        }

        // El principal del turno: la empresa del vínculo, con EsRoot leído en cada mensaje.
        var principal = new AgentPrincipal(alias, usuario.Login, "0")
        {
            Alcance = AgentDataScope.Empresa,
            EsRoot = usuario.EsRoot,
            EsEmpresaEquipo = EmpresasConsultaCruzada.Permite(_configuracion, alias)
        };

        var noVaElTurno = await _cupo.MotivoDeCorteAsync(principal, usuario.Numero, CancellationToken.None);
        if (noVaElTurno is not null)
        {
            await EnviarAsync(alias, chat, telefono, noVaElTurno);
            return;
        }

        // The session id depends only on the chat, so history carries across messages and re-links
        // of the same chat.
        var sessionId = $"whatsapp-{chat}";
        var turnId = Guid.NewGuid().ToString("N");
        var duenio = $"{principal.TipoUsuario}:{principal.Usuario}";

        var request = new AgentTurnRequest
        {
            SessionId = sessionId,
            TurnId = turnId,
            Question = pregunta,
            Principal = principal,
            History = _sesiones.GetHistory(alias, duenio, sessionId),
            Attachments = adjuntos
        };

        // El turno avisa al terminar por cualquier rama, y recién ahí la cola del chat se suelta.
        var terminado = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        _runs.Iniciar(alias, usuario.Login, sessionId, turnId, pregunta, contexto,
            [_metricas.CreateSink(sessionId, turnId), new Sink(this, alias, chat, telefono, usuario.Login)],
            async (servicios, emitter, ct) =>
            {
                try
                {
                    servicios.GetRequiredService<AgentTurnAliasScope>().AliasConsulta = principal.AliasDatos;
                    servicios.GetRequiredService<SelrovikCanalTurno>().WhatsApp = true;
                    var resultado = await servicios.GetRequiredService<AgentTurnRunner>().RunAsync(request, emitter, ct);

                    // Solo un turno que respondió entra a la memoria.
                    if (resultado.Success) _sesiones.AppendTurn(alias, duenio, sessionId, resultado.Messages);

                    var texto = resultado.Success
                        ? SelrovikWhatsAppTexto.DeMarkdown(resultado.Answer?.RawText ?? resultado.Answer?.Conclusion)
                        : "No pude terminar: " + (resultado.ErrorMessage ?? "se cortó el pedido") + ".";
                    await EnviarAsync(alias, chat, telefono, string.IsNullOrWhiteSpace(texto) ? "Listo." : texto);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] Falló el turno del chat {Chat} (empresa {Alias})", chat, alias);
                    await EnviarAsync(alias, chat, telefono, "Se me cortó el pedido a la mitad. Probá de nuevo.");
                }
                finally
                {
                    // Set in finally so that success, failure and cancellation all release the
                    // waiting TurnoAsync; TrySetResult tolerates being reached twice.
                    terminado.TrySetResult();
                }
            });

        // Mientras corre el turno el chat no toma otro mensaje; pasada la espera máxima, se libera.
        try
        {
            // The turn is not cancelled on timeout: it keeps running and may still send its reply,
            // but the chat queue is released so the next message can start another turn alongside
            // it.
            await terminado.Task.WaitAsync(EsperaMaximaTurno);
        }
        catch (TimeoutException)
        {
            MyLogger.logger.Warning("[Selrovik-WhatsApp] El turno {TurnId} del chat {Chat} no cerró en {Minutos} min: se libera el chat", turnId, chat, EsperaMaximaTurno.TotalMinutes);
        }
    }

    /// <summary>
    /// Baja el primer adjunto del mensaje y lo pasa al modelo si es de un tipo que entiende; si no, ninguno.
    /// No se baja nada mientras la multimodalidad esté apagada.
    /// </summary>
    private async Task<IReadOnlyList<AgentAttachment>> AdjuntosAsync(string alias, ZernioWebhookMensajeDTO mensaje)
    {
        // Solo el primero por mensaje: si llega más de uno, el resto se descarta.
        var adjunto = mensaje.Attachments.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.Url));
        if (adjunto is null || !_opciones.Value.Multimodal.Habilitado)
            return Array.Empty<AgentAttachment>();

        using var scope = _scopes.CreateScope();
        var zernio = scope.ServiceProvider.GetRequiredService<IZernioApiClient>().ParaAlias(alias);
        var descargado = await zernio.DescargarMediaAsync(adjunto.Url);

        // A failed or empty download counts as no attachment; the message then goes on as text
        // only.
        if (descargado is null || descargado.Contenido.Length == 0)
            return Array.Empty<AgentAttachment>();

        var nombre = descargado.NombreArchivo ?? adjunto.Filename ?? NombrePorTipo(adjunto.Type, descargado.MimeType);
        var tipo = RalbeTiaAttachmentInterpreter.Clasificar(descargado.MimeType, nombre);
        // Un tipo que el modelo no entiende no se manda.
        if (tipo is null) return Array.Empty<AgentAttachment>();
        return new[] { new AgentAttachment(tipo.Value, nombre, descargado.MimeType, Convert.ToBase64String(descargado.Contenido)) };
    }

    /// <summary>
    /// Un adjunto que llega sin texto se guarda (los últimos MaxSueltos) y espera al próximo mensaje del chat;
    /// un mensaje sin adjuntos propios lleva consigo los que quedaron esperando, si no vencieron.
    /// </summary>
    private List<AgentAttachment> ConSueltos(string chat, string? texto, IReadOnlyList<AgentAttachment> adjuntos)
    {
        // Las notas de voz no esperan: se entienden solas.
        var propios = adjuntos.Where(a => a.Kind != AgentAttachmentKind.Voice).ToList();
        // Stored only when the message has no text and every attachment is non-voice; a voice note
        // in the same message sends everything straight on. Example: three stored photos plus
        // three new ones keep only the last five.
        if (string.IsNullOrWhiteSpace(texto) && propios.Count > 0 && propios.Count == adjuntos.Count)
        {
            var previos = _sueltos.TryGetValue(chat, out var espera) && DateTime.UtcNow - espera.Cuando < VidaSueltos
                ? espera.Adjuntos
                : new List<AgentAttachment>();
            // The timestamp is reset on every new loose attachment, so the fifteen-minute window
            // counts from the latest one, not the first.
            _sueltos[chat] = (previos.Concat(propios).TakeLast(MaxSueltos).ToList(), DateTime.UtcNow);
            // The loose attachment still goes on in this same turn; the prompt becomes "(Te mandé
            // un adjunto.)".
            return adjuntos.ToList();
        }
        // A message with its own non-voice attachments leaves the waiting ones in place for a
        // later text. Otherwise TryRemove takes them out even when they have expired, so stale
        // attachments are dropped, not kept.
        if (propios.Count > 0 || !_sueltos.TryRemove(chat, out var previo) || DateTime.UtcNow - previo.Cuando >= VidaSueltos)
            return adjuntos.ToList();
        // Waiting attachments go first, ahead of any voice note in this message.
        return previo.Adjuntos.Concat(adjuntos).ToList();
    }

    private static string NombrePorTipo(string? tipo, string? mime)
    {
        var parte = (mime ?? string.Empty).Split('/').LastOrDefault()?.Split(';').FirstOrDefault()?.Trim();
        return $"{(tipo ?? "adjunto").ToLowerInvariant()}.{(string.IsNullOrEmpty(parte) ? "bin" : parte)}";
    }

    /// <summary>
    /// El texto del mensaje citado, buscado entre los últimos mensajes del chat en Zernio.
    /// </summary>
    private async Task<string?> TextoCitadoAsync(string alias, string chat, string? citadoId)
    {
        if (string.IsNullOrWhiteSpace(citadoId)) return null;
        try
        {
            using var scope = _scopes.CreateScope();
            var zernio = scope.ServiceProvider.GetRequiredService<IZernioApiClient>().ParaAlias(alias);
            var bitacora = await zernio.ListarMensajesAsync(chat, 50);
            var texto = bitacora.FirstOrDefault(m => string.Equals(m.Id, citadoId, StringComparison.Ordinal))?.Message?.Trim();
            // The cut keeps MaxCitado - 1 characters plus the ellipsis, so the quote never goes
            // past 1500 characters. Only the last 50 messages of the chat are searched; an older
            // quoted id yields no quote.
            return string.IsNullOrEmpty(texto) ? null
                : texto.Length <= MaxCitado ? texto : texto[..(MaxCitado - 1)] + "…";
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "[Selrovik-WhatsApp] No se pudo leer el mensaje citado {Citado} del chat {Chat}", citadoId, chat);
            return null;
        }
    }

    /// <summary>¿El mensaje pide "mandámelos/dale" lo pendiente?</summary>
    private static bool EsPedirLoPendiente(string? texto) =>
        texto is not null && Regex.IsMatch(texto.Trim(), @"^(mand[aá]melos?|mand[aá]lo|pas[aá]melo|dale)[.!]*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static bool EsDeshacer(string? texto) => texto is not null && MensajeDeshacer().IsMatch(texto);

    /// <summary>
    /// "deshacé/deshacelo" contra su última tarjeta de propuesta mandada por chat: Cancelar de la propuesta.
    /// Sin tarjeta reciente no mueve nada y no va al agente.
    /// </summary>
    private async Task DeshacerAsync(string alias, string chat, string? telefono, DefaultHttpContext contexto)
    {
        // An older card past VidaDeshacer is not removed here; it is just ignored.
        if (!_ultimaTarjeta.TryGetValue(chat, out var ultima) || DateTime.UtcNow - ultima.Cuando > VidaDeshacer)
        {
            await EnviarAsync(alias, chat, telefono, "No tengo nada reciente de la agenda para deshacer.");
            return;
        }

        using var scope = _scopes.CreateScope();
        // Fuera de la ruta HTTP el IHttpContextAccessor da null: se pone el contexto del usuario.
        contexto.RequestServices = scope.ServiceProvider;
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = contexto;
        var agenda = scope.ServiceProvider.GetRequiredService<AgendaSelrovikService>();
        var tarjeta = await agenda.TarjetaAccionAsync(ultima.Id, new AgendaSelrovikAccionRequestDTO { Accion = AgendaSelrovikAccion.Deshacer });
        // The card is forgotten only when the cancel succeeded, so a failed undo can be tried
        // again.
        if (tarjeta.Success) _ultimaTarjeta.TryRemove(chat, out _);
        await EnviarAsync(alias, chat, telefono,
            !tarjeta.Success ? tarjeta.Error?.Detail ?? "No se pudo deshacer."
            : tarjeta.Mensaje ?? "Listo, lo deshice.");
    }

    /// <summary>
    /// "Hecho"/"1 hora" escritos a mano contra el aviso citado o el último del chat: el mismo ida y vuelta
    /// que la opción del portal, y sin LLM.
    /// </summary>
    private async Task<bool> ResponderAvisoAsync(string alias, short usuario, string chat, string? telefono, string? texto, string? citado, DefaultHttpContext contexto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return false;
        var hecho = MensajeHecho().IsMatch(texto);
        if (!hecho && !MensajeUnaHora().IsMatch(texto)) return false;

        // El aviso es el citado, si lo hay; si no, el último del chat dentro de la ventana.
        var numero = _vinculos.AvisoDe(alias, usuario, citado, VidaRespuestaAviso);
        if (numero is null)
        {
            // Citó algo que no es un aviso suyo: que se entere y lo cambie desde la agenda.
            if (string.IsNullOrEmpty(citado)) return false;
            await EnviarAsync(alias, chat, telefono,
                "Ese aviso ya no lo tengo a mano (ya lo contestaste o pasó más de una semana). Lo cambiás desde la Agenda del portal.");
            return true;
        }

        using var scope = _scopes.CreateScope();
        // Igual que en el deshacer: fuera de la ruta HTTP se pone el contexto del usuario del chat.
        contexto.RequestServices = scope.ServiceProvider;
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = contexto;
        var agenda = scope.ServiceProvider.GetRequiredService<IAgendaService>();

        // Una hora desde ahora (hora argentina), con los segundos a cero.
        var ahora = CubosService.AhoraArgentina(DateTime.UtcNow);
        // Seconds are zeroed before adding the hour. Example: 14:37:52 in Argentina gives
        // 15:37:00, shown as "15:37".
        var hasta = new DateTime(ahora.Year, ahora.Month, ahora.Day, ahora.Hour, ahora.Minute, 0).AddHours(1);
        var respuesta = await agenda.AccionAsync(numero.Value, hecho
            ? new AgendaAccionRequestDTO { Accion = AgendaAccion.Hecho }
            : new AgendaAccionRequestDTO { Accion = AgendaAccion.Posponer, Hasta = hasta });
        if (!respuesta.Success)
        {
            await EnviarAsync(alias, chat, telefono, respuesta.Error?.Detail ?? "No pude cambiar el evento. Probá desde la Agenda del portal.");
            return true;
        }

        // Forgotten only after a successful action, so a failed one can be retried against the
        // same reminder.
        _vinculos.OlvidarAviso(alias, usuario, numero.Value);

        var titulo = respuesta.Item?.Titulo;
        var evento = titulo is { Length: > 0 } ? $"«{titulo}»" : "el evento";
        await EnviarAsync(alias, chat, telefono, hecho
            ? $"Listo: marqué {evento} como hecho."
            : $"Listo: te vuelvo a avisar de {evento} a las {hasta:HH:mm}.");
        return true;
    }

    /// <summary>
    /// Guarda la pregunta abierta del chat y la manda: la más reciente manda.
    /// </summary>
    private void AbrirEleccion(string alias, string chat, string? telefono, string login, Dictionary<string, object> hechos)
    {
        var id = Convert.ToString(hechos.GetValueOrDefault("id"));
        var pregunta = Convert.ToString(hechos.GetValueOrDefault("pregunta")) ?? "Elegí una opción";
        var opciones = LeerOpciones(Convert.ToString(hechos.GetValueOrDefault("opciones")));
        // With no id or no valid option nothing is stored or sent, and any earlier open choice for
        // this chat stays.
        if (string.IsNullOrEmpty(id) || opciones.Count == 0) return;

        var multiple = string.Equals(Convert.ToString(hechos.GetValueOrDefault("multiple")), "true",
            StringComparison.OrdinalIgnoreCase);
        // Overwrites any earlier choice for the chat: only the most recent one can be answered.
        _elecciones[chat] = new EleccionAbierta(id, login, opciones, DateTime.UtcNow + VidaEleccion);

        var sb = new StringBuilder(SelrovikWhatsAppTexto.DeMarkdown(pregunta)).Append('\n');
        for (var i = 0; i < opciones.Count; i++)
        {
            sb.Append('\n').Append(i + 1).Append(") ").Append(opciones[i].Texto);
            if (!string.IsNullOrWhiteSpace(opciones[i].Detalle)) sb.Append(" — ").Append(opciones[i].Detalle);
        }
        sb.Append("\n\n").Append(multiple ? "Respondé con los números (ej.: 1 y 3)." : "Respondé con el número.");
        // Sent without awaiting from inside the event sink; EnviarAsync catches its own errors.
        _ = EnviarAsync(alias, chat, telefono, sb.ToString());
    }

    /// <summary>
    /// ¿El mensaje responde la elección abierta de ese chat? Si sí, entrega las opciones elegidas a la
    /// pregunta pendiente. Vale por número ("1", "1 y 3") o por el texto exacto de una opción.
    /// </summary>
    private bool ResponderEleccion(string chat, string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto) || !_elecciones.TryGetValue(chat, out var abierta)) return false;

        // An expired choice is removed the first time any text arrives after it lapses.
        if (abierta.Vence < DateTime.UtcNow)
        {
            _elecciones.TryRemove(chat, out _);
            return false;
        }

        // Any numbers in the text count. Example: "1 y 3" with four options gives indices 0 and 2;
        // "7" with three options is dropped, and repeats collapse through Distinct.
        var elegidos = Numeros().Matches(texto).Select(m => int.Parse(m.Value) - 1)
            .Where(i => i >= 0 && i < abierta.Opciones.Count)
            .Select(i => abierta.Opciones[i].Id).Distinct().ToList();
        // Matching by exact text is only tried when no valid number was found.
        if (elegidos.Count == 0)
        {
            var exacta = abierta.Opciones.FirstOrDefault(o =>
                string.Equals(o.Texto.Trim(), texto.Trim(), StringComparison.OrdinalIgnoreCase));
            if (exacta is not null) elegidos.Add(exacta.Id);
        }

        // Si quien pregunta ya no está (expiró o reinició el proceso), el mensaje sigue como consulta normal.
        if (elegidos.Count == 0 || !_eleccionPendiente.Responder(abierta.Id, abierta.Login, elegidos))
            return false;

        _elecciones.TryRemove(chat, out _);
        return true;
    }

    /// <summary>Opciones de una elección, del JSON que traen los hechos del evento.</summary>
    private static List<OpcionEleccion> LeerOpciones(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<OpcionEleccion>();
        try
        {
            return JsonSerializer.Deserialize<List<OpcionEleccion>>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?.Where(o => !string.IsNullOrWhiteSpace(o.Id)).ToList()
                ?? new List<OpcionEleccion>();
        }
        catch (JsonException)
        {
            return new List<OpcionEleccion>();
        }
    }

    /// <summary>
    /// Manda el texto al chat por la conexión de la empresa, partido en trozos, una burbuja por trozo y en
    /// orden; si uno no sale, no sigue.
    /// </summary>
    private async Task EnviarAsync(string alias, string chat, string? telefono, string texto)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var zernio = scope.ServiceProvider.GetRequiredService<IZernioApiClient>().ParaAlias(alias);
            foreach (var parte in SelrovikWhatsAppTexto.Partir(texto))
            {
                var resultado = await zernio.EnviarTextoAsync(chat, telefono, parte, null, null, CancellationToken.None);
                // On the first failed part it stops, so the user never gets a later part without
                // the ones before it.
                if (!resultado.Ok)
                {
                    MyLogger.logger.Warning("[Selrovik-WhatsApp] No salió la respuesta al chat {Chat}: {Error}", chat, resultado.Error);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[Selrovik-WhatsApp] No se pudo mandar la respuesta al chat {Chat}", chat);
        }
    }

    private async Task<UsuarioWhatsApp?> LeerUsuarioAsync(string alias, short numero)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        // Se lee sin caché en cada mensaje: un cambio de habilitación o de root se toma en el próximo.
        return await db.Usuarios.AsNoTracking()
            .Where(u => u.Numero == numero && (u.Habili == null || u.Habili == false))
            .Select(u => new UsuarioWhatsApp(u.Numero, u.Login, u.Nombre, u.Esroot == true))
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// El contexto HTTP del usuario del chat para los servicios del turno.
    /// </summary>
    private static DefaultHttpContext Contexto(string alias, UsuarioWhatsApp usuario) =>
        SelrovikIdentidad.Contexto(alias, usuario.Login, usuario.Numero, usuario.EsRoot, "SelrovikWhatsApp", null);

    /// <summary>Primera palabra del nombre completo, para el saludo.</summary>
    private static string? PrimerNombre(string? nombre) =>
        nombre?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

    // "vincular 123456": el código de seis dígitos que muestra el portal.
    [GeneratedRegex(@"^\s*vincular\s+(\d{6})\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex MensajeVincular();

    // "deshacer" y sus variantes de WhatsApp: "deshacé", "deshacelo".
    [GeneratedRegex(@"^\s*deshac[eé]r?(lo)?\s*[.!]*\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex MensajeDeshacer();

    /// <summary>
    /// Unbounded digit runs: a number too large for int makes int.Parse throw, which ProcesarAsync
    /// catches and answers with the generic error.
    /// </summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex Numeros();

    // HECHO tacha el evento; "1 hora"/"posponé" lo corren.
    [GeneratedRegex(@"^\s*(hecho|listo|ya\s+est[aá]|ya\s+lo\s+hice|✅|✔\uFE0F?|👍)\s*[.!✅✔\uFE0F👍]*\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex MensajeHecho();

    /// <summary>
    /// Matches only the whole message, so "1 hora" inside a longer sentence goes to the agent.
    /// </summary>
    [GeneratedRegex(@"^\s*((en\s+)?(1|una)\s*h(ora|s)?|posponelo|posponé|despu[eé]s)\s*[.!]*\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex MensajeUnaHora();

    /// <summary>
    /// Lo que el turno de un chat produce para ese mismo chat: las elecciones abiertas y la última tarjeta
    /// de propuesta de evento.
    /// </summary>
    private sealed class Sink : IAgentEventSink
    {
        private readonly SelrovikWhatsAppService servicio;
        private readonly string aliasActual;
        private readonly string chat;
        private readonly string? telefono;
        private readonly string login;

        public Sink(SelrovikWhatsAppService servicio, string alias, string chat, string? telefono, string login)
        {
            this.servicio = servicio;
            aliasActual = alias;
            this.chat = chat;
            this.telefono = telefono;
            this.login = login;
        }

        public ValueTask WriteAsync(AgentEvent agentEvent, CancellationToken cancellationToken)
        {
            // Events without facts are ignored whatever their type.
            if (agentEvent.Facts is not { } facts) return ValueTask.CompletedTask;
            if (agentEvent.Type == AgentEventType.Eleccion)
            {
                servicio.AbrirEleccion(aliasActual, chat, telefono, login, facts);
            }
            else if (agentEvent.Type == AgentEventType.Propuesta && Convert.ToString(facts.GetValueOrDefault("tipo")) == "evento")
            {
                var id = Convert.ToString(facts.GetValueOrDefault("propuesta"));
                if (!string.IsNullOrEmpty(id)) servicio._ultimaTarjeta[chat] = (id, DateTime.UtcNow);
            }
            return ValueTask.CompletedTask;
        }

        public ValueTask CompleteAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
    }

    /// <summary>
    /// El usuario de un chat con vínculo, leído en cada mensaje.
    /// </summary>
    private sealed record UsuarioWhatsApp(short Numero, string Login, string? Nombre, bool EsRoot);

    /// <summary>
    /// La pregunta abierta de un chat. Vence sola: si nadie elige, la próxima frase se atiende como
    /// consulta nueva.
    /// </summary>
    private sealed record EleccionAbierta(string Id, string Login, IReadOnlyList<OpcionEleccion> Opciones, DateTime Vence);

    private sealed record OpcionEleccion(string Id, string Texto, string? Detalle);
}
