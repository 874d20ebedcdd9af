using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers;

namespace RalbeTia.Sdk.Tools;
//este es el contexto de ejecucion de la tool
/// <summary>
/// Everything a tool invocation needs beyond its inputs. The executor builds this and hands it to
/// every call; tools read what they need and ignore the rest. <see cref="Budget"/> is the live instance
/// the loop uses — tools must consult it rather than keeping their own count.
/// </summary>
/// <param name="Principal">Identity, tenancy path, capability — the containment boundary for every action.</param>
/// <param name="Emitter">Structured-event sink back to the host.</param>
/// <param name="GrantedCapabilities">The capabilities this turn was authorized for. Separate from
/// <see cref="Principal"/>'s grants because "what the principal may do" and "what this turn was authorized for"
/// are not the same set.</param>
public sealed record ToolExecutionContext(
    AgentPrincipal Principal,
    AgentEventEmitter Emitter,
    IReadOnlySet<string> GrantedCapabilities)
{
    /// <summary>The catalog the turn admitted — the tools the MODEL could invoke. Empty when no registry fed the context
    /// (a unit test calling a tool directly).</summary>
    public IReadOnlyList<IAgentTool> Toolset { get; init; } = Array.Empty<IAgentTool>();

    /// <summary>The tool set a specialist is offered. Empty when no registry fed the context.</summary>
    public IReadOnlyList<IAgentTool> ToolsetParaEspecialistas { get; init; } = Array.Empty<IAgentTool>();

    /// <summary>The shared budget the loop uses for this turn.</summary>
    public TurnBudget Budget { get; init; }

    /// <summary>The budget of the profile running this call, when one was set.</summary>
    public TurnBudget PresupuestoDelPerfil { get; init; }

    /// <summary>This turn's log of what the tools did and at what cost (<see cref="TurnToolLog"/>).
    /// Null when no host built one — tools then skip the recording.</summary>
    public TurnToolLog Registro { get; init; }

    /// <summary>What the user is looking at, when the host declares it. Null for a headless caller.</summary>
    public AgentScreenContext Screen { get; init; }

    /// <summary>The brief the orchestrator wrote for THIS dispatch.</summary>
    public string Encargo { get; init; }

    /// <summary>The performer's name.</summary>
    public string Perfil { get; init; }

    /// <summary>This turn's scratchpad. Null when no host built one — the task tools then say so instead
    /// of silently writing somewhere nobody reads.</summary>
    public TurnTaskList Tareas { get; init; }

    /// <summary>The tool results this turn's search parked. Null when no host parked any.</summary>
    public ResultadosGuardados Resultados { get; init; }

    /// <summary>The user's actual words this turn. A tool that needs to know what the user asked reads THIS and never
    /// parses <see cref="Encargo"/>, which is the orchestrator's paraphrase.</summary>
    public string MensajeUsuario { get; init; }

    /// <summary>The starter button the user picked, if that is what started the turn.</summary>
    public string BotonElegido { get; init; }

    /// <summary>True on the unattended variant — no human to ask.</summary>
    public bool Autonomo { get; init; }

    /// <summary>The model's conversation history, projected by the caller from the host's records. Empty on
    /// any caller that does not carry one.</summary>
    public IReadOnlyList<ModelMessage> Historial { get; init; } = Array.Empty<ModelMessage>();

    /// <summary>The user's attachments this turn, projected by the host. Empty on any caller that does not carry one.</summary>
    public IReadOnlyList<AgentAttachment> Attachments { get; init; } = Array.Empty<AgentAttachment>();

    /// <summary>The tenant switch, when the turn ended in one. The host reads it back from the loop's return.</summary>
    public CambioDeEmpresa CambioDeEmpresa { get; init; }
}
