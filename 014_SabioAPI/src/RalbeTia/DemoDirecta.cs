using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Modo de demo directa del playground: mientras está abierto para una empresa (por el flujo
/// asíncrono en curso), las herramientas de escritura de esa empresa no piden la confirmación
/// humana en el mensaje.
/// </summary>
internal static class DemoDirecta
{
    /// <summary>Sufijo del turno con el que se aplica en la demo directa.</summary>
    private const string SufijoTurno = ":demo-directa";

    internal static IDisposable Abrir(string demo)
    {
        // The previous value is kept so nested openings restore the outer demo on dispose.
        var anterior = DemoDelPermiso.Value;
        // AsyncLocal applies only to this async flow and the flows it starts, not to other
        // requests.
        DemoDelPermiso.Value = demo;
        return new Cierre(anterior);
    }

    internal static bool Activa(ToolExecutionContext context)
    {
        var demo = DemoDelPermiso.Value;
        return demo is not null
            && demo.Length > 0
            && string.Equals(demo, context.Principal.AliasDatos, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Con la demo directa activa no se pide confirmación; fuera de ella se exige la confirmación humana del mensaje.</summary>
    internal static ToolResult? ExigirSi(ToolExecutionContext context, string accion, IEnumerable<string>? loPropuesto = null)
        => Activa(context) ? null : ConfirmacionHumana.ExigirSiEnElMensaje(context, accion, loPropuesto);

    /// <summary>
    /// Demo applies use a turn of their own, kept apart from normal and correction turns.
    /// </summary>
    internal static string TurnoDeAplicar(string turno) => turno + SufijoTurno;

    /// <summary>La base es de playground si el nombre de su archivo empieza con <c>PLAY_</c>.</summary>
    internal static bool EsBasePlayground(string baseDeLaDemo)
        => Path.GetFileName((baseDeLaDemo ?? string.Empty).Replace('\\', '/'))
            .StartsWith("PLAY_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Herramientas que aplican cambios.
    /// </summary>
    internal static readonly IReadOnlySet<string> Aplicadoras = new HashSet<string>(StringComparer.Ordinal)
    {
        "aplicar_comprobantes",
        "aplicar_configuracion",
        "aplicar_maestros",
        "aplicar_usuarios",
        "publicar_informe",
        "tablero_accion",
    };

    private static readonly AsyncLocal<string?> DemoDelPermiso = new();

    private sealed class Cierre : IDisposable
    {
        private readonly string? _anterior;
        private int _cerrado;

        public Cierre(string? anterior) => _anterior = anterior;

        public void Dispose()
        {
            // Dispose restores the previous value only once, even if it is called again.
            if (Interlocked.Exchange(ref _cerrado, 1) == 0) DemoDelPermiso.Value = _anterior;
        }
    }
}
