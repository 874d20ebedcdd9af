using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Tools;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Las tools de la plataforma que ve el agente en una sesión: las de base (sin grupo) más los grupos
/// que carga lo que pide el mensaje, sin las que aloja el proveedor, más las del entorno.
/// </summary>
public static class UnifiedPlatformTools
{
    public static IReadOnlyList<ToolDescriptor> TodosSegun(string alias, IntentionQueryDecision decision,
        IReadOnlyList<ToolDescriptor>? alsoIncluir = null)
    {
        var grupos = new List<ToolGroup>();
        if (decision.TablerosQuery) grupos.Add(GruposDeTools.Tableros);
        if (decision.ProcesosGridQuery) grupos.Add(GruposDeTools.CargasMasivas);
        if (decision.CargaFacturaQuery) grupos.Add(GruposDeTools.Compras);
        if (decision.ExportDatosQuery) grupos.Add(GruposDeTools.Archivos);

        return Registradas(t => t.Grupo is null || grupos.Contains(t.Grupo))
            .Where(t => !RalbeTiaHostedTools.BlocklistNames.Contains(t.Name, StringComparer.OrdinalIgnoreCase))
            .Concat(alsoIncluir ?? [])
            .DistinctBy(t => t.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Las tools registradas en el alcance del pedido en curso que cumplen el filtro.</summary>
    internal static IReadOnlyList<ToolDescriptor> Registradas(Func<ToolDescriptor, bool> filtro)
    {
        var servicios = new HttpContextAccessor().HttpContext?.RequestServices;
        return servicios is null
            ? []
            : servicios.GetServices<IAgentTool>().Select(t => t.Descriptor).Where(filtro).ToList();
    }
}
