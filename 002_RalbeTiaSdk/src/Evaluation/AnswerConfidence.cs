namespace RalbeTia.Sdk.Evaluation;

/// <summary>Confianza con que el agente cierra su respuesta.</summary>
public enum AnswerConfidence
{
    SinConclusion,
    Baja,
    Media,
    Alta,
}
