using QuataTia.DTOs.Consola;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Estado de una ronda de la consola SQL con IA: qué consultas ya probó el agente y la propuesta
/// que queda guardada como respuesta final.
/// </summary>
public sealed class ConsolaSqlIaSesion
{
    public SqlIaResponseDTO? Propuesta { get; private set; }

    public void MarcarProbada(string sql)
    {
        // Recorded normalized, so FueProbada matches by text regardless of comments, spacing, case
        // or a trailing semicolon.
        lock (_candado) _probadas.Add(ConsolaSqlIaReglas.Normalizar(sql));
    }

    public bool FueProbada(string sql)
    {
        // A blank query never counts as tried, even if an empty text was recorded.
        if (string.IsNullOrWhiteSpace(sql)) return false;
        lock (_candado) return _probadas.Contains(ConsolaSqlIaReglas.Normalizar(sql));
    }

    public void Guardar(SqlIaResponseDTO propuesta)
    {
        // Only the last saved proposal remains; each call replaces the previous one.
        lock (_candado) Propuesta = propuesta;
    }

    // Normalizadas, para que el cotejo no se desarme por un blanco o un ";" de más.
    // Sólo vale la ronda en curso.
    private readonly HashSet<string> _probadas = new(StringComparer.Ordinal);
    private readonly object _candado = new();
}
