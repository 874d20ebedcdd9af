using RalbeTia.Sdk.Providers;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Resultado de una investigación del Agent cerebro principal.
/// </summary>
public sealed record InvestigationOutcome(
    string Texto,
    IReadOnlyList<ModelMessage> Messages,
    bool UsoTools,
    bool CortadoPorPresupuesto);
