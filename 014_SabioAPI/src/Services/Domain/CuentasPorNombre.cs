using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Búsqueda de cuentas por nombre TOLERANTE. Dos etapas:
///
///  1. COINCIDENCIA. Todas las palabras deben aparecer —en cualquier orden— en
///     Nombre o en Denominación. Se acepta la grafía con tilde. "GARCÍA OCAMPO
///     SEBASTIÁN" y "OCAMPO SEBASTIÁN GARCÍA" son la misma.
///
///  2. PUNTUACIÓN. Sobre lo hallado se ordena por pertinencia: las palabras
///     halladas en Nombre o en Denominación, la frase seguida y el largo —a
///     misma pertinencia, gana el nombre más directo—.
///
/// Si nada coincide se propone lo más parecido, marcado como aproximado.
/// </summary>
internal static class CuentasPorNombre
{
    /// <summary>
    /// Caps rows brought from the database per query; with ordering by Nombre, candidates beyond
    /// the first 200 alphabetically are never scored.
    /// </summary>
    private const int FilasAPuntuar = 200;

    public static async Task<(List<int> Cuentas, bool Aproximado)> BuscarAsync(
        IQueryable<CuentasModel> consulta, string pista, int tope, CancellationToken ct)
    {
        var palabras = Palabras(pista);
        if (palabras.Count == 0)
        {
            return (new List<int>(), false);
        }

        // Las formas societarias —SA, SRL— no se exigen al filtrar: solo sirven
        // para preferir, entre lo hallado, la cuenta que las lleva. Se exigen las
        // palabras de cuatro letras o más; si juntas no dan nada, se prueba solo
        // con la más larga.
        var sufijos = palabras.Where(Sufijos.Contains).ToList();
        var criterio = palabras.Except(sufijos).ToList();
        // When every word is a company form, they become the search words and no suffix preference
        // applies.
        if (criterio.Count == 0) { criterio = palabras; sufijos = new List<string>(); }

        var largas = criterio.Where(p => p.Length >= 4).ToList();
        // With only short words, the longest one is the single required word, so at least one
        // filter always applies.
        if (largas.Count == 0) { largas = new List<string> { criterio.OrderByDescending(p => p.Length).First() }; }

        var conTildes = ConTildes(pista);

        // Filtering runs in the database on the upper-cased column; each word matches either its
        // unaccented key or the spelling typed in the hint, so "GARCÍA" finds rows stored with or
        // without the accent.
        var filas = await FiltrarAsync(consulta, largas, conTildes, ct);
        // The retry with only the longest word happens only when several words were required and
        // together found nothing.
        if (filas.Count == 0 && largas.Count > 1)
        {
            filas = await FiltrarAsync(
                consulta, new List<string> { largas.OrderByDescending(p => p.Length).First() }, conTildes, ct);
        }

        if (filas.Count > 0)
        {
            var hallados = Puntuar(filas, criterio, pista, tope);
            if (sufijos.Count == 0)
            {
                return (hallados, false);
            }

            // Con forma societaria se quedan los hallados que la llevan; si
            // ninguno la lleva, se devuelven todos como aproximados.
            var porId = filas.ToDictionary(f => f.Numint);
            var con = hallados
                .Where(id => sufijos.All(x => LlevaSufijo(porId[id].Nombre, x) || LlevaSufijo(porId[id].Denomi, x)))
                .ToList();
            // If no hit carries the typed company form, all hits are returned but flagged as
            // approximate.
            return con.Count > 0 ? (con, false) : (hallados, true);
        }

        var parecidas = await ParecidasAsync(
            consulta, criterio.OrderByDescending(p => p.Length).First(), tope, ct);
        return (parecidas, true);
    }

