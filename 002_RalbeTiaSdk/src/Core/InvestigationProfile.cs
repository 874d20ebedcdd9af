using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Perfil declarativo, en memoria, para tareas de INVESTIGACIÓN: nombre, prompt de sistema, modelo,
/// herramientas, tope de salida, presupuesto y esfuerzo de razonamiento, y si streamea el texto.
/// </summary>
public sealed record InvestigationProfile(
    string Nombre,
    string SystemPrompt,
    string Modelo,
    IReadOnlyList<IAgentTool> Toolset,
    int MaxOutputTokens,
    int ThinkingBudgetTokens,
    string ThinkingEffort,
    bool StreamearTexto);
