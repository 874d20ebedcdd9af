using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos;

/// <summary>
/// Manipulación del SQL de un cubo:
///
///   · <b>Normalizar</b> — los parámetros del período (?DESDE/?HASTA, ?F1/?F2) pasan a @F1/@F2.
///   · <b>Mascara</b> — deja "en blanco" comentarios y textos sin mover nada de lugar.
///   · <b>RevisarColumnas</b> — lo que iría en "Columnas" del cubo, antes de guardarlo.
/// </summary>
internal static class CuboSql
{
    /// <summary>Largo máximo del SQL de un cubo.</summary>
    public const int MaxLargo = 60_000;

    public static string Normalizar(string sql)
    {
        // Both the old names and ?F1/?F2 end up as @F1/@F2. Text already written as @F1 matches
        // too and stays the same.
        var normalizado = ParamDesde.Replace(sql, "@F1");
        normalizado = ParamHasta.Replace(normalizado, "@F2");
        // This strips trailing semicolons and the whitespace around them. For example, "select 1
        // ;\n" becomes "select 1".
        return normalizado.Trim().TrimEnd(';').Trim();
    }

    public static bool UsaFechas(string sql) =>
        ParamDesde.IsMatch(sql) || ParamHasta.IsMatch(sql);

    /// <summary>Agrega al comando los parámetros del período que use el SQL.</summary>
    public static void AgregarFechas(DbCommand cmd, string sql, object desde, object hasta)
    {
        // A parameter is added only if its name appears in the SQL. This expects the text already
        // normalized to @F1/@F2, and the check is case-insensitive.
        if (sql.Contains("@F1", StringComparison.OrdinalIgnoreCase))
            cmd.Parameters.Add(Parametro(cmd, "F1", desde));
        if (sql.Contains("@F2", StringComparison.OrdinalIgnoreCase))
            cmd.Parameters.Add(Parametro(cmd, "F2", hasta));
    }

    /// <summary>
    /// El parámetro, del mismo tipo que el comando: el de Firebird con su proveedor y, para los
    /// demás, el que crea el propio comando.
    /// </summary>
    private static DbParameter Parametro(DbCommand cmd, string nombre, object valor)
    {
        // The Firebird parameter carries the '@' prefix in its name. Parameters for other
        // providers get the bare name.
        if (cmd is FbCommand)
            return new FbParameter("@" + nombre, valor);

        var parametro = cmd.CreateParameter();
        parametro.ParameterName = nombre;
        parametro.Value = valor;
        return parametro;
    }

    // ── Revisión del SQL (lo que el responsable escribe) ──────────────────────

