namespace RalbeTia.Sdk.Evaluation;

/// <summary>
/// Las secciones de la respuesta del agente — <c>## Conclusión</c>,
/// <c>## Evidencia</c>, <c>## Confianza</c>, <c>## Descartado</c> — separadas del texto
/// que va antes.
///
/// Una respuesta SIN <c>## Conclusión</c> separada deja <see cref="Conclusion"/> en
/// <c>null</c>: ni se exige, ni se rellena.
/// </summary>
public sealed record AnswerSections(
    string? Conclusion,
    AnswerConfidence? Confidence,
    IReadOnlyList<string> Evidence,
    IReadOnlyList<string> Discarded)
{
    /// <summary>
    /// The only headings that end a conclusion; any other "## " line stays inside it. Each is
    /// matched after a newline, so "## Evidencias" also ends it.
    /// </summary>
    private static readonly string[] Internas = ["## Evidencia", "## Descartado", "## Confianza"];

    /// <summary>
    /// Separa las secciones. Nunca inventa una conclusión: si no hay
    /// <c>## Conclusión</c>, <see cref="Conclusion"/> queda <c>null</c>.
    /// </summary>
    public static AnswerSections Parse(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return new AnswerSections(null, null, [], []);
        }

        // The accented heading is tried first and the first one found wins; the unaccented
        // spelling is a fallback.
        string? conclusion = Extraer(texto, hastaInterno: true, "## Conclusión", "## Conclusion");
        string? confidenceRaw = Extraer(texto, hastaInterno: false, "## Confianza");

        return new AnswerSections(
            Limpiar(conclusion),
            LeerConfianza(confidenceRaw),
            ExtraerItems(Extraer(texto, hastaInterno: false, "## Evidencia")),
            ExtraerItems(Extraer(texto, hastaInterno: false, "## Descartado")));
    }

    /// <summary>
    /// Etiqueta neutra de la confianza, para la tarjeta y para Pulso.
    /// </summary>
    public static string? ToLabel(AnswerConfidence? confidence)
    {
        return confidence switch
        {
            AnswerConfidence.Alta => "alta",
            AnswerConfidence.Media => "media",
            AnswerConfidence.Baja => "baja",
            AnswerConfidence.SinConclusion => "sin-conclusion",
            _ => "desconocida",
        };
    }

    /// <summary>
    /// El cuerpo de una sección markdown (<c>## Algo</c>), desde el fin del encabezado hasta
    /// ANTES de la siguiente sección interna (con <paramref name="hastaInterno"/>) o del
    /// siguiente <c>## </c>.
    /// </summary>
    private static string? Extraer(string texto, bool hastaInterno, params string[] encabezados)
    {
        foreach (string encabezado in encabezados)
        {
            int indice = EvidenceContract.IndexOfHeading(texto, encabezado);

            if (indice < 0)
            {
                continue;
            }

            int cuerpo = indice + encabezado.Length;

            int fin;
            if (hastaInterno)
            {
                // Min of the nearest internal heading. Example: with Evidencia at 120 and
                // Confianza at 80, the conclusion ends at 80; with none, -1 takes the rest of the
                // text.
                fin = Internas
                    .Select(h => texto.IndexOf("\n" + h, cuerpo, StringComparison.OrdinalIgnoreCase))
                    .Where(i => i >= 0)
                    .DefaultIfEmpty(-1)
                    .Min();
            }
            else
            {
                // Ordinal here, but the heading was found ignoring case; any next "## " line ends
                // the section.
                fin = texto.IndexOf("\n## ", cuerpo, StringComparison.Ordinal);
            }

            return fin >= 0 ? texto[cuerpo..fin] : texto[cuerpo..];
        }

        return null;
    }

    private static IReadOnlyList<string> ExtraerItems(string? seccion)
    {
        if (string.IsNullOrWhiteSpace(seccion))
        {
            return [];
        }

        return seccion
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.TrimStart('-', '*', '•', ' ', '\t').Trim())
            .Where(l => l.Length > 0 && !l.Equals("ninguna", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static string? Limpiar(string? raw)
    {
        string? t = raw?.Trim();

        return string.IsNullOrWhiteSpace(t) ? null : t;
    }

    /// <summary>
    /// Lee la primera línea no vacía del bloque, sin adornos markdown, y la mapea por su
    /// comienzo a Alta/Media/Baja/Sin conclusión.
    /// </summary>
    private static AnswerConfidence? LeerConfianza(string? raw)
    {
        string? primera = raw?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();

        if (primera is null)
        {
            return null;
        }

        // Example: "**Alta**." becomes "alta". Matching is by prefix, so "altamente" also reads as
        // Alta, and an unknown word gives null rather than a default level.
        string palabra = primera.Trim(['*', '`', '_', '#', '"', '\'', '.', ':', ' ']).ToLowerInvariant();

        if (palabra.StartsWith("sin conclusi", StringComparison.Ordinal) ||
            palabra.StartsWith("sin-conclusi", StringComparison.Ordinal))
        {
            return AnswerConfidence.SinConclusion;
        }

        if (palabra.StartsWith("alta", StringComparison.Ordinal))
        {
            return AnswerConfidence.Alta;
        }

        if (palabra.StartsWith("media", StringComparison.Ordinal))
        {
            return AnswerConfidence.Media;
        }

        if (palabra.StartsWith("baja", StringComparison.Ordinal))
        {
            return AnswerConfidence.Baja;
        }

        return null;
    }
}
