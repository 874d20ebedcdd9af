namespace RalbeTia.Sdk.Evaluation;

/// <summary>
/// Las secciones del artefacto ya separadas, con su confianza y el texto crudo.
/// </summary>
public sealed record AnswerEnvelope(
    string? Conclusion,
    IReadOnlyList<string> Evidence,
    IReadOnlyList<string> Discarded,
    AnswerConfidence Confidence,
    string RawText);
