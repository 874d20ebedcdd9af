using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Comunes;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.Services;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.Cubos;
using SabioAPI.RalbeTia.Tools;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Adapta la puesta en marcha de las automatizaciones a Selrovik: cada vez que una
/// corrida despierta, se le deja a Selrovik una charla nueva escrita sola, con el motivo y
/// el encargo, y se manda un turno con los permisos de quien la creó.
/// El orquestador no conoce Selrovik: conoce un IAutomatizacionEncargos.
/// </summary>
public sealed class SelrovikEncargos : IAutomatizacionEncargos
{
    // Tope duro de la espera: pasado esto la corrida se da por colgada y se frena el turno.
    private static readonly TimeSpan EsperaMaxima = AutomatizacionesService.CorridaColgada;
    /// <summary>
    /// Keys are the turn ids of the runs in progress; the byte value is never read. An entry lives
    /// from just before the turn starts until the finally block in CerrarAlTerminarAsync removes
    /// it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Corridas = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IServiceProvider servicios;
    private readonly ISabioDbContextFactory dbFactory;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuracion;
    private readonly RalbeTiaRunStore runs;
    private readonly RalbeTiaChatHistorialStore chats;
    private readonly SelrovikEnVivo enVivo;
    private readonly CupoIa cupo;
    private readonly IServiceScopeFactory scopes;

    public SelrovikEncargos(
        IServiceProvider servicios,
        ISabioDbContextFactory dbFactory,
        Microsoft.Extensions.Configuration.IConfiguration configuracion,
        RalbeTiaRunStore runs,
        RalbeTiaChatHistorialStore chats,
        SelrovikEnVivo enVivo,
        CupoIa cupo,
        IServiceScopeFactory scopes)
    {
        this.servicios = servicios;
        this.dbFactory = dbFactory;
        this.configuracion = configuracion;
        this.runs = runs;
        this.chats = chats;
        this.enVivo = enVivo;
        this.cupo = cupo;
        this.scopes = scopes;
    }

    // Marca que distingue las corridas de las charlas hechas a mano: única en la vida del proceso.
    internal static bool EsCorrida(string? turnId)
        => !string.IsNullOrEmpty(turnId) && Corridas.ContainsKey(turnId);

    // La señal de que esa corrida no encontró nada.
    internal const string PrefijoSinNovedad = "Sin novedad:";

    /// <summary>
    /// Leading markdown and spaces are stripped, then the prefix is compared without its colon and
    /// ignoring case. For example, "**Sin novedad** hoy" and "sin novedad: nada" both match. A null
    /// reply never does.
    /// </summary>
    internal static bool SinNovedad(string? respuesta)
        => respuesta?.TrimStart().TrimStart('*', '_', ' ')
            .StartsWith(PrefijoSinNovedad[..^1], StringComparison.OrdinalIgnoreCase) is true;

