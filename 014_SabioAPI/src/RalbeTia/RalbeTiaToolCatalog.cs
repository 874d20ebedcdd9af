using System.Reflection;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Los nombres de tools que el código declara (la constante ToolName de cada IAgentTool): las
/// funciones del SDK y las herramientas de producción de Sabio.
/// </summary>
public static class RalbeTiaToolCatalog
{
    public static IReadOnlyList<string> FunctionNames { get; } = Declaradas(typeof(IAgentTool).Assembly);

    public static IReadOnlyList<string> ProductionToolNames { get; } = Declaradas(typeof(RalbeTiaToolCatalog).Assembly);

    private static IReadOnlyList<string> Declaradas(Assembly ensamblado)
    {
        Type?[] tipos;
        try { tipos = ensamblado.GetTypes(); }
        catch (ReflectionTypeLoadException e) { tipos = e.Types; }
        return tipos
            .Where(t => t is { IsAbstract: false } && typeof(IAgentTool).IsAssignableFrom(t))
            .Select(t => t!.GetField("ToolName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
    }
}
