/*
 * Runs a model-supplied SELECT through IReadOnlySqlExecutor against the database bound to the
 * turn's principal, with per-query row, byte and second limits from configuration, and renders the
 * rows as a pipe-separated text table. When the engine rejects the query, the error is enriched:
 * for unknown tables or columns the tool runs its own catalog queries over the RDB$ tables to find
 * similar names, the real column list and the primary key, and known engine messages are mapped to
 * Firebird-dialect corrections. Without the costs capability, cost-like columns are either refused
 * outright, when they reach the result under another name, or masked cell by cell. Every helper
 * query goes through the same executor and principal as the user's query.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Sql;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>Consulta SELECT de solo lectura sobre la base de la empresa del turno.</summary>
/// <remarks>
/// <para>
/// El usuario no elige la base. La conexión la fija el sistema a partir de <c>context.Principal</c>, así que el modelo no puede cruzarse a la base de otra empresa
/// ni escribir mal un alias.
/// </para>
/// <para>
/// Los límites son por consulta (filas, bytes y segundos); no hay tope de cuántas consultas se hacen en un turno.
/// </para>
/// </remarks>
public sealed class SqlReadOnlyTool : IAgentTool
{
    /// <summary>Nombre de la herramienta.</summary>
    public const string ToolName = "sql_readonly";

    /// <summary>
    /// Captures only the first identifier after the first FROM in the text; TablaDelFrom uses it as
    /// a fallback when the error names no table qualifier.
    /// </summary>
    private static readonly Regex FromTabla = new(@"\bfrom\s+([A-Za-z_$][\w$]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the table after each FROM or JOIN and the following word as a possible alias, with
    /// or without AS. For example, "FROM ARTICULOS A JOIN STOCK AS S" yields (ARTICULOS, A) and
    /// (STOCK, S); a keyword in the alias slot is discarded later by TablaDelAlias.
    /// </summary>
    private static readonly Regex TablaConAlias = new(@"\b(?:from|join)\s+([A-Za-z_$][\w$]*)(?:\s+(?:as\s+)?([A-Za-z_$][\w$]*))?", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Column unknown / Table unknown, con o sin alias de tabla. La sangría la aporta el motor entre un salto de línea y el identificador
    // (`Column unknown\n-ART_`), así que no podía exigirse un espacio inmediato.
    private static readonly Regex IdentificadorDesconocido = new(
        @"(?:Column|Table) unknown\s*[\r\n]+\s*-?\s*(?:([A-Za-z_$][\w$]*)\.)?([A-Za-z_$][\w$]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Palabras que pueden seguir al nombre de la tabla y no son un alias: `FROM T PLAN (...)` no debe tomar PLAN como alias.
    private static readonly HashSet<string> PalabrasReservadas = new(StringComparer.Ordinal)
    {
        "WHERE", "ON", "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS", "GROUP", "ORDER", "HAVING", "UNION", "ROWS", "FETCH", "FIRST", "PLAN", "WITH", "NATURAL", "USING"
    };

    /// <summary>
    /// Anchored, so only a bare year-month-day string matches; month and day may have one or two
    /// digits, which lets out-of-range values such as month 13 reach FechaQueNoExiste.
    /// </summary>
    private static readonly Regex FechaIso = new(@"^(\d{4})-(\d{1,2})-(\d{1,2})$", RegexOptions.Compiled);
    /// <summary>
    /// Extracts the literal quoted in a conversion error; when there is no match the caller uses an
    /// empty string.
    /// </summary>
    private static readonly Regex ValorQueNoConvierte = new(@"conversion error from string ""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Prefix match on Spanish and English month abbreviations, so a value such as "marzo" or
    /// "march" is recognised as a month written by name.
    /// </summary>
    private static readonly Regex Meses = new(@"^(ene|feb|mar|abr|may|jun|jul|ago|sep|set|oct|nov|dic|jan|apr|aug|dec)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Read once here; the descriptor text embeds MaxRows and TimeoutSeconds from this same
    /// snapshot.
    /// </summary>
    private readonly IReadOnlySqlExecutor _executor;
    private readonly SqlToolOptions _limits;

    /// <summary>Crea la herramienta con los límites de configuración.</summary>
    public SqlReadOnlyTool(IReadOnlySqlExecutor executor, IOptions<RalbeTiaOptions> options)
    {
        _executor = executor;
        _limits = options.Value.Sql;
        // Must come after _limits is set, since the description and the tool limit are computed
        // from it.
        Descriptor = BuildDescriptor(_limits);
    }

    /// <inheritdoc />
    public ToolDescriptor Descriptor { get; }

    private static ToolDescriptor BuildDescriptor(SqlToolOptions limits)
    {
        // The outer tool limit adds five seconds to the query timeout: with TimeoutSeconds at 30
        // it becomes 35. Only "sql" is required, so "motivo" may be absent.
        return new ToolDescriptor
        {
            Name = ToolName,
            Description =
                $"Ejecuta una consulta SELECT contra la base Firebird de la empresa de este turno\r\n" +
                $"(el alias del contexto de sesión; si el usuario root eligió otra, es esa).\r\n" +
                $"La conexión la resuelve el sistema: vos no elegís la base ni inventás aliases.\r\n\r\n" +
                $"La transacción es de solo lectura a nivel motor. Cualquier INSERT, UPDATE, DELETE o\r\n" +
                $"EXECUTE PROCEDURE que escriba va a fallar en el motor, no hace falta que lo evites por\r\n" +
                $"cortesía: simplemente no sirve para nada intentarlo.\r\n\r\n" +
                $"Usala apenas el usuario nombra un comprobante, una pantalla o una jerga de su empresa.\r\n" +
                $"Un SELECT a COMPROBANTES (CODIGO, DESCRI, LABEL, TITULO, COMPOR, TIPO, PERCEP, LIBIVA)\r\n" +
                $"resuelve en una vuelta lo que diez búsquedas en la documentación no van a encontrar.\r\n" +
                $"Si se ve en un informe y no en otro, traé en esa misma fila las columnas que cada\r\n" +
                $"consulta filtra.\r\n\r\n" +
                $"Si el motor rechaza una columna, el error incluye las columnas reales de esa tabla:\r\n" +
                $"no hace falta llamar esquema_tabla. No copies el guion bajo final de la documentación\r\n" +
                $"(DESCRI_ no existe; la columna real es DESCRI).\r\n\r\n" +
                $"No hay tope de consultas por turno: preguntale a la base todo lo que necesites. Los\r\n" +
                $"límites son por consulta: {limits.MaxRows} filas y {limits.TimeoutSeconds} segundos.\r\n" +
                $"Por eso escribí consultas acotadas (FIRST n, WHERE por fecha o por clave) en vez de\r\n" +
                $"traer tablas enteras.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["sql"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Consulta SELECT en dialecto Firebird. Usá FIRST n en lugar de LIMIT."
                    },
                    ["motivo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Qué hipótesis estás verificando con esta consulta. Queda en la traza de auditoría."
                    }
                },
                ["required"] = new JsonArray("sql")
            },
            Category = ToolCategory.Lectura,
            RequiredCapability = "agent.sql.libre",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(16000, limits.TimeoutSeconds + 5)
        };
    }

    /// <summary>
    /// Pide por qué, pero no obliga.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        // Returns the audit reason, or an empty string when the model omitted it.
        return ToolArguments.GetString(arguments, "motivo") ?? string.Empty;
    }

    /// <inheritdoc />
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var sql = ToolArguments.GetString(arguments, "sql");
        // Null, empty or whitespace-only SQL is rejected before any database work.
        if (string.IsNullOrWhiteSpace(sql))
            return ToolResult.Error("Falta el parámetro 'sql'.");

        var motivo = ToolArguments.GetString(arguments, "motivo");
        // Argument order is timeout, maximum rows, maximum bytes.
        var limits = new SqlReadLimits(_limits.TimeoutSeconds, _limits.MaxRows, _limits.MaxBytes);
        // The trimmed text goes to the engine; the untrimmed sql is what later hint parsing and
        // the cost token scan read.
        var result = await _executor.ExecuteAsync(context.Principal, sql.Trim(), limits, cancellationToken)
            .ConfigureAwait(false);

        if (result.EngineError is not null)
        {
            // The schema hint may run up to two more catalog queries under the same principal.
            // Either part can be empty, in which case the message is just the engine error.
            var hint = (await SchemaHintAsync(context.Principal, result.EngineError!, sql, cancellationToken).ConfigureAwait(false))
                       + PistaDelMotor(result.EngineError!, sql);
            // The error payload carries alias, reason, duration and an error flag, but no row or
            // column counts.
            return ToolResult.Error(
                "El motor rechazó la consulta:\n" + result.EngineError + hint,
                new Dictionary<string, object?>
                {
                    ["alias"] = context.Principal.AliasDatos,
                    ["motivo"] = motivo,
                    ["durationMs"] = result.DurationMs,
                    ["error"] = true
                });
        }

        // Un alias o una expresión cambian el nombre de la columna del resultado, así que sin el permiso también se mira el texto de la consulta:
        // una columna de costo que no llega con su propio nombre no se puede tapar.
        if (!context.GrantedCapabilities.Contains("agent.datos.costos")
            && ColumnasDeCosto(Regex.Matches(Regex.Replace(sql, "'[^']*'", " "), @"[A-Za-z_$][\w$]*").Select(m => m.Value)
                .Where(t => !result.Columns.Any(c => string.Equals(c.Trim(), t, StringComparison.OrdinalIgnoreCase))).ToList()).Count > 0)
            return ToolResult.Error("Este usuario no tiene el permiso de ver costos y rentabilidad, y la consulta usa una columna de costo. No la estimes ni la reconstruyas por otro camino: decile que ese dato necesita un permiso que no tiene.");

        // El usuario sin el permiso de costos no puede recibir el dato: el filtro va acá, en la tool, que conoce al principal; no se confía en que el modelo se aguante de pedirlo.
        var costColumns = context.GrantedCapabilities.Contains("agent.datos.costos") ? new List<int>() : ColumnasDeCosto(result.Columns);
        // columnasTapadas is zero when the user holds the costs capability, because costColumns is
        // then an empty list.
        var resultData = new Dictionary<string, object?>
        {
            ["alias"] = context.Principal.AliasDatos,
            ["motivo"] = motivo,
            ["filas"] = result.Rows.Count,
            ["columnas"] = result.Columns.Count,
            ["durationMs"] = result.DurationMs,
            ["truncado"] = result.Truncated,
            ["columnasTapadas"] = costColumns.Count
        };

        // Masking happens only while rendering; result itself is not altered, and the truncation
        // flag is passed through.
        return ToolResult.Ok(Render(result, costColumns), resultData, result.Truncated);
    }

    /// <remarks>
    /// Heurística por nombre de columna: no hay una marca por columna en la base.
    /// </remarks>
    private static List<int> ColumnasDeCosto(IReadOnlyList<string> columnas)
    {
        // Called on two lists: the result column names, whose indices are masked, and the SQL
        // identifiers that are not result column names, where any hit refuses the whole query. For
        // example, SELECT COSTO AS X returns column X, so token COSTO is cost-like and not a
        // result column, and the query is refused; plain SELECT COSTO returns column COSTO, which
        // is masked.
        var indices = new List<int>();
        for (var i = 0; i < columnas.Count; i++)
        {
            // Trimmed and upper-cased so padded names and mixed-case aliases compare alike.
            var nombre = columnas[i].Trim().ToUpperInvariant();
            // COSTO_UNIT is caught by the prefix, PRECIO_COSTO by COSTO, MARGEN_BRUTO by MARGEN;
            // the match is on name only.
            if (nombre.StartsWith("COS", StringComparison.Ordinal) || nombre.Contains("COSTO", StringComparison.Ordinal)
                || nombre.Contains("MARGEN", StringComparison.Ordinal) || nombre.Contains("RENTAB", StringComparison.Ordinal)
                || nombre.Contains("UTILID", StringComparison.Ordinal))
                indices.Add(i);
        }
        return indices;
    }

    /// <summary>
    /// Cuando el error es de tabla o columna, trae el esquema de esa tabla <b>en el mismo resultado</b>, para que el agente no tenga que pedirlo en otra vuelta.
    /// Si las tablas del sistema tampoco se pueden leer, sugiere pedir el esquema con esquema_tabla.
    /// </summary>
    private async Task<string> SchemaHintAsync(AgentPrincipal principal, string engineError, string sql, CancellationToken cancellationToken)
    {
        // Only unknown-column, unknown-table or "no encontrada" messages get a schema hint; any
        // other error returns empty so only PistaDelMotor contributes.
        var byColumn = engineError.Contains("Column unknown", StringComparison.OrdinalIgnoreCase);
        var byTable = engineError.Contains("Table unknown", StringComparison.OrdinalIgnoreCase);
        if (!byColumn && !byTable && !engineError.Contains("no encontrada", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        // Recordatorio barato: el agente repetía `DESCRI_` porque la documentación del schema escribe esas
        // columnas con el guion bajo, pero `LABEL`, `DESCRI` y `TITULO` no tienen ninguno.
        var hint = "\n\nNo adivines el nombre. Ojo con el guion bajo final: la documentación escribe DESCRI_ o TABLA_, pero ninguna columna real termina en guion bajo.";

        // The prefix is the qualifier before the dot, when the engine reported one; both parts
        // come back upper-cased or null.
        var (prefijo, nombre) = NombreDesconocido(engineError);
        if (byTable && nombre is not null)
        {
            // An unknown table gets only similar-table suggestions; no column listing is
            // attempted.
            return hint + await TablasParecidasAsync(principal, nombre, cancellationToken).ConfigureAwait(false);
        }

        // A qualified column is mapped to its table through the FROM/JOIN aliases; otherwise, or
        // if the alias is not found, the first FROM table is used.
        var tabla = prefijo is not null ? TablaDelAlias(sql, prefijo) : null;
        tabla ??= TablaDelFrom(sql);
        if (tabla is null)
            return hint;

        // The table name is inserted as an upper-case literal, which matches how Firebird stores
        // unquoted identifiers in RDB$RELATION_NAME; columns come back in declared order.
        const string columnSql = "SELECT TRIM(RDB$FIELD_NAME) AS COLUMNA FROM RDB$RELATION_FIELDS "
                                 + "WHERE RDB$RELATION_NAME = '{0}' ORDER BY RDB$FIELD_POSITION";
        // Small fixed limits for the catalog query: 10 seconds, 200 rows, 12000 bytes.
        var result = await _executor.ExecuteAsync(principal,
            string.Format(CultureInfo.InvariantCulture, columnSql, tabla),
            new SqlReadLimits(10, 200, 12_000), cancellationToken).ConfigureAwait(false);

        // When the catalog cannot be read, or the name matches no relation, the hint falls back to
        // pointing at esquema_tabla.
        if (result.EngineError is not null || result.Rows.Count == 0)
            return hint + "\nPedí el esquema de " + tabla + " con esquema_tabla.";

        var columns = result.Rows.Select(r => Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? string.Empty).Where(c => c.Length > 0).ToList();
        // Without a parsed identifier there is nothing to compare, so no similar-name line is
        // produced.
        var parecidas = nombre is not null ? Parecidos(nombre, columns) : new List<string>();
        var sugerencia = parecidas.Count == 0 ? string.Empty
            : $"\n{nombre} no existe en {tabla}; las más parecidas: {string.Join(", ", parecidas)}.";

        // The primary key is looked up only for an alias-qualified column, since the join
        // suggestion is written with that alias.
        var clave = prefijo is not null && nombre is not null
            ? await ClavePrimariaAsync(principal, tabla, cancellationToken).ConfigureAwait(false)
            : new List<string>();
        // No join hint when the table has no key or the missing name is itself a key column. With
        // key (CODIGO, SUCURSAL), prefix M and missing CODART, the text reads "M.CODIGO AND
        // M.SUCURSAL = ...".
        var sugerenciaJoin = clave.Count == 0 || clave.Contains(nombre!, StringComparer.OrdinalIgnoreCase)
            ? string.Empty
            : $"\nLa clave de {tabla} es {string.Join(" + ", clave)}: para unirla, {string.Join(" AND ", clave.Select(c => prefijo + "." + c))} "
              + $"= la columna de la otra tabla que la referencia ({nombre}, si así se llama allá).";

        // Order: underscore reminder, similar names, join hint, then the full list of real
        // columns.
        return hint + sugerencia + sugerenciaJoin + $"\nColumnas reales de {tabla}: {string.Join(", ", columns)}.";
    }

    private async Task<List<string>> ClavePrimariaAsync(AgentPrincipal principal, string tabla, CancellationToken cancellationToken)
    {
        // Key columns are listed in index-segment order, so composite keys keep their declared
        // sequence.
        const string pkSql = "SELECT TRIM(S.RDB$FIELD_NAME) FROM RDB$RELATION_CONSTRAINTS C JOIN RDB$INDEX_SEGMENTS S "
                             + "ON S.RDB$INDEX_NAME = C.RDB$INDEX_NAME WHERE C.RDB$RELATION_NAME = '{0}' "
                             + "AND C.RDB$CONSTRAINT_TYPE = 'PRIMARY KEY' ORDER BY S.RDB$FIELD_POSITION";
        var result = await _executor.ExecuteAsync(principal,
            string.Format(CultureInfo.InvariantCulture, pkSql, tabla),
            new SqlReadLimits(10, 20, 2000), cancellationToken).ConfigureAwait(false);
        // Any engine error yields an empty key, which suppresses the join hint.
        return result.EngineError is not null
            ? new List<string>()
            : result.Rows.Select(r => Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? string.Empty).Where(c => c.Length > 0).ToList();
    }

    /// <summary>
    /// Las causas conocidas del motor con la forma de corregirlas. El dialecto que el agente suele recordar no es el de Firebird (`LIMIT`, `NOW()`, `CONCAT`),
    /// así que cada error conocido trae su equivalente. Se agrega al final del error.
    /// </summary>
    internal static string PistaDelMotor(string engineError, string sql)
    {
        // Case-insensitive substring test on the engine message; several checks can fire, and each
        // adds its own advice.
        bool Dice(string texto) => engineError.Contains(texto, StringComparison.OrdinalIgnoreCase);

        var sugerencias = new List<string>();

        if (Dice("conversion error from string")) {
            // A nonexistent ISO date takes precedence; otherwise a month name or a slash yields
            // date-format advice, and anything else yields column-type advice. For example,
            // "marzo" matches Meses and gets the date advice, while "abc" gets the type advice.
            var valor = ValorQueNoConvierte.Match(engineError) is { Success: true } v ? v.Groups[1].Value : string.Empty;
            sugerencias.Add(FechaQueNoExiste(valor)
                ?? (Meses.IsMatch(valor) || valor.Contains('/')
                    ? "Las fechas van como DATE 'AAAA-MM-DD' (o '2026-10-15'), nunca con nombres de mes ni dd/mm/aaaa. Para un mes: EXTRACT(MONTH FROM FECHA) = 3 AND EXTRACT(YEAR FROM FECHA) = 2026, o FECHA >= '2026-03-01' AND FECHA < '2026-04-01'."
                    : $"Comparaste una columna numérica o de fecha con el texto '{valor}'. Mirá el tipo de la columna con esquema_tabla y compará con un número sin comillas o con una fecha 'AAAA-MM-DD'."));
        }

        // Covers the limit message as well as timeout and cancellation texts, all answered with
        // advice to narrow the query.
        if (Dice("superó el límite") || Dice("timeout") || Dice("cancelled"))
            sugerencias.Add(
                "Acotá antes de reintentar: filtrá por FECHA (desde/hasta) o por la cuenta, poné SELECT FIRST 50, no apliques funciones a la columna del WHERE (UPPER(X) LIKE '%..%' recorre la tabla entera; X CONTAINING 'texto' es más barato) y no recorras V_COMPROBANTES_BASE sin rango de fechas.");

        if (Dice("Token unknown"))
        {
            // The user's own SQL decides which token advice is given: LIMIT or TOP as whole words
            // gets the FIRST/ROWS replacement, and anything else gets the general dialect summary.
            if (Regex.IsMatch(sql, @"\b(LIMIT|TOP)\b", RegexOptions.IgnoreCase))
                sugerencias.Add("Firebird no tiene LIMIT ni TOP: SELECT FIRST 20 ... (o ROWS 20 al final).");
            else
                sugerencias.Add(
                    "Sintaxis de Firebird: texto entre comillas simples, concatenación con ||, sin backticks ni corchetes, SELECT FIRST n en vez de LIMIT, IIF(cond, a, b) o CASE, y CURRENT_DATE en vez de NOW().");
        }

        if (Dice("Function unknown"))
            sugerencias.Add(
                "Esa función no existe en Firebird. Equivalentes: CURRENT_DATE / CURRENT_TIMESTAMP (no NOW), || (no CONCAT), DATEADD(DAY, -30, CURRENT_DATE), DATEDIFF(DAY, A, B), EXTRACT(YEAR FROM F), COALESCE, IIF, TRIM, UPPER, SUBSTRING(X FROM 1 FOR 10), CAST(X AS DATE).");

        if (Dice("Ambiguous field name"))
            sugerencias.Add("La columna está en más de una tabla del JOIN: anteponé el alias de la tabla (M.FECHA, D.CODART).");

        if (Dice("not contained in either an aggregate function or the GROUP BY"))
            sugerencias.Add("Toda columna del SELECT que no está dentro de SUM/COUNT/MAX va también en el GROUP BY (o agrupá por su número de posición: GROUP BY 1, 2).");

        if (Dice("numeric overflow") || Dice("string truncation") || Dice("arithmetic exception"))
            sugerencias.Add("Un cálculo o un CAST se pasó de tamaño: usá CAST(X AS NUMERIC(18,4)) o DOUBLE PRECISION para importes y un VARCHAR más largo para textos; dividí con NULLIF(divisor, 0).");

        if (Dice("Data type unknown") || Dice("expression evaluation not supported"))
            sugerencias.Add("Un parámetro o un NULL sin tipo: castealo (CAST(NULL AS INTEGER)) o compará contra una columna.");

        // Returns empty when nothing matched, so the error passes through unchanged.
        return sugerencias.Count == 0 ? string.Empty
            : "\n\nCómo corregirlo: " + string.Join(" ", sugerencias);
    }

    /// <summary>
    /// Detecta una fecha escrita 2026-04-31 o 2026-02-29. No reemplaza al motor: hace explícita la diferencia entre "la expresión
    /// no se pudo convertir" y "esa fecha no existe", que antes costaba una consulta aparte sólo para descubrirlo.
    /// </summary>
    internal static string? FechaQueNoExiste(string valor)
    {
        // Returns null for anything not shaped like an ISO date, leaving the caller's other
        // branches to handle it.
        var m = FechaIso.Match(valor.Trim());
        if (!m.Success)
            return null;

        // The groups hold only digits, at most four, so parsing cannot overflow.
        var y = int.Parse(m.Groups[1].Value);
        var mo = int.Parse(m.Groups[2].Value);
        var d = int.Parse(m.Groups[3].Value);
        // Year zero is excluded here because DaysInMonth rejects years below 1.
        if (y < 1)
            return null;
        // A month outside 1 to 12 gets its own message before DaysInMonth, which would throw on
        // it.
        if (mo is < 1 or > 12)
            return $"'{valor}' no es una fecha: no hay mes {mo}. Las fechas van 'AAAA-MM-DD'.";

        var dias = DateTime.DaysInMonth(y, mo);
        // A day that exists means the conversion failed for another reason, so null lets the
        // caller's generic advice apply; day 0 falls through to the message.
        if (d >= 1 && d <= dias)
            return null;

        // Primer día del mes y primero del siguiente, para sugerir la forma de rango.
        var inicio = new DateTime(y, mo, 1);
        // For month 4 the range is the first of April to the first of May; for month 12, AddMonths
        // rolls over to month 1 of the next year.
        var siguiente = inicio.AddMonths(1);
        // The month name is rendered in the es-AR culture, so it matches the Spanish text of the
        // message.
        var nombreMes = inicio.ToString("MMMM", CultureInfo.GetCultureInfo("es-AR"));
        return $"'{valor}' no es una fecha: {nombreMes} de {y} tiene {dias} días. Para un mes entero no escribas el último " +
               $"día: FECHA >= '{inicio:yyyy-MM-dd}' AND FECHA < '{siguiente:yyyy-MM-dd}', o EXTRACT(MONTH FROM FECHA) = {mo} AND " +
               $"EXTRACT(YEAR FROM FECHA) = {y}. Corregí la fecha y volvé a correr la misma consulta.";
    }

    /// <summary>
    /// Para una tabla que no existe, busca las de nombre parecido (el typo del nombre, p. ej. <c>PDISERV</c> por <c>PRODSERV</c>).
    /// </summary>
    private async Task<string> TablasParecidasAsync(AgentPrincipal principal, string nombre, CancellationToken cancellationToken)
    {
        // Only user relations are searched (system flag 0 or null), using a substring LIKE on the
        // name.
        const string sql = "SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 "
                           + "AND RDB$RELATION_NAME LIKE '%{0}%' ORDER BY 1";
        // The first five characters serve as the LIKE root: ARTICULOX becomes ARTIC, which finds
        // ARTICULOS; shorter names are used whole.
        var raiz = nombre.Length > 5 ? nombre[..5] : nombre;
        var result = await _executor.ExecuteAsync(principal,
            string.Format(CultureInfo.InvariantCulture, sql, raiz),
            new SqlReadLimits(10, 60, 6000), cancellationToken).ConfigureAwait(false);

        // An engine error yields an empty list, which produces the "no table" message that points
        // to esquema_tabla and base_grep.
        var tablas = result.EngineError is null
            ? result.Rows.Select(r => Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? string.Empty).Where(c => c.Length > 0).ToList()
            : new List<string>();
        var parecidas = Parecidos(nombre, tablas);
        return parecidas.Count == 0
            ? $"\nNo hay ninguna tabla llamada {nombre}. Buscá la correcta con esquema_tabla o, si es una vista, con base_grep."
            : $"\nNo hay ninguna tabla llamada {nombre}. Las de nombre parecido: {string.Join(", ", parecidas)}.";
    }

    private static (string? Prefijo, string? Nombre) NombreDesconocido(string engineError)
    {
        // For example, "Column unknown\n-M.CODART" yields (M, CODART), and "Table unknown\n-XYZ"
        // yields (null, XYZ).
        var m = IdentificadorDesconocido.Match(engineError);
        if (!m.Success)
            return (null, null);
        return (m.Groups[1].Success ? m.Groups[1].Value.ToUpperInvariant() : null,
                m.Groups[2].Value.ToUpperInvariant());
    }

    private static string? TablaDelAlias(string sql, string alias)
    {
        // Scans every FROM and JOIN in order and returns the first table whose alias, or whose own
        // name, equals the qualifier.
        foreach (Match m in TablaConAlias.Matches(sql))
        {
            var tabla = m.Groups[1].Value.ToUpperInvariant();
            var supuesto = m.Groups[2].Success ? m.Groups[2].Value.ToUpperInvariant() : null;
            // In "FROM STOCK WHERE ...", WHERE is dropped as an alias, so a qualifier STOCK still
            // resolves through the table-name comparison.
            if (supuesto is not null && PalabrasReservadas.Contains(supuesto))
                supuesto = null;
            if (string.Equals(supuesto, alias, StringComparison.Ordinal) || string.Equals(tabla, alias, StringComparison.Ordinal))
                return tabla;
        }
        return null;
    }

    private static List<string> Parecidos(string nombre, IReadOnlyList<string> candidatos)
    {
        // El guion bajo final que escribe la documentación no cuenta como diferencia.
        var buscado = nombre.TrimEnd('_');
        // Containment in either direction counts as distance 0, with a candidate contained in the
        // name only if it has at least 3 characters; otherwise edit distance applies, accepted up
        // to max(2, length/3), so a 9-character name allows 3. Results are sorted by distance,
        // then shorter name, and capped at five.
        return candidatos
            .Select(c => new { Columna = c, Distancia = c.Contains(buscado, StringComparison.OrdinalIgnoreCase) || (buscado.Contains(c, StringComparison.OrdinalIgnoreCase) && c.Length >= 3) ? 0 : Distancia(buscado, c) })
            .Where(x => x.Distancia <= Math.Max(2, buscado.Length / 3))
            .OrderBy(x => x.Distancia).ThenBy(x => x.Columna.Length).Take(5)
            .Select(x => x.Columna).ToList();
    }

    /// <summary>
    /// Case-insensitive Levenshtein distance that keeps only two rows of the table; for example,
    /// CODAR against CODART gives 1.
    /// </summary>
    private static int Distancia(string a, string b)
    {
        a = a.ToUpperInvariant();
        b = b.ToUpperInvariant();
        var previa = new int[b.Length + 1];
        var actual = new int[b.Length + 1];
        // The first row is the cost of building each prefix of b from an empty string.
        for (var j = 0; j <= b.Length; j++) previa[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            actual[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var costo = a[i - 1] == b[j - 1] ? 0 : 1;
                // Insertion, deletion, or substitution (free when the characters match), whichever
                // is cheapest.
                actual[j] = Math.Min(Math.Min(actual[j - 1] + 1, previa[j] + 1), previa[j - 1] + costo);
            }
            (previa, actual) = (actual, previa);
        }
        // After the final swap, previa holds the last computed row, so its end is the full
        // distance.
        return previa[b.Length];
    }

    /// <summary>
    /// La primera tabla que sigue a <c>FROM</c>, usada cuando el error no dice a qué tabla pertenece la columna.
    /// </summary>
    private static string? TablaDelFrom(string sql)
    {
        // Takes the first FROM in the text, so the table of an earlier subquery wins over the
        // outer one.
        var m = FromTabla.Match(sql);
        if (!m.Success)
            return null;

        return m.Groups[1].Value.ToUpperInvariant();
    }

    private static string Render(SqlReadResult result, IReadOnlyList<int> columnasTapadas)
    {
        // An empty result is reported as success with zero rows and no header.
        if (result.Rows.Count == 0)
            return "La consulta se ejecutó correctamente y devolvió 0 filas.";

        var sb = new System.Text.StringBuilder();
        sb.Append(result.Rows.Count).Append(" fila(s)");
        if (result.Truncated)
            sb.Append(" (resultado truncado por límite: hay más filas)");
        sb.Append(", ").Append(result.DurationMs).Append(" ms\n\n");

        sb.Append(string.Join(" | ", result.Columns)).Append('\n');
        // The dash runs match header lengths only; values are not padded to align columns.
        sb.Append(string.Join("-+-", result.Columns.Select(c => new string('-', c.Length)))).Append('\n');

        foreach (var row in result.Rows)
        {
            // Masked cells are replaced by index, so every row keeps its column count.
            sb.Append(string.Join(" | ", row.Select((v, i) => columnasTapadas.Contains(i) ? "[sin permiso]" : FormatCell(v)))).Append('\n');
        }

        // El aviso va al pie, donde el modelo lo lee después de la tabla.
        if (columnasTapadas.Count > 0)
        {
            // Names the masked columns using the result's own labels, which may be aliases.
            var tapadas = string.Join(", ", columnasTapadas.Select(i => result.Columns[i]));
            sb.Append("\nEste usuario no tiene el permiso de ver costos y rentabilidad, así que ").Append(tapadas)
              .Append(" llega tapada. No la estimes ni la reconstruyas por otro camino: decile ")
              .Append("que ese dato necesita un permiso que no tiene.\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Invariant formatting and flattened newlines keep each row on one line; binary values show
    /// only their length.
    /// </summary>
    private static string FormatCell(object? value) => value switch
    {
        null => "NULL",
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        decimal d => d.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        float f => f.ToString(CultureInfo.InvariantCulture),
        byte[] bytes => $"[binario {bytes.Length} bytes]",
        string s => s.Replace("\n", " ").Replace("\r", " "),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };
}