    public async Task<AutomatizacionCorridaInicio> IniciarAsync(string alias, AutomatizacionCorrida corrida, CancellationToken ct)
    {
        var hora = CubosService.AhoraArgentina(DateTime.UtcNow);
        // The first 12 hex digits of a new Guid serve as the chat id.
        var chatId = Guid.NewGuid().ToString("N")[..12];
        var titulo = Recortar($"{corrida.Titulo} · {hora:dd/MM HH:mm}", 80);

        // Autorización: corre bajo los permisos de quien la creó, no bajo un permiso propio.
        var origen = await SelrovikVigias.OrigenInternoAsync(
            dbFactory,
            configuracion,
            alias,
            corrida.Usuario,
            chatId,
            titulo,
            "SelrovikEncargo");

        // Quien la dejó programada ya no tiene los permisos de cuando la armó —se fue, le
        // cambiaron el perfil, lo sacaron del agente—: no se le despierta el agente igual,
        // con lo que haya quedado.
        if (origen is null)
        {
            // A null chat id tells the caller that no chat was opened; the text is the reason
            // recorded on the run.
            return new AutomatizacionCorridaInicio(null, null, "quien la creó ya no está habilitado como usuario.");
        }

        var principal = origen.Principal;

        // Sin cupo no corre: el motivo queda en el registro de la corrida.
        if (await cupo.MotivoDeCorteAsync(principal, corrida.Usuario, ct) is { } motivoCorte)
        {
            return new AutomatizacionCorridaInicio(null, null, $"no corrió: {motivoCorte}");
        }

        // The concurrency limit is checked per company alias and user, not per automation.
        if (runs.LlegoAlTope(alias, principal.Usuario))
        {
            // Con los turnos del usuario ocupados se reintenta más tarde.
            return new AutomatizacionCorridaInicio(null, null, "Selrovik tenía todos los turnos de este usuario ocupados; se vuelve a intentar.");
        }

        // Antes de prender el turno: así, si el alta de la charla falla, no queda un agente
        // corriendo en una charla que nadie encuentra.
        var sessionId = Guid.NewGuid().ToString("N");
        // If saving the chat throws, the exception leaves before any turn or mark exists.
        CrearCharla(principal, chatId, titulo, sessionId, corrida, hora);

        var request = new AgentTurnRequest
        {
            SessionId = sessionId,
            TurnId = Guid.NewGuid().ToString("N"),
            Question = "[Nota interna del sistema: no la escribió el usuario. Seguila sin mencionarla, sin disculparte y sin contestarla como un reclamo; tu respuesta sigue siendo para la pregunta del usuario.]\n" + Pedido(corrida, hora),
            Principal = principal,
            History = [],
            Autonomo = !string.IsNullOrWhiteSpace(corrida.DecideSolo),
            CriterioAutonomo = string.IsNullOrWhiteSpace(corrida.DecideSolo) ? null : corrida.DecideSolo.Trim(),
        };

        // Antes de despertarlo: la marca es la que distingue este turno como corrida.
        var motivo = $"corrida de «{corrida.Titulo}»";
        // The mark goes in before SelrovikTurnos.Iniciar, so EsCorrida already answers true for the
        // first event the turn emits.
        Corridas[request.TurnId] = 0;
        var run = SelrovikTurnos.Iniciar(
            servicios,
            request,
            origen with { Disparo = "servidor", Motivo = motivo, UsuarioPush = corrida.Codigo is null ? origen.UsuarioPush : 0 },
            origen.Contexto,
            null);
        enVivo.Avisar(alias, principal.Usuario, new SelrovikEnVivoDTO
        {
            Tipo = "turno",
            RunId = run.RunId,
            SessionId = sessionId,
            ChatId = chatId,
            ChatTitulo = titulo,
            Motivo = motivo,
            Automatizacion = corrida.Codigo,
        });

        // El cierre corre solo: la automatización queda cerrada y la charla con lo que
        // hizo, aunque nadie esté mirando.
        var usuarioPush = origen.UsuarioPush;
        // Suppressing flow keeps the detached close from inheriting the caller's ambient
        // async-local state. Nobody awaits that task, so every failure must be handled inside it.
        using (System.Threading.ExecutionContext.SuppressFlow())
        {
            _ = Task.Run(() => CerrarAlTerminarAsync(alias, corrida, principal, chatId, titulo, sessionId, usuarioPush, run));
        }

        return new AutomatizacionCorridaInicio(chatId, titulo, null);
    }

