using System.Text;
using System.Text.RegularExpressions;

namespace DorleLix.Services.Comprobantes;

/// <summary>
/// Normaliza la lectura de un DataMatrix GS1 al formato canónico con paréntesis
/// que los parsers existentes ya consumen (p.ej. "(01)13789182..(17)270527(21)01").
///
/// Acepta como separador de AIs de longitud variable:
///   • GS real (código de control 0x1D) — forma binaria habitual.
///   • Separadores textuales ("&lt;GS&gt;" o ";GS:" por defecto) escritos literalmente.
///
/// Para AIs de longitud variable (AI 21/10) sin separador decodifica por backtracking acotado:
/// explora las longitudes candidatas y conserva la lectura de mejor puntaje que
/// agote el código. El prefijo de simbología (p.ej. &quot;]d2&quot;) se descarta.
/// </summary>
public static class DataMatrixGs1
{
    private const char Gs = (char)0x1D;

    private static readonly Dictionary<string, int> AisLongitudFija = new()
    {
        ["01"] = 14, ["17"] = 6, ["11"] = 6, ["15"] = 6,
    };

    private static readonly HashSet<string> AisLongitudVariable = new() { "10", "21" };

    /// <summary>Separadores textuales usados por el escáner cuando lee un GS.</summary>
    public static readonly string[] SeparadoresPorDefecto = { "<GS>", ";GS:" };

    public static string FormatoCanonico(string codigo, IReadOnlyList<string> separadores = null)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return null;

        List<KeyValuePair<string, string>> pares;

        // Input that already has parentheses is split by the regex without backtracking; values
        // are trimmed.
        if (codigo.Contains('(') && codigo.Contains(')'))
        {
            pares = Regex.Matches(codigo, @"\((\d{2,4})\)([^()]*)")
                .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value.Trim()))
                .ToList();
        } else
        {
            var s = NormalizarSeparadores(codigo, separadores ?? SeparadoresPorDefecto);
            List<KeyValuePair<string, string>> mejor = null;
            Explorar(s, 0, new List<KeyValuePair<string, string>>(), new HashSet<string>(), ref mejor);
            if (mejor == null) return null;
            pares = mejor;
        }

        var sb = new StringBuilder();
        foreach (var p in pares)
        {
            // Only the six known AIs are written, in the order they were read; others are dropped.
            switch (p.Key)
            {
                case "01": case "21": case "17": case "10": case "11": case "15":
                    sb.Append('(').Append(p.Key).Append(')').Append(p.Value);
                    break;
            }
        }

        // Returns null when none of the known AIs was found.
        return sb.Length == 0 ? null : sb.ToString();
    }

    private static string NormalizarSeparadores(string codigo, IReadOnlyList<string> separadores)
    {
        // A leading symbology identifier such as "]d2" is removed before separators are replaced.
        var s = Regex.Replace(codigo, @"^\][A-Za-z]\d", "");
        foreach (var sep in separadores)
        {
            // Null or empty entries are skipped, since an empty pattern cannot be replaced.
            if (string.IsNullOrEmpty(sep)) continue;
            s = s.Replace(sep, Gs.ToString());
        }
        return s;
    }

    private static void Explorar(
        string s, int i,
        List<KeyValuePair<string, string>> actual,
        HashSet<string> usados,
        ref List<KeyValuePair<string, string>> mejor)
    {
        // Only readings that consume the whole string are kept. If none does, mejor stays null and
        // the caller returns null.
        if (i >= s.Length)
        {
            if (EsMejor(actual, mejor))
                mejor = new List<KeyValuePair<string, string>>(actual);
            return;
        }

        // Separators between fields are skipped. A trailing separator still reaches the
        // end-of-input check.
        if (s[i] == Gs)
        {
            Explorar(s, i + 1, actual, usados, ref mejor);
            return;
        }

        if (i + 2 > s.Length) return;

        var ai = s.Substring(i, 2);
        var pos = i + 2;

        // AI 01 is accepted only as the first field, which prunes readings where "01" appears
        // inside a serial.
        if (ai == "01" && actual.Count > 0) return;
        // Each AI may appear once per reading; Avanzar removes it again when the branch unwinds.
        if (usados.Contains(ai)) return;

        if (AisLongitudFija.TryGetValue(ai, out var len))
        {
            if (pos + len > s.Length) return;
            var valor = s.Substring(pos, len);
            if (!ValorValido(ai, valor)) return;
            Avanzar(s, pos + len, ai, valor, actual, usados, ref mejor);
            return;
        }

        if (!AisLongitudVariable.Contains(ai)) return;

        // A real or normalized separator bounds the value; shorter lengths are still tried.
        var gs = s.IndexOf(Gs, pos);
        var fin = gs >= 0 ? gs : s.Length;

        // Every length from 20 (or up to the next separator) down to 1 is tried. Longest-first only
        // orders the search; EsMejor picks the result. For example, "21ABC17270527" can be read as
        // serial "ABC" followed by a (17) date.
        var max = Math.Min(20, fin - pos);
        for (var n = max; n >= 1; n--)
        {
            var valor = s.Substring(pos, n);
            if (!ValorValido(ai, valor)) continue;
            Avanzar(s, pos + n, ai, valor, actual, usados, ref mejor);
        }
    }

    private static void Avanzar(
        string s, int siguiente, string ai, string valor,
        List<KeyValuePair<string, string>> actual,
        HashSet<string> usados,
        ref List<KeyValuePair<string, string>> mejor)
    {
        actual.Add(new KeyValuePair<string, string>(ai, valor));
        usados.Add(ai);
        Explorar(s, siguiente, actual, usados, ref mejor);
        usados.Remove(ai);
        actual.RemoveAt(actual.Count - 1);
    }

    private static bool EsMejor(List<KeyValuePair<string, string>> candidato, List<KeyValuePair<string, string>> mejor)
    {
        if (mejor == null) return true;
        // More pairs win first. On a tie, the earlier field with the longer value wins, so a
        // serial without a separator takes as many characters as still let the rest of the code
        // parse.
        if (candidato.Count != mejor.Count) return candidato.Count > mejor.Count;
        for (var i = 0; i < candidato.Count; i++)
        {
            if (candidato[i].Value.Length != mejor[i].Value.Length)
                return candidato[i].Value.Length > mejor[i].Value.Length;
        }
        return false;
    }

    private static bool ValorValido(string ai, string valor)
    {
        if (string.IsNullOrEmpty(valor))
            return false;

        switch (ai)
        {
            case "01":
                return valor.Length == 14 && valor.All(char.IsDigit);
            case "17": case "11": case "15":
                return EsFechaValida(valor);
            case "21": case "10":
                return valor.Length <= 20 && valor.IndexOf(Gs) < 0;
            default:
                return false;
        }
    }

    private static bool EsFechaValida(string fecha)
    {
        if (fecha.Length != 6 || !fecha.All(char.IsDigit))
            return false;

        var mes = int.Parse(fecha.Substring(2, 2));
        var dia = int.Parse(fecha.Substring(4, 2));

        // Day 00 is accepted, as GS1 dates allow; the year digits are not checked.
        return mes >= 1 && mes <= 12 && dia >= 0 && dia <= 31;
    }
}