    public static List<CuboRevisionDTO> Revisar(string sql)
    {
        var avisos = new List<CuboRevisionDTO>();
        // With no SQL there is nothing else to review, so this is the only warning returned.
        if (string.IsNullOrWhiteSpace(sql))
        {
            avisos.Add(Rev("vacio", CuboRevisionNivel.Error, "Falta el SQL del cubo."));
            return avisos;
        }

        if (sql.Length > MaxLargo)
            avisos.Add(Rev("largo", CuboRevisionNivel.Error,
                $"El SQL es demasiado largo ({sql.Length:N0} caracteres; el máximo es {MaxLargo:N0})."));

        var normalizado = Normalizar(sql);
        var soloSelect = SqlConsultaHelper.ValidarSqlSoloSelect(normalizado);
        if (soloSelect != null)
            avisos.Add(Rev("solo-select", CuboRevisionNivel.Error,
                $"{soloSelect} Un cubo sólo lee datos: tiene que ser un SELECT (o WITH ... SELECT)."));

        // Parentheses are not masked here, because date parameters inside subqueries also count.
        var sinComentarios = Mascara(sql, parentesis: false);

        // Los parámetros del escritorio (?desde/?hasta) no se reemplazan y la consulta falla.
        if (ParamViejo.IsMatch(sinComentarios))
            avisos.Add(Rev("param-viejo", CuboRevisionNivel.Error,
                "Usa ?desde / ?hasta: el escritorio no los reemplaza y el cubo falla ahí. " +
                "Se cambian por ?F1 (Desde) y ?F2 (Hasta).", corregible: true));

        // Only '?' parameters are listed here. '@' names are not checked. The pattern accepts both
        // letter cases by itself, and the filter removes the four known names in any case.
        foreach (var cualquiera in ParamCualquiera.Matches(sinComentarios)
                 .Select(m => m.Groups[1].Value)
                 .Where(p => !Regex.IsMatch(p, "^(F1|F2|DESDE|HASTA)$", RegexOptions.IgnoreCase))
                 .Distinct(StringComparer.OrdinalIgnoreCase))
            avisos.Add(Rev("param-desconocido", CuboRevisionNivel.Error,
                $"El parámetro ?{cualquiera} no existe: un cubo sólo recibe ?F1 (Desde) y ?F2 (Hasta)."));

        // This looks at the masked text, so a ?F1 that only appears in a comment does not count as
        // using the period.
        var tieneDesde = ParamDesde.IsMatch(sinComentarios);
        var tieneHasta = ParamHasta.IsMatch(sinComentarios);
        if (!tieneDesde && !tieneHasta)
            avisos.Add(Rev("sin-fechas", CuboRevisionNivel.Aviso,
                "No usa el período: trae todo lo que devuelve el SQL sin importar Desde y Hasta. " +
                "Si los datos tienen fecha, filtrala con ?F1 y ?F2 y el cubo lee sólo lo que hace falta."));
        else if (tieneDesde != tieneHasta)
            avisos.Add(Rev("una-fecha", CuboRevisionNivel.Info,
                tieneDesde
                    ? "Usa sólo ?F1 (Desde): no tiene tope. Si corresponde, agregá también ?F2 (Hasta)."
                    : "Usa sólo ?F2 (Hasta): trae todo lo anterior. Si corresponde, agregá también ?F1 (Desde)."));

        // El ORDER BY de primer nivel: el cubo ordena solo, así que lo ordenado acá se reordena y
        // Firebird tarda más ordenando algo que se tira. Se mira con el texto "en blanco" para no
        // tomar por tal la palabra dentro de un comentario o de un literal.
        var sinTextos = Mascara(sql, parentesis: true);
        if (Regex.IsMatch(sinTextos, @"\border\s+by\b", RegexOptions.IgnoreCase))
            avisos.Add(Rev("order-by", CuboRevisionNivel.Aviso,
                "Tiene ORDER BY: el cubo ordena solo y Firebird tarda más ordenando lo que después se reordena. " +
                "Se puede sacar.", corregible: true));

        // SELECT * depende de la tabla: si a la tabla le agregan una columna, cambia el cubo. Se mira
        // con el texto "en blanco" para no tomar por tal un comentario.
        if (Regex.IsMatch(sinTextos, @"\bselect\s+(distinct\s+)?(first\s+\S+\s+)?(skip\s+\S+\s+)?\*|\b[a-z_][a-z0-9_]*\.\*",
            RegexOptions.IgnoreCase))
            avisos.Add(Rev("select-todo", CuboRevisionNivel.Aviso,
                "Usa SELECT *: trae columnas que no hacen falta y, si a la tabla le agregan una, cambia el cubo. " +
                "Conviene nombrar las columnas."));

        // Every return path goes through Ordenar, so errors come before warnings whatever order
        // they were added in.
        return Ordenar(avisos);
    }

