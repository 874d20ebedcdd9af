/*
 * Static rules for showing use cases in the web menu: a prefix check that marks
 * comprobante-opening codes, and a WEBURL check that accepts case, spacing and dash variants of
 * the hidden marker.
 */
using System.Text;

namespace SabioAPI.Services;

/// <summary>
/// Visibilidad en DYer web según USECASE.WEBURL (comparación normalizada).
/// </summary>
public static class UseCaseVisibilidadWeb
{
    public const string ClaveOcultaEnWeb = "OCULTA-EN-WEB";

    private static readonly string[] PrefijosApertura =
    {
        "CNOCON-",
        "COMPRO-",
        "COMTES-",
        "CMOV-"
    };

    /// <summary>
    /// Aperturas de comprobante según el prefijo del código.
    /// </summary>
    public static bool EsAperturaDeComprobante(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return false;
        }
        // Matching is case-insensitive after trimming, so " compro-12" counts as an opening.
        return PrefijosApertura.Any(p => codigo.Trim().StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True si WEBURL indica texto «Oculta en Web» (comparación normalizada).
    /// </summary>
    public static bool OcultaEnWeb(string? weburl)
    {
        if (string.IsNullOrWhiteSpace(weburl))
        {
            return false;
        }
        return Normalizar(weburl) == ClaveOcultaEnWeb;
    }

    /// <summary>
    /// Upper-cases letters and collapses each run of separators between words into one dash,
    /// dropping leading and trailing ones. For example, "  oculta_en – web " becomes
    /// "OCULTA-EN-WEB".
    /// </summary>
    private static string Normalizar(string weburl)
    {
        var raw = weburl.Trim();
        var sb = new StringBuilder(raw.Length);
        bool separadorHecho = false;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (EsSeparador(c))
            {
                if (sb.Length > 0)
                {
                    separadorHecho = true;
                }
                continue;
            }
            if (separadorHecho)
            {
                sb.Append('-');
                separadorHecho = false;
            }
            sb.Append(char.ToUpperInvariant(c));
        }
        return sb.ToString();
    }

    private static bool EsSeparador(char c)
    {
        // The en dash and em dash also count as separators, so typographic dashes match the plain
        // marker.
        return char.IsWhiteSpace(c) || c == '-' || c == '_' || c == '–' || c == '—';
    }
}
