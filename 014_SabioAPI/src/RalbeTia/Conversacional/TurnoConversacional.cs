/*
 * Runs one assistant turn from a request to a reply. It builds a tool registry and an engine from
 * the request's tools and emits a start fact holding budget, identity and model data. When there
 * are attachments it enriches the question, then replays the history as model messages and
 * alternates model calls with tool execution until the model answers in text. The reply has portal
 * blocks removed and is formatted for WhatsApp. Closing events are then emitted and a USD cost is
 * computed from the budget's token usage. Any failure other than caller cancellation produces the
 * fallback text with the failure flag set.
 */
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.RalbeTia.WhatsAppIA;
using QuataTia.DTOs.WhatsAppIA;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Persistence;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Conversacional;

/// <summary>Motor conversacional común de cada asistente del portal: registro de
/// herramientas, motor, emisor, presupuesto con facts, envoltura markdown→WhatsApp,
/// eventos de cierre, tope de pared y desglose de costo. Cada asistente conserva lo
/// suyo: borde HTTP, herramientas, persistencia y políticas propias
/// (<c>Pedido.TextoSiFalla</c>, por ejemplo, decide qué dice cada uno si el turno falla).</summary>
public static class TurnoConversacional
{
    /// <summary>Tope duro de pared del turno, además del <c>MaxWallClockSeconds</c> del
    /// presupuesto.</summary>
    public const int SegundosTope = 120;