    /// <summary>Avisos de las columnas que se van a guardar en el cubo, según el SELECT vigente.</summary>
    public static List<CuboRevisionDTO> RevisarColumnas(
        IReadOnlyList<(string Nombre, string Tipo, string Crudo)> columnas,
        IEnumerable<string> crudos,
        IReadOnlyList<CuboColumnaConfigDTO> config,
        bool usaFechas)
    {
        var avisos = new List<CuboRevisionDTO>();
        // If a column is configured more than once, the first entry wins. Names are compared
        // trimmed and case-insensitively.
        var roles = (config ?? Array.Empty<CuboColumnaConfigDTO>())
            .Where(c => !string.IsNullOrWhiteSpace(c.Columna))
            .GroupBy(c => c.Columna.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Dos columnas con el mismo nombre: el cubo las renombra.
        foreach (var repetida in crudos.GroupBy(c => c.Trim(), StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1))
            avisos.Add(Rev("columnas-repetidas", CuboRevisionNivel.Aviso,
                $"La columna «{repetida.Key}» aparece {repetida.Count()} veces: el cubo las toma como " +
                $"{string.Join(", ", columnas.Select(c => c.Nombre).Where(n =>
                    n.Equals(repetida.Key, StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith(repetida.Key + "_", StringComparison.OrdinalIgnoreCase)).Take(4))}. Poneles alias distintos.",
                columna: repetida.Key));

        foreach (var columna in columnas)
        {
            var nombre = columna.Nombre.Trim();
            // When no configuration exists, configurada stays null and the role is treated as Auto
            // below.
            roles.TryGetValue(nombre, out var configurada);

            // Sin alias Firebird le pone F_12 o CAST_3: el cubo igual anda, pero nadie entiende qué es.
            if (SinAlias.IsMatch(nombre))
                avisos.Add(Rev("sin-alias", CuboRevisionNivel.Aviso,
                    $"La columna «{nombre}» no tiene alias: Firebird le puso ese nombre. Agregale «as NOMBRE» " +
                    $"para que se entienda en el cubo.", columna: nombre));

            // TEXT BLOB: el cubo lo toma recortado.
            if (columna.Crudo.StartsWith("BLOB", StringComparison.OrdinalIgnoreCase))
                avisos.Add(Rev("texto-largo", CuboRevisionNivel.Info,
                    $"«{nombre}» es un texto largo (BLOB): el cubo lo toma recortado. Si es una descripción " +
                    $"larga, conviene un CAST a VARCHAR.", columna: nombre));

            // Un código sumado no suma nada: "suma" 234+312 = 546 y eso no dice nada.
            if (columna.Tipo == "Número" && PareceCodigo.IsMatch(nombre))
            {
                // The code warning only shows when the role was left on Auto. Once someone picks a
                // role for the column, the warning goes away.
                var rol = configurada?.Rol ?? CuboRolColumna.Auto;
                if (rol == CuboRolColumna.Auto)
                    avisos.Add(Rev("codigo-numerico", CuboRevisionNivel.Info,
                        $"«{nombre}» es un número pero parece un código: si no tiene sentido sumarlo, " +
                        $"marcalo como Dimensión.", columna: nombre));
            }
        }

        // Las columnas ocultas no cuentan.
        var permitidas = columnas.Where(c => !roles.TryGetValue(c.Nombre.Trim(), out var r) || r.Rol != CuboRolColumna.Oculta).ToList();
        // Only numbers left on Auto, or not configured at all, count as summable. If every column
        // is hidden, this warning is skipped.
        if (permitidas.Count > 0 && !permitidas.Any(c => c.Tipo == "Número"
                && (!roles.TryGetValue(c.Nombre.Trim(), out var r) || r.Rol == CuboRolColumna.Auto)))
            avisos.Add(Rev("sin-numeros", CuboRevisionNivel.Info,
                "No devuelve números para sumar: el cubo sólo va a poder contar registros."));

        // Hidden date columns do not satisfy this check.
        if (usaFechas && !permitidas.Any(c => c.Tipo == "Fecha"))
            avisos.Add(Rev("sin-columna-fecha", CuboRevisionNivel.Info,
                "Filtra por período pero no devuelve la fecha: no se va a poder ver por año, mes o día. " +
                "Si sirve, agregá la fecha al SELECT."));