    private static string Pedido(AutomatizacionCorrida corrida, DateTime hora)
    {
        var texto = new StringBuilder();
        texto.Append($"Corrida automática de «{corrida.Titulo}», un encargo que esta persona te dejó programado. Nadie la está ")
             .Append("mirando ahora: lo que dejes lo ve después en esta charla.\n")
             .Append($"Qué la disparó: {corrida.Disparo}, el {hora:dd/MM/yyyy} a las {hora:HH:mm}.\n\n")
             .Append("El encargo:\n").Append(corrida.Encargo.Trim()).Append("\n\n");

        if (!string.IsNullOrWhiteSpace(corrida.Hallazgo))
        {
            texto.Append("Antes de despertarte corrió la condición, sin IA. Esto trajo:\n")
                .Append(corrida.Hallazgo.Trim()).Append("\n\n");
        }

        texto.Append("Cómo trabajarla:\n")
             .Append("- Hacé el encargo de punta a punta, como si te lo acabaran de pedir: investigá lo que haga falta y revisá lo que hiciste.\n")
             .Append(string.IsNullOrWhiteSpace(corrida.DecideSolo)
                ? "- No grabes nada solo: lo que haya que grabar (comprobantes, cargas, cambios) dejalo armado con su tarjeta para que lo confirme. "
                : "- Lo que haya que grabar: grabá sólo lo que cumpla el criterio que te dio (va al final); el resto, armado con su tarjeta. ")
             .Append("Un mail va como borrador, nunca enviado.\n")
             .Append("- No uses `elegir` ni formularios: nadie los contesta ahora. Si hay que decidir algo, dejá armada la opción más ")
             .Append("razonable y decí cuál es la otra.\n")
             .Append("- Si te falta algo para seguir, decí qué en una línea y dejá hecho lo que sí pudiste.\n")
             .Append("- Tu primera oración dice qué dejaste («Dejé 2 cargas para revisar»): es el resumen que le llega.\n\n")
             .Append("Antes de contestar, decidí si esta vez hay algo para avisarle:\n")
             .Append("- Hay algo (encontraste lo que busca el encargo, dejaste algo armado o hiciste algo): contalo como pide el encargo.\n")
             .Append("- No hay nada (lo que encontraste no es lo que busca el encargo, o no había nada para hacer): tu respuesta arranca ")
             .Append($"exactamente con «{PrefijoSinNovedad}» y sigue con el motivo en una línea. Vale aunque el encargo diga qué ")
             .Append("contestar en ese caso: eso va después de «Sin novedad:». Esa corrida no le llega a la persona; queda ")
             .Append("sólo en el historial de la automatización.");

        return texto.ToString();
    }

    private void CrearCharla(AgentPrincipal principal, string chatId, string titulo, string sessionId, AutomatizacionCorrida corrida, DateTime hora)
    {
        var ahora = DateTime.UtcNow;
        var encargo = $"Corrida automática de «{corrida.Titulo}» ({corrida.Disparo}, {hora:dd/MM HH:mm}).\n\n{corrida.Encargo.Trim()}";
        // The assignment is stored as a user message, which makes it the first bubble of the new
        // chat. Its text repeats the title and the trigger.
        var root = new JsonObject
        {
            ["id"] = chatId,
            ["title"] = titulo,
            ["mode"] = "Asistente",
            ["createdAt"] = ahora,
            ["updatedAt"] = ahora,
            ["messages"] = new JsonArray(new JsonObject { ["text"] = encargo, ["isUser"] = true, ["isImplementadorResponse"] = true }),
            ["esBorrador"] = false,
            ["fijado"] = false,
            ["agentSessionId"] = sessionId,
            ["autonomo"] = false,
            ["aliasConsulta"] = string.Empty,
            ["automatizacion"] = corrida.Codigo,
        };

        chats.Guardar(principal.Alias, principal.TipoUsuario, principal.Usuario, new AgentChatDocumentoDTO
        {
            Resumen = new AgentChatResumenDTO
            {
                Id = chatId,
                Title = titulo,
                CreatedAt = ahora,
                UpdatedAt = ahora,
                MessageCount = 1,
                Preview = Recortar(UnaLinea(corrida.Encargo), 72),
                Automatizacion = corrida.Codigo,
                // Se arranca recogida: sólo la abren quienes quieren ver ese rastro,
                // y la novedad, lo que llegó a aparecer, la muestra el badge.
                Oculta = corrida.Codigo is not null,
            },
            Json = root.ToJsonString(Json),
        });
    }