    /// <summary>Una vuelta completa: adjuntos, presupuesto con sus facts, el bucle del
    /// motor con cada herramienta permitida, la envoltura markdown→WhatsApp y los
    /// eventos de cierre, con el tope de pared encajado y el desglose de costo.</summary>
    public static async Task<RespuestaConversacional> CorrerAsync(
        IServiceProvider sp, PedidoConversacional pedido, IAgentTurnMetricsStore metricas,
        CancellationToken ct)
    {
        var registro = new AgentToolRegistry(pedido.Herramientas);
        var motor = new InvestigationEngine(sp.GetRequiredService<IModelClient>(), registro,
            sp.GetService<Microsoft.Extensions.Logging.ILogger<InvestigationEngine>>(),
            null, [new GrabacionFallidaHook()]);
        var options = sp.GetRequiredService<IAgentOptionsResolver>().Current;

        // The "N" format gives 32 hex digits with no hyphens. The emitter and its metrics sink
        // receive the same session and turn id.
        var turnId = Guid.NewGuid().ToString("N");
        var emitter = new AgentEventEmitter(pedido.Sesion, turnId, [metricas.CreateSink(pedido.Sesion, turnId)]);
        var presupuesto = new TurnBudget(new TurnBudgetOptions
        {
            MaxIterations = pedido.MaxVueltas,
            MaxTokens = 300000,
            MaxWallClockSeconds = 100,
            TopeDuroSegundos = 0,
            TopeDuroFactor = 1d,
            WarnAtFraction = 0.8,
        }, 1d);
        // The dictionary starts as a snapshot of the budget and is extended with the turn's
        // identity, model and question fields before RunStarted.
        var facts = presupuesto.ToFacts();
        facts["usuario"] = pedido.Principal.Usuario;
        facts["alias"] = pedido.Principal.Alias;
        facts["modelo"] = pedido.Modelo;
        facts["proveedor"] = motor.ProviderName;
        facts["clave"] = options.PistaDeClave(motor.ProviderName);
        facts["pregunta"] = pedido.Mensaje;
        facts["adjuntos"] = pedido.Adjuntos.Count;
        await emitter.EmitFactAsync(AgentEventType.RunStarted, facts, ct);

        var preguntaModelo = pedido.Mensaje;
        // The reader is resolved only when there are attachments. Start facts and the tool context
        // keep the original message, while the model receives the enriched question.
        if (pedido.Adjuntos.Count > 0)
        {
            var lector = sp.GetRequiredService<TurnAttachmentReader>();
            preguntaModelo = await lector.EnrichQuestionAsync(
                pedido.Mensaje, pedido.Adjuntos, emitter, ct,
                null, pedido.Principal);
        }

        var conversacion = new List<ModelMessage>();
        foreach (var m in pedido.Historial)
        {
            // The comparison is exact and case-sensitive, so any author other than "asistente" is
            // replayed as a user message.
            conversacion.Add(m.De == "asistente"
                ? ModelMessage.AssistantText(m.Texto) : ModelMessage.UserText(m.Texto));
        }
        // Counts only the history messages. For example, 4 history entries give 4, and the new
        // question lands at index 4; this count is later sent as MensajesDeTurnosAnteriores.
        var anteriores = conversacion.Count;
        conversacion.Add(ModelMessage.UserText(preguntaModelo));

        var contexto = new ToolExecutionContext(pedido.Principal, emitter,
            new HashSet<string>(pedido.Capacidades, StringComparer.Ordinal))
        {
            Toolset = pedido.Herramientas,
            Budget = presupuesto,
            MensajeUsuario = pedido.Mensaje,
        };

        var descriptores = pedido.Herramientas
            .Select(h => h.Descriptor).ToList();
        // Ordinal set of exposed tool names, passed as the allowed set when tool calls are
        // executed.
        var permitidas = descriptores
            .Select(d => d.Name).ToHashSet(StringComparer.Ordinal);
        var fallo = false;
        // The linked token is cancelled when the caller cancels or after SegundosTope seconds,
        // whichever comes first.
        using var tope = CancellationTokenSource.CreateLinkedTokenSource(ct);
        tope.CancelAfter(TimeSpan.FromSeconds(SegundosTope));
        string texto;
        try
        {
            texto = await LoopAsync(motor, pedido.Modelo, pedido.System, conversacion, anteriores,
                descriptores, permitidas, contexto, emitter, presupuesto, options, tope.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter rethrows an OperationCanceledException only when the caller's own token
            // was cancelled. A cancellation coming from the wall-clock cap lands here and is
            // reported as a failed turn.
            Comunes.MyLogger.logger.Warning(ex,
                "Asistente conversacional: el turno de {Etiqueta} falló", pedido.Etiqueta);
            await emitter.EmitFactAsync(AgentEventType.RunFailed,
                new Dictionary<string, object> { ["mensaje"] = ex.Message }, CancellationToken.None);
            // A null fallback becomes an empty string, which still goes through the WhatsApp
            // formatting and closing events.
            texto = pedido.TextoSiFalla ?? string.Empty;
            fallo = true;
        }
        // WhatsApp ignora el markdown: se quitan los bloques del portal y se convierte el formato.
        texto = SabioAPI.RalbeTia.WhatsApp.SelrovikWhatsAppTexto
            .DeMarkdown(SabioAPI.RalbeTia.WhatsAppIA.WiaTexto.SinBloquesDelPortal(texto));
        // Closing emissions use CancellationToken.None so they still run after the capped token
        // has expired.
        await emitter.EmitGeneratedAsync(AgentEventType.FinalResponseCandidate, texto, CancellationToken.None, presupuesto.ToFacts());
        await emitter.EmitFactAsync(AgentEventType.RunCompleted, presupuesto.ToFacts(), CancellationToken.None);
        await emitter.CompleteAsync(CancellationToken.None);
        var usage = presupuesto.Usage;
        // Cost is computed from the budget's accumulated usage, so it includes every model call
        // made in the loop, and is rounded to 4 decimals.
        var usd = Math.Round(PreciosIa.Usd(pedido.Modelo, usage.InputTokens, usage.CachedInputTokens,
            usage.OutputTokens, usage.CacheWriteTokens, usage.CacheWrite1hTokens), 4);
        return new RespuestaConversacional(texto, usd, fallo);
    }

    /// <summary>
    /// Each pass counts an iteration, may switch to text-only mode and streams one request. It then
    /// either returns the message's plain text or executes the requested tools and appends their
    /// results before the next pass.
    /// </summary>
    private static async Task<string> LoopAsync(InvestigationEngine motor, string modelo,
        string system, List<ModelMessage> conversacion, int anteriores,
        IReadOnlyList<ToolDescriptor> descriptores, IReadOnlySet<string> permitidas,
        ToolExecutionContext contexto, AgentEventEmitter emitter, TurnBudget presupuesto,
        RalbeTiaOptions options, CancellationToken ct)
    {
        var soloTexto = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            presupuesto.CountIteration();
            // The budget is checked only until it first reports Stop. After that the notice is
            // appended once, the next request carries no tools, and the loop returns after that
            // call, so exhaustion allows one more model call.
            if (!soloTexto && presupuesto.Evaluate(out _) == BudgetState.Stop)
            {
                // Presupuesto agotado: cierre solo-texto con lo acumulado antes de dejarlo
                // cortado a la mitad.
                soloTexto = true;
                conversacion.Add(ModelMessage.AvisoInterno(
                    "Se terminó el tiempo de este mensaje: contestale ahora al contacto con lo que ya sabés, sin más herramientas."));
            }
            var request = new ModelRequest
            {
                Model = modelo, System = system,
                Messages = conversacion,
                Tools = soloTexto ? [] : descriptores,
                MaxOutputTokens = 2000,
                ThinkingBudgetTokens = options.Modelos.ThinkingBudgetTokens,
                ThinkingEffort = "low",
                CacheDeUnaHora = true,
                MensajesDeTurnosAnteriores = anteriores,
            };
            var turno = await motor.StreamModelAsync(request, emitter, false, ct);
            // Usage is added before the return decision so the final call is counted in the cost.
            presupuesto.AddUsage(turno.Usage);
            conversacion.Add(turno.Message);
            var pedidosUso = turno.Message.Blocks.OfType<ModelContentBlock.ToolUse>().ToList();
            // The loop returns when the stop reason is not ToolUse, when no tool-use blocks came
            // back, or when in text-only mode.
            if (turno.StopReason != ModelStopReason.ToolUse || pedidosUso.Count == 0 || soloTexto)
                return turno.Message.PlainText();

            var resultados = await motor.ExecuteToolCallsAsync(
                pedidosUso, contexto, emitter, ct, permitidas);
            // Results are appended as a single message, and cancellation is checked again at the
            // top of the next pass.
            conversacion.Add(resultados);
        }
    }
}
