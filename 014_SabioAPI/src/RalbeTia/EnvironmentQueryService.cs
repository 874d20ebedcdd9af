using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia;

/// <summary>Las tools a las que el entorno del cliente acota la sesión.</summary>
public static class EnvironmentQueryService
{
    /// <summary>Las registradas que el entorno nombra; null si no acota (valen las de la plataforma).</summary>
    public static IReadOnlyList<ToolDescriptor>? ToolsSegun(RalbeTiaEstadoEntornoDTO? estado) =>
        estado?.Herramientas is { Count: > 0 } nombres
            ? UnifiedPlatformTools.Registradas(t => nombres.Contains(t.Name, StringComparer.OrdinalIgnoreCase))
            : null;
}
