using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Docs;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Specialists;

/// <summary>
/// Corre un <see cref="SpecialistDescriptor"/> como un motor de tool-use cerrado dentro de un turno
/// del padre:
///
/// - El SYSTEM PREAMBLE sale de <see cref="SpecialistPromptBuilder"/>.
/// - El modelo es el del oficio, o el de respaldo si no hay clave para su proveedor.
/// - La lista de tools parte del toolset que ya resolvió el perfil del PRINCIPAL, se le restan
///   <c>llamar_specialist</c> y <c>lanzar_agentes</c>, y la herramienta <c>tareas</c> queda
///   sólo si el oficio la pide.
/// - Corre en un bucle propio del motor de investigación.
/// - Si el modelo cierra sin devolver nada, una sola vuelta con el aviso interno.
/// - Devuelve una entrega y sus métricas. Lo que el usuario ve de la investigación son los
///   <c>specialist_start</c>/<c>specialist_end</c>.
/// </summary>
public sealed class SpecialistRunner
{
    /// <summary>
    /// Shared by every runner instance, so the once-an-hour throttle on missing-key warnings holds
    /// process-wide and not per runner.
    /// </summary>
    private static readonly TimeSpan CadaAvisoDeModelo = TimeSpan.FromHours(1);

    /// <summary>
    /// Key is "alias|office id|requested model", compared ignoring case. It stores the UTC time of
    /// the last warning logged for that combination.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> AvisosDeModelo =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly InvestigationEngine _engine;
    private readonly RalbeTiaOptions _options;
    private readonly BitacoraDeEspecialistas _bitacoras;
    private readonly IDocCorpus _corpus;
    private readonly ILogger<SpecialistRunner>? _logger;

    // Tope del resumen de lo que el oficio alcanzó a hacer antes de cortarse por un error.
    private const int MaxAvanceParcial = 4000;

    /// <summary>Cuántos mensajes del hilo le pasan al especialista, y cuánto de cada uno.</summary>
    private const int MensajesDeContexto = 10;
    private const int CharsPorMensajeUsuario = 2500;
    private const int CharsPorMensajeSelrovik = 700;

    public SpecialistRunner(
        InvestigationEngine engine,
        IAgentOptionsResolver options,
        BitacoraDeEspecialistas? bitacoras = null,
        IDocCorpus? corpus = null,
        ILogger<SpecialistRunner>? logger = null)
    {
        _engine = engine;
        _options = options.Current;
        _bitacoras = bitacoras;
        _corpus = corpus;
        _logger = logger;
    }

