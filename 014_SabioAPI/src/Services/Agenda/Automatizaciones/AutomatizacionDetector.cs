namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>Reconoce las sentencias que manda el propio programa al grabar o al correr un proceso
/// (sqlAfter_save, sqlRun_program): ésas no se cargan a mano en un evento.</summary>
public static class AutomatizacionDetector
{
    public static bool OrigenEntrante(string sentencia)
    {
        string s = (sentencia ?? string.Empty).Trim();
        return s.StartsWith("sqlAfter_save", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("sqlRun_program", StringComparison.OrdinalIgnoreCase);
    }
}
