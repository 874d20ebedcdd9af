using System.Collections.Concurrent;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Resultados de herramientas que ya existen de forma recuperable, para
/// que el modelo no tenga que reproducirlos por escritura.
/// </summary>
/// <remarks>
/// La salida de una herramienta que genera su resultado ella misma
/// (<c>generar_tabla</c>) la tendría que volver a escribir el modelo en el turno
/// siguiente, con el riesgo de que el mismo número llegue distinto. El resultado se
/// guarda por su identificador y se le entrega al modelo una referencia corta que
/// el portal sustituye por él.
/// </remarks>
public sealed class ResultadosGuardados
{
    /// <summary>Caracteres que se guardan como máximo en un turno. Pasado esto no se guarda más.</summary>
    public const long MaxCaracteresPorTurno = 4_000_000;

    /// <summary>
    /// Lookup ignores case, so a reference written as "r3" finds what was stored as "R3".
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _porId = new(StringComparer.OrdinalIgnoreCase);
    private long _caracteres;
    private int _ultimo;

    /// <summary>El identificador, o null si el turno ya no guarda más.</summary>
    public string? Guardar(string contenido)
    {
        // The length is added before the check and taken back out if it went over. This keeps
        // concurrent calls from both fitting under the cap on the same read. For example, at
        // 3,999,000 stored characters, a 2,000-character result is refused and leaves the total as
        // it was, while a 1,000-character one fits exactly.
        if (Interlocked.Add(ref _caracteres, contenido.Length) > MaxCaracteresPorTurno)
        {
            Interlocked.Add(ref _caracteres, -contenido.Length);
            // The turn keeps working without a stored copy. A null here tells the caller to
            // deliver the content some other way.
            return null;
        }

        // Ids run R1, R2, … and are never reused within an instance. A refused call returns before
        // this line, so it consumes no number.
        var id = "R" + Interlocked.Increment(ref _ultimo);
        _porId[id] = contenido;
        return id;
    }

    /// <summary>
    /// Surrounding spaces in a reference are tolerated. An unknown id, or one whose content was
    /// refused, gives null.
    /// </summary>
    public string? Leer(string id) => _porId.TryGetValue(id.Trim(), out var contenido) ? contenido : null;
}
