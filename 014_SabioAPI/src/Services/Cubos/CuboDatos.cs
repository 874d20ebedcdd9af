/*
 * Loads the rows of a SQL query into an in-memory cube stored column by column. CargarAsync opens
 * the connection if needed and reads inside a read-only transaction. On Firebird it first probes
 * the query's schema through EnvolverBlobsAsync to cast text BLOB columns to VARCHAR. If that
 * wrapped read fails with FbException, it falls back to the plain query. LeerAsync streams rows
 * into one builder per column, enforces maxFilas, reports progress and builds the CuboDatos, whose
 * constructor estimates memory use. One Stopwatch spans the probe and every attempt, so MsCarga
 * includes all of them.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using FirebirdSql.Data.FirebirdClient;
namespace SabioAPI.Services.Cubos;

/// <summary>
/// Conjunto de datos cargado desde la consulta SQL, almacenado por columnas.
/// Es inmutable en su carga; la cache por columna se agrega de forma perezosa
/// y segura para lectura concurrente.
/// </summary>
public sealed class CuboDatos
{
    public IReadOnlyList<CuboColumna> Columnas { get; }
    public int Filas { get; }
    public DateTime CargadoEn { get; }
    public long MsCarga { get; }

    /// <summary>Tamaño estimado ocupado por las columnas.</summary>
    public long BytesAprox { get; }

    // Cache de niveles por columna+configuración de jerarquía.
    internal ConcurrentDictionary<string, CuboNivel> Niveles { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copia del cubo con todas las fechas corridas <paramref name="anios"/>
    /// años.
    /// </summary>
    internal CuboDatos CorrerAnios(int anios)
    {
        // Non-date columns are reused as the same instances in the copy; only date columns get a
        // new day array.
        List<CuboColumna> columnas = Columnas.Select(c =>
        {
            if (c is not CuboColumnaFecha f) return c;
            int[] dias = new int[f.Dias.Length];
            for (int i = 0; i < dias.Length; i++)
            {
                // Negative day numbers stay as -1, and the rest are shifted through DateOnly. For
                // example, Feb 29 shifted by one year becomes Feb 28.
                dias[i] = f.Dias[i] < 0 ? -1
                    : DateOnly.FromDayNumber(f.Dias[i]).AddYears(anios).DayNumber;
            }
            return (CuboColumna)new CuboColumnaFecha(f.Nombre, dias);
        }).ToList();
        // The copy gets a fresh CargadoEn and an empty Niveles cache, but keeps the original
        // MsCarga.
        return new CuboDatos(columnas, Filas, MsCarga);
    }

    internal CuboDatos(IReadOnlyList<CuboColumna> columnas,
        int filas, long msCarga)
    {
        Columnas = columnas;
        Filas = filas;
        CargadoEn = DateTime.Now;
        MsCarga = msCarga;
        // Cifra de memoria calculada
        BytesAprox = columnas.Sum(c => c switch
        {
            CuboColumnaNumero => 8L * filas,
            CuboColumnaDimension d => 4L * filas
                + d.Etiquetas.Sum(e => 48L + 2L * e.Length),
            _ => 4L * filas,
        });
    }

    /// <summary>
    /// Linear, case-insensitive search where the first match wins; returns null when no column has
    /// that name.
    /// </summary>
    public CuboColumna? Columna(string nombre) => Columnas
        .FirstOrDefault(c => string.Equals(c.Nombre, nombre,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Carga el cubo ejecutando la consulta en una transacción de solo
    /// lectura. En Firebird, las columnas BLOB de texto se convierten a
    /// VARCHAR cuando es posible.
    /// </summary>
    public static async Task<CuboDatos> CargarAsync(DbConnection connection,
        string sql, DateTime? desde, DateTime? hasta, int maxFilas,
        CuboProgreso? progreso, CancellationToken cancellationToken)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // The connection is only opened here, never closed, so the caller still owns it.
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(cancellationToken);

        if (connection is not FbConnection fb)
        {
            // Other providers get a plain transaction that a SET TRANSACTION READ ONLY statement
            // then configures before the read.
            await using DbTransaction readOnly = await connection
                .BeginTransactionAsync(cancellationToken);
            await using (DbCommand configure = connection.CreateCommand())
            {
                configure.Transaction = readOnly;
                configure.CommandText = "SET TRANSACTION READ ONLY";
                await configure.ExecuteNonQueryAsync(cancellationToken);
            }
            CuboDatos datos = await LeerAsync(connection, readOnly,
                CuboSql.Normalizar(sql), desde, hasta, maxFilas,
                progreso, sw, cancellationToken);
            // If LeerAsync throws, the commit is skipped and await using disposes the transaction
            // uncommitted.
            await readOnly.CommitAsync(cancellationToken);
            return datos;
        }

        // Firebird gets a read-only, read-committed transaction with record versions that waits on
        // locks.
        await using FbTransaction tx = await fb.BeginTransactionAsync(
            new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Read
                    | FbTransactionBehavior.Wait
                    | FbTransactionBehavior.ReadCommitted
                    | FbTransactionBehavior.RecVersion,
            },
            cancellationToken);

        string normalizado = CuboSql.Normalizar(sql);
        string? envuelto = await EnvolverBlobsAsync(
            fb, tx, normalizado, desde, hasta, cancellationToken);
        CuboDatos? resultado = null;
        if (envuelto is not null)
        {
            // On FbException, progress is reset because the failed attempt already reported rows.
            // resultado stays null, so the plain query runs next.
            try
            {
                resultado = await LeerAsync(fb, tx, envuelto,
                    desde, hasta, maxFilas, progreso, sw, cancellationToken);
            }
            catch (FbException)
            {
                // Respaldo: se lee la consulta sin convertir los BLOB.
                progreso?.Reiniciar();
            }
        }

        // Also the only read when the BLOB rewrite returned null.
        resultado ??= await LeerAsync(fb, tx, normalizado, desde,
            hasta, maxFilas, progreso, sw, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return resultado;
    }

    internal static DbCommand Comando(
        DbConnection conexion, DbTransaction? tx,
        string sql, DateTime? desde, DateTime? hasta)
    {
        DbCommand cmd = conexion.CreateCommand();
        cmd.Transaction = tx;
        // Ten-minute timeout, in seconds.
        cmd.CommandTimeout = 600;
        cmd.CommandText = LecturaComoFirebird.Sql(sql, conexion);
        // Bounds are passed as dates without time, and a missing bound becomes DBNull.
        CuboSql.AgregarFechas(cmd, sql, desde?.Date ?? (object?)DBNull.Value,
            hasta?.Date ?? (object?)DBNull.Value);
        return cmd;
    }

    private static async Task<string?> EnvolverBlobsAsync(
        FbConnection fb, FbTransaction tx, string sql,
        DateTime? desde, DateTime? hasta, CancellationToken ct)
    {
        try
        {
            await using var cmd = Comando(fb, tx, sql, desde, hasta);
            // SchemaOnly yields column names and types without fetching rows.
            await using var esquema = await cmd.ExecuteReaderAsync(
                CommandBehavior.SchemaOnly, ct);

            var cols = Enumerable.Range(0, esquema.FieldCount)
                .Select(i => (
                    Nombre: esquema.GetName(i),
                    Tipo: esquema.GetDataTypeName(i) ?? string.Empty))
                .ToList();
            int blobs = cols.Count(c => EsBlobTexto(c.Tipo));
            // Skips the rewrite when there is no text BLOB, when names repeat, or when a name
            // holds a double quote. The rewrite refers to each column by its quoted name, so such
            // names cannot be addressed safely.
            if (blobs == 0
                || cols.Select(c => c.Nombre).Distinct(StringComparer.Ordinal).Count()
                != cols.Count
                || cols.Any(c => c.Nombre.Contains('"')))
                return null;

            // Limita el ancho total de las columnas convertidas.
            int largo = Math.Min(8191, 30000 / blobs);
            // The width is split among BLOB columns: 3 BLOBs give 30000 / 3 = 10000, capped to
            // 8191; 5 give 6000. Other columns pass through unchanged.
            string cast = string.Join(", ", cols.Select(c => EsBlobTexto(c.Tipo)
                ? $"CAST(T_CUBO.\"{c.Nombre}\" AS VARCHAR({largo})) AS \"{c.Nombre}\""
                : "T_CUBO.\"" + c.Nombre + "\""));
            return $"SELECT {cast} FROM ({sql}) T_CUBO";
        }
        catch (FbException)
        {
            // Any Firebird error while probing leads to reading the unmodified query.
            return null;
        }
    }

    private static async Task<CuboDatos> LeerAsync(
        DbConnection conexion, DbTransaction? tx,
        string sql, DateTime? desde, DateTime? hasta, int maxFilas,
        CuboProgreso? progreso, Stopwatch sw, CancellationToken ct)
    {
        bool postgres = LecturaComoFirebird.EsPostgres(conexion);
        await using DbCommand cmd = Comando(conexion, tx, sql, desde, hasta);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(ct);

        int n = reader.FieldCount;
        var builders = new CuboColumnaBuilder[n];
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < n; i++)
        {
            string nombre = LecturaComoFirebird
                .Columna(reader.GetName(i).Trim(), postgres, cmd.CommandText);
            // Duplicate names, compared case-insensitively, get the column's 1-based position
            // appended. For example, a second "Total" at index 3 becomes "Total_4".
            if (!usados.Add(nombre))
                nombre = $"{nombre}_{i + 1}";
            builders[i] = CuboColumnaBuilder.Para(nombre,
                LecturaComoFirebird.Tipo(reader.GetFieldType(i), postgres));
        }

        int filas = 0;
        while (await reader.ReadAsync(ct))
        {
            // The check runs before a row is added, so exactly maxFilas rows are accepted and the
            // exception fires only when one more row exists.
            if (filas >= maxFilas)
                throw new CuboDemasiadoGrandeException(maxFilas);
            for (int i = 0; i < n; i++)
                builders[i].Agregar(reader.IsDBNull(i) ? null
                    : LecturaComoFirebird.Valor(reader.GetValue(i), postgres));
            filas++;

            // Reporta el progreso cada 1024 filas
            if ((filas & 1023) == 0)
                progreso?.Filas(filas);
        }
        // A final report gives the exact count, which is usually not a multiple of 1024.
        progreso?.Filas(filas);
        // Stopping the shared stopwatch fixes MsCarga for the whole load, including earlier failed
        // attempts.
        sw.Stop();
        return new CuboDatos(
            [.. builders.Select(b => b.Construir())], filas, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Text BLOBs are recognized by the type name starting with BLOB and containing SUB_TYPE 1.
    /// </summary>
    internal static bool EsBlobTexto(string tipo) =>
        tipo.StartsWith("BLOB", StringComparison.OrdinalIgnoreCase)
        && tipo.Contains("SUB_TYPE 1", StringComparison.OrdinalIgnoreCase);
}