        // Configuración que ya no tiene columna en el SQL (p. ej. quedó de antes).
        var vigentes = columnas.Select(c => c.Nombre.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A key is orphaned when no current column matches it after trimming, with case ignored.
        foreach (var huerfana in roles.Keys.Where(k => !vigentes.Contains(k)))
            avisos.Add(Rev("config-huerfana", CuboRevisionNivel.Info,
                $"«{huerfana}» tiene configuración pero el SQL ya no la devuelve (¿cambió el alias?).", columna: huerfana));

        return Ordenar(avisos);
    }

    /// <summary>La corrección concreta de un aviso corregible, sobre el SQL del responsable.</summary>
    public static string? Corregir(string sql, string codigo) => codigo switch
    {
        "param-viejo" => CambiarParametros(sql),
        "order-by" => SacarOrderBy(sql),
        _ => null,
    };

    private static string? CambiarParametros(string sql)
    {
        // The matches are looked for in the mask, so ?desde inside a comment or a literal is left
        // untouched. The replacement itself is made on the original text.
        var mascara = Mascara(sql, parentesis: false);
        var sb = new StringBuilder(sql);

        // De atrás hacia adelante: cambiar el largo de una cosa no mueve nada de las anteriores.
        foreach (Match m in ParamViejo.Matches(mascara).Cast<Match>().Reverse())
        {
            // ParamViejo only matches DESDE or HASTA, so anything that is not DESDE is HASTA.
            var reemplazo = m.Groups[1].Value.Equals("DESDE", StringComparison.OrdinalIgnoreCase) ? "?F1" : "?F2";
            sb.Remove(m.Index, m.Length).Insert(m.Index, reemplazo);
        }

        var total = sb.ToString();
        // Null when nothing changed, so the caller can tell that no correction applied.
        return total == sql ? null : total;
    }

    private static string? SacarOrderBy(string sql)
    {
        var mascara = Mascara(sql, parentesis: true);
        // The last top-level ORDER BY is the one that orders the final result. ORDER BY clauses
        // inside subqueries were blanked by the parenthesis mask.
        var ultimo = Regex.Matches(mascara, @"\border\s+by\b", RegexOptions.IgnoreCase).LastOrDefault();
        // Null means there is nothing to fix, the same as the other correction.
        if (ultimo == null) return null;

        // Se saca el ORDER BY hasta el final; si después viene un ROWS, eso se conserva.
        var llave = Regex.Match(mascara[ultimo.Index..], @"\brows\b", RegexOptions.IgnoreCase);
        // The ROWS position is measured inside the slice that starts at the ORDER BY, so it is
        // offset by ultimo.Index to become an index in the original SQL.
        var fin = llave.Success ? ultimo.Index + llave.Index : sql.Length;

        var antes = sql[..ultimo.Index].TrimEnd();
        // Example: "select a from t order by a rows 10" becomes "select a from t\nrows 10".
        // Without ROWS, everything from ORDER BY onward is dropped.
        var despues = llave.Success ? "\n" + sql[fin..].Trim() : string.Empty;
        return (antes + despues).TrimEnd();
    }

