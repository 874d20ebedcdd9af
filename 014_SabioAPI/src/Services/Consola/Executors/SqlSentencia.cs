using System.Text.RegularExpressions;

namespace SabioAPI.Services.Consola.Executors;

/// <summary>
/// Clasifica una sentencia Firebird y prepara literales/comentarios para inspeccionarla
/// SIN confundir su contenido: consulta, DML, DDL, EXEC o control de transacción.
/// </summary>
public static class SqlSentencia
{
    /// <summary>
    /// Word-bounded, so a column such as RETURNING_ID does not match; callers strip comments and
    /// literals first.
    /// </summary>
    private static readonly Regex Returning = new(@"\bRETURNING\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Letters and underscore only: a word stops at the first digit, so a leading number or symbol
    /// ends the word scan.
    /// </summary>
    private static readonly Regex Palabra = new("^[A-Za-z_]+", RegexOptions.Compiled);

    /// <summary>
    /// Tipo de la sentencia, según sus primeras palabras (sin comentarios ni literales).
    /// </summary>
    /// <param name="sql">Texto de la sentencia.</param>
    public static SqlSentenciaTipo Clasificar(string sql)
    {
        var p = PrimerasPalabras(sql, 3);
        // Blank or comment-only text counts as DML so it still reaches the engine, which reports
        // the error.
        if (p.Count == 0) return SqlSentenciaTipo.Dml;     // todo blanco/comentario: el motor dará el error
        var a = p[0];
        // Empty second word makes a bare EXECUTE fall through to the default DML branch.
        var b = p.Count > 1 ? p[1] : "";

        // Case order matters: SET TRANSACTION and SET TERM must be tested before the general SET
        // that maps to DDL.
        return a switch
        {
            "SELECT" or "WITH" => SqlSentenciaTipo.Select,
            "INSERT" or "UPDATE" or "DELETE" or "MERGE" => SqlSentenciaTipo.Dml,
            "EXECUTE" when b == "PROCEDURE" || b == "BLOCK" => SqlSentenciaTipo.Exec,
            // Transacción: nunca debe caer a DDL.
            // SET TRANSACTION es la excepción entre los SET: es de transacción.
            "COMMIT" or "ROLLBACK" or "SAVEPOINT" or "RELEASE" => SqlSentenciaTipo.Control,
            "SET" when b == "TRANSACTION" => SqlSentenciaTipo.Control,
            // SET TERM se marca aparte.
            "SET" when b == "TERM" => SqlSentenciaTipo.SetTerm,
            // SET <otra cosa> (SET AUTODDL, SET TRUSTED ROLE…) se trata como DDL.
            "CREATE" or "RECREATE" or "ALTER" or "DROP" or "GRANT" or "REVOKE"
                or "DECLARE" or "COMMENT" or "SET" => SqlSentenciaTipo.Ddl,
            _ => SqlSentenciaTipo.Dml,
        };
    }

    /// <summary>Texto de la sentencia, para registrar en vistas/plan.</summary>
    public static string Nombre(SqlSentenciaTipo tipo) => tipo switch
    {
        SqlSentenciaTipo.Select => "select",
        SqlSentenciaTipo.Ddl => "ddl",
        SqlSentenciaTipo.Exec => "exec",
        _ => "dml",
    };

    /// <summary>
    /// <see langword="true"/> si la sentencia lleva <c>RETURNING</c> fuera de comentarios
    /// y literales de texto.
    /// </summary>
    public static bool TieneReturning(string sql) =>
        Returning.IsMatch(SinComentariosNiLiterales(sql));

    /// <summary>
    /// Recorta los blancos y los <c>;</c> finales de la sentencia.
    /// </summary>
    public static string NormalizarFinal(string sql)
    {
        // Trimming before the loop lets "x ; ;" reduce to "x": each pass drops one ';' and the
        // blanks before it.
        var s = sql.TrimEnd();
        while (s.EndsWith(';'))
            s = s[..^1].TrimEnd();
        return s;
    }

    /// <summary>
    /// Hasta <paramref name="cantidad"/> primeras palabras (en MAYÚSCULAS), con los comentarios
    /// y paréntesis iniciales saltados. Capturamos 3 para distinguir, p. ej.,
    /// <c>EXECUTE PROCEDURE</c> y <c>EXECUTE BLOCK</c> de otros <c>EXECUTE</c>.
    /// </summary>
    public static List<string> PrimerasPalabras(string sql, int cantidad)
    {
        var partes = new List<string>(cantidad);
        // Literals become '' here, so quotes stop the word scan instead of leaking their content
        // as words.
        var s = SinComentariosNiLiterales(sql);
        var i = 0;
        while (i < s.Length && partes.Count < cantidad)
        {
            char c = s[i];
            // Opening parentheses are skipped so "(SELECT ...)" still classifies as a query.
            if (char.IsWhiteSpace(c) || c == '(') { i++; continue; }
            var m = Palabra.Match(s[i..]);
            // Any other character, such as a quote or digit, ends the scan; fewer than the
            // requested words may be returned.
            if (!m.Success) break;
            partes.Add(m.Value.ToUpperInvariant());
            i += m.Length;
        }
        return partes;
    }

    /// <summary>
    /// Reemplaza los comentarios por un espacio y los literales de texto (<c>'...'</c>)
    /// por <c>''</c>, PRESERVANDO intactos los identificadores delimitados <c>"…"</c>.
    /// Así su contenido nunca afecta a la clasificación (un <c>';'</c> de una cadena o un
    /// <c>RETURNING</c> dentro de un comentario).
    /// </summary>
    public static string SinComentariosNiLiterales(string sql)
    {
        var sb = new System.Text.StringBuilder(sql.Length);
        var i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            // -- comentario de línea → espacio (no fusiona tokens).
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                // A space rather than nothing keeps "a--x\nb" from fusing into one token; the
                // newline itself stays in the output.
                sb.Append(' ');
                continue;
            }
            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var fin = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed block comment swallows the rest of the text.
                i = fin < 0 ? sql.Length : fin + 2;
                sb.Append(' ');
                continue;
            }
            if (c == '"' || c == '\'')
            {
                // Doubled quotes inside the delimiter are an escape, so scanning continues past
                // them.
                var j = i + 1;
                while (j < sql.Length)
                {
                    if (sql[j] == c)
                    {
                        if (j + 1 < sql.Length && sql[j + 1] == c) { j += 2; continue; }  // '' escapado
                        break;
                    }
                    j++;
                }
                // Delimited identifiers are copied whole, clamped when unclosed; text literals
                // collapse to '' regardless of length.
                sb.Append(c == '"' ? sql[i..Math.Min(j + 1, sql.Length)] : "''");
                // For an unclosed literal j equals the length, so i moves past the end and the
                // loop exits.
                i = j + 1;
                continue;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }
}
