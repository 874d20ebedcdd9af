namespace RalbeTia.Sdk.Tools;

/// <summary>Límites por tool.</summary>
/// <param name="MaxResultChars">Tope de caracteres del resultado devuelto al modelo.</param>
/// <param name="TimeoutSeconds">Tiempo máximo de ejecución por invocación.</param>
public sealed record ToolLimits(int MaxResultChars, int TimeoutSeconds);