    /// <summary>
    /// El SQL con los comentarios y los textos reemplazados por espacios, <b>caracter por caracter</b>:
    /// ni el largo ni las posiciones cambian, así que lo que se encuentre acá se puede recortar sobre
    /// el original. Con <paramref name="parentesis"/>, además se borra lo que está entre paréntesis,
    /// así que sólo queda el primer nivel de la consulta.
    /// </summary>
    internal static string Mascara(string sql, bool parentesis)
    {
        // Every change below replaces one character with a space, never removes it. That keeps
        // each index in the result pointing at the same character of the original SQL.
        var c = sql.ToCharArray();
        int i = 0, profundidad = 0;

        while (i < c.Length)
        {
            if (c[i] == '-' && i + 1 < c.Length && c[i + 1] == '-')
            {
                while (i < c.Length && c[i] != '\n') c[i++] = ' ';
            }
            else if (c[i] == '/' && i + 1 < c.Length && c[i + 1] == '*')
            {
                while (i < c.Length && !(c[i] == '*' && i + 1 < c.Length && c[i + 1] == '/')) c[i++] = ' ';
                if (i < c.Length) { c[i++] = ' '; if (i < c.Length) c[i++] = ' '; }
            }
            else if (c[i] == '\'')
            {
                i++;
                while (i < c.Length)
                {
                    // A doubled quote inside a literal is an escaped quote and does not end it. In
                    // 'O''Brien', the whole of O''Brien is blanked.
                    if (c[i] == '\'' && i + 1 < c.Length && c[i + 1] == '\'') { c[i++] = ' '; c[i++] = ' '; continue; }
                    // The closing quote stays in place, as the opening one did. A literal that is
                    // never closed is blanked up to the end.
                    if (c[i] == '\'') { i++; break; }
                    c[i++] = ' ';
                }
            }
            else
            {
                if (parentesis)
                {
                    // The parentheses themselves are kept and only their contents are blanked. So
                    // "count(*)" becomes "count( )" and the top-level text stays readable.
                    if (c[i] == '(') { profundidad++; i++; continue; }
                    // An extra ')' clamps the depth at zero instead of going negative. Otherwise
                    // it would leave the rest of the query treated as top level.
                    if (c[i] == ')') { profundidad = Math.Max(0, profundidad - 1); i++; continue; }
                    // Newlines inside parentheses are kept, so line-comment handling and line
                    // structure around them still work.
                    if (profundidad > 0 && c[i] != '\n') c[i] = ' ';
                }
                i++;
            }
        }
        return new string(c);
    }

    private static CuboRevisionDTO Rev(string codigo, CuboRevisionNivel nivel, string mensaje, bool corregible = false, string? columna = null) =>
        new() { Codigo = codigo, Nivel = nivel, Mensaje = mensaje, Corregible = corregible, Columna = columna };

    /// <summary>
    /// Sorted by descending level, so the highest enum value comes first. OrderByDescending is
    /// stable, so warnings of the same level keep the order they were added in.
    /// </summary>
    private static List<CuboRevisionDTO> Ordenar(List<CuboRevisionDTO> r) =>
        r.OrderByDescending(x => x.Nivel).ToList();

    private static readonly Regex ParamDesde = new(@"[?@](F1|DESDE)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ParamHasta = new(@"[?@](F2|HASTA)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ParamViejo = new(@"\?(DESDE|HASTA)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// This has no IgnoreCase, because the character class already takes both letter cases.
    /// </summary>
    private static readonly Regex ParamCualquiera = new(@"\?([A-Za-z_][A-Za-z0-9_]*)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The optional numeric suffix covers names such as CAST_3 and SUM_2. F_\d+ covers F_12.
    /// </summary>
    private static readonly Regex SinAlias = new(
        @"^(CAST|SUM|COUNT|MAX|MIN|AVG|COALESCE|IIF|CASE|SUBSTRING|TRIM|UPPER|LOWER|EXTRACT|CONCATENATION|ADD|SUBTRACT|MULTIPLY|DIVIDE|ROUND|ABS|DATEADD|DATEDIFF|F_\d+)(_\d+)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex PareceCodigo = new(
        @"^(ART|ARTICULO|COD|CODIGO|COD_.*|.*_COD|NRO.*|NUM|NUMERO|NUMINT|ID|ID_.*|.*_ID|ASIENT.*|CUIT|DNI|LEGAJO|ZONA|SUCURSAL|DEPOSITO|VENDEDOR|RUBRO|SUBRUBRO|MARCA|LISTA|TIPO|PUNTO|PTOVTA)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
