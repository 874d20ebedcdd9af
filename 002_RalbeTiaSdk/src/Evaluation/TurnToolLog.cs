using System.Linq;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Evaluation;

/// <summary>
/// Libreta de herramientas del turno en curso: cada llamada ya ejecutada queda anotada con su resultado, y el turno lee
/// de ahí para verificar el envelope.
/// </summary>
/// <remarks>La libreta no se limpia: una misma instancia puede acumular varias rondas.</remarks>
public sealed class TurnToolLog
{
    /// <summary>
    /// Guards both the entry list and the character total, so the caps are checked and updated
    /// together.
    /// </summary>
    private readonly object _candado = new();
    private readonly List<ToolLogEntry> _entradas = new();
    /// <summary>
    /// Caps bound memory for a log that is never cleared: at most 400 entries and 3,000,000 stored
    /// characters.
    /// </summary>
    private const int MaxEntradas = 400;
    private const int MaxCharsArgs = 4000;
    private const int MaxCharsResultado = 40000;

    /// <summary>Techo del total de caracteres anotados: pasado el techo, las entradas nuevas no se anotan.</summary>
    private const int MaxCharsTotal = 3_000_000;
    private int _charsTotales;

    /// <summary>Las ÚNICAS tools que NO se registran: <c>elegir</c> y <c>tareas</c>.</summary>
    public static bool Registrable(ToolDescriptor descriptor)
        => !string.Equals(descriptor.Name, "elegir", StringComparison.OrdinalIgnoreCase)
           && !string.Equals(descriptor.Name, "tareas", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in order and the first match wins, so a name in both sets is classified as
    /// documentation, and anything unrecognized counts as Datos.
    /// </summary>
    public static ToolLogKind Clasificar(ToolDescriptor descriptor)
    {
        var nombre = descriptor.Name;
        if (string.Equals(nombre, "llamar_specialist", StringComparison.OrdinalIgnoreCase)) return ToolLogKind.Especialista;
        if (ToolsDeDocumentacion.Contains(nombre)) return ToolLogKind.Documentacion;
        if (ToolsDeEsquema.Contains(nombre)) return ToolLogKind.Esquema;
        // Either the required capability or membership in the code tool list is enough to classify
        // the call as Codigo.
        if (descriptor.RequiredCapability == "agent.codigo.leer" || Codigo.HerramientasDeCodigo.Es(nombre)) return ToolLogKind.Codigo;
        return ToolLogKind.Datos;
    }

    private static readonly HashSet<string> ToolsDeDocumentacion = new(StringComparer.OrdinalIgnoreCase)
    {
        "leer_doc", "grep_docs", "doc_map",
    };

    private static readonly HashSet<string> ToolsDeEsquema = new(StringComparer.OrdinalIgnoreCase)
    {
        // esquema del diseño congelado — NO es documentación.
        "esquema_tabla", "base_grep", "base_leer",
    };

    public void Add(ToolDescriptor descriptor, string args, string result, bool isError, string perfil,
        bool dejoTarjeta = false)
    {
        // Trimming happens before the lock, and the cap uses the trimmed lengths; an entry holds
        // at most 4,000 + 40,000 = 44,000 characters.
        var entrada = new ToolLogEntry(
            descriptor.Name,
            Clasificar(descriptor),
            Recortar(args, MaxCharsArgs),
            Recortar(result, MaxCharsResultado),
            isError,
            perfil,
            dejoTarjeta,
            descriptor.Category == ToolCategory.Escritura);

        lock (_candado)
        {
            var chars = entrada.Args.Length + entrada.Result.Length;
            // A rejected entry is dropped silently, with no exception and no partial add, so
            // callers cannot tell it was skipped.
            if (_entradas.Count >= MaxEntradas || _charsTotales + chars > MaxCharsTotal)
            {
                // no se anota: degrada a "sin verificación".
                return;
            }
            _charsTotales += chars;
            _entradas.Add(entrada);
        }
    }

    /// <summary>¿Se ejecutó con éxito una ESCRITURA (tool de aplicación/publicación) desde la entrada <c>desde</c>? Con
    /// <c>perfil</c>, sólo una de ese perfil, sin distinguir mayúsculas.</summary>
    public bool HuboGrabacion(int desde = 0, string? perfil = null)
        => Snapshot().Skip(desde).Any(e => !e.IsError && EsGrabacion(e.Tool)
            && (perfil is null || string.Equals(e.Perfil, perfil, StringComparison.OrdinalIgnoreCase)));

    /// <summary>¿Se anotó una tarjeta <b>propia del perfil</b> desde la entrada <c>desde</c>? La comparación del perfil no
    /// distingue mayúsculas.</summary>
    public bool HuboTarjeta(int desde, string perfil)
        => Snapshot().Skip(desde).Any(e => e.DejoTarjeta && string.Equals(e.Perfil, perfil, StringComparison.OrdinalIgnoreCase));

    /// <summary>¿Es una operación de APLICACIÓN/PUBLICACIÓN (por el prefijo del nombre)?</summary>
    public static bool EsGrabacion(string tool)
        => tool.StartsWith("aplicar_", StringComparison.OrdinalIgnoreCase)
           || tool.StartsWith("publicar_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate while Add runs on other threads.
    /// </summary>
    public IReadOnlyList<ToolLogEntry> Snapshot()
    {
        lock (_candado) return _entradas.ToList();
    }

    /// <summary>
    /// A null input becomes an empty string, so stored entries never hold null Args or Result.
    /// </summary>
    private static string Recortar(string? texto, int max)
        => string.IsNullOrEmpty(texto) ? string.Empty : texto.Length <= max ? texto : texto[..max];
}
