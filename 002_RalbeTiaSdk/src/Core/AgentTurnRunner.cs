/*
 * Runs one turn of the main agent. The turn emits TurnStart, initializes permissions and the
 * toolset, and enriches the question with new and remembered attachments. It then runs the engine
 * in a loop that can send the answer back to the model, verifies the final text against the turn's
 * tool log, and emits the result. One TurnToolLog and one TurnBudget are shared by the tool
 * context, the retry checks, verification and every emitted fact. A failure ends through
 * FallarAsync (Error, then TurnEnd). A cancellation emits TurnEnd marked as cancelled and is
 * rethrown.
 */
using Microsoft.Extensions.Logging;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Init;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Corre UN turno del agente principal de punta a punta:
///
/// - El init resuelve permisos, toolset y system prompt (<see cref="TurnInitializer"/>); sin
///   permiso para usar el agente el turno no abre.
/// - Los adjuntos se leen y van con la pregunta (<see cref="TurnAttachmentReader"/>); los de este
///   turno quedan en la charla para los turnos siguientes y los especialistas.
/// - El bucle modelo-herramientas corre en el <see cref="InvestigationEngine"/> con el presupuesto
///   del turno y la bandeja de mensajes que llegan mientras trabaja.
/// - Antes de cerrar, los guardas de cierre (<see cref="ITurnClosureGuard"/>) y el contrato de
///   evidencia pueden devolverle la respuesta al modelo con el motivo.
/// - La respuesta final se verifica contra lo que devolvieron las herramientas
///   (<see cref="EvidenceVerifier"/>) y la confianza verificada queda escrita en ella.
///
/// A la historia de la charla vuelven la pregunta y la respuesta: las vueltas de herramientas son
/// internas del turno.
/// </summary>
public sealed class AgentTurnRunner
{
    /// <summary>Veces que un turno puede devolverse al modelo antes de cerrar igual.</summary>
    private const int MaxDevoluciones = 2;

    private readonly TurnInitializer _initializer;
    private readonly InvestigationEngine _engine;
    private readonly TurnAttachmentReader _adjuntos;
    private readonly RalbeTiaOptions _options;
    private readonly IReadOnlyList<ITurnClosureGuard> _guardas;
    private readonly IConversationFiles? _archivos;
    private readonly ILogger<AgentTurnRunner>? _logger;

    public AgentTurnRunner(
        TurnInitializer initializer,
        InvestigationEngine engine,
        TurnAttachmentReader adjuntos,
        IAgentOptionsResolver options,
        IEnumerable<ITurnClosureGuard>? guardas = null,
        IConversationFiles? archivos = null,
        ILogger<AgentTurnRunner>? logger = null)
    {
        _initializer = initializer;
        _engine = engine;
        _adjuntos = adjuntos;
        // Current is read once, here, so every turn run by this instance uses the options object
        // returned at construction.
        _options = options.Current;
        // A null guard list becomes empty, and ToList enumerates the injected guards once, here.
        _guardas = guardas?.ToList() ?? [];
        _archivos = archivos;
        _logger = logger;
    }