    /// Gana la fila que contiene más palabras en Nombre o en Denominación;
    /// suman la frase entera y el empezar por la primera palabra. En empate,
    /// el nombre más corto y después el orden alfabético.
    private static List<int> Puntuar(List<Fila> filas, List<string> palabras, string pista, int tope)
    {
        // Two-letter words are skipped in scoring unless they are all there is; primera is the
        // first scoring word, not the first typed.
        var puntuables = palabras.Where(p => p.Length >= 3).ToList();
        if (puntuables.Count == 0) { puntuables = palabras; }

        var frase = Compacto(pista);
        var primera = puntuables[0];

        var puntuadas = filas.Select(f =>
        {
            var nombre = Compacto(f.Nombre);
            var razon = Compacto(f.Denomi);
            var porNombre = puntuables.Count(p => nombre.Contains(p, StringComparison.Ordinal));
            var porRazon = puntuables.Count(p => razon.Contains(p, StringComparison.Ordinal));

            var puntos = Math.Max(porNombre, porRazon) * 4;
            if (frase.Length > 0 && (nombre.Contains(frase, StringComparison.Ordinal) || razon.Contains(frase, StringComparison.Ordinal)))
            {
                puntos += 2;
            }
            if (nombre.StartsWith(primera, StringComparison.Ordinal))
            {
                puntos++;
            }

            // A null Nombre sorts as empty, so it wins the shortest-name tie-break.
            return (f.Numint, Nombre: f.Nombre ?? "", Puntos: puntos);
        }).ToList();

        // Solo las que alcanzan el mejor número de palabras; el orden fijo
        // hace que el resultado sea estable.
        var mejorPalabras = puntuadas.Max(p => p.Puntos) / 4;
        return puntuadas
            .Where(p => p.Puntos / 4 == mejorPalabras)
            .OrderByDescending(p => p.Puntos)
            .ThenBy(p => p.Nombre.Length)
            .ThenBy(p => p.Nombre, StringComparer.Ordinal)
            .Take(tope)
            .Select(p => p.Numint)
            .ToList();
    }

    private static readonly HashSet<string> Sufijos = new(StringComparer.Ordinal)
    {
        "SA", "SRL", "SAS", "SAU", "SH", "SC", "SCA",
        "SACI", "SAIC", "SAICA", "CIA", "HNOS", "HERMANOS"
    };

    private sealed record Fila(int Numint, string Nombre, string Denomi);

    /// La forma societaria cuenta como palabra suelta o como las letras
    /// sueltas del final del nombre.
    private static bool LlevaSufijo(string? nombre, string sufijo)
    {
        var ptos = Normalizar(nombre)
            .Split(new[] { ' ', ',', ';', '-', '/', '(', ')', '"', '\'' },
                StringSplitOptions.RemoveEmptyEntries);
        if (ptos.Contains(sufijo)) { return true; }

        // Letras sueltas al final ("S A") se juntan en su orden.
        var rab = string.Concat(Enumerable.Reverse(ptos).TakeWhile(p => p.Length == 1).Reverse());
        return rab.EndsWith(sufijo, StringComparison.Ordinal);
    }

