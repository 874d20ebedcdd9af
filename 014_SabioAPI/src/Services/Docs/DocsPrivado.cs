using System.Text.RegularExpressions;

namespace SabioAPI.Services.Docs;

/// <summary>
/// Resuelve los bloques «:::solo &lt;empresa&gt;». Sin empresa, el documento de todos: se borran todos
/// los bloques. Con empresa, el suyo: se quedan los de ella sin el marcador y se borran los de las
/// demás. Un bloque que se quita y no se cierra llega hasta el final.
/// </summary>
public static partial class DocsPrivado
{
    /// <summary>El alias que significa todas las empresas.</summary>
    public const string ConSesion = "*";

    /// <summary>La carpeta del documento que se da con sesión. El guion bajo no puede empezar un alias, así que no choca con ninguno.</summary>
    public const string CarpetaConSesion = "_con-sesion";

    /// <summary>
    /// Las empresas a las que se enseña una entrada, sin repetidos, separadas aunque vengan juntas con
    /// coma, punto y coma, o espacio. Un alias inválido se descarta solo. Si alguna es «*», va primero:
    /// enseña a todas.
    /// </summary>
    public static List<string> NormalizarVisibles(IEnumerable<string> empresas)
    {
        // Each entry is split on comma, semicolon or space before checking for "*", so "*,acme"
        // still counts as all companies.
        List<string> separados = (empresas ?? []).SelectMany(e => (e ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
        List<string> lista = Normalizar(separados);
        // "*" fails the alias pattern, so Normalizar drops it; it is looked for in the split list
        // and put back at the front here.
        if (!separados.Any(e => e.Trim() == ConSesion))
        {
            return lista;
        }
        return [ConSesion, .. lista];
    }

    /// <summary>
    /// Lowercases, keeps only names that match the alias pattern and removes duplicates in
    /// first-seen order; null or empty input gives an empty list.
    /// </summary>
    public static List<string> Normalizar(IEnumerable<string> empresas)
    {
        return (empresas ?? [])
            .SelectMany(e => (e ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(e => e.Trim().ToLowerInvariant())
            .Where(e => RegexAlias().IsMatch(e))
            .Distinct()
            .ToList();
    }

    public static bool AliasValido(string alias)
    {
        // Unlike Normalizar this neither trims nor lowercases, so "Acme" and " acme" are rejected
        // here.
        return alias is not null && RegexAlias().IsMatch(alias);
    }

    /// <summary>El documento de todos, sin lo que solo es para una empresa.</summary>
    public static string ParaTodos(string cuerpo)
    {
        return Recortar(cuerpo, null);
    }

    /// <summary>El de una empresa: lo suyo y lo de todos.</summary>
    public static string ParaEmpresa(string cuerpo, string alias)
    {
        return Recortar(cuerpo, alias);
    }

    /// <summary>Las empresas que el documento nombra en sus bloques, para saber a quién hay que mostrárselo.</summary>
    public static HashSet<string> EmpresasDeLosBloques(string cuerpo)
    {
        HashSet<string> empresas = new(StringComparer.Ordinal);
        // The text is split on '\n' only; a leftover '\r' falls inside the trailing capture and is
        // dropped by Normalizar's trim.
        foreach (string linea in cuerpo.Split('\n'))
        {
            Match m = RegexSolo().Match(linea);
            if (m.Success)
            {
                // Only commas separate companies within the marker, but Normalizar splits again on
                // ';' and spaces, so "solo a b" names both.
                empresas.UnionWith(Normalizar(m.Groups[1].Value.Split(',')));
            }
        }
        return empresas;
    }

    public static bool TieneBloques(string cuerpo)
    {
        // The cheap ordinal search for ":::" skips the regex on texts with no containers at all.
        return cuerpo.Contains(":::", StringComparison.Ordinal) && RegexSoloEnTexto().IsMatch(cuerpo);
    }

    /// <summary>Los nombres de archivo que referencia el texto.</summary>
    public static IEnumerable<string> Archivos(string texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return [];
        }
        // Lazy sequence: the regex only runs when the caller enumerates it, and a repeated name
        // comes back once per match.
        return RegexArchivo().Matches(texto).Select(m => m.Groups[1].Value);
    }

    /// <summary>
    /// Pone la firma a cada archivo del texto: «archivos/nombre» pasa a «archivos/nombre?f=…». Si no
    /// hay firma para uno, se queda como estaba.
    /// </summary>
    public static string ConFirmas(string texto, Func<string, string?> firmar)
    {
        if (string.IsNullOrEmpty(texto))
        {
            // Null or empty text comes back as it was and the callback is never called.
            return texto!;
        }
        return RegexArchivo().Replace(texto, m =>
        {
            string? firma = firmar(m.Groups[1].Value);
            // The rebuilt link keeps only the captured name; the lookahead refuses names already
            // followed by '?', so a link that has a query is never signed twice.
            return firma is null ? m.Value : "archivos/" + m.Groups[1].Value + "?f=" + firma;
        });
    }

    private static string Recortar(string cuerpo, string alias)
    {
        // Without a "solo" marker the body is returned untouched, CRLF endings included; otherwise
        // the output uses '\n' only.
        if (!TieneBloques(cuerpo))
        {
            return cuerpo;
        }
        System.Text.StringBuilder salida = new();
        // CRLF is normalised first so that the trimmed comparisons against ":::" and the fences
        // line up.
        string[] lineas = cuerpo.Replace("\r\n", "\n").Split('\n');
        // por cada bloque abierto se guarda si es un «:::solo» y si se quita:
        // el que es de la empresa se abre y solamente su marcador se quita.
        Stack<(bool bloque, bool quitar)> pila = new();
        bool codigo = false;
        foreach (string linea in lineas)
        {
            string quitada = linea.Trim();
            // si alguno de los bloques abiertos se quita, la línea no se escribe.
            bool ocultando = pila.Any(b => b.quitar);
            if (quitada.StartsWith("```", StringComparison.Ordinal))
            {
                // Inside a fenced code sample markers are plain text; the fence lines themselves
                // follow the hiding of their surroundings.
                codigo = !codigo;
                if (!ocultando)
                {
                    salida.Append(linea).Append('\n');
                }
                continue;
            }
            if (!codigo)
            {
                Match abre = RegexSolo().Match(linea);
                if (abre.Success)
                {
                    List<string> empresas = Normalizar(abre.Groups[1].Value.Split(','));
                    // With no company every block is removed; with one, the block stays only if
                    // its normalised list contains the alias exactly, so the alias must already be
                    // lowercase.
                    pila.Push((true, alias is null || !empresas.Contains(alias)));
                    continue;
                }
                // A ":::" with nothing open is ordinary text and is written as such.
                if (quitada == ":::" && pila.Count > 0)
                {
                    (bool bloque, bool quitar) cierra = pila.Pop();
                    // The closing line of a "solo" block is never written, even when the block was
                    // kept.
                    if (!cierra.bloque && !ocultando)
                    {
                        salida.Append(linea).Append('\n');
                    }
                    continue;
                }
                // Length over 3 excludes a bare ":::", which was handled above only when something
                // was open.
                if (quitada.StartsWith(":::", StringComparison.Ordinal) && quitada.Length > 3)
                {
                    // un contenedor común: su línea de apertura y la de cierre se quedan.
                    pila.Push((false, false));
                    if (!ocultando)
                    {
                        salida.Append(linea).Append('\n');
                    }
                    continue;
                }
            }
            if (!ocultando)
            {
                salida.Append(linea).Append('\n');
            }
        }
        // Strips the trailing '\n' added after the last line, and any empty lines at the very end.
        return salida.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// At most 40 characters, starting with a lowercase letter or digit; '_' and '-' only after the
    /// first, so "_con-sesion" never matches.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,39}$")]
    private static partial Regex RegexAlias();

    /// <summary>
    /// The \b keeps "solos" from counting; group 1 is everything after "solo" on the same line.
    /// </summary>
    [GeneratedRegex(@"^\s*:::\s*solo\b(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex RegexSolo();

    [GeneratedRegex(@"^\s*:::\s*solo\b", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex RegexSoloEnTexto();

    [GeneratedRegex(@"archivos/([A-Za-z0-9][A-Za-z0-9._-]*\.[A-Za-z0-9]{2,5})(?![A-Za-z0-9._?-])")]
    private static partial Regex RegexArchivo();
}