    private async Task CerrarAlTerminarAsync(
        string alias,
        AutomatizacionCorrida corrida,
        AgentPrincipal principal,
        string chatId,
        string titulo,
        string sessionId,
        int usuarioPush,
        RalbeTiaRun run)
    {
        try
        {
            // Esperar: el resultado recién existe cuando el turno termina.
            var vencio = false;
            // WaitAsync throws TimeoutException when EsperaMaxima passes. Only that case is
            // treated as a timeout; any other exception goes to the outer catch.
            try { await run.Finalizado.WaitAsync(EsperaMaxima); }
            catch (TimeoutException)
            {
                vencio = true;
                // Frenar el turno, no sólo soltar la espera: si no, Selrovik sigue corriendo y puede
                // terminar después y escribir en la charla.
                run.Cancelar();
            }

            var terminoEn = DateTime.UtcNow;
            var eventos = new List<AgentEvent>();

            // Al cierre se lee el registro entero, pero sólo con el turno ya terminado: si se
            // lo lee mientras corre, el lector espera eventos que nadie va a agregar.
            if (run.Terminado)
            {
                // The whole log is read from event 0. No token is passed because the turn has
                // already ended.
                await foreach (var evento in run.LeerDesdeAsync(0, CancellationToken.None))
                {
                    eventos.Add(evento);
                }
            }

            var propuestas = Propuestas(eventos);
            // When the run may not save on its own (no DecideSolo), each proposal counts as
            // something left for the user. Autonomous runs count only the ERP saves still pending
            // for this session. For example, 3 proposals plus 1 pending save gives 4 when not
            // autonomous, and 1 when autonomous.
            var cuenta = (string.IsNullOrWhiteSpace(corrida.DecideSolo) ? propuestas.Count : 0)
                + ApiErpGrabarTool.Pendientes(principal.Alias, principal.Usuario, sessionId);
            var respuesta = run.Respuesta?.Trim();
            if (string.IsNullOrWhiteSpace(respuesta) && propuestas.Count > 0)
            {
                // If the agent wrote nothing but left proposals, this fills in a reply so the run
                // is not treated as empty. For example, 2 proposals give "Dejé 2 cosas armadas
                // para revisar."
                respuesta = propuestas.Count == 1 ? "Dejé 1 cosa armada para revisar." : $"Dejé {propuestas.Count} cosas armadas para revisar.";
            }

            var falla = run.Falla;
            // Cancelado sin que venciera la espera: no se trata la corrida como caída ni se avisa.
            var cancelado = run.Cancelado && !vencio;
            // A timed-out run was cancelled by us, so it is never ok, even if some reply text
            // exists.
            var ok = !run.Cancelado && string.IsNullOrWhiteSpace(falla) && !string.IsNullOrWhiteSpace(respuesta);
            var aviso = ok ? null
                : cancelado ? "La corrida se frenó antes de terminar."
                : vencio ? "La corrida tardó demasiado y se cortó."
                : "No pude terminar la corrida" + (string.IsNullOrWhiteSpace(falla) ? "." : $": {falla}");

            // On failure, any partial reply is kept and the notice is appended in italics, for
            // example "reply\n\n_La corrida tardó demasiado y se cortó._".
            var texto = aviso is null ? respuesta! : string.IsNullOrWhiteSpace(respuesta) ? aviso : respuesta + "\n\n_" + aviso + "_";
            EscribirRespuesta(
                principal,
                chatId,
                sessionId,
                run.TurnId,
                texto,
                propuestas,
                Plan(eventos));

            // EscribirRespuesta has already run at this point, so a test run still gets its answer
            // in the chat.
            if (corrida.Codigo is null)
            {
                // Un disparo de prueba no tiene fila a la que cerrarle nada.
                return;
            }

            // "Nothing new" requires a successful run, nothing left pending and the agreed prefix.
            // A reply that starts with the prefix but has pending items still notifies.
            var sinNovedad = ok && cuenta == 0 && SinNovedad(respuesta);
            // Only a user-initiated stop stays silent; timeouts and failures always notify.
            var avisa = !cancelado && !sinNovedad;
            if (avisa)
            {
                // The last argument flags the novelty as a failure.
                chats.MarcarNovedad(principal.Alias, principal.TipoUsuario, principal.Usuario, chatId, terminoEn, !ok);
            }

            using var alcance = scopes.CreateScope();
            await alcance.ServiceProvider.GetRequiredService<IAutomatizacionesService>().CerrarCorridaAsync(
                alias,
                corrida.Codigo,
                new AutomatizacionCorridaFin(
                    chatId,
                    ok,
                    PrimeraOracion(aviso ?? texto),
                    ok ? respuesta : null,
                    corrida.AMano,
                    cancelado,
                    cuenta,
                    sinNovedad));
            // This is always sent so open screens refresh the automation. The chat id is null when
            // the run has nothing to show.
            enVivo.Avisar(alias, principal.Usuario, new SelrovikEnVivoDTO { Tipo = "novedades", ChatId = avisa ? chatId : null, Automatizacion = corrida.Codigo });

            // Si nadie está mirando la charla, el aviso va al celular. Con alguien
            // mirando, ya se ve solo —y un push encima de la pantalla es ruido.
            if (avisa && run.Oyentes == 0 && usuarioPush > 0)
            {
                await SelrovikAvisoPush.AvisarAsync(alcance.ServiceProvider, alias, usuarioPush, chatId, titulo, texto, !ok);
            }
        }
        catch (Exception ex)
        {
            // Logging is the only outlet here because the task is fire-and-forget: an escaping
            // exception would go unobserved.
            Comunes.MyLogger.logger.Warning(ex, "Selrovik: no se pudo cerrar la corrida del encargo {Codigo} (empresa {Alias}, charla {Chat})", corrida.Codigo ?? "(prueba)", alias, chatId);
        }
        finally
        {
            // Runs on every path, including timeout and failure, so the mark never outlives the
            // run.
            Corridas.TryRemove(run.TurnId, out _);
        }
    }

