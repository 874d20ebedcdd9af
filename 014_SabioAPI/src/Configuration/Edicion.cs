using Microsoft.Extensions.Configuration;

namespace SabioAPI.Configuration;

/// <summary>
/// Qué edición del programa está corriendo: la MelvaZa de siempre, o Ibis.
/// </summary>
/// <remarks>
/// La edición se elige con una variable de entorno. Los textos fijos que nombran al
/// programa o a su asistente se adaptan con <see cref="Adaptar"/>.
/// </remarks>
public static class Edicion
{
    /// <summary>
    /// Variable de entorno que indica la edición.
    /// </summary>
    public const string Variable = "SABIO_PRODUCTO";
    public const string IbisGo = "IbisGo";

    /// <summary>
    /// Read once at startup; changing the variable takes a restart. Spaces and case are ignored,
    /// and any other value, or none, means MelvaZa.
    /// </summary>
    public static bool EsIbis { get; } =
        string.Equals(Environment.GetEnvironmentVariable(Variable)?.Trim(), IbisGo, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Nombre de la edición.
    /// </summary>
    public static string Nombre => EsIbis ? "Ibis" : "MelvaZa";

    /// <summary>
    /// El nombre del asistente: en Go es Selrovik, en Ibis Claudia.
    /// </summary>
    public static string Agente => EsIbis ? "Claudia" : "Selrovik";

    /// <summary>
    /// Las funciones que se tratan aparte en Ibis.
    /// </summary>
    public static readonly IReadOnlySet<string> FuncionesDeIbis =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Selrovik", "Tableros" };

    /// <summary>
    /// Si el doble factor es obligatorio: en Ibis siempre; si no, según Settings:Mfa:Obligatorio.
    /// </summary>
    public static bool DobleFactorObligatorio(IConfiguration configuracion) =>
        EsIbis || configuracion.GetValue<bool>("Settings:Mfa:Obligatorio", false);

    /// <summary>
    /// Los días que le quedan de prueba a esta base, o null si no tiene fecha de corte.
    /// </summary>
    /// <remarks>
    /// La fecha está en la config de esa empresa.
    /// </remarks>
    public static int? DiasDePrueba(IConfiguration configuracion, string alias, DateTime hoy)
    {
        // Only an exact yyyy-MM-dd date counts; a missing or malformed date gives null, as if
        // there were no cutoff.
        if (!DateTime.TryParseExact(configuracion[$"Settings:Empresas:{alias.Trim()}:PruebaHasta"]?.Trim(),
                "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var hasta))
            return null;

        // Compares whole days, so a cutoff of 2030-01-10 against a today of 2030-01-08 gives 2;
        // past the cutoff the result is negative.
        return (hasta.Date - hoy.Date).Days;
    }

    /// <summary>
    /// El nombre y la cara que corresponden a la edición que está corriendo: el texto
    /// trae «MelvaZa», «Selrovik» o «el asistente de MelvaZa», y en
    /// Ibis salen el nombre y la identidad que corresponden.
    /// </summary>
    public static string Adaptar(string texto)
    {
        if (!EsIbis || string.IsNullOrEmpty(texto))
            return texto;

        // Order matters: the longer phrases go first so "el asistente de MelvaZa" becomes "la
        // asistente de Ibis" whole before "MelvaZa" alone is replaced.
        var enIbis = NombresEnIbis.Aggregate(texto, (t, par) => t.Replace(par.de, par.a, StringComparison.Ordinal));
        return SabioASecas.Replace(enIbis, Nombre);
    }

    /// <summary>
    /// Reemplazos que se aplican en orden; lo que queda de «Sabio» suelto se cambia al final.
    /// </summary>
    private static readonly (string de, string a)[] NombresEnIbis =
    {
        ("el asistente de MelvaZa", "la asistente de Ibis"),
        ("el equipo Sabio", "el equipo de Ibis"),
        ("Selrovik", "Claudia"),
        ("MelvaZa", "Ibis"),
        ("MelvaZa", "Ibis"),
        ("MelvaZa", "Ibis"),
        ("MelvaZa", "Ibis"),
    };

    /// <summary>
    /// Only a standalone "Sabio" is replaced; one followed by a hyphen, an underscore or a dot and
    /// a letter, as in "Sabio.Api" or "Sabio-x", is left as it is.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SabioASecas =
        new(@"\bSabio\b(?![-_]|\.[A-Za-z])", System.Text.RegularExpressions.RegexOptions.Compiled);
}
