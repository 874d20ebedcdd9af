/*
 * Matches import-list rows that have no exact catalog code to catalog articles by approximate
 * rules, and holds the constants, regexes and small helpers those rules share. UnirPorPrefijo
 * splits codes into a leading run of letters and a suffix starting at the first digit. It pairs
 * each pending row with the single catalog article that has the same suffix under another prefix.
 * It accepts a prefix equivalence only when enough pairs agree and, for price fields, their price
 * ratios look plausible. UnirPorDescripcion then looks for the pending code as a mixed
 * letter-and-digit word inside catalog descriptions. Both passes write into uniones.PorCodigo,
 * tally each reason in cuenta and leave alone codes that are already joined.
 */
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Claims;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace SabioAPI.Services.Domain;

public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    /// <summary>
    /// Fixed Argentine Spanish culture, so number and date formatting does not depend on the
    /// server's culture.
    /// </summary>
    private static readonly CultureInfo EsAr = CultureInfo.GetCultureInfo("es-AR");
    private static readonly string[] Campos = ["COSREP", "PRELIS", "BONIFI", "PORUTI"];
    /// <summary>
    /// Matched case-insensitively, so "lista" and "LISTA" are both treated as noise.
    /// </summary>
    private static readonly HashSet<string> RuidoNombre = new(StringComparer.OrdinalIgnoreCase)
    {
        "LISTA", "LISTAS", "PRECIO", "PRECIOS", "DE", "DEL", "LA", "EL", "LOS", "LAS",
        "SA", "SAIC", "SRL", "UNITARIO", "DISTRIBUCION", "NUEVA", "ACTUALIZADA", "VIGENTE",
        "ENERO", "FEBRERO", "MARZO", "ABRIL", "MAYO", "JUNIO", "JULIO", "AGOSTO",
        "SEPTIEMBRE", "SETIEMBRE", "OCTUBRE", "NOVIEMBRE", "DICIEMBRE",
    };
    /// <summary>
    /// Used as a concurrent set of ordinal string keys; the byte value carries no meaning.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Aplicando = new(StringComparer.Ordinal);
    /// <summary>
    /// One slot, so at most one caller holds it at a time across all instances, because the field
    /// is static.
    /// </summary>
    private static readonly SemaphoreSlim PuertaDefinicion = new(1, 1);
    private static readonly string[] ClavesCodigo = ["CODABR", "CODIGO", "CODBAR"];

    // Palabras del catálogo que no aportan nada para decidir quién es quién.
    private static readonly HashSet<string> TokensRuido = new(StringComparer.OrdinalIgnoreCase)
    {
        "LISTA", "PRECIO", "PRECIOS", "HOJA", "VENTA", "INTERNA", "REFERENCIA", "CODIGO",
        "NOMBRE", "PRODUCTO", "ARTICULO", "SAIC", "UNITARIO", "SUGERIDO",
        "ENERO", "FEBRERO", "MARZO", "ABRIL", "MAYO", "JUNIO", "JULIO", "AGOSTO",
        "SEPTIEMBRE", "OCTUBRE", "NOVIEMBRE", "DICIEMBRE",
    };
    private static readonly decimal BandaMinima = 0.5m;
    private static readonly decimal BandaMaxima = 2m;

    /// <summary>
    /// True when valor is within 15% of a positive reference; with reference 100, 115 gives a ratio
    /// of 1.15 and passes, 116 does not, and a null or non-positive reference always fails.
    /// </summary>
    internal static bool Cercano(decimal valor, decimal? referencia) => referencia.HasValue && referencia.Value > 0 && Math.Abs(valor / referencia.Value - 1m) <= 0.15m;

    /// <summary>
    /// Counts leading characters that match exactly and case-sensitively, stopping at the shorter
    /// string; "ABC12" and "ABX" give 2.
    /// </summary>
    internal static int LargoPrefijoComun(string a, string b) { int c = 0; while (c < a.Length && c < b.Length && a[c] == b[c]) c++; return c; }

    /// <summary>
    /// Blank or null text becomes an em dash so the output never shows an empty cell.
    /// </summary>
    internal static string TextoOGuion(string texto) => string.IsNullOrWhiteSpace(texto) ? "—" : texto.Trim();

    /// <summary>
    /// A null name becomes empty before trimming, so Nombre is never null.
    /// </summary>
    internal static ArticuloABMOpcionDTO Opcion(int numero, string nombre, int? padre = null) => new()
    {
        Numero = numero,
        Nombre = (nombre ?? "").Trim(),
        Padre = padre,
    };

    /// <summary>
    /// One to three leading digits followed by an uppercase letter; the lookahead leaves the letter
    /// out of the match, so "12AB" yields "12".
    /// </summary>
    [GeneratedRegex("^\\d{1,3}(?=[A-Z])")]
    private static partial Regex RegexNumerosAdelante();

    /// <summary>
    /// Like the pattern above but needs at least three leading digits.
    /// </summary>
    [GeneratedRegex("^\\d{3,}(?=[A-Z])")]
    private static partial Regex RegexSubrubroAdelante();

    /// <summary>
    /// Group 1 is the possibly empty run of uppercase letters, and group 2 starts at the first
    /// digit; "AB123X" gives ("AB", "123X") and "ABC" does not match.
    /// </summary>
    [GeneratedRegex("^([A-Z]*)(\\d.*)$")]
    private static partial Regex RegexPrefijo();

    /// <summary>
    /// Separators for description words; runs of them collapse, so "A//B" gives two words.
    /// </summary>
    [GeneratedRegex("[\\s/,;()=]+")]
    private static partial Regex RegexPalabras();

    private static void UnirPorPrefijo(
        List<FilaOrigen> pendientes,
        List<(string Subrubro, Dictionary<string, List<ArticuloLite>> Indice)> indices,
        Uniones uniones,
        Dictionary<string, int> cuenta,
        string campo,
        decimal factor,
        HashSet<string> enArchivo)
    {
        // Nothing to pair, so the catalog index is not even built.
        if (pendientes.Count == 0)
        {
            return;
        }

        // Por cada sufijo del catálogo, los prefijos de letras con que aparece
        // y el artículo que lleva cada uno.
        Dictionary<string, List<(string Prefijo, ArticuloLite Art)>> porSufijo = new(StringComparer.OrdinalIgnoreCase);
        foreach ((_, Dictionary<string, List<ArticuloLite>> indice) in indices)
        {
            foreach (KeyValuePair<string, List<ArticuloLite>> clave in indice)
            {
                List<ArticuloLite> arts = clave.Value;
                // Only keys that point to exactly one article take part, so an ambiguous catalog
                // code can never become a pairing target.
                if (arts.Count == 1 && Partir(clave.Key) is { } partes)
                {
                    if (!porSufijo.TryGetValue(partes.Suf, out List<(string Prefijo, ArticuloLite Art)>? lista))
                    {
                        porSufijo[partes.Suf] = lista = [];
                    }

                    // The same prefix and article can arrive from several sub-category indexes;
                    // this keeps one entry.
                    if (!lista.Any(x => x.Prefijo == partes.Letra && x.Art.Codigo == arts[0].Codigo))
                    {
                        lista.Add((partes.Letra, arts[0]));
                    }
                }
            }
        }

        bool porcentaje = campo == "BONIFI" || campo == "PORUTI";
        List<Pareja> parejas = [];
        foreach (FilaOrigen pendiente in pendientes)
        {
            string codigo = pendiente.Codigo.Trim().ToUpperInvariant();
            // Tries the full code first and then the code without its last letter; a null from
            // SinLetraFinal is dropped by OfType, and the first query with exactly one candidate
            // wins.
            foreach (string consulta in new[] { codigo, SinLetraFinal(codigo) }.OfType<string>())
            {
                if (Partir(consulta) is not { } partes
                    || !porSufijo.TryGetValue(partes.Suf, out List<(string Prefijo, ArticuloLite Art)>? candidatos))
                {
                    continue;
                }

                // Otro prefijo con el mismo sufijo, que no figure ya en el archivo.
                List<(string Prefijo, ArticuloLite Art)> otros = candidatos
                    .Where(c => !string.Equals(c.Prefijo, partes.Letra, StringComparison.Ordinal) && !enArchivo.Contains(c.Prefijo + partes.Suf))
                    .GroupBy(c => c.Art.Codigo, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                if (otros.Count == 1)
                {
                    decimal? valor = Valor(otros[0].Art, campo);
                    // Percentage fields and missing or zero catalog values get no ratio. Otherwise
                    // list price 120 with factor 1 against catalog 100 gives 1.2.
                    decimal? relacion = porcentaje || valor is not > 0 ? null : pendiente.Precio * factor / valor.Value;
                    parejas.Add(new Pareja(codigo, partes.Letra, otros[0].Prefijo, otros[0].Art, relacion));
                    break;
                }
            }
        }

        // Un prefijo de la lista equivale a uno del catálogo si éste gana con
        // holgura (al menos el triple de casos que el segundo).
        Dictionary<string, string> equivalencias = new(StringComparer.Ordinal);
        foreach (IGrouping<string, Pareja> grupo in parejas.GroupBy(p => p.De))
        {
            List<(string Prefijo, int Cantidad)> ranking = grupo
                .GroupBy(p => p.A)
                .Where(g => EquivalenciaValida(g.ToList(), porcentaje))
                .Select(g => (g.Key, g.Count()))
                .OrderByDescending(x => x.Item2)
                .ToList();
            // The top target wins if it is alone or at least triple the runner-up: 9 against 3 is
            // accepted, 9 against 4 is not.
            if (ranking.Count != 0 && (ranking.Count <= 1 || ranking[1].Cantidad * 3 <= ranking[0].Cantidad))
            {
                equivalencias[grupo.Key] = ranking[0].Prefijo;
            }
        }

        foreach (Pareja pareja in parejas)
        {
            // Only pairs that agree with their prefix's winning equivalence count, and an earlier
            // join for the same code is never overwritten.
            if (!equivalencias.TryGetValue(pareja.De, out string? prefijo) || prefijo != pareja.A || uniones.PorCodigo.ContainsKey(pareja.Codigo))
            {
                continue;
            }

            // Even under an accepted equivalence, a single row whose price ratio is below 0.40 or
            // above 2.50 is left unjoined.
            if (pareja.Relacion is decimal relacion && (relacion < 0.40m || relacion > 2.50m))
            {
                continue;
            }

            // An empty catalog prefix means the catalog writes the code with no letters in front.
            string motivo = prefijo.Length == 0 ? "sin " + pareja.De + " adelante" : pareja.De + " = " + prefijo;
            string clave = prefijo.Length == 0
                ? pareja.De + " de la lista, que vos tenés sin letras adelante"
                : pareja.De + " de la lista = " + prefijo + " de tus artículos";
            uniones.PorCodigo[pareja.Codigo] = new([pareja.Articulo], motivo);
            cuenta[clave] = cuenta.GetValueOrDefault(clave) + 1;
        }
    }

    /// <summary>
    /// Fewer than three pairs never count. Without usable ratios, five pairs are enough. With
    /// ratios, at least 90% must fall in 0.5–2 and the median must fall in 0.7–1.5; ten ratios with
    /// nine in band pass the first test.
    /// </summary>
    private static bool EquivalenciaValida(List<Pareja> casos, bool porcentaje)
    {
        if (casos.Count < 3)
        {
            return false;
        }

        List<decimal> relaciones = casos.Where(c => c.Relacion != null).Select(c => c.Relacion!.Value).OrderBy(r => r).ToList();
        if (porcentaje || relaciones.Count < 3)
        {
            return casos.Count >= 5;
        }

        int dentroDeBanda = relaciones.Count(r => r is >= 0.5m and <= 2m);
        // For an even count this takes the upper of the two middle values.
        decimal mediana = relaciones[relaciones.Count / 2];
        return dentroDeBanda * 10 >= relaciones.Count * 9 && mediana is >= 0.7m and <= 1.5m;
    }

    /// <summary>
    /// Takes the text before the first dot, which must not be at position 0, and returns its digit
    /// part when that part is all digits and at least three long; "AB1234.5" gives "1234", while
    /// "X12.3" gives null.
    /// </summary>
    private static string? Familia(string codigo)
    {
        string limpio = (codigo ?? "").Trim().ToUpperInvariant();
        int punto = limpio.IndexOf('.');
        if (punto > 0 && Partir(limpio[..punto]) is var (_, codigoM) && codigoM.Length >= 3 && codigoM.All(char.IsDigit))
        {
            return codigoM;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the code has no digit right after its leading letters.
    /// </summary>
    private static (string Letra, string Suf)? Partir(string codigo)
    {
        Match match = RegexPrefijo().Match(codigo);
        return match.Success ? (match.Groups[1].Value, match.Groups[2].Value) : null;
    }

    private static void UnirPorDescripcion(
        List<FilaOrigen> pendientes,
        Catalogo catalogo,
        short? rubro,
        Uniones uniones,
        Dictionary<string, int> cuenta)
    {
        // Codes shorter than four characters are skipped to avoid accidental hits inside
        // descriptions.
        List<string> consultas = pendientes
            .Select(f => f.Codigo.Trim().ToUpperInvariant())
            .Where(c => c.Length >= 4 && !uniones.PorCodigo.ContainsKey(c))
            .ToList();
        if (consultas.Count == 0)
        {
            return;
        }

        Dictionary<string, List<ArticuloLite>> porToken = new(StringComparer.OrdinalIgnoreCase);
        // Each article is indexed once even if several codes point to it, and only articles that
        // pass catalogo.Entra for the given rubro are indexed.
        foreach (ArticuloLite art in catalogo.Codigo.Values.SelectMany(v => v).DistinctBy(a => a.Codigo))
        {
            if (!catalogo.Entra(art, rubro) || string.IsNullOrWhiteSpace(art.Descri))
            {
                continue;
            }

            foreach (string token in RegexPalabras().Split(art.Descri.ToUpperInvariant()))
            {
                // Only words of four or more characters mixing letters and digits are kept; from
                // "FILTRO (W712/75)" only "W712" qualifies.
                if (token.Length >= 4 && token.Any(char.IsDigit) && token.Any(char.IsLetter))
                {
                    if (!porToken.TryGetValue(token, out List<ArticuloLite>? lista))
                    {
                        porToken[token] = lista = [];
                    }

                    if (!lista.Contains(art))
                    {
                        lista.Add(art);
                    }
                }
            }
        }

        foreach (string consulta in consultas)
        {
            foreach (string modelo in new[] { consulta, SinLetraFinal(consulta) }.OfType<string>())
            {
                // A word shared by several articles is ambiguous, so it is ignored rather than
                // guessed.
                if (porToken.TryGetValue(modelo, out List<ArticuloLite>? candidatos) && candidatos.Count == 1)
                {
                    uniones.PorCodigo[consulta] = new(candidatos, "en la descripción");
                    cuenta["El código de la lista está en la descripción del artículo"] = cuenta.GetValueOrDefault("El código de la lista está en la descripción del artículo") + 1;
                    break;
                }
            }
        }
    }

    private readonly record struct OtroRubro(int Cantidad, int Total, string Rubro, string Texto);

    private sealed record PrecioVivo(decimal? Valor, string Texto);

    private sealed partial record HojaExcel(string Nombre, List<Celda[]> Filas);
}
