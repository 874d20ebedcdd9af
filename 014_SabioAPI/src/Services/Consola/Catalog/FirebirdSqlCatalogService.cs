/*
 * Reads the system tables of a Firebird database picked by alias and turns them into catalog,
 * column, schema, detail and rebuilt CREATE statements for a SQL console. Every public call opens
 * its own pooled connection through AbrirAsync and disposes it when the call ends. The private
 * readers all take that open connection, so one request reuses it for every query it runs. Only
 * the object-list catalog is cached, for 60 seconds per alias. A static per-alias version counter
 * lets Invalidar stop a build that is still running from caching a result that is already stale.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using SabioAPI.GlobalUsings;
using Microsoft.Extensions.Caching.Memory;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Consola;

namespace SabioAPI.Services.Consola.Catalog;

/// <summary>
/// Implementación sobre Firebird (FirebirdClient) usando la configuración de
/// empresas; el alias selecciona la base de datos.
/// </summary>
public sealed class FirebirdSqlCatalogService : ISqlCatalogService
{
    /// <summary>Tiempo de vida del catálogo en caché.</summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Injected services, assigned once in the constructor: configuration lookup by alias,
    /// connection-string generation with pooling, and the shared memory cache that holds catalogs.
    /// </summary>
    private IConfiguracionEmpresasService _configService;
    private IConnectionPoolConfiguration _poolConfig;
    private IMemoryCache _cache;

    /// <summary>
    /// Contador de versión por alias, para invalidar cachés aunque entre un "Probar"
    /// recién guardado (el caché expira a los 60 s).
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> Versiones =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only stores the dependencies. No connection is opened until a public method needs one.
    /// </summary>
    public FirebirdSqlCatalogService(
        IConfiguracionEmpresasService configService,
        IConnectionPoolConfiguration poolConfig,
        IMemoryCache cache)
    {
        _configService = configService;
        _poolConfig = poolConfig;
        _cache = cache;
    }

    /// <summary>
    /// Accepts only letters, digits, '$' and '_' after trimming. For example, " CLIENTES " passes,
    /// while "MI TABLA" and "A-B" fail. Public methods check the name here before running any
    /// query, and ValorGeneradorAsync builds a name into SQL text.
    /// </summary>
    private static bool EsIdentificadorValido(string name)
    {
        // Null, empty or whitespace-only names are rejected before Trim is called, so Trim never
        // runs on null.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // char.IsLetterOrDigit follows Unicode, so accented letters such as 'Ñ' are accepted too.
        return name.Trim().All(c => char.IsLetterOrDigit(c) || c == '$' || c == '_');
    }

    /// <summary>
    /// Trimmed and lowercased so that aliases differing only in case or surrounding spaces share
    /// one entry. For example, " Emp1 " gives "consola:sql:catalog:emp1".
    /// </summary>
    private static string CacheKey(string alias) => "consola:sql:catalog:" + alias.Trim().ToLowerInvariant();

    /// <summary>
    /// Drops the cached catalog and bumps the alias version. The bump makes any
    /// ObtenerCatalogoAsync call already building under the old version skip caching its result.
    /// </summary>
    public void Invalidar(string alias)
    {
        // Nothing is invalidated for a blank alias. No cache key or version can match one.
        if (string.IsNullOrWhiteSpace(alias))
        {
            return;
        }

        // Starts the counter at 1 on the first invalidation and adds 1 on each later one. The
        // dictionary ignores case, matching the lowercased cache key.
        _ = Versiones.AddOrUpdate(alias.Trim(), 1, (_, v) => v + 1);
        // Removed after the version bump, so a build that started earlier sees the new version
        // when it checks before storing its result.
        _cache.Remove(CacheKey(alias));
    }

    // ------------------------------------------------------------------
    // Catálogo
    // ------------------------------------------------------------------

    public async Task<SqlCatalogDTO> ObtenerCatalogoAsync(string alias, CancellationToken cancellationToken = default)
    {
        // A cache hit returns the same DTO instance to every caller until it expires or is
        // invalidated.
        var key = CacheKey(alias);
        if (_cache.TryGetValue(key, out SqlCatalogDTO cached) && cached != null)
        {
            return cached;
        }

        // Versión del alias al inicio: si cambia durante el construcción, no se cachea.
        var version = Versiones.GetValueOrDefault(alias.Trim());

        // The six lists below run one after another on a single connection. A failure in any of
        // them except Functions propagates and nothing is cached.
        var dto = new SqlCatalogDTO();
        await using var conn = await AbrirAsync(alias, cancellationToken).ConfigureAwait(false);

        // Tables are relations with no view BLR. Rows with a null system flag count as user
        // objects through COALESCE.
        dto.Tables = await ListarObjetosAsync(conn,
            "SELECT RDB$RELATION_NAME FROM RDB$RELATIONS WHERE RDB$VIEW_BLR IS NULL AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0 ORDER BY 1",
            SqlObjectKind.Table, cancellationToken).ConfigureAwait(false);

        dto.Views = await ListarObjetosAsync(conn,
            "SELECT RDB$RELATION_NAME FROM RDB$RELATIONS WHERE RDB$VIEW_BLR IS NOT NULL AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0 ORDER BY 1",
            SqlObjectKind.View, cancellationToken).ConfigureAwait(false);

        dto.Procedures = await ListarObjetosAsync(conn,
            "SELECT RDB$PROCEDURE_NAME FROM RDB$PROCEDURES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 ORDER BY 1",
            SqlObjectKind.Procedure, cancellationToken).ConfigureAwait(false);

        // Leaves out triggers listed in RDB$CHECK_CONSTRAINTS, which the engine keeps for CHECK
        // constraints, so only user-written triggers appear.
        dto.Triggers = await ListarObjetosAsync(conn,
            @"SELECT t.RDB$TRIGGER_NAME FROM RDB$TRIGGERS t
WHERE COALESCE(t.RDB$SYSTEM_FLAG, 0) = 0
  AND NOT EXISTS (SELECT 1 FROM RDB$CHECK_CONSTRAINTS c WHERE c.RDB$TRIGGER_NAME = t.RDB$TRIGGER_NAME)
ORDER BY 1",
            SqlObjectKind.Trigger, cancellationToken).ConfigureAwait(false);

        dto.Generators = await ListarObjetosAsync(conn,
            "SELECT RDB$GENERATOR_NAME FROM RDB$GENERATORS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 ORDER BY 1",
            SqlObjectKind.Generator, cancellationToken).ConfigureAwait(false);

        // The first query filters out packaged functions. If the engine rejects RDB$PACKAGE_NAME,
        // the second query runs without that filter.
        dto.Functions = await ListarObjetosConRespaldoAsync(conn,
            "SELECT RDB$FUNCTION_NAME FROM RDB$FUNCTIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 AND RDB$PACKAGE_NAME IS NULL ORDER BY 1",
            "SELECT RDB$FUNCTION_NAME FROM RDB$FUNCTIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 ORDER BY 1",
            SqlObjectKind.Function, cancellationToken).ConfigureAwait(false);

        // No cachear si mientras se construía hubo un "Probar" recién guardado.
        if (Versiones.GetValueOrDefault(alias.Trim()) != version)
        {
            // Worked case: version 3 is read at the start, Invalidar runs meanwhile and makes it
            // 4, so this fresh but possibly stale result is returned without being cached.
            return dto;
        }

        // The absolute expiry bounds staleness to 60 seconds even without Invalidar. Size 1 lets
        // the entry be stored in a cache that has a size limit, counting as one unit.
        _cache.Set(key, dto, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheDuration,
            Size = 1
        });
        return dto;
    }

    // ------------------------------------------------------------------
    // Columnas y schema
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<SqlColumnDTO>> ObtenerColumnasAsync(string alias, string objeto, CancellationToken cancellationToken = default)
    {
        // An invalid name returns an empty list without opening a connection, the same result as a
        // relation that does not exist.
        if (!EsIdentificadorValido(objeto))
        {
            return Array.Empty<SqlColumnDTO>();
        }

        await using var conn = await AbrirAsync(alias, cancellationToken).ConfigureAwait(false);
        // The name is uppercased before the lookup, so "clientes" searches for CLIENTES in
        // RDB$RELATION_FIELDS.
        return await LeerColumnasAsync(conn, Normalizar(objeto), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Combines the view check and the column list for one relation. A missing relation gives
    /// IsView false and no columns rather than an error.
    /// </summary>
    public async Task<SqlTableSchemaDTO> ObtenerSchemaAsync(string alias, string objeto, CancellationToken cancellationToken = default)
    {
        if (!EsIdentificadorValido(objeto))
        {
            // The invalid-name result keeps the name exactly as passed, not normalized, and no
            // query runs.
            return new SqlTableSchemaDTO { TableName = objeto, Columns = new List<SqlColumnDTO>() };
        }

        var upper = Normalizar(objeto);
        await using var conn = await AbrirAsync(alias, cancellationToken).ConfigureAwait(false);
        var isView = await EsVistaAsync(conn, upper, cancellationToken).ConfigureAwait(false);
        var cols = await LeerColumnasAsync(conn, upper, cancellationToken).ConfigureAwait(false);
        return new SqlTableSchemaDTO { TableName = upper, IsView = isView, Columns = cols };
    }

    /// <summary>
    /// Lee las columnas de una tabla o vista (definición, PK y FK).
    /// </summary>
    private static async Task<List<SqlColumnDTO>> LeerColumnasAsync(
        FbConnection conn, string relacion, CancellationToken ct)
    {
        // Builds one DTO per column in field-position order. Key information is filled in
        // afterwards with two further queries.
        var list = new List<SqlColumnDTO>();

        await using (var cmd = new FbCommand(@"SELECT rf.RDB$FIELD_NAME, rf.RDB$FIELD_SOURCE,
       f.RDB$FIELD_TYPE, f.RDB$FIELD_SUB_TYPE, f.RDB$FIELD_LENGTH, f.RDB$CHARACTER_LENGTH,
       f.RDB$FIELD_PRECISION, f.RDB$FIELD_SCALE,
       rf.RDB$NULL_FLAG, f.RDB$NULL_FLAG,
       rf.RDB$DEFAULT_SOURCE, f.RDB$DEFAULT_SOURCE,
       f.RDB$COMPUTED_SOURCE, rf.RDB$DESCRIPTION
FROM RDB$RELATION_FIELDS rf
JOIN RDB$FIELDS f ON rf.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME
WHERE rf.RDB$RELATION_NAME = @obj
ORDER BY rf.RDB$FIELD_POSITION", conn))
        {
            // The parameter is declared as VARCHAR(63), the width used for every object name in
            // this class.
            cmd.Parameters.Add("@obj", FbDbType.VarChar, 63).Value = relacion;
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // RDB$FIELD_SOURCE is the column's domain. Names starting with RDB$ are treated
                // below as having no user domain.
                var domain = Texto(r, 1);
                var computed = Texto(r, 12);
                // A column is NOT NULL when either the column-level flag (index 8) or the domain
                // flag (index 9) equals 1. A null flag counts as nullable.
                var notNullFlag = (Short(r, 8) == 1) || (Short(r, 9) == 1);

                // The column default (index 10) wins over the domain default (index 11). Both pass
                // through LimpiarDefault to strip the keyword.
                list.Add(new SqlColumnDTO
                {
                    Name = Texto(r, 0) ?? "",
                    Type = FirebirdTipos.Formatear(Short(r, 2).GetValueOrDefault(), Short(r, 3), Int(r, 4), Int(r, 5), Short(r, 6), Short(r, 7)),
                    Nullable = !notNullFlag,
                    DefaultValue = LimpiarDefault(Texto(r, 10) ?? Texto(r, 11)),
                    ComputedSource = string.IsNullOrWhiteSpace(computed) ? null : computed,
                    Domain = domain != null && !domain.StartsWith("RDB$", StringComparison.Ordinal) ? domain : null,
                    Description = Texto(r, 13),
                });
            }
        }

        // With no columns the relation is absent or empty, so the key queries are skipped.
        if (list.Count == 0)
        {
            return list;
        }

        // Primary-key columns are matched by name without regard to case.
        var pkCols = await ObtenerColumnasConstraintAsync(conn, relacion, "PRIMARY KEY", ct).ConfigureAwait(false);
        var fks = await LeerForeignKeysAsync(conn, relacion, ct).ConfigureAwait(false);

        foreach (var col in list)
        {
            if (pkCols.Contains(col.Name, StringComparer.OrdinalIgnoreCase))
            {
                col.PrimaryKey = true;
            }

            // Only single-column foreign keys are copied onto the column. A composite key on (A,
            // B) leaves both columns without ForeignTable, though it still appears in the list
            // that LeerForeignKeysAsync returns.
            var fk = fks.FirstOrDefault(f => f.Columns.Count == 1 && string.Equals(f.Columns[0], col.Name, StringComparison.OrdinalIgnoreCase));
            if (fk != null)
            {
                col.ForeignTable = fk.RefTable;
                col.ForeignColumn = fk.RefColumns.FirstOrDefault();
            }
        }

        return list;
    }

    /// <summary>
    /// Rebuilds each foreign key of a table from one row per key segment. The local and referenced
    /// segments are paired by equal field position. For example, FK_X on (A, B) referencing T (C,
    /// D) gives two rows that become Columns [A, B] and RefColumns [C, D].
    /// </summary>
    private static async Task<List<SqlForeignKeyDTO>> LeerForeignKeysAsync(FbConnection conn, string tabla, CancellationToken ct)
    {
        var map = new Dictionary<string, SqlForeignKeyDTO>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = new FbCommand(@"SELECT rc.RDB$CONSTRAINT_NAME, seg.RDB$FIELD_NAME, rc2.RDB$RELATION_NAME, seg2.RDB$FIELD_NAME,
       ref.RDB$UPDATE_RULE, ref.RDB$DELETE_RULE
FROM RDB$RELATION_CONSTRAINTS rc
JOIN RDB$REF_CONSTRAINTS ref ON rc.RDB$CONSTRAINT_NAME = ref.RDB$CONSTRAINT_NAME
JOIN RDB$RELATION_CONSTRAINTS rc2 ON ref.RDB$CONST_NAME_UQ = rc2.RDB$CONSTRAINT_NAME
JOIN RDB$INDEX_SEGMENTS seg ON rc.RDB$INDEX_NAME = seg.RDB$INDEX_NAME
JOIN RDB$INDEX_SEGMENTS seg2 ON rc2.RDB$INDEX_NAME = seg2.RDB$INDEX_NAME
    AND seg.RDB$FIELD_POSITION = seg2.RDB$FIELD_POSITION
WHERE rc.RDB$RELATION_NAME = @t AND rc.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'
ORDER BY rc.RDB$CONSTRAINT_NAME, seg.RDB$FIELD_POSITION", conn);
        cmd.Parameters.Add("@t", FbDbType.VarChar, 63).Value = tabla;
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // A missing constraint name becomes "", so such rows group under one entry instead of
            // failing.
            var name = Texto(r, 0) ?? "";
            if (!map.TryGetValue(name, out var fk))
            {
                // Table and rule values come from the first row of each constraint. Later rows
                // only add column pairs.
                fk = new SqlForeignKeyDTO
                {
                    Name = name,
                    RefTable = Texto(r, 2) ?? "",
                    OnUpdate = Texto(r, 4),
                    OnDelete = Texto(r, 5),
                };
                map[name] = fk;
            }

            // Columns and RefColumns grow together, so the same index in both lists is a matching
            // pair.
            fk.Columns.Add(Texto(r, 1) ?? "");
            fk.RefColumns.Add(Texto(r, 3) ?? "");
        }

        return map.Values.ToList();
    }

    /// <summary>
    /// Returns the columns of the constraints of the given type on a table, in segment order. The
    /// type parameter width of 11 fits "PRIMARY KEY" exactly.
    /// </summary>
    private static async Task<List<string>> ObtenerColumnasConstraintAsync(FbConnection conn, string tabla, string tipo, CancellationToken ct)
    {
        var cols = new List<string>();
        await using var cmd = new FbCommand(
            @"SELECT seg.RDB$FIELD_NAME
FROM RDB$RELATION_CONSTRAINTS rc
JOIN RDB$INDEX_SEGMENTS seg ON rc.RDB$INDEX_NAME = seg.RDB$INDEX_NAME
WHERE rc.RDB$RELATION_NAME = @t AND rc.RDB$CONSTRAINT_TYPE = @tipo
ORDER BY seg.RDB$FIELD_POSITION", conn);
        cmd.Parameters.Add("@t", FbDbType.VarChar, 63).Value = tabla;
        cmd.Parameters.Add("@tipo", FbDbType.VarChar, 11).Value = tipo;
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Null segment names are skipped rather than added as empty strings.
            var name = Texto(r, 0);
            if (name != null)
            {
                cols.Add(name);
            }
        }

        return cols;
    }

    /// <summary>
    /// True only when a relation with this name exists and has view BLR. Tables and missing names
    /// both give false.
    /// </summary>
    private static async Task<bool> EsVistaAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        await using var cmd = new FbCommand("SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = @n AND RDB$VIEW_BLR IS NOT NULL", conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return o != null;
    }

    // ------------------------------------------------------------------
    // Conexión y utilidades
    // ------------------------------------------------------------------

    private async Task<FbConnection> AbrirAsync(string alias, CancellationToken ct)
    {
        // An alias with no configuration throws InvalidOperationException before any connection
        // object is created.
        var config = _configService.ObtenerConfigPorAlias(alias)
                     ?? throw new InvalidOperationException("No hay configuración para el alias '" + alias + "'.");

        var cs = _poolConfig.GenerarConnectionStringConPooling(config.User, config.Pass, config.Database, config.Server, config.Port);
        var conn = new FbConnection(cs);
        // On a failed open, the connection is disposed before rethrowing, so a failed call leaves
        // nothing behind. On success the caller owns the connection and disposes it with await
        // using.
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            return conn;
        }
        catch
        {
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Runs a query whose first column is an object name and tags every non-empty name with the
    /// given kind. Null and blank names are dropped.
    /// </summary>
    private static async Task<List<SqlObjectDTO>> ListarObjetosAsync(
        FbConnection conn, string sql, SqlObjectKind kind, CancellationToken ct)
    {
        var list = new List<SqlObjectDTO>();
        await using var cmd = new FbCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var name = Texto(reader, 0);
            if (!string.IsNullOrEmpty(name))
            {
                list.Add(new SqlObjectDTO { Name = name, Kind = kind });
            }
        }

        return list;
    }

    /// <summary>
    /// Algunos motores de Firebird no aceptan RDB$PACKAGE_NAME en RDB$FUNCTIONS;
    /// si la consulta falla, reintenta sin el filtro.
    /// </summary>
    private static async Task<List<SqlObjectDTO>> ListarObjetosConRespaldoAsync(
        FbConnection conn, string sql, string respaldo, SqlObjectKind kind, CancellationToken ct)
    {
        // Any FbException from the first query, not only a missing column, switches to the
        // fallback. An error in the fallback itself propagates.
        try
        {
            return await ListarObjetosAsync(conn, sql, kind, ct).ConfigureAwait(false);
        }
        catch (FbException)
        {
            return await ListarObjetosAsync(conn, respaldo, kind, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Trims and uppercases with invariant culture so lookups match stored names consistently, for
    /// example " clientes " becomes "CLIENTES".
    /// </summary>
    private static string Normalizar(string nombre) => nombre.Trim().ToUpperInvariant();

    /// <summary>
    /// Strips a leading DEFAULT keyword from the stored default source. For example, "DEFAULT 'N'"
    /// gives "'N'" and "default 0" gives "0". Blank input gives null.
    /// </summary>
    private static string? LimpiarDefault(string? src)
    {
        if (string.IsNullOrWhiteSpace(src))
        {
            return null;
        }

        var trimmed = src.Trim();
        // The 7 is the length of "DEFAULT". The rest is trimmed so spaces after the keyword go
        // away.
        return trimmed.StartsWith("DEFAULT", StringComparison.OrdinalIgnoreCase)
            ? trimmed[7..].Trim()
            : trimmed;
    }

    /// <summary>
    /// Reads a column as trimmed text, so padded system-table names compare and print without
    /// trailing spaces. DBNull, or a value that is empty after trimming, becomes null.
    /// </summary>
    private static string? Texto(FbDataReader r, int i)
    {
        if (r.IsDBNull(i))
        {
            return null;
        }

        var s = r.GetValue(i)?.ToString()?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Convert accepts whichever numeric type the provider returns. A null column becomes null
    /// instead of throwing.
    /// </summary>
    private static short? Short(FbDataReader r, int i)
        => r.IsDBNull(i) ? null : Convert.ToInt16(r.GetValue(i));

    private static int? Int(FbDataReader r, int i)
        => r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i));

    private static long? Long(FbDataReader r, int i)
        => r.IsDBNull(i) ? null : Convert.ToInt64(r.GetValue(i));

    // ==================================================================
    // DDL
    // ==================================================================

    /// <summary>
    /// Reconstruye la sentencia CREATE de un objeto del catálogo (la base de datos
    /// no guarda el texto original del DDL).
    /// </summary>
    public async Task<string> ObtenerDdlAsync(string alias, string objeto, SqlObjectKind? tipo = null, CancellationToken cancellationToken = default)
    {
        // Errors here are returned as SQL comment text ("-- ...") rather than exceptions, so the
        // result can go straight into the editor.
        if (!EsIdentificadorValido(objeto))
        {
            return "-- Nombre de objeto inválido: " + objeto;
        }

        var nombre = Normalizar(objeto);
        await using var conn = await AbrirAsync(alias, cancellationToken).ConfigureAwait(false);
        // A kind passed in skips detection. Otherwise DeducirTipoAsync reads the catalog, and a
        // null result means the name was not found in any of them.
        var kind = tipo ?? await DeducirTipoAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
        if (kind == null)
        {
            return "-- No se encontró el objeto " + nombre + ".";
        }

        return await GenerarDdlAsync(conn, nombre, kind.Value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gathers every detail section for one object on a single connection. Returns null for an
    /// invalid or unknown name.
    /// </summary>
    public async Task<SqlObjectDetailDTO?> ObtenerDetalleAsync(string alias, string objeto, SqlObjectKind? tipo = null, CancellationToken cancellationToken = default)
    {
        if (!EsIdentificadorValido(objeto))
        {
            return null;
        }

        var nombre = Normalizar(objeto);
        await using var conn = await AbrirAsync(alias, cancellationToken).ConfigureAwait(false);
        var kind = tipo ?? await DeducirTipoAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
        if (kind == null)
        {
            return null;
        }

        var dto = new SqlObjectDetailDTO { Name = nombre, Kind = kind.Value };

        // Tables and views share columns, description and triggers. Only tables add indexes and
        // foreign keys. Kinds with no case here still get dependencies and DDL below.
        switch (kind.Value)
        {
            case SqlObjectKind.Table:
            case SqlObjectKind.View:
                dto.Columns = await LeerColumnasAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
                dto.Description = await DescripcionAsync(conn,
                    "SELECT RDB$DESCRIPTION FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = @n",
                    nombre, cancellationToken).ConfigureAwait(false);
                if (kind == SqlObjectKind.Table)
                {
                    dto.Indexes = await LeerIndicesAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
                    dto.ForeignKeys = await LeerForeignKeysAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
                }

                dto.Triggers = await LeerTriggersAsync(conn, nombre, null, cancellationToken).ConfigureAwait(false);
                break;

            case SqlObjectKind.Procedure:
                dto.Parameters = await LeerParametrosProcedureAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
                dto.Description = await DescripcionAsync(conn,
                    "SELECT RDB$DESCRIPTION FROM RDB$PROCEDURES WHERE RDB$PROCEDURE_NAME = @n",
                    nombre, cancellationToken).ConfigureAwait(false);
                break;

            case SqlObjectKind.Trigger:
                dto.Triggers = await LeerTriggersAsync(conn, null, nombre, cancellationToken).ConfigureAwait(false);
                // DescripcionAsync is a general single-value reader, used here to fetch the
                // trigger's relation name rather than a description.
                dto.RelationName = await DescripcionAsync(conn,
                    "SELECT RDB$RELATION_NAME FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME = @n",
                    nombre, cancellationToken).ConfigureAwait(false);
                dto.Description = await DescripcionAsync(conn,
                    "SELECT RDB$DESCRIPTION FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME = @n",
                    nombre, cancellationToken).ConfigureAwait(false);
                break;

            case SqlObjectKind.Generator:
                dto.GeneratorValue = await ValorGeneradorAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
                break;

            case SqlObjectKind.Function:
                dto.Parameters = await LeerParametrosFuncionAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
                break;
        }

        // These two run for every kind found. For tables, GenerarDdlAsync reads columns, indexes
        // and foreign keys again on the same connection.
        dto.Dependencies = await LeerDependenciasAsync(conn, nombre, cancellationToken).ConfigureAwait(false);
        dto.Ddl = await GenerarDdlAsync(conn, nombre, kind.Value, cancellationToken).ConfigureAwait(false);
        return dto;
    }

    /// <summary>
    /// Looks the name up in five catalog tables at once, each branch yielding a kind code. The
    /// scalar result is the first column of the first row, so a name found in several catalogs
    /// takes only that first row's kind.
    /// </summary>
    private static async Task<SqlObjectKind?> DeducirTipoAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        await using var cmd = new FbCommand(@"SELECT CASE WHEN RDB$VIEW_BLR IS NULL THEN 0 ELSE 1 END FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = @n
UNION ALL SELECT 2 FROM RDB$PROCEDURES WHERE RDB$PROCEDURE_NAME = @n
UNION ALL SELECT 3 FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME = @n
UNION ALL SELECT 4 FROM RDB$GENERATORS WHERE RDB$GENERATOR_NAME = @n
UNION ALL SELECT 5 FROM RDB$FUNCTIONS WHERE RDB$FUNCTION_NAME = @n", conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // No row, or a null value, means the name exists in none of the five catalogs.
        if (o == null || o is DBNull)
        {
            return null;
        }

        // Codes 0 to 4 map one-to-one to the kinds. Code 5, or any other value, is treated as
        // Function.
        return Convert.ToInt32(o) switch
        {
            0 => SqlObjectKind.Table,
            1 => SqlObjectKind.View,
            2 => SqlObjectKind.Procedure,
            3 => SqlObjectKind.Trigger,
            4 => SqlObjectKind.Generator,
            _ => SqlObjectKind.Function,
        };
    }

    /// <summary>
    /// Dispatches on kind. For generators, the current value is read first so that DdlGenerador can
    /// add a RESTART clause.
    /// </summary>
    private async Task<string> GenerarDdlAsync(FbConnection conn, string nombre, SqlObjectKind kind, CancellationToken ct)
        => kind switch
        {
            SqlObjectKind.Table => await DdlTablaAsync(conn, nombre, ct).ConfigureAwait(false),
            SqlObjectKind.View => await DdlVistaAsync(conn, nombre, ct).ConfigureAwait(false),
            SqlObjectKind.Procedure => await DdlProcedureAsync(conn, nombre, ct).ConfigureAwait(false),
            SqlObjectKind.Trigger => await DdlTriggerAsync(conn, nombre, ct).ConfigureAwait(false),
            SqlObjectKind.Generator => DdlGenerador(nombre, await ValorGeneradorAsync(conn, nombre, ct).ConfigureAwait(false)),
            SqlObjectKind.Function => await DdlFuncionAsync(conn, nombre, ct).ConfigureAwait(false),
            _ => $"-- Tipo de objeto no soportado: {kind}",
        };

    /// <summary>
    /// Rebuilds CREATE TABLE with its primary key. It then adds ALTER TABLE statements for unique
    /// and foreign-key constraints, and CREATE INDEX for indexes that are not tied to a constraint.
    /// </summary>
    private static async Task<string> DdlTablaAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        var cols = await LeerColumnasAsync(conn, nombre, ct).ConfigureAwait(false);
        // The early return also keeps cols.Max below from running on an empty list, where it would
        // throw.
        if (cols.Count == 0)
        {
            return "-- La tabla " + nombre + " no tiene columnas o no existe.";
        }

        var lineas = new List<string>();
        // Column names are padded to the longest formatted name, capped at 32 characters. For
        // example, ID and NOMBRE give a width of 6, so ID prints as "ID    ". Longer names are not
        // cut, because PadRight never truncates.
        var ancho = Math.Min(32, cols.Max(c => FirebirdTipos.Identificador(c.Name).Length));
        foreach (var c in cols)
        {
            var nombreCol = FirebirdTipos.Identificador(c.Name).PadRight(ancho);
            // Computed columns print only their expression. Type, default and NOT NULL are not
            // emitted for them.
            if (c.ComputedSource != null)
            {
                lineas.Add("    " + nombreCol + " COMPUTED BY " + c.ComputedSource.Trim());
                continue;
            }

            // A column in a user domain prints the domain name, with the resolved type kept only
            // as a comment.
            var def = c.Domain != null ? $"    {nombreCol} {c.Domain} /* {c.Type} */" : "    " + nombreCol + " " + c.Type;
            if (!string.IsNullOrEmpty(c.DefaultValue))
            {
                // DEFAULT is appended before NOT NULL, which is the order Firebird column
                // definitions expect.
                def += " DEFAULT " + c.DefaultValue;
            }

            if (!c.Nullable)
            {
                def += " NOT NULL";
            }

            lineas.Add(def);
        }

        var pk = await ObtenerColumnasConstraintAsync(conn, nombre, "PRIMARY KEY", ct).ConfigureAwait(false);
        // NombreConstraintAsync returns null for system-generated INTEG_ names, so the constraint
        // gets "PK_" plus the table name instead. For example, CLIENTES gives PK_CLIENTES.
        var pkName = await NombreConstraintAsync(conn, nombre, "PRIMARY KEY", ct).ConfigureAwait(false);
        if (pk.Count > 0)
        {
            lineas.Add($"    CONSTRAINT {FirebirdTipos.Identificador(pkName ?? "PK_" + nombre)} PRIMARY KEY ({string.Join(", ", pk.Select(FirebirdTipos.Identificador))})");
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("CREATE TABLE ").Append(FirebirdTipos.Identificador(nombre)).AppendLine(" (");
        // Column lines and the PK line are joined with a comma and newline, so the last line has
        // no trailing comma.
        sb.AppendLine(string.Join(",\n", lineas));
        sb.AppendLine(");");

        var indices = await LeerIndicesAsync(conn, nombre, ct).ConfigureAwait(false);
        // Unique constraints are added without a constraint name, so the engine names them on
        // re-creation.
        foreach (var uk in indices.Where(i => i.ConstraintType == "UNIQUE"))
        {
            sb.AppendLine().Append($"ALTER TABLE {FirebirdTipos.Identificador(nombre)} ADD UNIQUE ({string.Join(", ", uk.Columns.Select(FirebirdTipos.Identificador))});");
        }

        var fks = await LeerForeignKeysAsync(conn, nombre, ct).ConfigureAwait(false);
        foreach (var fk in fks)
        {
            sb.AppendLine().Append($"ALTER TABLE {FirebirdTipos.Identificador(nombre)} ADD CONSTRAINT {FirebirdTipos.Identificador(fk.Name)} ");
            sb.Append($"FOREIGN KEY ({string.Join(", ", fk.Columns.Select(FirebirdTipos.Identificador))}) ");
            sb.Append($"REFERENCES {FirebirdTipos.Identificador(fk.RefTable)} ({string.Join(", ", fk.RefColumns.Select(FirebirdTipos.Identificador))})");
            // RESTRICT is the default rule, so the clause is omitted for it and for a missing
            // rule. Any other stored rule text is printed as it is.
            if (!string.IsNullOrEmpty(fk.OnUpdate) && fk.OnUpdate != "RESTRICT")
            {
                sb.Append($" ON UPDATE {fk.OnUpdate}");
            }

            if (!string.IsNullOrEmpty(fk.OnDelete) && fk.OnDelete != "RESTRICT")
            {
                sb.Append($" ON DELETE {fk.OnDelete}");
            }

            sb.Append(';');
        }

        // Los índices de una PK/FK ya se emiten en ALTER TABLE de arriba.
        foreach (var idx in indices.Where(i => i.ConstraintType == null))
        {
            sb.AppendLine().AppendLine();
            sb.Append("CREATE ");
            if (idx.Unique)
            {
                sb.Append("UNIQUE ");
            }

            if (idx.Descending)
            {
                sb.Append("DESCENDING ");
            }

            sb.Append($"INDEX {FirebirdTipos.Identificador(idx.Name)} ON {FirebirdTipos.Identificador(nombre)} ");
            // Expression indexes hold a single "COMPUTED BY ..." entry from LeerIndicesAsync. That
            // entry is printed raw instead of as a parenthesized column list.
            sb.Append(idx.Columns.Count == 1 && idx.Columns[0].StartsWith("COMPUTED BY", StringComparison.OrdinalIgnoreCase)
                ? idx.Columns[0]
                : "(" + string.Join(", ", idx.Columns.Select(FirebirdTipos.Identificador)) + ")");
            sb.Append(';');
            if (!idx.Active)
            {
                // Inactive indexes are created and then switched off, reproducing their state.
                sb.AppendLine().Append($"ALTER INDEX {FirebirdTipos.Identificador(idx.Name)} INACTIVE;");
            }
        }

        // Trims whatever trailing whitespace the appends left, then ends the text with exactly one
        // newline.
        return sb.ToString().TrimEnd() + "\n";
    }

    /// <summary>
    /// Returns the name of the first constraint of the given type on a table. Names starting with
    /// INTEG_ count as system-generated and come back as null, as do missing or blank names.
    /// </summary>
    private static async Task<string?> NombreConstraintAsync(FbConnection conn, string tabla, string tipo, CancellationToken ct)
    {
        await using var cmd = new FbCommand(
            "SELECT RDB$CONSTRAINT_NAME FROM RDB$RELATION_CONSTRAINTS WHERE RDB$RELATION_NAME = @t AND RDB$CONSTRAINT_TYPE = @tipo", conn);
        cmd.Parameters.Add("@t", FbDbType.VarChar, 63).Value = tabla;
        cmd.Parameters.Add("@tipo", FbDbType.VarChar, 11).Value = tipo;
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        var name = o?.ToString()?.Trim();
        return string.IsNullOrEmpty(name) || name.StartsWith("INTEG_", StringComparison.Ordinal) ? null : name;
    }

    /// <summary>
    /// Builds one DTO per index from one row per segment. The left joins keep indexes that have no
    /// segments or no owning constraint. Flags and statistics come from the first row of each
    /// index.
    /// </summary>
    private static async Task<List<SqlIndexDTO>> LeerIndicesAsync(FbConnection conn, string tabla, CancellationToken ct)
    {
        var map = new Dictionary<string, SqlIndexDTO>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = new FbCommand(@"SELECT i.RDB$INDEX_NAME, i.RDB$UNIQUE_FLAG, i.RDB$INDEX_TYPE, i.RDB$INDEX_INACTIVE, i.RDB$STATISTICS,
       i.RDB$EXPRESSION_SOURCE, rc.RDB$CONSTRAINT_TYPE, s.RDB$FIELD_NAME
FROM RDB$INDICES i
LEFT JOIN RDB$RELATION_CONSTRAINTS rc ON rc.RDB$INDEX_NAME = i.RDB$INDEX_NAME
LEFT JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = i.RDB$INDEX_NAME
WHERE i.RDB$RELATION_NAME = @t AND COALESCE(i.RDB$SYSTEM_FLAG, 0) = 0
ORDER BY i.RDB$INDEX_NAME, s.RDB$FIELD_POSITION", conn);
        cmd.Parameters.Add("@t", FbDbType.VarChar, 63).Value = tabla;
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            var name = Texto(r, 0) ?? "";
            if (!map.TryGetValue(name, out var idx))
            {
                var expr = Texto(r, 5);
                idx = new SqlIndexDTO
                {
                    Name = name,
                    Unique = Short(r, 1) == 1,
                    Descending = Short(r, 2) == 1,
                    Active = Short(r, 3) != 1,
                    Statistics = r.IsDBNull(4) ? null : Convert.ToDouble(r.GetValue(4)),
                    ConstraintType = Texto(r, 6),
                };
                // An expression index has no field segments, so its expression becomes its only
                // column entry, prefixed with COMPUTED BY.
                if (expr != null)
                {
                    idx.Columns.Add("COMPUTED BY " + expr);
                }

                map[name] = idx;
            }

            // Null here covers expression indexes, whose left-joined segment row is empty. Nothing
            // is added for them.
            var campo = Texto(r, 7);
            if (campo != null)
            {
                idx.Columns.Add(campo);
            }
        }

        return map.Values.ToList();
    }

    /// <summary>
    /// Rebuilds a view as CREATE OR ALTER VIEW, listing its column names and then the stored SELECT
    /// source. A null or non-string source gets a placeholder comment instead.
    /// </summary>
    private static async Task<string> DdlVistaAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        await using var cmd = new FbCommand("SELECT RDB$VIEW_SOURCE FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = @n", conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        var viewSrc = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
        var cols = await LeerColumnasAsync(conn, nombre, ct).ConfigureAwait(false);
        var colSpec = cols.Count > 0
            ? " (\n    " + string.Join(",\n    ", cols.Select(c => FirebirdTipos.Identificador(c.Name))) + "\n)"
            : "";
        // Trailing semicolons are trimmed off the source, so the statement holds only the SELECT
        // body.
        return $"CREATE OR ALTER VIEW {FirebirdTipos.Identificador(nombre)}{colSpec}\nAS\n{(viewSrc?.Trim() ?? "/* fuente no disponible */").TrimEnd(';')}\n";
    }

    /// <summary>
    /// Lists procedure parameters ordered by parameter type and then number. Type 0 comes before
    /// type 1, so inputs come first. Type 1 marks an output.
    /// </summary>
    private static async Task<List<SqlProcParamDTO>> LeerParametrosProcedureAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        var list = new List<SqlProcParamDTO>();
        await using var cmd = new FbCommand(@"SELECT p.RDB$PARAMETER_NAME, p.RDB$PARAMETER_TYPE, p.RDB$PARAMETER_NUMBER,
       f.RDB$FIELD_TYPE, f.RDB$FIELD_SUB_TYPE, f.RDB$FIELD_LENGTH, f.RDB$CHARACTER_LENGTH,
       f.RDB$FIELD_PRECISION, f.RDB$FIELD_SCALE
FROM RDB$PROCEDURE_PARAMETERS p
JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = p.RDB$FIELD_SOURCE
WHERE p.RDB$PROCEDURE_NAME = @n
ORDER BY p.RDB$PARAMETER_TYPE, p.RDB$PARAMETER_NUMBER", conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new SqlProcParamDTO
            {
                Name = Texto(r, 0) ?? "",
                Output = Short(r, 1) == 1,
                Position = Short(r, 2).GetValueOrDefault(),
                Type = FirebirdTipos.Formatear(Short(r, 3).GetValueOrDefault(), Short(r, 4), Int(r, 5), Int(r, 6), Short(r, 7), Short(r, 8)),
            });
        }

        return list;
    }

    /// <summary>
    /// Rebuilds CREATE OR ALTER PROCEDURE: inputs in parentheses, outputs in a RETURNS block, then
    /// AS and the stored body. A blank body is replaced by an empty BEGIN/END with a comment.
    /// </summary>
    private static async Task<string> DdlProcedureAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        await using var cmd = new FbCommand("SELECT RDB$PROCEDURE_SOURCE FROM RDB$PROCEDURES WHERE RDB$PROCEDURE_NAME = @n", conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        var src = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
        var pars = await LeerParametrosProcedureAsync(conn, nombre, ct).ConfigureAwait(false);
        var sb = new System.Text.StringBuilder();
        sb.Append("CREATE OR ALTER PROCEDURE ").Append(FirebirdTipos.Identificador(nombre));
        // AppendParametros writes nothing for an empty list, so a procedure without inputs or
        // outputs gets no empty parentheses.
        AppendParametros(sb, pars.Where(p => !p.Output).ToList(), " (", ")");
        AppendParametros(sb, pars.Where(p => p.Output).ToList(), "\nRETURNS (", ")");
        sb.AppendLine().AppendLine("AS");
        sb.Append(string.IsNullOrWhiteSpace(src) ? "BEGIN\n  /* fuente no disponible */\nEND" : src.Trim());
        return sb.AppendLine().ToString();
    }

    /// <summary>
    /// Writes the opening text, one parameter per line indented four spaces and separated by a
    /// comma and newline, and then the closing text. For example, inputs A and B give " (\n    A
    /// INTEGER,\n    B INTEGER\n)".
    /// </summary>
    private static void AppendParametros(System.Text.StringBuilder sb, List<SqlProcParamDTO> pars, string abre, string cierra)
    {
        if (pars.Count == 0)
        {
            return;
        }

        sb.Append(abre).Append('\n');
        sb.Append(string.Join(",\n", pars.Select(p => "    " + FirebirdTipos.Identificador(p.Name) + " " + p.Type)));
        sb.Append('\n').Append(cierra);
    }

    /// <summary>
    /// Reads function arguments. Unnamed arguments get a synthetic name such as ARG1. The type
    /// comes from the argument's domain, or from the argument's own type columns when it has no
    /// domain.
    /// </summary>
    private static async Task<List<SqlProcParamDTO>> LeerParametrosFuncionAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        try
        {
            return await LeerArgumentosAsync(conn,
                @"SELECT COALESCE(a.RDB$ARGUMENT_NAME, 'ARG' || a.RDB$ARGUMENT_POSITION), a.RDB$ARGUMENT_POSITION, fn.RDB$RETURN_ARGUMENT,
       COALESCE(f.RDB$FIELD_TYPE, a.RDB$FIELD_TYPE), COALESCE(f.RDB$FIELD_SUB_TYPE, a.RDB$FIELD_SUB_TYPE),
       COALESCE(f.RDB$FIELD_LENGTH, a.RDB$FIELD_LENGTH), COALESCE(f.RDB$CHARACTER_LENGTH, a.RDB$CHARACTER_LENGTH),
       COALESCE(f.RDB$FIELD_PRECISION, a.RDB$FIELD_PRECISION), COALESCE(f.RDB$FIELD_SCALE, a.RDB$FIELD_SCALE)
FROM RDB$FUNCTION_ARGUMENTS a
JOIN RDB$FUNCTIONS fn ON fn.RDB$FUNCTION_NAME = a.RDB$FUNCTION_NAME
LEFT JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = a.RDB$FIELD_SOURCE
WHERE a.RDB$FUNCTION_NAME = @n AND a.RDB$PACKAGE_NAME IS NULL
ORDER BY a.RDB$ARGUMENT_POSITION", nombre, ct).ConfigureAwait(false);
        }
        catch (FbException)
        {
            // Motores sin nombres de argumento ni paquetes: se reintenta con la consulta básica.
            return await LeerArgumentosAsync(conn,
                @"SELECT 'ARG' || a.RDB$ARGUMENT_POSITION, a.RDB$ARGUMENT_POSITION, fn.RDB$RETURN_ARGUMENT,
       a.RDB$FIELD_TYPE, a.RDB$FIELD_SUB_TYPE, a.RDB$FIELD_LENGTH, a.RDB$CHARACTER_LENGTH,
       a.RDB$FIELD_PRECISION, a.RDB$FIELD_SCALE
FROM RDB$FUNCTION_ARGUMENTS a
JOIN RDB$FUNCTIONS fn ON fn.RDB$FUNCTION_NAME = a.RDB$FUNCTION_NAME
WHERE a.RDB$FUNCTION_NAME = @n
ORDER BY a.RDB$ARGUMENT_POSITION", nombre, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs either argument query. The function's return-argument number marks which position is
    /// the output. For example, with return argument 0 and arguments at positions 0, 1 and 2,
    /// position 0 is the output and the others are inputs.
    /// </summary>
    private static async Task<List<SqlProcParamDTO>> LeerArgumentosAsync(FbConnection conn, string sql, string nombre, CancellationToken ct)
    {
        var list = new List<SqlProcParamDTO>();
        await using var cmd = new FbCommand(sql, conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // A null position reads as 0.
            var pos = Short(r, 1).GetValueOrDefault();
            list.Add(new SqlProcParamDTO
            {
                Name = Texto(r, 0) ?? "",
                Position = pos,
                Output = pos == (Short(r, 2) ?? -1),
                Type = FirebirdTipos.Formatear(Short(r, 3).GetValueOrDefault(), Short(r, 4), Int(r, 5), Int(r, 6), Short(r, 7), Short(r, 8)),
            });
        }

        return list;
    }

    /// <summary>
    /// Tries the stored PSQL source first. If that is missing or the query fails, it builds a
    /// DECLARE EXTERNAL FUNCTION from the entry point and module name. Otherwise it returns a
    /// not-found comment.
    /// </summary>
    private static async Task<string> DdlFuncionAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        try
        {
            await using (var cmd = new FbCommand("SELECT RDB$FUNCTION_SOURCE FROM RDB$FUNCTIONS WHERE RDB$FUNCTION_NAME = @n AND RDB$PACKAGE_NAME IS NULL", conn))
            {
                cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
                var src = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
                if (!string.IsNullOrWhiteSpace(src))
                {
                    var pars = await LeerParametrosFuncionAsync(conn, nombre, ct).ConfigureAwait(false);
                    // The RETURNS type is taken from the argument flagged as output. With none,
                    // INTEGER is written.
                    var ret = pars.FirstOrDefault(p => p.Output);
                    var sb = new System.Text.StringBuilder("CREATE OR ALTER FUNCTION ").Append(FirebirdTipos.Identificador(nombre));
                    sb.Append(" (").Append(string.Join(", ", pars.Where(p => !p.Output).Select(a => FirebirdTipos.Identificador(a.Name) + " " + a.Type))).Append(')');
                    sb.Append("\nRETURNS ").Append(ret?.Type ?? "INTEGER").AppendLine().AppendLine("AS");
                    return sb.Append(src.Trim()).AppendLine().ToString();
                }
            }
        }
        catch (FbException)
        {
            // RDB$FUNCTION_SOURCE o RDB$PACKAGE_NAME pueden no existir en motores antiguos.
        }

        // Función UDF externa: no tiene fuente en la base de datos.
        await using (var cmd = new FbCommand("SELECT RDB$ENTRYPOINT, RDB$MODULE_NAME FROM RDB$FUNCTIONS WHERE RDB$FUNCTION_NAME = @n", conn))
        {
            // Reached when there is no PSQL source or when the source query threw an FbException.
            cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var entry = Texto(r, 0) ?? "";
                var module = Texto(r, 1) ?? "";
                var pars = await LeerParametrosFuncionAsync(conn, nombre, ct).ConfigureAwait(false);
                var ret = pars.FirstOrDefault(p => p.Output);
                var sb = new System.Text.StringBuilder("DECLARE EXTERNAL FUNCTION ").Append(FirebirdTipos.Identificador(nombre)).AppendLine();
                if (pars.Count > 0)
                {
                    // Only argument types are listed, including the one flagged as output, because
                    // the external declaration carries no argument names.
                    sb.Append("    ").AppendLine(string.Join(", ", pars.Select(a => a.Type)));
                }

                sb.Append("RETURNS ").AppendLine(ret?.Type ?? "INTEGER");
                // Entry point and module are written between single quotes exactly as read from
                // the catalog.
                sb.Append($"ENTRY_POINT '{entry}' MODULE_NAME '{module}';");
                return sb.AppendLine().ToString();
            }
        }

        return "-- No se encontró la función " + nombre + ".";
    }

    /// <summary>
    /// Lists user triggers either for one relation or for one trigger name. The relation takes
    /// priority when both are given. Triggers that belong to CHECK constraints are left out, and
    /// the rest are ordered by type and then sequence.
    /// </summary>
    private static async Task<List<SqlTriggerInfoDTO>> LeerTriggersAsync(FbConnection conn, string? tabla, string? trigger, CancellationToken ct)
    {
        var list = new List<SqlTriggerInfoDTO>();
        var sql = @"SELECT t.RDB$TRIGGER_NAME, t.RDB$TRIGGER_TYPE, t.RDB$TRIGGER_SEQUENCE, t.RDB$TRIGGER_INACTIVE
FROM RDB$TRIGGERS t
WHERE COALESCE(t.RDB$SYSTEM_FLAG, 0) = 0
  AND NOT EXISTS (SELECT 1 FROM RDB$CHECK_CONSTRAINTS c WHERE c.RDB$TRIGGER_NAME = t.RDB$TRIGGER_NAME)"
                  + (tabla != null ? " AND t.RDB$RELATION_NAME = @n" : " AND t.RDB$TRIGGER_NAME = @n")
                  + " ORDER BY t.RDB$TRIGGER_TYPE, t.RDB$TRIGGER_SEQUENCE";
        await using var cmd = new FbCommand(sql, conn);
        // A single @n parameter serves both filters. The caller must pass at least one of the two
        // names.
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = tabla ?? trigger!;
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new SqlTriggerInfoDTO
            {
                Name = Texto(r, 0) ?? "",
                Evento = FirebirdTipos.EventoTrigger(Long(r, 1) ?? 0),
                Posicion = (int)(Short(r, 2) ?? 0),
                Activo = Short(r, 3) != 1,
            });
        }

        return list;
    }

    /// <summary>
    /// Rebuilds CREATE OR ALTER TRIGGER from one catalog row: FOR table when a relation is set, the
    /// ACTIVE or INACTIVE state, the event and position, and then the stored source.
    /// </summary>
    private static async Task<string> DdlTriggerAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        await using var cmd = new FbCommand(@"SELECT RDB$RELATION_NAME, RDB$TRIGGER_TYPE, RDB$TRIGGER_SEQUENCE, RDB$TRIGGER_INACTIVE, RDB$TRIGGER_SOURCE
FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME = @n", conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
        {
            return "-- No se encontró el trigger " + nombre + ".";
        }

        var tabla = Texto(r, 0);
        var evento = FirebirdTipos.EventoTrigger(Long(r, 1) ?? 0);
        var sb = new System.Text.StringBuilder("CREATE OR ALTER TRIGGER ").Append(FirebirdTipos.Identificador(nombre));
        // Triggers without a relation get no FOR clause.
        if (tabla != null)
        {
            sb.Append(" FOR ").Append(FirebirdTipos.Identificador(tabla));
        }

        sb.AppendLine();
        sb.Append(Short(r, 3) == 1 ? "INACTIVE " : "ACTIVE ").Append(evento).Append(" POSITION ").Append(Short(r, 2) ?? 0).AppendLine();
        var src = Texto(r, 4);
        // The placeholder brings its own AS line, because none is added before the source here.
        sb.Append(string.IsNullOrWhiteSpace(src) ? "AS\nBEGIN\n  /* fuente no disponible */\nEND" : src);
        return sb.AppendLine().ToString();
    }

    /// <summary>
    /// Reads the current generator value with GEN_ID(name, 0), which returns the value without
    /// changing it. The name is part of the SQL text, so any FbException, such as an unknown
    /// generator, gives null.
    /// </summary>
    private static async Task<long?> ValorGeneradorAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        await using var cmd = new FbCommand("SELECT GEN_ID(" + FirebirdTipos.Identificador(nombre) + ", 0) FROM RDB$DATABASE", conn);
        try
        {
            var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            return o == null || o is DBNull ? null : Convert.ToInt64(o);
        }
        catch (FbException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes CREATE SEQUENCE, and adds a RESTART WITH the current value when one was read. For
    /// example, value 150 adds "ALTER SEQUENCE X RESTART WITH 150;".
    /// </summary>
    private static string DdlGenerador(string nombre, long? valor)
    {
        var sb = new System.Text.StringBuilder("CREATE SEQUENCE " + FirebirdTipos.Identificador(nombre) + ";");
        if (valor.HasValue)
        {
            sb.AppendLine().Append($"ALTER SEQUENCE {FirebirdTipos.Identificador(nombre)} RESTART WITH {valor.Value};");
        }

        return sb.AppendLine().ToString();
    }

    /// <summary>
    /// Reads dependencies in both directions. 'usa' rows are objects this name depends on, and
    /// 'usado_por' rows are objects that depend on it.
    /// </summary>
    private static async Task<List<SqlDependencyDTO>> LeerDependenciasAsync(FbConnection conn, string nombre, CancellationToken ct)
    {
        // The key is direction, name and kind, so the per-field rows of one object fold into one
        // entry.
        var map = new Dictionary<(string Direccion, string Name, string Kind), SqlDependencyDTO>();
        await using var cmd = new FbCommand(@"SELECT 'usa', d.RDB$DEPENDED_ON_NAME, d.RDB$DEPENDED_ON_TYPE, d.RDB$FIELD_NAME
FROM RDB$DEPENDENCIES d WHERE d.RDB$DEPENDENT_NAME = @n
UNION ALL
SELECT 'usado_por', d.RDB$DEPENDENT_NAME, d.RDB$DEPENDENT_TYPE, d.RDB$FIELD_NAME
FROM RDB$DEPENDENCIES d WHERE d.RDB$DEPENDED_ON_NAME = @n", conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            var direccion = Texto(r, 0) ?? "";
            var name = Texto(r, 1) ?? "";
            // Skips empty names, system objects starting with RDB$, and self-references.
            if (name.Length == 0 || name.StartsWith("RDB$", StringComparison.Ordinal) || string.Equals(name, nombre, StringComparison.Ordinal))
            {
                continue;
            }

            // A null dependency type is passed as -1.
            var kind = FirebirdTipos.TipoDependencia(Short(r, 2) ?? -1);
            var key = (direccion, name, kind);
            if (!map.TryGetValue(key, out var dep))
            {
                dep = new SqlDependencyDTO { Name = name, Kind = kind, Direccion = direccion };
                map[key] = dep;
            }

            var campo = Texto(r, 3);
            // Field names are collected without duplicates. For example, a view reading columns A
            // and B of table T gives one T entry with Campos [A, B].
            if (campo != null && !dep.Campos.Contains(campo))
            {
                dep.Campos.Add(campo);
            }
        }

        // Sorted by direction, so 'usa' entries come before 'usado_por', then by kind and name.
        return map.Values.OrderBy(d => d.Direccion).ThenBy(d => d.Kind).ThenBy(d => d.Name).ToList();
    }

    /// <summary>
    /// Runs a one-parameter query and returns its single value as trimmed text. No row, DBNull or
    /// blank text all give null.
    /// </summary>
    private static async Task<string?> DescripcionAsync(FbConnection conn, string sql, string nombre, CancellationToken ct)
    {
        await using var cmd = new FbCommand(sql, conn);
        cmd.Parameters.Add("@n", FbDbType.VarChar, 63).Value = nombre;
        var o = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        var value = o is DBNull ? null : o?.ToString()?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
