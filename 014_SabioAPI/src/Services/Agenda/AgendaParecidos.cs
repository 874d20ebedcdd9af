using System.Globalization;
using System.Text;

namespace SabioAPI.Services.Agenda;

/// <summary>
/// Decide si un nombre dicho se parece al de un contacto, de forma determinística:
/// por siglas, por las letras juntas dentro del nombre o por palabras parecidas.
/// </summary>
public static class AgendaParecidos
{
    // Formas societarias que no cuentan al comparar nombres ni al sacar siglas.
    private static readonly HashSet<string> Societarias = new(StringComparer.Ordinal)
    {
        "srl", "sa", "sas", "sac", "saic", "sacif", "saci", "sca", "sh", "scs", "se", "ltda",
        "cia", "coop", "ind", "com", "hnos",
    };

    private static readonly HashSet<string> Conectores = new(StringComparer.Ordinal)
    {
        "de", "del", "la", "las", "los", "el", "y", "e",
    };

    // Palabras que acompañan un deletreo y no cuentan al buscar.
    private static readonly HashSet<string> Deletreo = new(StringComparer.Ordinal) { "latina", "griega", "letra" };

    /// <summary>Quita acentos y puntos, pasa a minúsculas y junta los espacios.</summary>
    public static string Normal(string? texto)
    {
        // Se guardan solo las letras y dígitos: sin acentos, en minúsculas y sin puntos, así
        // "EMS" y "E.M.S." quieren decir lo mismo.
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter plus a mark, and the loop drops the
        // mark, so "é" becomes "e".
        string normalizado = (texto ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        foreach (char c in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            // Dots vanish without leaving a space, while other punctuation becomes a space. So
            // "E.M.S." gives "ems" and "A-B" gives "a b".
            if (char.IsLetterOrDigit(c))
                sb.Append(c);
            else if (c != '.')
                sb.Append(' ');
        }

        // Runs of spaces collapse to one and the ends are trimmed, so the result never has
        // leading, trailing or double spaces.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static string[] Palabras(string nombre) =>
        Normal(nombre).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !Societarias.Contains(w)).ToArray();

    /// <summary>
    /// Siglas posibles de un nombre: primera letra de cada palabra, y también sin los
    /// conectores cuando los hay.
    /// </summary>
    public static IEnumerable<string> Siglas(string nombre)
    {
        string[] partes = Palabras(nombre);
        // A name with fewer than two words, after corporate forms are removed, yields no initials.
        if (partes.Length < 2)
            yield break;

        yield return string.Concat(partes.Select(w => w[0]));

        string[] sinConectores = partes.Where(w => !Conectores.Contains(w)).ToArray();
        // The second form is produced only when connectors were actually removed and at least two
        // words remain. For example, "banco de la nacion" yields "bdln" and "bn".
        if (sinConectores.Length >= 2 && sinConectores.Length != partes.Length)
            yield return string.Concat(sinConectores.Select(w => w[0]));
    }

    /// <summary>Puntaje de parecido entre lo buscado y el nombre de un contacto (0 a 3).</summary>
    public static int Puntaje(string buscado, string nombre)
    {
        string b = Normal(buscado);
        if (b.Length < 2)
            return 0;

        // Se quitan las palabras de deletreo y las formas societarias antes de buscar.
        string[] palabrasBuscadas = b.Split(' ')
            .Where(w => !Deletreo.Contains(w) && !Societarias.Contains(w))
            .ToArray();
        if (palabrasBuscadas.Length == 0)
            return 0;
        string todo = string.Concat(palabrasBuscadas);

        string norm = Normal(nombre);
        bool deletreada = palabrasBuscadas.All(w => w.Length == 1);
        // Initials are tried only for a single word of 2 to 6 letters, or when every word is one
        // letter. A spelled query like "e m s" becomes "ems".
        string? cuerda = palabrasBuscadas.Length == 1 && todo.Length is >= 2 and <= 6 || deletreada
            ? todo
            : null;

        if (cuerda is not null && Siglas(nombre).Contains(cuerda))
            return 3;

        // Las letras buscadas, juntas (y con o sin la "y" del medio), dentro del nombre sin espacios.
        if (palabrasBuscadas.Length > 1 && todo.Length >= 3)
        {
            string sinEspacios = norm.Replace(" ", string.Empty);
            // With three words and "y" or "i" in the middle, "a y b" is also tried as "ayb" and
            // "ab".
            string[] formas = palabrasBuscadas.Length == 3 && palabrasBuscadas[1] is "y" or "i"
                ? [todo, palabrasBuscadas[0] + "y" + palabrasBuscadas[2], palabrasBuscadas[0] + palabrasBuscadas[2]]
                : [todo];
            if (formas.Any(v => v.Length >= 3 && sinEspacios.Contains(v, StringComparison.Ordinal)))
                return 2;
        }

        string[] partes = Palabras(nombre);
        string[] pedidas = palabrasBuscadas.Where(w => !Conectores.Contains(w)).ToArray();
        // A score of 1 needs every non-connector searched word to resemble some word of the name.
        // If only connectors were searched, the score is 0.
        return pedidas.Length > 0 && pedidas.All(w => partes.Any(p => Parecida(p, w)))
            ? 1
            : 0;
    }

    // Una palabra corta tiene que ser igual; si no, alcanza el prefijo, o desde cuatro letras
    // una distancia de edición de uno (dos desde siete letras).
    private static bool Parecida(string parte, string palabra)
    {
        // Words under three letters must match exactly.
        if (palabra.Length < 3)
            return parte == palabra;
        if (parte.StartsWith(palabra, StringComparison.Ordinal))
            return true;

        if (palabra.Length < 4)
            return false;
        // "gonzales" (8 letters) against "gonzalez" has distance 1, within the tolerance of 2. The
        // length-gap check rejects cheaply before the distance is computed.
        int tolerancia = palabra.Length >= 7 ? 2 : 1;
        return Math.Abs(parte.Length - palabra.Length) <= tolerancia
               && Distancia(parte, palabra) <= tolerancia;
    }

    /// <summary>Distancia de edición (Levenshtein) entre dos palabras.</summary>
    private static int Distancia(string a, string b)
    {
        // Levenshtein distance is computed with a single row. The variable diagonal keeps the
        // previous row's value at j-1 before it is overwritten.
        int[] fila = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            int diagonal = fila[0];
            fila[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int arriba = fila[j];
                fila[j] = Math.Min(Math.Min(fila[j] + 1, fila[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = arriba;
            }
        }

        return fila[b.Length];
    }
}