    /// <summary>
    /// Corre un especialista dentro de un turno del padre y devuelve la entrega. Los tokens que
    /// gasta se suman a la bolsa del turno del padre.
    /// </summary>
    /// <param name="hilo">
    /// Clave del oficio dentro del turno del padre (para más de un encargo a la misma persona).
    /// Si es <see langword="null"/>, el propio oficio.
    /// </param>
    public async Task<SpecialistOutcome> RunAsync(
        SpecialistDescriptor especialista,
        string encargo,
        ToolExecutionContext context,
        CancellationToken cancellationToken,
        string? hilo = null)
    {
        // A blank or whitespace thread falls back to the office id, so repeated calls without a
        // thread share one key. Any other value is trimmed before use.
        var claveHilo = string.IsNullOrWhiteSpace(hilo) ? especialista.Id : hilo.Trim();

        var toolset = RecortarToolset(especialista, ToolsetBase(context));
        // An office with no model of its own asks for the agent model from options.
        var pedido = string.IsNullOrWhiteSpace(especialista.Modelo)
            ? _options.Modelos.Agente
            : especialista.Modelo;
        // May differ from the requested model when its provider has no key. Everything below
        // reports and runs with this value.
        var modelo = ModeloQueCorre(especialista, pedido, context.Principal.Alias);
        // True only when the running model replaced the requested one, is the configured fallback
        // model, and a fallback effort is configured. Otherwise the office's own effort (or the
        // global thinking effort) applies even on substitution.
        var respaldo = !string.Equals(modelo, pedido, StringComparison.OrdinalIgnoreCase)
            && string.Equals(modelo, _options.Modelos.Respaldo?.Trim(), StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(_options.Modelos.EsfuerzoRespaldo);
        var razonamiento = respaldo
            ? _options.Modelos.EsfuerzoRespaldo!.Trim()
            : string.IsNullOrWhiteSpace(especialista.Razonamiento)
                ? _options.Modelos.ThinkingEffort
                : especialista.Razonamiento;

        var inicio = new Dictionary<string, object?>
        {
            ["especialista"] = claveHilo,
            ["oficio"] = especialista.Id,
            ["nombre"] = especialista.Nombre,
            // El modelo que de verdad va a correr: el que pidió el oficio si hay clave de ese
            // proveedor, o el de respaldo; y el esfuerzo aplicado.
            ["modelo"] = modelo,
            ["razonamiento"] = razonamiento,
            ["encargo"] = Corto(encargo, 140),
            ["tools"] = toolset.Select(t => t.Descriptor.Name).ToArray(),
        };
        // The requested model and the warning text appear in the start event only when a
        // substitution happened.
        if (!string.Equals(modelo, pedido, StringComparison.OrdinalIgnoreCase))
        {
            inicio["modeloPedido"] = pedido;
            inicio["aviso"] = $"sin clave de {_options.ProveedorPara(pedido)}: corre con {modelo} en lugar de {pedido}";
        }
        await context.Emitter.EmitFactAsync(
                AgentEventType.SpecialistStart,
                inicio,
                cancellationToken,
                AgentEventAudience.User)
            .ConfigureAwait(false);

        // Specialist runs do not stream their text: the parent integrates the report.
        var perfil = new InvestigationProfile(
            claveHilo,
            SpecialistPromptBuilder.Build(
                especialista,
                context.Principal,
                context.Screen,
                SpecialistPromptBuilder.LeerPlaybook(especialista, _corpus)),
            modelo,
            toolset,
            especialista.MaxOutputTokens > 0
                ? especialista.MaxOutputTokens
                : _options.Modelos.MaxOutputTokens,
            _options.Modelos.ThinkingBudgetTokens,
            razonamiento,
            StreamearTexto: false);

        // The second argument depends only on whether the office has its own token pool: 0.1 if it
        // does, 1.0 if not.
        var presupuesto = new TurnBudget(
            PresupuestoDe(especialista, context.Principal),
            // "Tiene su propia bolsa" es del oficio, no de quien lo llamó.
            especialista.TieneTokensPropios ? 0.1 : 1.0);

        // Si el oficio tiene tiempo propio, el reloj del turno del padre queda en espera mientras trabaja.
        using var alcancePausa = especialista.TieneTiempoPropio ? context.Budget?.EsperarDelegacion() : null;
        // Lo que este oficio ya hizo en esta charla con este usuario queda anotado en la bitácora.
        var claveBitacora = $"{context.Principal.Alias}|{context.Principal.Usuario}|{context.Emitter.SessionId}|{especialista.Id}";
        // The log key includes alias, user, session and office id, so remembered work never
        // crosses sessions or users.
        var recordatorio = _bitacoras?.Leer(claveBitacora);
        var hiloNuevo = ConContexto(encargo, context.Historial);
        if (!string.IsNullOrWhiteSpace(recordatorio))
        {
            // The previous-work note goes before the chat context and the request.
            hiloNuevo = "Ya trabajaste en esta charla. Lo que hiciste (herramientas, con qué y lo que devolvieron, resumido; no lo repitas si sigue valiendo, usalo):\n"
                + recordatorio + "\n\n" + hiloNuevo;
        }

        var semilla = new List<ModelMessage> { ModelMessage.UserText(hiloNuevo) };
        // A copy of the parent context. The parent's own task list and budget objects are left
        // untouched.
        var oficio = context with
        {
            Encargo = encargo,
            Perfil = claveHilo,
            // La lista de tareas del turno sólo la tiene el oficio que la pide.
            Tareas = especialista.ListaDeTareas ? new TurnTaskList() : null,
            PresupuestoDelPerfil = presupuesto,
        };

        // Lo que el oficio hizo hasta donde va: si se corta por un error, con esto se arma el informe parcial.
        var avance = new List<ModelMessage>();
        InvestigationOutcome resultado;
        try
        {
        // At most three engine runs happen in total: the first, one empty-reply retry and one
        // code-search nudge. All of them draw on the same budget.
        resultado = await _engine.RunToCompletionAsync(
            perfil,
            semilla,
            oficio,
            context.Emitter,
            presupuesto,
            cancellationToken,
            avance).ConfigureAwait(false);

            // Volvió sin texto: una vuelta sola que le pida el informe.
            if (resultado.Texto.Trim().Length == 0 && !resultado.CortadoPorPresupuesto)
            {
                // The retry resends the seed plus everything produced so far, then an internal
                // notice.
                var reintento = semilla.Concat(resultado.Messages)
                    .Append(ModelMessage.AvisoInterno(
                        "Tu última respuesta llegó sin texto. Escribí ahora tu informe con lo que ya averiguaste, sin volver a consultar."))
                    .ToList();
                // The notice tells the model not to query again. A retry cut by the budget still
                // reaches the code-search check below, which then skips.
                resultado = await _engine.RunToCompletionAsync(
                    perfil,
                    reintento,
                    oficio,
                    context.Emitter,
                    presupuesto,
                    cancellationToken,
                    avance).ConfigureAwait(false);
            }

            // Si la respuesta dice que algo no existe o no se puede sin haber leído el código, se lo
            // empuja UNA vez a buscar en el código antes de contestar.
            if (!resultado.CortadoPorPresupuesto
                && BusquedaDeCodigo.Falta(encargo, resultado.Texto, toolset, resultado.Messages, context.Principal.EsRoot))
            {
                var reintentoCodigo = semilla.Concat(resultado.Messages)
                    .Append(ModelMessage.AvisoInterno(
                        "Tu respuesta dice que algo no está o no se puede, y este turno no leyó el código. El menú del usuario no es el inventario del producto: una acción puede vivir adentro de otra pantalla y no ser una fila de USECASE. Buscá ahora en el código (codigo_grep o codigo_archivos y abrí el archivo que coincida; si no las tenés, preguntale a investigar_codigo) y recién ahí contestá. Si la primera búsqueda vuelve vacía, probá otras palabras de la pantalla. No mandes a un ABM parecido ni digas que no existe sin haber leído el fuente."))
                    .ToList();
                resultado = await _engine.RunToCompletionAsync(
                    perfil,
                    reintentoCodigo,
                    oficio,
                    context.Emitter,
                    presupuesto,
                    cancellationToken,
                    avance).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Usuario/sesión: se suma lo gastado, se cierra y se propaga.
            context.Budget?.SumarDelegacion(presupuesto, especialista.TieneTokensPropios);
            // Uses CancellationToken.None because the caller's token is already cancelled.
            // Otherwise the end event could not be emitted before rethrowing.
            await EmitirCierreAsync(context.Emitter, especialista, claveHilo, modelo, razonamiento, presupuesto, ok: false,
                    resultado: null, cancellationToken: CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Error de UN oficio: es falla suya, no del turno del padre. Se convierte en outcome
            // fallido con lo que alcanzó a hacer, para que la charla del padre siga.
            context.Budget?.SumarDelegacion(presupuesto, especialista.TieneTokensPropios);
            await EmitirCierreAsync(context.Emitter, especialista, claveHilo, modelo, razonamiento, presupuesto, ok: false,
                    resultado: null, cancellationToken)
                .ConfigureAwait(false);
            // Capped at MaxAvanceParcial characters. An empty string means nothing was done, and
            // then the outcome has no body and no resume hint.
            var parcial = BitacoraDeTurnos.Resumir(avance, MaxAvanceParcial);
            // Lo que alcanzó a hacer se anota igual, con el porqué del corte.
            if (avance.Count > 0)
            {
                _bitacoras?.Anotar(claveBitacora, avance, "(se cortó por un error: " + ex.Message + ")");
            }
            return new SpecialistOutcome(
                Ok: false,
                parcial.Length == 0 ? string.Empty : "Lo que alcanzó a hacer antes de cortarse:\n" + parcial,
                "se cortó por un error (" + ex.Message + ")" + (parcial.Length == 0 ? "" : "; si lo volvés a llamar, retoma lo que ya hizo")) { Parcial = parcial.Length > 0, Metricas = Metricas(presupuesto, avance) };
        }
        // Reached only when no engine run threw.
        context.Budget?.SumarDelegacion(presupuesto, especialista.TieneTokensPropios);

        // Lo que el oficio hizo en esta charla queda anotado para la próxima vez que el padre lo llame.
        _bitacoras?.Anotar(claveBitacora, resultado.Messages, resultado.Texto);

        var texto = resultado.Texto.Trim();
        // Judged on the trimmed text, and the same value feeds the end event's ok flag.
        var cumplioContrato = Cumple(especialista, texto);
        await EmitirCierreAsync(
                context.Emitter,
                especialista,
                claveHilo,
                modelo,
                razonamiento,
                presupuesto,
                ok: cumplioContrato,
                resultado: texto,
                cancellationToken)
            .ConfigureAwait(false);

        // Tool counts come only from the final result's messages, unlike the error path, which
        // counts everything accumulated in avance.
        var metricas = Metricas(presupuesto, resultado.Messages);

        // Sin entrega el padre no tiene nada que integrar: falla honesta en vez de un éxito vacío.
        if (texto.Length == 0)
        {
            // An empty reply still adds to the budget and the log above before failing here.
            return new SpecialistOutcome(false, string.Empty, "el especialista no devolvió nada") { Metricas = metricas };
        }
        // Hay entrega pero no cumple el contrato de cierre: la entrega vale, se avisa al padre.
        if (!cumplioContrato)
        {
            // The text is handed back even though Ok is false.
            return new SpecialistOutcome(false, texto, "el especialista no cumplió su contrato de cierre: revisá si el resultado alcanza y decile al usuario qué quedó sin resolver") { Parcial = resultado.CortadoPorPresupuesto, Metricas = metricas };
        }

        return new SpecialistOutcome(true, texto, null) { Parcial = resultado.CortadoPorPresupuesto, Metricas = metricas };
    }

    /// <summary>
    /// Cuánto trabajó el especialista: vueltas, herramientas, tokens y segundos.
    /// </summary>
    private static string Metricas(TurnBudget presupuesto, IEnumerable<ModelMessage> mensajes)
    {
        // Counts ToolUse blocks across all messages. Iterations and tokens come from the budget
        // instead.
        var herramientas = mensajes.Sum(m => m.Blocks.Count(b => b is ModelContentBlock.ToolUse));
        var tokens = presupuesto.Usage.InputTokens + presupuesto.Usage.OutputTokens;
        // Example: 3 iterations, 5 tool uses, 12,345 tokens and 41.6 s give "3 vueltas, 5
        // herramientas, 12,345 tokens, 42 s" (number format follows the current culture).
        return $"{presupuesto.Iterations} vueltas, {herramientas} herramientas, {tokens:N0} tokens, {Math.Round(presupuesto.Elapsed.TotalSeconds)} s";
    }

    private static IReadOnlyList<IAgentTool> ToolsetBase(ToolExecutionContext context)
    {
        // Si el perfil que llama trae un toolset propio para especialistas, ese manda.
        if (context.ToolsetParaEspecialistas.Count > 0)
        {
            // Any non-empty specialist toolset replaces the regular one entirely. It is not merged
            // with it.
            return context.ToolsetParaEspecialistas;
        }
        return context.Toolset;
    }

    /// <summary>
    /// Del conjunto del perfil del que lo llama: se restan siempre los llamados a oficios y el
    /// lanzamiento de agentes; la lista de tareas sólo la recibe quien la tiene como propia; de las
    /// transversales quedan sólo las que el oficio declara; y si el oficio pide herramientas a la
    /// carta, se queda con esas más las transversales, <c>leer_resultado</c> y su lista de tareas.
    /// </summary>
    private static IReadOnlyList<IAgentTool> RecortarToolset(
        SpecialistDescriptor especialista,
        IReadOnlyList<IAgentTool> toolsetDelTurno)
    {
        // Cross-cutting tool names the office declares, matched ignoring case.
        var transversales = especialista.Transversales.ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool esListaDeTareas(IAgentTool t) =>
            especialista.ListaDeTareas && t.Descriptor.Name == "tareas";
        bool alMundo(IAgentTool t) =>
            !t.Descriptor.Transversal
            || transversales.Contains(t.Descriptor.Name)
            || esListaDeTareas(t);
        // Name checks here are exact and case-sensitive, unlike the requested-tool set below.
        var tools = toolsetDelTurno
            .Where(t => t.Descriptor.Name != "llamar_specialist"
                && t.Descriptor.Name != "lanzar_agentes"
                && (t.Descriptor.Name != "tareas" || especialista.ListaDeTareas))
            .Where(alMundo)
            .ToList();
        // An office with no tool list keeps everything that survived the first filter.
        if (especialista.Tools.Count == 0)
        {
            return tools;
        }
        var pedidas = especialista.Tools.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The cross-cutting tools checked here already passed alMundo, so only ones the office
        // declared remain.
        return tools.Where(t => pedidas.Contains(t.Descriptor.Name)
                || t.Descriptor.Transversal
                || LeerResultado(t)
                || esListaDeTareas(t))
            .ToList();
    }

    private static bool LeerResultado(IAgentTool t) => t.Descriptor.Name == "leer_resultado";

    /// <summary>
    /// Si no hay clave para el proveedor del modelo pedido, el oficio corre con el modelo efectivo
    /// del agente, y la falta queda avisada en el log UNA vez por hora (por alias, oficio y modelo).
    /// </summary>
    private string ModeloQueCorre(
        SpecialistDescriptor especialista,
        string pedido,
        string alias)
    {
        // Without a key for the requested provider, the agent model from options is used instead.
        // ModeloEfectivo may then map it further.
        var modelo = _options.TieneClavePara(pedido)
            ? pedido
            : _options.Modelos.Agente;
        var respaldo = _options.ModeloEfectivo(modelo);
        // No warning is logged when the effective model is the one requested.
        if (string.Equals(respaldo, pedido, StringComparison.OrdinalIgnoreCase))
        {
            return respaldo;
        }

        var casoClave = $"{alias}|{especialista.Id}|{pedido}";
        var ahora = DateTime.UtcNow;
        // Warnings repeat at most once per CadaAvisoDeModelo for each key. The model is returned
        // the same either way.
        if (AvisosDeModelo.TryGetValue(casoClave, out var ultimo)
            && ahora - ultimo < CadaAvisoDeModelo)
        {
            return respaldo;
        }
        // The check and this write are not atomic, so two concurrent calls can both log.
        AvisosDeModelo[casoClave] = ahora;

        var proveedor = _options.ProveedorPara(pedido);
        _logger?.LogWarning(
            "El especialista {Oficio} está configurado con {Pedido}, pero la empresa {Alias} no tiene clave de {Proveedor} (ni propia ni la del servidor): corre con {Modelo}. Para que use el suyo, cargá esa clave (la de Anthropic va en Settings:BrimetroIA:Agents:AnthropicApiKey o la de la empresa en ClaveAnthropic, en su empresa de appsettings.json).",
            especialista.Id,
            pedido,
            alias,
            proveedor,
            respaldo);
        return respaldo;
    }

    private TurnBudgetOptions PresupuestoDe(SpecialistDescriptor especialista, AgentPrincipal principal)
    {
        var backstop = _options.Presupuestos;
        // Without its own limit the office gets half the general iteration limit, and never fewer
        // than 4. Example: 20 gives 10, and 6 or 7 give 4.
        var iter = especialista.MaxIteraciones > 0
            ? especialista.MaxIteraciones
            : Math.Max(4, backstop.MaxIterations / 2);
        var presupuesto = new TurnBudgetOptions
        {
            MaxIterations = iter,
            // 0 = hereda del presupuesto general.
            MaxTokens = especialista.MaxTokens > 0 ? especialista.MaxTokens : backstop.MaxTokens,
            MaxWallClockSeconds = especialista.MaxWallClockSeconds > 0
                ? especialista.MaxWallClockSeconds
                : backstop.MaxWallClockSeconds,
            // Sin tope duro propio, hereda el del backstop.
            TopeDuroSegundos = especialista.TopeDuroSegundos > 0
                ? especialista.TopeDuroSegundos
                : backstop.TopeDuroSegundos,
            TopeDuroFactor = backstop.TopeDuroFactor,
            WarnAtFraction = backstop.WarnAtFraction,
        };
        // In team mode the whole option set is scaled by FactorModoEquipo.
        return _options.EsModoEquipo(principal)
            ? presupuesto.Ampliado(backstop.FactorModoEquipo)
            : presupuesto;
    }

    /// <summary>
    /// With a closing key configured, it must appear anywhere in the text, ignoring case. Without
    /// one, any non-empty text passes.
    /// </summary>
    private static bool Cumple(SpecialistDescriptor especialista, string texto) =>
        string.IsNullOrWhiteSpace(especialista.ClaveDeCierre)
            ? texto.Length > 0 // un especialista de sólo lectura lo único que garantiza es que devuelva algo
            : texto.Contains(especialista.ClaveDeCierre, StringComparison.OrdinalIgnoreCase);

    private static Task EmitirCierreAsync(
        AgentEventEmitter emitter,
        SpecialistDescriptor especialista,
        string clave,
        string modelo,
        string razonamiento,
        TurnBudget presupuesto,
        bool ok,
        string? resultado,
        CancellationToken cancellationToken)
    {
        var facts = presupuesto.ToFacts();
        // Both "especialista" and "perfil" carry the thread key, overriding any same-named facts
        // from ToFacts.
        facts["especialista"] = clave; // a quién ve
        facts["oficio"] = especialista.Id; // qué oficio hizo
        facts["nombre"] = especialista.Nombre;
        facts["modelo"] = modelo; // con qué cerebro
        facts["razonamiento"] = razonamiento; // con qué esfuerzo de razonamiento
        facts["ok"] = ok;
        facts["perfil"] = clave;
        // El cierre lleva lo que el especialista devolvió, no sólo las métricas.
        if (!string.IsNullOrWhiteSpace(resultado))
        {
            // Capped at 8000 characters plus an ellipsis.
            facts["resultado"] = CortarParaLog(resultado, 8000);
        }
        // El estado del presupuesto: "aviso" o "agotado"; si está holgado no va.
        var estado = presupuesto.Evaluate(out _) switch
        {
            BudgetState.Warning => "aviso",
            BudgetState.Exhausted => "agotado",
            _ => null,
        };
        if (estado is not null)
        {
            facts["estado"] = estado;
        }
        return emitter.EmitFactAsync(AgentEventType.SpecialistEnd, facts, cancellationToken, AgentEventAudience.User);
    }

    private static string CortarParaLog(string texto, int max)
    {
        var t = texto.Trim();
        // A cut result is max + 1 characters long because of the ellipsis.
        return t.Length <= max ? t : t[..max] + "…";
    }

    private static string Corto(string texto, int max)
    {
        // Newlines become spaces so the request fits on one line in the start event.
        var limpio = texto.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return limpio.Length <= max ? limpio : limpio[..max] + "…";
    }

    /// <summary>
    /// Le da al oficio algo de lo que vinieron hablando Selrovik y el usuario, para que no pregunte de cero lo que ya sabe.
    /// Van los últimos mensajes del hilo, cada uno recortado según quién lo escribió.
    /// </summary>
    private static string ConContexto(
        string encargo,
        IReadOnlyList<ModelMessage> historial)
    {
        // Las notas internas del sistema no son de los que hablaron: no van como charla.
        var ultimos = historial.Select(m => (m.Role, Texto: m.PlainText().Trim()))
            .Where(m => m.Texto.Length > 0
                       && !m.Texto.StartsWith("[Nota interna del sistema: no la escribió el usuario. Seguila sin mencionarla, sin disculparte y sin contestarla como un reclamo; tu respuesta sigue siendo para la pregunta del usuario.]\n", StringComparison.Ordinal))
            .TakeLast(MensajesDeContexto)
            .ToList();
        if (ultimos.Count == 0)
        {
            // With no usable history, the request goes alone with no header.
            return encargo;
        }

        var sb = new StringBuilder();
        sb.Append("Lo último que se habló en el chat (para no repreguntar lo que el usuario ya dijo; el encargo manda):\n");
        foreach (var (rol, texto) in ultimos)
        {
            // Every non-user role gets the shorter limit and is labelled as Selrovik. Example: a
            // 3000-character user message keeps 2500 plus an ellipsis.
            var tope = rol == ModelRole.User ? CharsPorMensajeUsuario : CharsPorMensajeSelrovik;
            var cita = texto.Length > tope ? texto[..tope] + "…" : texto;
            sb.Append(rol == ModelRole.User ? "- Usuario: " : "- Selrovik: ").Append(cita).Append('\n');
        }

        sb.Append("\nEncargo:\n").Append(encargo);
        return sb.ToString();
    }
}
