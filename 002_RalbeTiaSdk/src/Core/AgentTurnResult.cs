using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Providers;

namespace RalbeTia.Sdk.Core;

public sealed class AgentTurnResult
{
    /// <summary>
    /// Answer and Verificacion are nullable; a result can be returned with either left unset.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>Mensajes de conversación del turno.</summary>
    public IReadOnlyList<ModelMessage> Messages { get; init; } = [];

    public Evaluation.AnswerEnvelope? Answer { get; init; }

    public string? ErrorMessage { get; init; }

    public int Iterations { get; init; }

    /// <summary>
    /// Defaults to ModelUsage.Empty rather than null, so readers need no null check.
    /// </summary>
    public ModelUsage Usage { get; init; } = ModelUsage.Empty;

    /// <summary>Verificación de la evidencia de la respuesta, si se hizo.</summary>
    public EvidenceVerification? Verificacion { get; init; }
}