    private void EscribirRespuesta(AgentPrincipal principal, string chatId, string sessionId, string turnId, string texto, IReadOnlyList<JsonObject> propuestas, JsonObject? plan)
    {
        var documento = chats.Obtener(principal.Alias, principal.TipoUsuario, principal.Usuario, chatId);
        if (documento is null || string.IsNullOrWhiteSpace(documento.Json)
            || JsonNode.Parse(documento.Json) is not JsonObject root
            || root["messages"] is not JsonArray messages)
        {
            return;
        }

        // El globo de este turno se encuentra por su actividad; si ya quedó completo, no se pisa.
        var indice = -1;
        for (var i = 0; i < messages.Count; i++)
        {
            if (messages[i] is JsonObject globo && globo["activityJson"] is JsonValue actividad
                && actividad.TryGetValue<string>(out var raw) && raw.Contains(turnId, StringComparison.Ordinal))
            {
                if (!TurnoAMedias(globo, raw))
                {
                    return;
                }
                indice = i;
            }
        }

        var detalle = new JsonObject
        {
            ["pasos"] = new JsonArray(),
            ["actividadAbierta"] = false,
            ["turnId"] = turnId,
            ["sessionId"] = sessionId,
        };
        if (propuestas.Count > 0)
        {
            // "propuesta" holds the last proposal, and "propuestas" holds all of them in order of
            // first appearance. Clones are used because a JsonNode can have only one parent.
            detalle["propuesta"] = propuestas[^1].DeepClone();
            detalle["propuestas"] = new JsonArray(propuestas.Select(p => p.DeepClone()).ToArray());
        }

        if (plan is not null)
        {
            detalle["plan"] = plan;
        }

        var globoNuevo = new JsonObject
        {
            ["text"] = texto,
            ["isUser"] = false,
            ["isImplementadorResponse"] = true,
            ["activityJson"] = detalle.ToJsonString(Json),
        };

        if (indice >= 0)
        {
            // Replacing the half-written bubble keeps a single answer per turn. Otherwise the
            // answer is appended after the assignment.
            messages[indice] = globoNuevo;
        }
        else
        {
            messages.Add(globoNuevo);
        }

        var cuando = DateTime.UtcNow;
        root["updatedAt"] = cuando;
        documento.Json = root.ToJsonString(Json);
        documento.Resumen.UpdatedAt = cuando;
        documento.Resumen.MessageCount = messages.Count;
        documento.Resumen.Preview = Recortar(UnaLinea(PrimeraOracion(texto)), 72);
        chats.Guardar(principal.Alias, principal.TipoUsuario, principal.Usuario, documento);
    }

