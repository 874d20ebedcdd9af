namespace RalbeTia.Sdk.Specialists;

/// <summary>
/// Lo que entregó un trabajo delegado a un especialista: si salió bien, su texto y, si no,
/// el motivo.
/// </summary>
public sealed record SpecialistOutcome(
    bool Ok,
    string? Texto,
    string? Motivo = null)
{
    /// <summary>
    /// El encargo terminó sin emitir un cierre con su encabezado de contrato, pero dejó un
    /// entregable utilizable. Transporte: no cambia lo que se muestra.
    /// </summary>
    public bool Parcial { get; init; }

    /// <summary>
    /// Carried back with the result but never read by the shown code.
    /// </summary>
    public string? Metricas { get; init; }
}
