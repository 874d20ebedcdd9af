namespace RalbeTia.Sdk.Evaluation;

/// <summary>
/// Los encabezados pactados de la respuesta del agente y cómo encontrarlos al comienzo
/// de una línea.
/// </summary>
public static class EvidenceContract
{
    public const string ConclusionHeading = "## Conclusión";
    public const string EvidenceHeading = "## Evidencia";
    public const string DiscardedHeading = "## Descartado";
    public const string ConfidenceHeading = "## Confianza";

    /// <summary>
    /// The looser forms let an inline label, bold text or an HTML comment open the log part even
    /// without a "## " heading.
    /// </summary>
    private const string ConfianzaSuelta = "Confianza:";
    private const string ConfianzaNegrita = "**Confianza";
    private const string ConfianzaComentario = "<!-- confianza";
    private const string ConfianzaComentarioPegado = "<!--confianza";

    /// <summary>Encabezados que abren la parte de registro de la respuesta.</summary>
    public static readonly string[] LogHeadings =
    [
        ConfidenceHeading,
        EvidenceHeading,
        DiscardedHeading,
        ConfianzaSuelta,
        ConfianzaNegrita,
        ConfianzaComentario,
        ConfianzaComentarioPegado,
    ];

    /// <summary>Encabezados que pueden seguir a la conclusión.</summary>
    public static readonly string[] AfterConclusionHeadings =
    [
        EvidenceHeading,
        DiscardedHeading,
        ConfidenceHeading,
        ConfianzaSuelta,
        ConfianzaNegrita,
        ConfianzaComentario,
        ConfianzaComentarioPegado,
    ];

    /// <summary>Dónde empieza la primera sección de registro, o -1.</summary>
    public static int IndexOfLogSection(string texto)
    {
        return FirstHeadingIndex(texto, LogHeadings);
    }

    /// <summary>Dónde empieza la primera sección que sigue a la conclusión, o -1.</summary>
    public static int IndexOfAfterConclusion(string texto)
    {
        return FirstHeadingIndex(texto, AfterConclusionHeadings);
    }

    /// <summary>El menor índice de cualquiera de los encabezados, o -1 si no hay ninguno.</summary>
    public static int FirstHeadingIndex(string texto, IReadOnlyList<string> headings)
    {
        int primero = -1;

        foreach (string heading in headings)
        {
            int indice = IndexOfHeading(texto, heading);

            if (indice >= 0 && (primero < 0 || indice < primero))
            {
                primero = indice;
            }
        }

        return primero;
    }

    /// <summary>
    /// Largo de la cola del texto que, empezando una línea, podría ser el comienzo
    /// incompleto de un encabezado posterior a la conclusión. 0 si no hay ninguna.
    /// </summary>
    public static int LargoDeColaAmbigua(string texto)
    {
        int largo = 0;

        foreach (string heading in AfterConclusionHeadings)
        {
            // Only lengths longer than the best found so far are tried, and never the full
            // heading, since a complete heading is no longer ambiguous. Example: text ending in
            // "\n## Evi" gives 6.
            for (int n = Math.Min(heading.Length - 1, texto.Length); n > largo; n--)
            {
                int inicio = texto.Length - n;

                // Outside position 0, the partial match must start right after a newline to be
                // held back as a possible heading.
                if (inicio > 0 && texto[inicio - 1] != '\n')
                {
                    continue;
                }

                if (string.Compare(texto, inicio, heading, 0, n, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    largo = n;
                    break;
                }
            }
        }

        return largo;
    }

    /// <summary>
    /// Índice del encabezado al comienzo de una línea (sin distinguir mayúsculas), o -1.
    /// </summary>
    public static int IndexOfHeading(string texto, string heading)
    {
        int desde = 0;

        while (desde < texto.Length)
        {
            int indice = texto.IndexOf(heading, desde, StringComparison.OrdinalIgnoreCase);

            if (indice < 0)
            {
                return -1;
            }

            // A match inside a line is skipped and the search resumes one character later, so "x
            // ## Evidencia" on the same line is never a heading.
            if (indice == 0 || texto[indice - 1] == '\n')
            {
                return indice;
            }

            desde = indice + 1;
        }

        return -1;
    }
}