    // Las propuestas que dejó el turno, leídas del registro de eventos.
    private static List<JsonObject> Propuestas(IReadOnlyList<AgentEvent> eventos)
    {
        // Por su id: la que vuelve a salir igual cuenta una sola vez y gana su última versión.
        var porId = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var orden = new List<string>();
        foreach (var evento in eventos.Where(e => e.Type == global::RalbeTia.Sdk.Events.AgentEventType.ToolEnd && e.Facts is not null))
        {
            var f = evento.Facts!;
            if (Texto(f, "propuesta") is not { Length: > 0 } id)
            {
                continue;
            }

            // Sólo lo útil de cada propuesta.
            var prop = new JsonObject
            {
                ["tipo"] = Texto(f, "tipo") ?? string.Empty,
                ["id"] = id,
                ["cuenta"] = Entero(f, "cuenta"),
                ["cuentaDescripcion"] = Texto(f, "cuentaDescripcion"),
                ["movimientos"] = Entero(f, "movimientosExtracto"),
                ["emparejados"] = Entero(f, "matches"),
                ["sinMatchBanco"] = Entero(f, "sinMatchBanco"),
                ["sinMatchErp"] = Entero(f, "sinMatchErp"),
                ["comprobante"] = Texto(f, "comprobante"),
                ["total"] = Texto(f, "total"),
                ["renglones"] = Entero(f, "renglones"),
                ["codigoComprobante"] = Texto(f, "codigoComprobante"),
                ["cantidad"] = Entero(f, "cantidad"),
                ["facturas"] = Lista(f, "facturas"),
                ["omitidas"] = Lista(f, "omitidas"),
                ["texto"] = Texto(f, "texto"),
                ["ticket"] = Entero(f, "ticket"),
                ["acciones"] = Texto(f, "acciones"),
            };

            // Only the text and list fields can be null here. Integer fields come from Entero,
            // which yields 0 rather than null, so they are always kept.
            foreach (var campo in prop.Where(p => p.Value is null).Select(p => p.Key).ToList())
            {
                prop.Remove(campo);
            }

            if (!porId.ContainsKey(id))
            {
                orden.Add(id);
            }

            porId[id] = prop;
        }

        // Order follows the first appearance of each id, but the content is the last version seen.
        // For example, the sequence A1, B, A2 gives [A2, B].
        return orden.Select(id => porId[id]).ToList();
    }

    // El plan del turno. Se busca el último: si el agente armó varios, el que hay que
    // mostrar es el estado al que llegó el turno.
    private static JsonObject? Plan(IReadOnlyList<AgentEvent> eventos)
    {
        var evento = eventos.LastOrDefault(x => x.Type == global::RalbeTia.Sdk.Events.AgentEventType.WorkflowStarted && x.Facts is not null);
        if (evento is null || Texto(evento.Facts!, "plan") is not { Length: > 0 } id)
        {
            return null;
        }

        return new JsonObject
        {
            ["id"] = id,
            ["titulo"] = Texto(evento.Facts!, "titulo") ?? string.Empty,
            ["resumen"] = Texto(evento.Facts!, "resumen") ?? string.Empty,
            ["revision"] = Entero(evento.Facts!, "revision"),
            ["decisiones"] = Entero(evento.Facts!, "decisiones"),
        };
    }

