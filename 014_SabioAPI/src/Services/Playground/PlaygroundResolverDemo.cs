using SabioAPI.Interfaces;
using SabioAPI.Services.Playground.Fabrica;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Resolución de <i>"esa demo"</i>: la pista (alias o palabras del nombre, sin importar mayúsculas
/// ni tildes) contra las demos creadas; sin pista, la única demo si hay una sola. Devuelve la demo y,
/// cuando no se pudo decidir, la razón.
/// </summary>
public static class PlaygroundResolverDemo
{
    public static (PlaygroundDemoDTO? Demo, string? Error) Resolver(IPlaygroundService playground, string? pista)
    {
        string p = (pista ?? "").Trim();
        if (p.Length > 0)
        {
            // An exact hit on the hint returns at once; otherwise the hint falls back to word
            // matching over every demo.
            var obtenido = playground.Obtener(p);
            if (obtenido.Demo is not null) return (obtenido.Demo, null);
        }
        var demos = playground.Listar().Demos;
        if (demos.Count == 0) return (null, "No hay demos creadas.");
        // Without a hint only a single demo is unambiguous; with several the caller is asked to
        // choose.
        if (p.Length == 0)
            return demos.Count == 1
                ? (demos[0], null)
                : (null, $"Decí qué demo (alias o nombre). Las que hay: {Lista(demos)}.");
        // por alias, nombre, prospecto, modelo y rubro
        var palabras = Palabras(p);
        // A hint made only of filler or short words leaves no words to match, so it reports that
        // no demo matches instead of matching them all.
        var hallados = palabras.Count == 0 ? new List<PlaygroundDemoDTO>()
            : demos.Where(d =>
            {
                string s = Texto(d);
                // Both sides go through Normal, so an ordinal comparison is enough and it matches
                // inside words: "PANAD" finds "PANADERIA".
                return palabras.All(w => s.Contains(w, StringComparison.Ordinal));
            }).ToList();   // todas las palabras de la pista tienen que estar en el texto de la demo
        // Two or more matches are not resolved; the caller is asked for the alias.
        if (hallados.Count == 1) return (hallados[0], null);
        return hallados.Count == 0
            ? (null, $"No hay una demo «{p}». Las que hay: {Lista(demos)}.")
            : (null, $"«{p}» puede ser {Lista(hallados)}: pasá el alias.");
    }

    /// <summary>Las demos legibles: alias entre comillas invertidas y nombre, máximo doce.</summary>
    private static string Lista(IEnumerable<PlaygroundDemoDTO> demos) =>
        string.Join(", ", demos.Take(12).Select(d => $"`{d.Alias}` ({d.Nombre})"));

    /// <summary>
    /// The rubro and subrubro come from the catalog model, so a hint can name the trade even if the
    /// demo name does not say it.
    /// </summary>
    private static string Texto(PlaygroundDemoDTO d)
    {
        var modelo = PlaygroundCatalogo.BuscarModelo(d.Modelo);
        return Normal($"{d.Alias} {d.Nombre} {d.Prospecto} {d.Modelo} {modelo?.Rubro} {modelo?.Subrubro}");
    }

    /// <summary>
    /// Las palabras con información de la <i>pista</i> (tres letras o más), sin las de relleno
    /// (artículos, «demo», «empresa»…).
    /// </summary>
    private static List<string> Palabras(string pista) => Normal(pista).Split(Separadores,
            StringSplitOptions.RemoveEmptyEntries)
        .Where(w => w.Length >= 3 && !Relleno.Contains(w)).Distinct().ToList();

    /// <summary>Mayúsculas y sin tildes, para comparar de forma estable.</summary>
    private static string Normal(string texto) => LimpiezaBaseCliente.SinTildes(texto).ToUpperInvariant();

    /// <summary>Palabras de la pista que no sirven para distinguir demos.</summary>
    private static readonly HashSet<string> Relleno = new(StringComparer.Ordinal)
    {
        "LA", "LAS", "EL", "LOS", "DE", "DEL", "UNA", "UNO", "DEMO", "DEMOS", "BASE", "EMPRESA",
        "CON", "PARA", "ESA", "ESTA", "SRL", "SA", "SAS"
    };

    /// <summary>
    /// Guillemets and quotes are separators because the error messages quote the hint between them.
    /// </summary>
    private static readonly char[] Separadores =
        [' ', ',', '.', ';', ':', '-', '_', '«', '»', '"', '\'', '(', ')', '/'];
}
