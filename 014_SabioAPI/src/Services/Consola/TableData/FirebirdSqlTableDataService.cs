/*
 * Serves paging, searching and row edits for one Firebird table or view, chosen by a connection
 * alias and a table name. Every public operation except ObtenerSchemaAsync first validates the
 * name and loads the schema from the catalog service. That schema decides which columns are
 * projected, searched, sorted, written or used as keys. A read opens one connection and runs a
 * COUNT and then a FIRST/SKIP page, both with the same WHERE clause and @term parameter. A write
 * builds INSERT, UPDATE or DELETE text with quoted identifiers and positional parameter names, and
 * ExecuteMutationAsync binds the values by position. Validation errors are thrown, while database
 * errors during a write come back as a result with Success false.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.Consola;
using SabioAPI.Configuration;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services.Consola;
using Serilog;

namespace SabioAPI.Services.Consola.TableData;

/// <summary>
/// ABM de datos para tablas Firebird, con SQL parametrizado (filtro de búsqueda, paginado y mutaciones).
/// </summary>
public sealed class FirebirdSqlTableDataService : ITableDataService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISqlCatalogService _catalogService;
    private readonly IConfiguracionEmpresasService _configService;
    private readonly IConnectionPoolConfiguration _poolConfig;
    /// <summary>
    /// Holds the page-size cap, the search limits and the command timeout used by every command
    /// this class creates.
    /// </summary>
    private readonly ConsolaSqlOptions _opts;

    public FirebirdSqlTableDataService(
        IHttpContextAccessor httpContextAccessor,
        ISqlCatalogService catalogService,
        IConfiguracionEmpresasService configService,
        IConnectionPoolConfiguration poolConfig,
        Microsoft.Extensions.Options.IOptions<ConsolaSqlOptions> options)
    {
        _httpContextAccessor = httpContextAccessor;
        _catalogService = catalogService;
        _configService = configService;
        _poolConfig = poolConfig;
        // Options are read once here, so every call on this instance uses the same values.
        _opts = options.Value;
    }

    /// <summary>
    /// Schema de la tabla o vista <paramref name="tabla"/> según el catálogo.
    /// </summary>
    public Task<SqlTableSchemaDTO> ObtenerSchemaAsync(string alias, string tabla, CancellationToken cancellationToken = default)
    {
        // Passes straight through to the catalog, without the identifier check that
        // ValidarTablaAsync applies to the other operations.
        return _catalogService.ObtenerSchemaAsync(alias, tabla, cancellationToken);
    }

    /// <summary>
    /// Página de datos de la tabla validada contra el catálogo. La búsqueda compara en mayúsculas con el operador
    /// <c>CONTAINING</c> de Firebird; el término va como parámetro y los nombres de tabla y columnas van entre comillas.
    /// </summary>
    public async Task<SqlTableDataResponseDTO> ObtenerDatosAsync(
        string alias,
        string tabla,
        int page,
        int pageSize,
        string? search,
        string? sortColumn,
        bool sortDesc,
        CancellationToken cancellationToken = default)
    {
        var schema = await ValidarTablaAsync(alias, tabla, cancellationToken).ConfigureAwait(false);
        // A page below 1 becomes 1, and pageSize is forced into 1..MaxTablePageSize; for example
        // page 3 with pageSize 50 gives skip 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, _opts.MaxTablePageSize);
        var skip = (page - 1) * pageSize;

        var cols = schema.Columns;
        // The names keep schema order, so reader column i matches cols[i] in the loop below.
        var colNames = cols.Select(c => c.Name).ToList();
        var quotedCols = colNames.Select(QuoteIdent).ToList();
        var tableQ = QuoteIdent(schema.TableName);
        // searchParam stays null when there is no search text; otherwise it holds the trimmed,
        // length-capped term bound as @term.
        var where = BuildSearchWhere(cols, search, _opts.MaxSearchColumns, _opts.MaxSearchTermLength, out var searchParam);
        var orderBy = BuildOrderBy(cols, sortColumn, sortDesc);

        // BLOBs se reemplazan por un marcador, sin traer bytes.

        var connStr = BuildConnectionString(alias);
        await using var conn = new FbConnection(connStr);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The count uses the same WHERE as the page but no ORDER BY, so TotalCount is the number
        // of filtered rows across all pages.
        var countSql = $"SELECT COUNT(*) FROM {tableQ}{where}";
        int total;
        await using (var countCmd = new FbCommand(countSql, conn) { CommandTimeout = _opts.DefaultTimeoutSec })
        {
            if (searchParam != null) countCmd.Parameters.Add("@term", FbDbType.VarChar, 256).Value = searchParam;
            var c = await countCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // A boxed int is used as is; any other numeric type returned by the provider is
            // converted with the invariant culture.
            total = c is int ci ? ci : Convert.ToInt32(c, CultureInfo.InvariantCulture);
        }

        var projection = string.Join(", ", quotedCols);
        // FIRST and SKIP are written into the text as integers computed above, not taken raw from
        // the request; page 2 with size 25 gives FIRST 25 SKIP 25.
        var selectSql = $"SELECT FIRST {pageSize} SKIP {skip} {projection} FROM {tableQ}{where}{orderBy}";
        var rows = new List<Dictionary<string, object?>>();
        await using (var selCmd = new FbCommand(selectSql, conn) { CommandTimeout = _opts.DefaultTimeoutSec })
        {
            if (searchParam != null) selCmd.Parameters.Add("@term", FbDbType.VarChar, 256).Value = searchParam;
            await using var reader = await selCmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Row keys ignore case, so a caller can read a column whatever casing it uses.
                var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < colNames.Count; i++)
                {
                    var col = cols[i];
                    // For BLOB columns only the null flag is read; a non-null value becomes the
                    // text "(BLOB)" and its bytes are never fetched.
                    if (IsBlobType(col.Type))
                    {
                        dict[colNames[i]] = await reader.IsDBNullAsync(i, cancellationToken).ConfigureAwait(false) ? null : "(BLOB)";
                    }
                    else if (await reader.IsDBNullAsync(i, cancellationToken).ConfigureAwait(false))
                    {
                        dict[colNames[i]] = null;
                    }
                    else
                    {
                        // Dates are turned into text and byte arrays into the BLOB marker; other
                        // values pass through unchanged.
                        dict[colNames[i]] = FormatCellValue(reader.GetValue(i));
                    }
                }
                rows.Add(dict);
            }
        }

        // Columns returns the full schema list, including BLOB columns.
        return new SqlTableDataResponseDTO
        {
            Rows = rows,
            TotalCount = total,
            Page = page,
            PageSize = pageSize,
            Columns = cols.ToList()
        };
    }

    /// <summary>
    /// INSERT con las columnas escribibles que traen valor. Rechaza vistas y, en bases demo, el encendido de
    /// CAEA o la carga de un certificado.
    /// </summary>
    public async Task<SqlTableMutationResultDTO> InsertarAsync(string alias, string tabla, SqlTableRowMutationDTO body, CancellationToken cancellationToken = default)
    {
        var schema = await ValidarTablaAsync(alias, tabla, cancellationToken).ConfigureAwait(false);
        if (schema.IsView) return Fail("No se pueden insertar filas en una vista.");
        if (PrendeCaeEnDemo(alias, schema.TableName, body)) return Fail(MsgControladorFiscalBloqueado);
        var allowed = ColumnasEscribibles(schema);
        // Entries whose key is not a writable column, or whose value is null, are dropped, so
        // those columns are left to the database default.
        var cols = body.Values.Where(kv => allowed.ContainsKey(kv.Key) && kv.Value != null).ToList();
        if (cols.Count == 0) return Fail("No hay columnas válidas para insertar.");
        var colList = string.Join(", ", cols.Select(p => QuoteIdent(p.Key)));
        // The parameter names @p0..@pN-1 follow the order of cols; in Insert mode
        // ExecuteMutationAsync rebuilds the same names from the index.
        var paramList = string.Join(", ", cols.Select((_, i) => $"@p{i}"));
        var sql = $"INSERT INTO {QuoteIdent(schema.TableName)} ({colList}) VALUES ({paramList})";
        return await ExecuteMutationAsync(alias, sql, cols, cancellationToken, MutationParamMode.Insert).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates one row found by its full primary key. Primary-key columns are never placed in SET,
    /// and a null value sets the column to NULL.
    /// </summary>
    public async Task<SqlTableMutationResultDTO> ActualizarAsync(string alias, string tabla, SqlTableRowMutationDTO body, CancellationToken cancellationToken = default)
    {
        var schema = await ValidarTablaAsync(alias, tabla, cancellationToken).ConfigureAwait(false);
        if (schema.IsView) return Fail("No se pueden actualizar filas en una vista.");
        if (PrendeCaeEnDemo(alias, schema.TableName, body)) return Fail(MsgControladorFiscalBloqueado);
        var pkCols = schema.Columns.Where(c => c.PrimaryKey).Select(c => c.Name).ToList();
        if (pkCols.Count == 0) return Fail("La tabla no tiene clave primaria definida.");
        var allowed = ColumnasEscribibles(schema);
        var setCols = body.Values.Where(kv => allowed.ContainsKey(kv.Key) && !pkCols.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).ToList();
        if (setCols.Count == 0) return Fail("No hay columnas para actualizar.");
        // Each primary-key column takes its value from KeyValues, and a missing entry counts as
        // null.
        var keys = pkCols.Select(pk => new KeyValuePair<string, object?>(pk, body.KeyValues.TryGetValue(pk, out var v) ? v : null)).ToList();
        if (keys.Any(k => k.Value == null)) return Fail("Faltan valores de clave primaria.");
        var setClause = string.Join(", ", setCols.Select((p, i) => $"{QuoteIdent(p.Key)} = @s{i}"));
        var whereClause = string.Join(" AND ", keys.Select((k, i) => $"{QuoteIdent(k.Key)} = @k{i}"));
        var sql = $"UPDATE {QuoteIdent(schema.TableName)} SET {setClause} WHERE {whereClause}";
        // Order matters here: SET values come first and key values after. Update mode names the
        // first setCount entries @s and the rest @k, so 2 set columns and 1 key bind as @s0, @s1,
        // @k0.
        var allParams = new List<KeyValuePair<string, object?>>();
        allParams.AddRange(setCols);
        allParams.AddRange(keys.Select(k => new KeyValuePair<string, object?>(k.Key, k.Value)));
        var result = await ExecuteMutationAsync(alias, sql, allParams, cancellationToken, MutationParamMode.Update, setCols.Count).ConfigureAwait(false);
        // No matching row is turned into a failure telling the user to refresh the data.
        if (result.Success && result.RowsAffected == 0)
            return Fail("No se encontró la fila: puede que otro la haya cambiado o borrado. Refrescá los datos.");
        return result;
    }

    /// <summary>
    /// Deletes one row by its full primary key; unlike insert and update, this path does not run
    /// the demo-database check.
    /// </summary>
    public async Task<SqlTableMutationResultDTO> EliminarAsync(string alias, string tabla, SqlTableRowMutationDTO body, CancellationToken cancellationToken = default)
    {
        var schema = await ValidarTablaAsync(alias, tabla, cancellationToken).ConfigureAwait(false);
        if (schema.IsView) return Fail("No se pueden eliminar filas de una vista.");
        var pkCols = schema.Columns.Where(c => c.PrimaryKey).Select(c => c.Name).ToList();
        if (pkCols.Count == 0) return Fail("La tabla no tiene clave primaria definida.");
        var keys = pkCols.Select(pk => new KeyValuePair<string, object?>(pk, body.KeyValues.TryGetValue(pk, out var v) ? v : null)).ToList();
        if (keys.Any(k => k.Value == null)) return Fail("Faltan valores de clave primaria.");
        var whereClause = string.Join(" AND ", keys.Select((k, i) => $"{QuoteIdent(k.Key)} = @k{i}"));
        var sql = $"DELETE FROM {QuoteIdent(schema.TableName)} WHERE {whereClause}";
        // In Delete mode parameter i is bound as @k{i}, matching the WHERE clause built above.
        var result = await ExecuteMutationAsync(alias, sql, keys.ToList(), cancellationToken, MutationParamMode.Delete).ConfigureAwait(false);
        if (result.Success && result.RowsAffected == 0) return Fail("No se encontró la fila a eliminar.");
        return result;
    }

    /// <summary>
    /// The trimmed name must be a letter followed by letters, digits or underscores. A schema with
    /// no columns is reported as a missing table, which also guarantees cols[0] exists later.
    /// </summary>
    private async Task<SqlTableSchemaDTO> ValidarTablaAsync(string alias, string tabla, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(alias)) throw new ArgumentException("Alias requerido.");
        if (string.IsNullOrWhiteSpace(tabla) || !IdentificadorSimple.IsMatch(tabla.Trim()))
            throw new ArgumentException("Nombre de tabla inválido.");
        var schema = await _catalogService.ObtenerSchemaAsync(alias, tabla.Trim(), ct).ConfigureAwait(false);
        if (schema.Columns.Count == 0)
            throw new InvalidOperationException("Tabla o vista '" + tabla + "' no encontrada o sin columnas.");
        return schema;
    }

    /// <summary>
    /// Example: search "  abcdef  " with maxTermLen 3 gives the term "abc". Only non-BLOB columns
    /// are searched, the first maxCols in schema order. Each column is cast to VARCHAR(1000),
    /// upper-cased and joined with OR inside one pair of parentheses.
    /// </summary>
    private static string BuildSearchWhere(
        IReadOnlyList<SqlColumnDTO> cols, string? search, int maxCols, int maxTermLen, out string? term)
    {
        term = null;
        if (string.IsNullOrWhiteSpace(search)) return "";
        term = search.Trim();
        if (term.Length > maxTermLen) term = term[..maxTermLen];
        var textCols = cols.Where(c => !IsBlobType(c.Type)).Take(maxCols).ToList();
        // When every column is a BLOB, no WHERE is built even though term has a value.
        if (textCols.Count == 0) return "";
        var conds = textCols.Select(c => "UPPER(CAST(" + QuoteIdent(c.Name) + " AS VARCHAR(1000))) CONTAINING UPPER(@term)");
        return " WHERE (" + string.Join(" OR ", conds) + ")";
    }

    /// <summary>
    /// A sort column is accepted only if it matches a schema column, ignoring case, and the schema
    /// spelling is used. Otherwise the first primary-key column is used, and failing that the first
    /// column.
    /// </summary>
    private static string BuildOrderBy(IReadOnlyList<SqlColumnDTO> cols, string? sortColumn, bool sortDesc)
    {
        string orderCol;
        if (!string.IsNullOrWhiteSpace(sortColumn) && cols.Any(c => string.Equals(c.Name, sortColumn, StringComparison.OrdinalIgnoreCase)))
            orderCol = cols.First(c => string.Equals(c.Name, sortColumn, StringComparison.OrdinalIgnoreCase)).Name;
        else
            orderCol = cols.FirstOrDefault(c => c.PrimaryKey)?.Name ?? cols[0].Name;
        return " ORDER BY " + QuoteIdent(orderCol) + " " + (sortDesc ? "DESC" : "ASC");
    }

    /// <summary>
    /// Returned as the failure message whenever PrendeCaeEnDemo blocks an insert or update.
    /// </summary>
    const string MsgControladorFiscalBloqueado =
        "Esta es una base de demo del Playground: factura electrónico sólo contra la homologación de ARCA, con el certificado de prueba de Sabio. " +
        "No se le carga un certificado propio ni se prende CAEA en un talonario.";

    /// <summary>
    /// En una base demo, indica si la mutación prende CAEA en TALONARIOS o toca un parámetro de certificado en PARAMETROS.
    /// </summary>
    private bool PrendeCaeEnDemo(string alias, string tabla, SqlTableRowMutationDTO body)
    {
        // Outside demo databases nothing is blocked.
        if (!Services.Playground.BasesDemo.EsDemo(_configService.ObtenerConfigPorAlias(alias)?.Database)) return false;
        // Counts as switched on after trim and upper-casing: "1", "TRUE", "T" or "S".
        bool Prende(object? v) => v?.ToString()?.Trim().ToUpperInvariant() is "1" or "TRUE" or "T" or "S";
        // Looks in Values first and falls back to KeyValues, so a flag sent as part of the key is
        // still seen.
        object? Col(string col) => body.Values.TryGetValue(col, out var v) ? v : body.KeyValues.GetValueOrDefault(col);
        // Table names are compared trimmed and upper-cased; only TALONARIOS and PARAMETROS are
        // checked.
        return tabla.Trim().ToUpperInvariant() switch
        {
            "TALONARIOS" => Prende(Col("ESCAEA")),
            "PARAMETROS" => Services.Playground.BasesDemo.EsCertificado(Col("CODIGO")?.ToString()),
            _ => false
        };
    }
    /// <summary>
    /// Opens its own connection, binds parameters by position, runs the statement, and logs the
    /// user, alias, mode, row count and SQL text.
    /// </summary>
    private async Task<SqlTableMutationResultDTO> ExecuteMutationAsync(
        string alias, string sql, IReadOnlyList<KeyValuePair<string, object?>> parameters,
        CancellationToken ct, MutationParamMode mode, int setCount = 0)
    {
        try
        {
            var connStr = BuildConnectionString(alias);
            await using var conn = new FbConnection(connStr);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = new FbCommand(sql, conn) { CommandTimeout = _opts.DefaultTimeoutSec };
            for (var i = 0; i < parameters.Count; i++)
            {
                // These names must match the ones the calling method wrote into the SQL, or the
                // provider will not find the parameters.
                var paramName = mode switch
                {
                    MutationParamMode.Insert => $"@p{i}",
                    MutationParamMode.Delete => $"@k{i}",
                    MutationParamMode.Update => i < setCount ? $"@s{i}" : $"@k{i - setCount}",
                    _ => $"@p{i}"
                };
                AddParameter(cmd, paramName, parameters[i].Value);
            }
            var affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            MyLogger.logger.Warning("Consola SQL {Usuario}@{Alias} [ABM de datos] {Modo}: {Filas} filas. {Sql}",
                _httpContextAccessor.HttpContext?.User.GetUser() ?? "?", alias, mode, affected, sql);
            return new SqlTableMutationResultDTO { Success = true, RowsAffected = affected };
        }
        catch (FbException ex)
        {
            return Fail(ex.Message);
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Maps each CLR value to a Firebird parameter type. Null is bound as a VarChar DBNull, a
    /// JsonElement is unwrapped and mapped again, bool becomes SmallInt 1 or 0, and unknown types
    /// are sent as their ToString text.
    /// </summary>
    private static void AddParameter(FbCommand cmd, string name, object? value)
    {
        if (value == null) { cmd.Parameters.Add(name, FbDbType.VarChar).Value = DBNull.Value; return; }
        if (value is System.Text.Json.JsonElement je) { value = JsonElementToObject(je); AddParameter(cmd, name, value); return; }
        if (value is bool b) cmd.Parameters.Add(name, FbDbType.SmallInt).Value = b ? (short)1 : (short)0;
        else if (value is int i) cmd.Parameters.Add(name, FbDbType.Integer).Value = i;
        else if (value is long ln) cmd.Parameters.Add(name, FbDbType.BigInt).Value = ln;
        else if (value is decimal dec) cmd.Parameters.Add(name, FbDbType.Decimal).Value = dec;
        else if (value is double d) cmd.Parameters.Add(name, FbDbType.Double).Value = d;
        else if (value is float f) cmd.Parameters.Add(name, FbDbType.Float).Value = f;
        else if (value is DateTime dt) cmd.Parameters.Add(name, FbDbType.TimeStamp).Value = dt;
        else if (value is string str) cmd.Parameters.Add(name, FbDbType.VarChar).Value = str;
        else cmd.Parameters.Add(name, FbDbType.VarChar).Value = value.ToString();
    }

    /// <summary>
    /// A JSON number is read as Int64 when it fits, otherwise as decimal, so 12 becomes long 12 and
    /// 1.5 becomes decimal 1.5; objects and arrays are passed on as their raw JSON text.
    /// </summary>
    private static object? JsonElementToObject(System.Text.Json.JsonElement je) => je.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Null => null,
        System.Text.Json.JsonValueKind.String => je.GetString(),
        System.Text.Json.JsonValueKind.Number => je.TryGetInt64(out var l) ? (object)l : je.GetDecimal(),
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.False => false,
        _ => je.ToString()
    };

    /// <summary>
    /// A DateTime becomes invariant text, with the millisecond part only when it is not zero.
    /// </summary>
    private static object? FormatCellValue(object? value) => value switch
    {
        null => null,
        DateTime dt => dt.ToString(
            dt.Millisecond != 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture),
        byte[] => "(BLOB)",
        bool bl => bl,
        _ => value
    };

    /// <summary>Columnas que se pueden escribir directamente: las que no son calculadas.</summary>
    private static Dictionary<string, SqlColumnDTO> ColumnasEscribibles(SqlTableSchemaDTO schema) =>
        schema.Columns
            .Where(c => c.ComputedSource == null)
            .ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One letter followed by ASCII letters, digits or underscores, so quotes, spaces and dots are
    /// rejected.
    /// </summary>
    private static readonly Regex IdentificadorSimple = new("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>
    /// Any type name containing "BLOB", ignoring case, counts as a BLOB.
    /// </summary>
    private static bool IsBlobType(string? type) => !string.IsNullOrEmpty(type) && type.Contains("BLOB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims, upper-cases and wraps the name in double quotes, so " cliente " becomes "CLIENTE"; a
    /// mixed-case identifier is therefore always referred to in upper case.
    /// </summary>
    private static string QuoteIdent(string name) => $"\"{name.Trim().ToUpperInvariant()}\"";

    private string BuildConnectionString(string alias)
    {
        // An alias with no configuration throws. In reads the exception reaches the caller; in
        // writes it is turned into a failed result.
        var cfg = _configService.ObtenerConfigPorAlias(alias) ?? throw new InvalidOperationException($"No hay configuración para el alias '{alias}'.");
        return _poolConfig.GenerarConnectionStringConPooling(cfg.User, cfg.Pass, cfg.Database, cfg.Server, cfg.Port);
    }

    private static SqlTableMutationResultDTO Fail(string msg) => new() { Success = false, Error = msg };

    /// <summary>
    /// Selects the parameter naming scheme ExecuteMutationAsync uses, one value for each statement
    /// kind.
    /// </summary>
    private enum MutationParamMode { Insert, Update, Delete }
}