    public async Task<AgentTurnResult> RunAsync(
        AgentTurnRequest request,
        AgentEventEmitter emitter,
        CancellationToken cancellationToken)
    {
        var principal = request.Principal;
        var inicioTurno = DateTimeOffset.UtcNow;
        // ModeloEfectivo keeps Agente when its provider has a key. Otherwise it uses Respaldo if
        // that provider has a key, and if not it keeps Agente anyway. Example: Agente
        // "claude-sonnet-4-5" with an empty AnthropicApiKey and a grok* Respaldo with XaiApiKey
        // set gives the grok model, and "xai" on the next line.
        var modelo = _options.ModeloEfectivo(_options.Modelos.Agente);
        // The provider comes from the effective model, so the provider and key hint in the facts
        // match the model that actually runs.
        var proveedor = _options.ProveedorPara(modelo);
        // In team mode (ModoEquipoSabio on and the principal's company is the team one), the
        // budget is the one Ampliado builds with FactorModoEquipo; otherwise it is the configured
        // budget.
        var presupuesto = new TurnBudget(
            _options.EsModoEquipo(principal)
                ? _options.Presupuestos.Ampliado(_options.Presupuestos.FactorModoEquipo)
                : _options.Presupuestos,
            TurnBudget.PesoDelCacheAparte);

        // Start facts begin with the budget facts. The key entry is only a hint: a key ending in
        // "wxyz" gives "…wxyz", and an empty key gives "".
        var inicio = Hechos(presupuesto);
        inicio["usuario"] = principal.Usuario;
        inicio["alias"] = principal.Alias;
        inicio["modelo"] = modelo;
        inicio["proveedor"] = proveedor;
        inicio["clave"] = _options.PistaDeClave(proveedor);
        inicio["pregunta"] = request.Question;
        inicio["adjuntos"] = request.Attachments.Count;
        inicio["pantalla"] = request.Screen?.Codigo;
        inicio["pantallaLabel"] = request.Screen?.Label;
        // TurnStart is emitted before the try, so an exception here leaves the method without the
        // Error and TurnEnd pair.
        await emitter.EmitFactAsync(AgentEventType.TurnStart, inicio, cancellationToken).ConfigureAwait(false);

        try
        {
            var init = await _initializer.InitializeAsync(principal, cancellationToken, request.Screen).ConfigureAwait(false);
            // Without the capability the turn stops here: PermissionDenied names "agent.usar",
            // then FallarAsync emits Error and TurnEnd.
            if (!TurnInitializer.CanOpenTurn(init.GrantedCapabilities))
            {
                await emitter.EmitFactAsync(AgentEventType.PermissionDenied,
                    new Dictionary<string, object?> { ["capacidad"] = "agent.usar" }, cancellationToken).ConfigureAwait(false);
                return await FallarAsync(emitter, presupuesto, "El usuario no tiene permiso para usar el agente.").ConfigureAwait(false);
            }
            // A degraded init does not stop the turn; only the failed checks are logged.
            if (init.Degraded)
            {
                _logger?.LogWarning("Turno {Turno} degradado: {Checks}", request.TurnId,
                    string.Join("; ", init.Checks.Where(c => !c.Ok).Select(c => c.Name + ": " + c.Detail)));
            }

            // The files the chat already had are read before this turn's are kept, so both lists
            // number the same way (this turn's first).
            var recordados = _archivos?.Recall(principal.Alias, principal.Usuario, request.SessionId) ?? [];
            // The question stays as typed unless there are new or remembered attachments, and
            // enrichment receives both lists.
            var pregunta = request.Question;
            if (request.Attachments.Count > 0 || recordados.Count > 0)
            {
                pregunta = await _adjuntos.EnrichQuestionAsync(
                    request.Question, request.Attachments, emitter, cancellationToken, recordados, principal).ConfigureAwait(false);
            }
            // Nothing is kept for later turns when no IConversationFiles was injected.
            foreach (var adjunto in request.Attachments)
                _archivos?.Guardar(principal.Alias, principal.Usuario, request.SessionId, adjunto);

            // The history is copied, so the question, notices and engine messages appended below
            // never touch request.History, which the context still receives unchanged.
            var conversacion = request.History.ToList();
            conversacion.Add(ModelMessage.UserText(pregunta));
            // Host and autonomy notices go after the question as internal notices; the criterion
            // is added only for autonomous turns.
            if (!string.IsNullOrWhiteSpace(request.AvisoDelHost))
                conversacion.Add(ModelMessage.AvisoInterno(request.AvisoDelHost));
            if (request.Autonomo && !string.IsNullOrWhiteSpace(request.CriterioAutonomo))
                conversacion.Add(ModelMessage.AvisoInterno(request.CriterioAutonomo));

            // The same log instance goes into the context and is later read by MotivoParaNoCerrar
            // and by verification, so the answer is checked against what was recorded during the
            // run.
            var registro = new TurnToolLog();
            // Budget and PresupuestoDelPerfil are the same object, and MensajeUsuario is the
            // question as typed, not the enriched one.
            var contexto = new ToolExecutionContext(principal, emitter, init.GrantedCapabilities)
            {
                Toolset = init.Toolset,
                ToolsetParaEspecialistas = init.ToolsetParaEspecialistas,
                Budget = presupuesto,
                PresupuestoDelPerfil = presupuesto,
                Registro = registro,
                Screen = request.Screen,
                Tareas = new TurnTaskList(),
                Resultados = new ResultadosGuardados(),
                MensajeUsuario = request.Question,
                BotonElegido = request.BotonElegido,
                Autonomo = request.Autonomo,
                Historial = request.History,
                Attachments = request.Attachments,
                CambioDeEmpresa = new CambioDeEmpresa(),
            };
            var perfil = new InvestigationProfile(
                "principal",
                init.SystemPrompt,
                modelo,
                init.Toolset,
                _options.Modelos.MaxOutputTokens,
                _options.Modelos.ThinkingBudgetTokens,
                _options.Modelos.ThinkingEffort,
                StreamearTexto: true);

            InvestigationOutcome resultado;
            var devoluciones = 0;
            // Example: with MaxDevoluciones at 2, the engine runs at most three times. On the
            // third run the counter check breaks before any reason is asked for, so the turn
            // closes with that answer.
            while (true)
            {
                resultado = await _engine.RunToCompletionAsync(perfil, conversacion, contexto, emitter, presupuesto,
                    cancellationToken, null, request.Bandeja).ConfigureAwait(false);
                // Appending the run's messages lets the next run see its own answer followed by
                // the notice that returned it.
                conversacion.AddRange(resultado.Messages);
                if (resultado.CortadoPorPresupuesto || devoluciones >= MaxDevoluciones)
                    break;

                var motivo = MotivoParaNoCerrar(request, inicioTurno, init.Toolset, registro, resultado.Texto);
                if (motivo is null)
                    break;

                devoluciones++;
                await emitter.EmitFactAsync(AgentEventType.Retry,
                    new Dictionary<string, object?> { ["motivo"] = motivo }, cancellationToken).ConfigureAwait(false);
                conversacion.Add(ModelMessage.AvisoInterno(motivo));
            }

            // An empty answer fails the turn even after retries; nothing is verified or emitted as
            // Final.
            var texto = resultado.Texto.Trim();
            if (texto.Length == 0)
                return await FallarAsync(emitter, presupuesto, "El modelo cerró el turno sin respuesta.").ConfigureAwait(false);

            var secciones = AnswerSections.Parse(texto);
            // Verification uses a snapshot of the log, plus the set of tool names in it as context
            // with evidence required.
            var verificacion = EvidenceVerifier.Verificar(secciones, registro.Snapshot(), Contexto(registro));
            await emitter.EmitFactAsync(AgentEventType.Verification, verificacion.ToFacts(), cancellationToken).ConfigureAwait(false);
            // The verified confidence is written into the text, and that text is what is emitted
            // and returned.
            texto = EvidenceVerifier.AplicarConfianza(texto, verificacion);

            await emitter.EmitGeneratedAsync(AgentEventType.AssistantResult, texto, cancellationToken).ConfigureAwait(false);
            // Final carries the budget facts as well, and TurnEnd follows it as the last event.
            await emitter.EmitGeneratedAsync(AgentEventType.Final, texto, cancellationToken, Hechos(presupuesto)).ConfigureAwait(false);
            await emitter.EmitFactAsync(AgentEventType.TurnEnd, Hechos(presupuesto), cancellationToken).ConfigureAwait(false);

            // Only the typed question and the final answer go back to the history. Enriched text,
            // notices and tool rounds stay inside the turn.
            return new AgentTurnResult
            {
                Success = true,
                Messages = [ModelMessage.UserText(request.Question), ModelMessage.AssistantText(texto)],
                Answer = new AnswerEnvelope(secciones.Conclusion, secciones.Evidence, secciones.Discarded, verificacion.Final, texto),
                Iterations = presupuesto.Iterations,
                Usage = presupuesto.Usage,
                Verificacion = verificacion,
            };
        }
        catch (OperationCanceledException)
        {
            // The turn's token is already cancelled, so TurnEnd goes out with
            // CancellationToken.None, and the exception is rethrown for the caller.
            var hechos = Hechos(presupuesto);
            hechos["cancelado"] = true;
            await emitter.EmitFactAsync(AgentEventType.TurnEnd, hechos, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failed result carrying its message and is not
            // rethrown.
            _logger?.LogError(ex, "El turno {Turno} de {Alias} falló.", request.TurnId, principal.Alias);
            return await FallarAsync(emitter, presupuesto, ex.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Primero los guardas de cierre, después el contrato de evidencia; el primer motivo gana.
    /// </summary>
    private string? MotivoParaNoCerrar(
        AgentTurnRequest request, DateTimeOffset inicioTurno, IReadOnlyList<IAgentTool> toolset,
        TurnToolLog registro, string respuesta)
    {
        // Guards are asked in injection order. The first reason returned wins, and the evidence
        // contract is then not checked.
        foreach (var guarda in _guardas)
        {
            if (guarda.MotivoParaNoCerrar(request, inicioTurno, toolset, registro, respuesta) is { } motivo)
                return motivo;
        }

        // The answer is parsed again here, and a contract failure is turned into the notice text
        // the model receives.
        var contrato = EvidenceVerifier.MotivoDeReintento(AnswerSections.Parse(respuesta), registro.Snapshot(), Contexto(registro));
        return contrato is null ? null : EvidenceVerifier.AvisoDeContrato(contrato);
    }

    /// <summary>
    /// The context is rebuilt from a fresh snapshot on each call, so it reflects the tools logged
    /// up to that moment.
    /// </summary>
    private static VerificationContext Contexto(TurnToolLog registro) => new(
        null,
        registro.Snapshot().Select(e => e.Tool).ToHashSet(StringComparer.Ordinal),
        ExigeEvidencia: true);

    /// <summary>
    /// A new mutable dictionary is built each time, so callers can add keys such as cancelado
    /// without touching the budget's facts.
    /// </summary>
    private static Dictionary<string, object?> Hechos(TurnBudget presupuesto) =>
        presupuesto.ToFacts().ToDictionary(kv => kv.Key, kv => (object?)kv.Value);

    /// <summary>
    /// Error and then TurnEnd are emitted with CancellationToken.None so both go out regardless of
    /// the turn's token. The result has Success false and no Messages.
    /// </summary>
    private static async Task<AgentTurnResult> FallarAsync(AgentEventEmitter emitter, TurnBudget presupuesto, string mensaje)
    {
        await emitter.EmitFactAsync(AgentEventType.Error,
            new Dictionary<string, object?> { ["mensaje"] = mensaje }, CancellationToken.None).ConfigureAwait(false);
        await emitter.EmitFactAsync(AgentEventType.TurnEnd, Hechos(presupuesto), CancellationToken.None).ConfigureAwait(false);
        return new AgentTurnResult
        {
            Success = false,
            ErrorMessage = mensaje,
            Iterations = presupuesto.Iterations,
            Usage = presupuesto.Usage,
        };
    }
}
