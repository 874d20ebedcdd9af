using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Tools;

namespace SabioAPI.RalbeTia;

/// <summary>Las tools que suma el entorno del cliente mientras corre la sesión.</summary>
public static class RuntimeEnvironmentTools
{
    /// <summary>Con la hoja de detalle en el panel: el grupo de archivos, que cambia la planilla que se ve.</summary>
    public static IReadOnlyList<ToolDescriptor> HojaDetalle() =>
        UnifiedPlatformTools.Registradas(t => t.Grupo == GruposDeTools.Archivos);

    /// <summary>Con adjuntos en la charla: la lectura del adjunto.</summary>
    public static IReadOnlyList<ToolDescriptor> Hayako() =>
        UnifiedPlatformTools.Registradas(t => t.Name == LeerAdjuntoTool.ToolName);
}
