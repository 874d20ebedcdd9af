namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Lo que escuchan las automatizaciones prendidas de UNA empresa: los casos de grabación, los prefijos
/// de caso y las tablas.
/// </summary>
public sealed class AutomatizacionEscuchaEmpresa
{
    /// <summary>
    /// Si alguna automatización de grabación se declaró sin casos, y por eso escucha todos los logs.
    /// </summary>
    public bool TodosLosLogs { get; init; }

    /// <summary>Los casos exactos (Sistema.Fun) a los que hay que escucharles los log.</summary>
    public IReadOnlySet<string> Casos { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Casos prefijados (declarados con * al final): se escuchan todos los que comiencen con esto. Es decir,
    /// CUBOS.* escucha a CUBOS.CO, CUBOS.CL, CUBOS.X.
    /// </summary>
    public IReadOnlyList<string> Prefijos { get; init; } = [];

    /// <summary>
    /// Tablas que le interesan a esta empresa.
    /// </summary>
    public IReadOnlySet<string> Tablas { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Si hay que escuchar logs: se escuchan todos o hay casos o prefijos.
    /// </summary>
    public bool Logs => TodosLosLogs || Casos.Count > 0 || Prefijos.Count > 0;

    /// <summary>
    /// Si el caso de este log atiende alguna automatización: se escuchan todos, está entre los casos
    /// exactos, o comienza con alguno de los prefijos.<para/>
    /// Compara ignorando mayúsculas y tras quitar espacios.
    /// </summary>
    public bool EscuchaLog(string? casous)
    {
        var caso = casous?.Trim();
        if (string.IsNullOrEmpty(caso)) return false;
        // Prefix match is plain StartsWith, so the prefix "CUBOS." matches "CUBOS.CO" but "CUBOS"
        // alone would also match "CUBOSX".
        return TodosLosLogs || Casos.Contains(caso)
            || Prefijos.Any(p => caso.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }
}
