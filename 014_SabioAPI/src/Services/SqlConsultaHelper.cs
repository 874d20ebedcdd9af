using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;
using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.Services;

/// <summary>
/// Utilidades para ExportacionesAdminService.ConsultarSql: abrir transacción de solo lectura,
/// validar que el texto SQL sea una única sentencia SELECT, obtener el plan de ejecución
/// (Firebird o Postgres) y los índices de las tablas consultadas.
/// </summary>
internal static class SqlConsultaHelper
{
    /// <summary>
    /// Abre una transacción de solo lectura sobre la conexión según el proveedor concreto
    /// (FbConnection/NpgsqlConnection). Devuelve null si el proveedor no es soportado o si falla.
    /// </summary>
    internal static System.Data.Common.DbTransaction? AbrirLecturaSola(System.Data.Common.DbConnection connection)
    {
        try
        {
            if (connection is FirebirdSql.Data.FirebirdClient.FbConnection fbConnection)
            {
                return fbConnection.BeginTransaction(new FirebirdSql.Data.FirebirdClient.FbTransactionOptions
                {
                    TransactionBehavior = FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.Read,
                });
            }

            if (connection is Npgsql.NpgsqlConnection npgsqlConnection)
            {
                var npgsqlTransaction = npgsqlConnection.BeginTransaction();
                using var cmd = new Npgsql.NpgsqlCommand("SET TRANSACTION READ ONLY", npgsqlConnection, npgsqlTransaction);
                cmd.ExecuteNonQuery();
                return npgsqlTransaction;
            }

            return null;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "ExportacionesAdminService: no se pudo abrir la transacción de solo lectura");
            return null;
        }
    }

    /// <summary>
    /// Valida que el texto SQL sea exactamente una sentencia SELECT (o WITH ... SELECT), sin DML, DDL ni ejecución de procedimientos.
    /// </summary>
    internal static string? ValidarSqlSoloSelect(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return "El SQL está vacío.";

        var enAnalisis = NormalizarSqlParaAnalisis(sql);
        // Trailing semicolons are trimmed only after comments and literals are blanked, so a final
        // ";" followed by a comment still counts as the terminator. "select 1;;" becomes "select
        // 1" here, but it is still rejected by the count below.
        var normalizado = enAnalisis.Trim().TrimEnd(';').Trim();

        if (string.IsNullOrWhiteSpace(normalizado))
            return "El SQL está vacío.";

        // This receives the raw text because the method normalizes it again itself. A ";" inside a
        // literal or a comment is therefore never counted.
        if (TieneMultiplesSentencias(sql))
            return "Solo se permite una sentencia SELECT.";

        // This is anchored at the start, so a leading comment has to be blanked by normalization
        // before the check can see "select" or "with".
        if (!Regex.IsMatch(normalizado, @"^(select|with)\b", RegexOptions.IgnoreCase))
            return "Solo se permiten consultas SELECT.";

        // The keywords are checked on the normalized text, so words inside string literals or
        // comments never trigger the rejection. A column or alias named like one of these keywords
        // is rejected too.
        if (Regex.IsMatch(normalizado, @"\b(insert|update|delete|merge|exec|execute|alter|drop|create|recreate|grant|revoke|commit|rollback)\b|set\s+term\b",
                RegexOptions.IgnoreCase))
            return "Solo se permiten consultas SELECT. No se permiten DML, DDL ni ejecución de procedimientos.";

        if (Regex.IsMatch(normalizado, @"^\s*with\b", RegexOptions.IgnoreCase)
            && !Regex.IsMatch(normalizado, @"\)\s*select\b|\bselect\b", RegexOptions.IgnoreCase))
            return "La consulta WITH debe finalizar en un SELECT.";

        return null;
    }

    /// <summary>
    /// Detecta múltiples sentencias con separador terminador, ignorando comillas y comentarios.
    /// </summary>
    internal static bool TieneMultiplesSentencias(string sql)
    {
        var enAnalisis = NormalizarSqlParaAnalisis(sql);
        // Example: "select 1; select 2" has one ";" that is not at the end, so it counts as
        // multiple statements. "select 1;" has a single ";" at the end, so it is allowed.
        var cantidadPuntoComa = enAnalisis.Count(c => c == ';');
        if (cantidadPuntoComa == 0)
            return false;

        var recortado = enAnalisis.Trim();
        return cantidadPuntoComa > 1 || !recortado.EndsWith(';');
    }

    /// <summary>
    /// Reemplaza comentarios de línea y bloque por espacios y vacía los literales de string,
    /// para que las validaciones de palabras clave no se confundan con texto dentro de
    /// comillas o comentarios.
    /// </summary>
    internal static string NormalizarSqlParaAnalisis(string sql)
    {
        var sinBloques = Regex.Replace(sql, @"'(?:[^']|'')*'|/\*.*?\*/|--[^\n]*", m => m.Value.StartsWith('\'') ? "''" : " ", RegexOptions.Singleline);
        var sinComentariosLinea = Regex.Replace(sinBloques, @"--.*?$", " ", RegexOptions.Multiline);
        // Doubled quotes ('') are consumed inside the literal, so 'it''s' collapses into one empty
        // literal instead of two. An unclosed quote is left as it is.
        var sinLiterales = Regex.Replace(sinComentariosLinea, @"'([^']|'')*'", "''", RegexOptions.Singleline);
        return sinLiterales;
    }

    /// <summary>
    /// Extrae nombres de tabla (descartando comillas) que aparecen después de FROM o JOIN.
    /// </summary>
    internal static List<string> ExtraerTablasSql(string sql)
    {
        var enAnalisis = NormalizarSqlParaAnalisis(sql);
        var tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only the first name after FROM or JOIN is captured. A schema-qualified name yields just
        // the part before the dot, and FROM followed by "(" yields nothing.
        var matches = Regex.Matches(enAnalisis, @"\b(from|join)\s+([A-Za-z_][A-Za-z0-9_]*|""[^""]+"")", RegexOptions.IgnoreCase);
        foreach (Match match in matches)
        {
            var nombre = match.Groups[2].Value.Trim('"').ToUpperInvariant();
            // Quoted names that contain spaces or other symbols are dropped, so only plain
            // identifiers reach the index query.
            if (Regex.IsMatch(nombre, @"^[A-Z0-9_]+$"))
                tablas.Add(nombre);
        }

        // The HashSet removes duplicates case-insensitively, and the result is sorted so that the
        // parameter names @t0..@tN follow a stable order.
        return tablas.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Corre EXPLAIN (sin ANALYZE) sobre un comando Npgsql real, replicando transacción, parámetros y timeout.
    /// Devuelve null si no se puede: la advertencia de performance aparece sin plan igual.
    /// </summary>
    internal static async Task<string?> ObtenerPlanPostgresAsync(System.Data.Common.DbCommand cmd)
    {
        if (cmd is not Npgsql.NpgsqlCommand npgsql || npgsql.Connection is null)
            return null;

        var transaction = npgsql.Transaction;
        try
        {
            // The savepoint lets a failing EXPLAIN be rolled back without aborting the caller's
            // transaction. On PostgreSQL an error inside a transaction would otherwise make every
            // later command fail.
            if (transaction is not null)
                await transaction.SaveAsync("sabio_plan");

            // This is plain EXPLAIN without ANALYZE, so the query is planned but never executed.
            await using var explain = new Npgsql.NpgsqlCommand("EXPLAIN " + npgsql.CommandText, npgsql.Connection, transaction)
            {
                CommandTimeout = npgsql.CommandTimeout
            };
            // The parameters are cloned because an NpgsqlParameter cannot belong to two commands
            // at once.
            foreach (Npgsql.NpgsqlParameter p in npgsql.Parameters)
                explain.Parameters.Add(p.Clone());

            var lineas = new List<string>();
            await using (var reader = await explain.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                    lineas.Add(reader.GetString(0));
            }

            if (transaction is not null)
                await transaction.ReleaseAsync("sabio_plan");

            return lineas.Count == 0 ? null : string.Join("\n", lineas);
        }
        catch (Exception)
        {
            // The rollback goes only to the savepoint, which keeps the outer transaction usable
            // for the real query.
            if (transaction is not null)
                await transaction.RollbackAsync("sabio_plan");

            return null;
        }
    }

    /// <summary>
    /// Detecta un escaneo secuencial completo de la tabla en un plan de Postgres, para la advertencia de performance.
    /// </summary>
    internal static bool RecorridaEnteraPostgres(string plan, string nombre)
    {
        // The name is escaped and matched as a whole word. A plan line such as "Seq Scan on
        // clientes c" matches "CLIENTES" case-insensitively.
        return Regex.IsMatch(plan, @"\bSeq Scan on " + Regex.Escape(nombre) + @"\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Recupera el plan devuelto por FirebirdSql.Data.FirebirdClient. Intenta GetCommandPlan() y cae
    /// también en la propiedad Plan por reflexión, para sobrevivir a cambios menores de versión.
    /// </summary>
    internal static string? ObtenerPlanFirebird(System.Data.IDbCommand cmd)
    {
        if (cmd is FirebirdSql.Data.FirebirdClient.FbCommand fbCommand)
        {
            try
            {
                // The first non-blank plan from the typed API is returned trimmed. The reflected
                // fallback below is returned untrimmed.
                var planDirecto = fbCommand.GetCommandPlan();
                if (!string.IsNullOrWhiteSpace(planDirecto))
                    return planDirecto.Trim();
            }
            catch
            {
                // ignorar y usar fallback por reflexión
            }
        }

        try
        {
            var tipo = cmd.GetType();
            var propiedad = tipo.GetProperty("Plan");
            // When no "Plan" property exists, the result is null rather than an exception.
            return propiedad?.GetValue(cmd)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Combina señales del plan y de los índices para advertir recorridas enteras, falta de índices y funciones/concatenaciones sobre columnas.
    /// </summary>
    internal static IEnumerable<string> CalcularPerformanceWarnings(
        string sql,
        string? plan,
        List<string> tablas,
        List<SqlIndiceTablaDTO> indices)
    {
        var warnings = new List<string>();
        // With a null plan the text is empty, so the NATURAL and Seq Scan checks below never fire
        // and only the SQL and index heuristics produce warnings.
        var planText = plan ?? string.Empty;

        if (string.IsNullOrWhiteSpace(plan))
            warnings.Add("No se pudo leer el plan Firebird; se muestran solo heurísticas por SQL e índices.");

        foreach (var tabla in tablas)
        {
            // Candidate aliases are whatever word follows the table name in the raw SQL. The table
            // name is always included, so a plan that uses the bare name still matches.
            var alias = Regex.Matches(sql, @"\b" + Regex.Escape(tabla) + @"\s+(?:AS\s+)?([A-Za-z_]\w*)", RegexOptions.IgnoreCase)
                .Select(m => m.Groups[1].Value)
                .Prepend(tabla)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            var lecturaNatural = alias.Any(n =>
                Regex.IsMatch(planText, @"\b" + Regex.Escape(n) + @"\s+NATURAL\b", RegexOptions.IgnoreCase));

            // A Firebird NATURAL read takes precedence, so the same table never gets both
            // full-scan warnings.
            if (lecturaNatural)
                warnings.Add($"La tabla '{tabla}' aparece con lectura NATURAL en el plan. Revisar filtros, joins e índices si la tabla es grande.");
            else if (RecorridaEnteraPostgres(planText, tabla))
                warnings.Add($"La tabla '{tabla}' se recorre entera en el plan (Seq Scan). Revisar filtros, joins e índices si la tabla es grande.");

            // A table with no rows in the index list, or with only invalid or inactive indexes,
            // gets this warning.
            if (!indices.Any(i => string.Equals(i.Tabla, tabla, StringComparison.OrdinalIgnoreCase) && i.Activo))
                warnings.Add($"No se detectaron índices activos para la tabla '{tabla}'.");
        }

        if (Regex.IsMatch(sql, @"\b(cast|substr|substring|upper|lower|coalesce)\s*\(", RegexOptions.IgnoreCase))
            warnings.Add("El SQL usa funciones/casts sobre expresiones. Si se aplican sobre columnas filtradas o de join pueden impedir el uso eficiente de índices.");

        if (Regex.IsMatch(sql, @"\|\||\+\s*'", RegexOptions.IgnoreCase))
            warnings.Add("El SQL concatena valores. Revisar si esas expresiones participan en filtros/joins porque pueden afectar el uso de índices.");

        // Duplicates are removed case-insensitively, and the first occurrence keeps its order.
        return warnings.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    internal static async Task<List<SqlIndiceTablaDTO>> ObtenerIndicesAsync(SabioDbContext.SabioDbContext db, List<string> tablas)
    {
        var result = new Dictionary<string, SqlIndiceTablaDTO>(StringComparer.OrdinalIgnoreCase);
        if (tablas.Count == 0)
            return new List<SqlIndiceTablaDTO>();

        // Table names are always bound as parameters. Example: 3 tables produce "@t0,@t1,@t2".
        var tablasSql = string.Join(",", tablas.Select((t, posicion) => "@t" + posicion));
        var connection = db.Database.GetDbConnection();
        // The connection belongs to the DbContext. It is opened here only when closed and is never
        // closed here.
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync();

        using var cmd = connection.CreateCommand();
        // Both queries return the same column aliases. Firebird returns unquoted aliases in
        // uppercase, so reading "TABLA" and the other columns by those uppercase names works for
        // both providers.
        cmd.CommandText = connection is Npgsql.NpgsqlConnection
            ? IndicesPostgres(tablasSql)
            : $@"
select
  trim(i.rdb$relation_name) as tabla,
  trim(i.rdb$index_name) as indice,
  i.rdb$unique_flag as es_unico,
  i.rdb$index_inactive as inactivo,
  i.rdb$statistics as selectividad,
  trim(s.rdb$field_name) as columna,
  s.rdb$field_position as posicion
from rdb$indices i
join rdb$index_segments s on s.rdb$index_name = i.rdb$index_name
where trim(i.rdb$relation_name) in ({tablasSql})
order by tabla, indice, posicion";

        for (var posicion = 0; posicion < tablas.Count; posicion++)
        {
            var parametro = cmd.CreateParameter();
            parametro.ParameterName = "@t" + posicion;
            parametro.Value = tablas[posicion];
            cmd.Parameters.Add(parametro);
        }

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var tabla = reader["TABLA"]?.ToString()?.Trim() ?? string.Empty;
            var indice = reader["INDICE"]?.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(tabla) || string.IsNullOrWhiteSpace(indice))
                continue;

            // The query returns one row per index column. The first row of each table.index builds
            // the DTO, and later rows only append columns in position order.
            var key = tabla + "." + indice;
            if (!result.TryGetValue(key, out var item))
            {
                item = new SqlIndiceTablaDTO
                {
                    Tabla = tabla,
                    Indice = indice,
                    Unico = !reader.IsDBNull(reader.GetOrdinal("ES_UNICO")) && Convert.ToInt32(reader["ES_UNICO"]) == 1,
                    Activo = reader.IsDBNull(reader.GetOrdinal("INACTIVO")) || Convert.ToInt32(reader["INACTIVO"]) != 1,
                    Selectividad = reader.IsDBNull(reader.GetOrdinal("SELECTIVIDAD")) ? null : Convert.ToDouble(reader["SELECTIVIDAD"])
                };
                result[key] = item;
            }

            var columna = reader["COLUMNA"]?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(columna))
                item.Columnas.Add(columna);
        }

        return result.Values.OrderBy(x => x.Tabla).ThenBy(x => x.Indice).ToList();
    }

    /// <summary>
    /// Consulta que lista los índices de las tablas indicadas en el esquema actual de una base Postgres (pg_index).
    /// </summary>
    private static string IndicesPostgres(string tablasSql) =>
        $@"
select
  upper(t.relname) as tabla,
  upper(i.relname) as indice,
  case when x.indisunique then 1 else 0 end as es_unico,
  case when x.indisvalid then 0 else 1 end as inactivo,
  cast(null as double precision) as selectividad,
  upper(a.attname) as columna,
  k.n - 1 as posicion
from pg_index x
join pg_class t on t.oid = x.indrelid
join pg_class i on i.oid = x.indexrelid
join pg_namespace s on s.oid = t.relnamespace and s.nspname = current_schema()
cross join lateral unnest(x.indkey) with ordinality as k(attnum, n)
join pg_attribute a on a.attrelid = t.oid and a.attnum = k.attnum
where upper(t.relname) in ({tablasSql})
order by tabla, indice, posicion";
}