    /// Clave de comparación: mayúsculas, sin tildes y sin puntos.
    public static string Normalizar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return "";
        }

        var sb = new System.Text.StringBuilder(texto.Length);
        var descompuesto = texto.Normalize(System.Text.NormalizationForm.FormD);
        for (var i = 0; i < descompuesto.Length; i++)
        {
            var c = descompuesto[i];
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark || c == '.')
            {
                continue;
            }
            sb.Append(char.ToUpperInvariant(c));
        }
        // Recomposes to form C so any combining marks other than nonspacing ones stay joined to
        // their letters.
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    private static List<string> Palabras(string pista) =>
        Normalizar(pista)
            .Split(new[] { ' ', ',', ';', '-', '/', '(', ')', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 2)
            .Distinct()
            .ToList();

    private static Dictionary<string, string> ConTildes(string pista)
    {
        var porClave = new Dictionary<string, string>(StringComparer.Ordinal);
        var separador = new[] { ' ', ',', ';', '-', '/', '(', ')', '"', '\'' };

        // Keys are the normalized words, values the typed upper-case spelling with accents kept;
        // TryAdd keeps the first spelling when two words share a key.
        foreach (var palabra in pista.ToUpperInvariant().Replace(".", "").Split(separador, StringSplitOptions.RemoveEmptyEntries))
        {
            porClave.TryAdd(Normalizar(palabra), palabra);
        }

        return porClave;
    }

    /// Solo letras y números, sin espacios, para comparar la frase pegada.
    private static string Compacto(string? texto)
    {
        return new string(Normalizar(texto).Where(char.IsLetterOrDigit).ToArray());
    }

    private static async Task<List<Fila>> FiltrarAsync(
        IQueryable<CuentasModel> consulta, List<string> palabras,
        Dictionary<string, string> conTildes, CancellationToken ct)
    {
        foreach (var palabra in palabras)
        {
            var sinTilde = palabra;
            // A word without an entry here, such as one typed without accents, falls back to
            // itself, so both conditions test the same text.
            var conTilde = conTildes.GetValueOrDefault(palabra, palabra);
            consulta = consulta.Where(c =>
                    (c.Nombre != null && (c.Nombre.ToUpper().Contains(sinTilde) || c.Nombre.ToUpper().Contains(conTilde)))
                    || (c.Denomi != null && (c.Denomi.ToUpper().Contains(sinTilde) || c.Denomi.ToUpper().Contains(conTilde))));
        }

        return await consulta
            .OrderBy(c => c.Nombre)
            .Take(FilasAPuntuar)
            .Select(c => new Fila(c.Numint, c.Nombre, c.Denomi))
            .ToListAsync(ct);
    }

    /// Clave fonética sencilla: lo que se pronuncia igual da la misma clave,
    /// aunque se escriba distinto.
    public static string Fonetica(string palabra)
    {
        var texto = Normalizar(palabra)
            .Replace("TCH", "CH").Replace("LL", "Y").Replace("QU", "K")
            .Replace("CE", "SE").Replace("CI", "SI")
            .Replace("Z", "S").Replace("V", "B");

        // La H muda no cuenta (sí la de CH) y las letras repetidas se
        // cuentan una sola vez.
        var sb = new System.Text.StringBuilder(texto.Length);
        for (var i = 0; i < texto.Length; i++)
        {
            // An H after C is kept because CH is one sound; any other H, including a leading one,
            // is silent.
            if (texto[i] == 'H' && (i == 0 || texto[i - 1] != 'C'))
            {
                continue;
            }
            // Repeated letters collapse only when adjacent in the result, so "ALLA" becomes "AYA"
            // before this step and "SS" becomes "S".
            if (sb.Length == 0 || sb[^1] != texto[i])
            {
                sb.Append(texto[i]);
            }
        }
        return sb.ToString();
    }

    /// Si nada coincide: candidatas que comparten un trozo de cuatro letras
    /// (inicio, medio o final) de la palabra, en Nombre o en Denominación, y
    /// de ellas las de menor distancia.
    private static async Task<List<int>> ParecidasAsync(
        IQueryable<CuentasModel> consulta, string palabra, int tope, CancellationToken ct)
    {
        // Words under five letters yield no candidates, since their start and end windows would
        // cover almost the whole word.
        if (palabra.Length < 5)
        {
            return new List<int>();
        }

        var inicio = palabra[..4];
        // Starts the middle window at (length - 4) / 2: for a 7-letter word it starts at index 1
        // and covers indexes 1 to 4.
        var medio = palabra[((palabra.Length - 4) / 2)..][..4];
        var final = palabra[^4..];
        var filas = await consulta
            .Where(x => (x.Nombre != null && (
                x.Nombre.ToUpper().Contains(inicio)
                || x.Nombre.ToUpper().Contains(medio)
                || x.Nombre.ToUpper().Contains(final)))
                || (x.Denomi != null && (
                x.Denomi.ToUpper().Contains(inicio)
                || x.Denomi.ToUpper().Contains(medio)
                || x.Denomi.ToUpper().Contains(final))))
            .OrderBy(x => x.Nombre)
            .Take(FilasAPuntuar)
            .Select(x => new Fila(x.Numint, x.Nombre, x.Denomi))
            .ToListAsync(ct);

        // Hasta uno de distancia en palabras cortas, dos en las largas.
        var maxima = palabra.Length <= 6 ? 1 : 2;
        return filas
            .Select(f => (f.Numint, Nombre: f.Nombre ?? "",
                Distancia: Math.Min(Distancia(palabra, f.Nombre), Distancia(palabra, f.Denomi))))
            .Where(f => f.Distancia <= maxima)
            .OrderBy(f => f.Distancia).ThenBy(f => f.Nombre, StringComparer.Ordinal)
            .Take(tope).Select(f => f.Numint).ToList();
    }

    private static int Distancia(string palabra, string? nombre)
    {
        // Stays at int.MaxValue when no word in the name has a close length, so such rows never
        // pass the distance limit.
        var mejor = int.MaxValue;
        var palabraFonetica = Fonetica(palabra);
        foreach (var p in Palabras(nombre ?? ""))
        {
            // Solo se comparan palabras de largo parecido.
            if (Math.Abs(p.Length - palabra.Length) <= 2)
            {
                // Takes the smaller of the spelling distance and the phonetic-key distance, so
                // "VASQUEZ" and "BASQUES" can count as close even with several letters changed.
                mejor = Math.Min(mejor, Math.Min(Levenshtein(palabra, p), Levenshtein(palabraFonetica, Fonetica(p))));
            }
        }
        return mejor;
    }

    private static int Levenshtein(string a, string b)
    {
        var previa = new int[b.Length + 1];
        var actual = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) { previa[j] = j; }

        for (var i = 1; i <= a.Length; i++)
        {
            actual[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var coste = a[i - 1] == b[j - 1] ? 0 : 1;
                // Only two rows are kept; after the final swap the last computed row is in previa.
                actual[j] = Math.Min(Math.Min(actual[j - 1] + 1, previa[j] + 1), previa[j - 1] + coste);
            }
            (previa, actual) = (actual, previa);
        }

        return previa[b.Length];
    }
}