    // Un globo de este turno sin texto, o con la actividad todavía abierta, quedó a medias
    // y se puede reemplazar; uno ya terminado no.
    private static bool TurnoAMedias(JsonObject globo, string actividad)
    {
        if (globo["text"] is not JsonValue texto || !texto.TryGetValue<string>(out var textoVisible)
            || string.IsNullOrWhiteSpace(textoVisible))
        {
            return true;
        }

        try
        {
            // The bubble is half-written only if actividadAbierta is literally true. Activity JSON
            // that cannot be parsed also counts as half-written, so it can be replaced.
            return JsonNode.Parse(actividad)?["actividadAbierta"] is JsonValue abierta
                && abierta.TryGetValue<bool>(out var enCurso) && enCurso;
        }
        catch (JsonException)
        {
            return true;
        }
    }

    private static string? Texto(IReadOnlyDictionary<string, object?> facts, string clave)
        => facts.GetValueOrDefault(clave) switch
        {
            null => null,
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
            JsonElement { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } => null,
            JsonElement e => e.ToString(),
            // Con cultura invariante, para no depender de la máquina.
            var valor => Convert.ToString(valor, CultureInfo.InvariantCulture),
        };

    private static int Entero(IReadOnlyDictionary<string, object?> facts, string clave)
        => int.TryParse(Texto(facts, clave), NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor) ? valor : 0;

    // Una lista de filas en JSON, con los nombres de campo pasados a camelCase.
    private static JsonArray? Lista(IReadOnlyDictionary<string, object?> facts, string clave)
    {
        // A cheap check for a leading '[' skips parsing values that cannot be a JSON array.
        if (Texto(facts, clave) is not { } texto || !texto.TrimStart().StartsWith('['))
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(texto) is not JsonArray array || array.Count == 0)
            {
                return null;
            }

            var limpia = new JsonArray();
            foreach (var item in array)
            {
                if (item is JsonObject fila)
                {
                    var iguala = new JsonObject();
                    foreach (var (campo, valor) in fila)
                    {
                        // Only the first character is lowered: "FechaAlta" becomes "fechaAlta",
                        // and "ID" becomes "iD". An empty key is kept as it is.
                        iguala[campo.Length == 0 ? campo : char.ToLowerInvariant(campo[0]) + campo[1..]] = valor?.DeepClone();
                    }

                    limpia.Add(iguala);
                }
            }

            // Rows that are not objects are dropped. A list left empty becomes null, so the caller
            // removes the field.
            return limpia.Count == 0 ? null : limpia;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // La primera oración, sin bloques de código ni marcas; se corta recién si aun así pasa
    // de 160 caracteres.
    internal static string PrimeraOracion(string? texto)
    {
        // Code fences are removed before cutting so a period inside code cannot end the sentence.
        // Bold marks and every '#' are also stripped.
        var limpio = Regex.Replace(texto ?? string.Empty, @"```[\s\S]*?```", " ").Replace("**", string.Empty).Replace("#", string.Empty);
        limpio = UnaLinea(limpio);
        if (limpio.Length == 0)
        {
            return string.Empty;
        }

        // Sólo el punto que termina una frase: uno entre dos dígitos no lo es.
        var corte = Regex.Match(limpio, @"[.!?](?=\s)");
        // For example, "Dejé 2 cargas. Revisalas" becomes "Dejé 2 cargas.". A first stop at index
        // 160 or later is ignored.
        var oracion = corte.Success && corte.Index < 160 ? limpio[..(corte.Index + 1)] : limpio;
        // The result is never longer than 160: 157 characters, trimmed, plus "…".
        return oracion.Length <= 160 ? oracion : oracion[..157].TrimEnd() + "…";
    }

    /// <summary>
    /// Splitting on the default separators breaks on any whitespace, so line breaks, tabs and runs
    /// of spaces collapse to single spaces.
    /// </summary>
    private static string UnaLinea(string texto) => string.Join(' ', (texto ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The result never exceeds largo. With largo 80, a 100-character title becomes at most 79
    /// characters plus "…".
    /// </summary>
    private static string Recortar(string texto, int largo) => texto.Length <= largo ? texto : texto[..(largo - 1)].TrimEnd() + "…";
}
