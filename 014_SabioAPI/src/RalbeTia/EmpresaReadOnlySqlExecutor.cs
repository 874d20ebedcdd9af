/*
 * Runs the assistant's SQL against the database of the company named by the principal's
 * AliasDatos, using Npgsql or Firebird as that company's configuration says. ExecuteAsync opens a
 * connection and gets a read-only transaction from SqlConsultaHelper. It then reads rows while
 * counting them and an approximate byte size, and it always rolls back. ProbeReadOnlyAsync sends
 * two writes that match no rows through the same kind of transaction. It passes only if the engine
 * rejects both with the read-only error that EsSoloLectura recognises.
 */
using System.Data.Common;
using System.Diagnostics;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Sql;
using SabioAPI.GlobalUsings;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Ejecutor de lectura del asistente sobre la base de la empresa del turno (<c>principal.AliasDatos</c>).
/// Cada consulta corre en una transacción de solo lectura a nivel motor (Firebird: Read; Postgres:
/// SET TRANSACTION READ ONLY) que siempre se deshace; las filas y los bytes se cortan al tope.
/// </summary>
public sealed class EmpresaReadOnlySqlExecutor : IReadOnlySqlExecutor
{
    // Postgres: read_only_sql_transaction. Firebird: isc_read_only_trans.
    private const string PgSoloLectura = "25006";
    private const int FbSoloLectura = 335544361;

    private readonly IConfiguracionEmpresasService _empresas;
    private readonly IConnectionPoolConfiguration _pool;

    public EmpresaReadOnlySqlExecutor(IConfiguracionEmpresasService empresas, IConnectionPoolConfiguration pool)
    {
        _empresas = empresas;
        _pool = pool;
    }

    /// <summary>Una empresa sirve para consultar si está configurada con servidor y base.</summary>
    public static bool TieneConexion(EmpresaConfig? config) =>
        config is not null
        && !string.IsNullOrWhiteSpace(config.Server)
        && !string.IsNullOrWhiteSpace(config.Database);

    /// <summary>
    /// Anything not flagged Postgres, an unknown company included, is reported as firebird.
    /// </summary>
    public string MotorDe(AgentPrincipal principal) =>
        Config(principal)?.EsPostgres == true ? "postgres" : "firebird";

    public async Task<SqlReadResult> ExecuteAsync(
        AgentPrincipal principal, string sql, SqlReadLimits limits, CancellationToken cancellationToken)
    {
        var reloj = Stopwatch.StartNew();
        var config = Config(principal);
        if (!TieneConexion(config))
            return new SqlReadResult { EngineError = $"La empresa '{principal.AliasDatos}' no está configurada en este servidor o no tiene conexión." };

        // The linked source adds the query timeout on top of the caller's token. A TimeoutSeconds
        // of 0 or less sets no timeout.
        using var tope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (limits.TimeoutSeconds > 0) tope.CancelAfter(TimeSpan.FromSeconds(limits.TimeoutSeconds));

        await using var conexion = Abrir(config!);
        DbTransaction? transaccion = null;
        try
        {
            await conexion.OpenAsync(tope.Token).ConfigureAwait(false);
            // Sin transacción de solo lectura no se ejecuta nada.
            transaccion = SqlConsultaHelper.AbrirLecturaSola(conexion);
            // A null transaction ends the call before any SQL reaches the engine.
            if (transaccion is null)
                return new SqlReadResult { EngineError = "No se pudo abrir la transacción de solo lectura.", DurationMs = reloj.ElapsedMilliseconds };

            await using var comando = conexion.CreateCommand();
            comando.Transaction = transaccion;
            comando.CommandText = sql;
            // Also set on the command, so the driver's own timeout matches the token's.
            if (limits.TimeoutSeconds > 0) comando.CommandTimeout = limits.TimeoutSeconds;

            await using var lector = await comando.ExecuteReaderAsync(tope.Token).ConfigureAwait(false);
            var columnas = Enumerable.Range(0, lector.FieldCount).Select(lector.GetName).ToList();
            var filas = new List<object?[]>();
            long bytes = 0;
            var truncado = false;
            while (await lector.ReadAsync(tope.Token).ConfigureAwait(false))
            {
                // The limit is checked before the next row's values are read, so a result of
                // exactly MaxRows rows is not marked truncated; only a further row sets truncado.
                if (limits.MaxRows > 0 && filas.Count >= limits.MaxRows) { truncado = true; break; }
                var fila = new object?[lector.FieldCount];
                for (var i = 0; i < fila.Length; i++)
                {
                    var valor = lector.IsDBNull(i) ? null : lector.GetValue(i);
                    fila[i] = valor;
                    // Bytes are approximate: binary values count their length, and everything else
                    // counts the length of its invariant-culture text, so 1234.5 counts 6.
                    bytes += valor switch { null => 0, byte[] b => b.Length, _ => Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture)?.Length ?? 0 };
                }
                // The row that pushes the total past MaxBytes is dropped. With MaxBytes 100 and
                // rows of 60 bytes, the second row reaches 120, so only one row is returned.
                if (limits.MaxBytes > 0 && bytes > limits.MaxBytes) { truncado = true; break; }
                filas.Add(fila);
            }

            return new SqlReadResult { Columns = columnas, Rows = filas, Truncated = truncado, DurationMs = reloj.ElapsedMilliseconds };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the linked token fired but the caller's did not, which means the
            // timeout. A caller cancellation propagates.
            return new SqlReadResult { EngineError = $"La consulta superó el límite de {limits.TimeoutSeconds} segundos.", DurationMs = reloj.ElapsedMilliseconds };
        }
        catch (DbException ex)
        {
            return new SqlReadResult { EngineError = ex.Message, DurationMs = reloj.ElapsedMilliseconds };
        }
        finally
        {
            if (transaccion is not null)
            {
                // CancellationToken.None lets the rollback run even after a timeout. A failed
                // rollback is ignored, and nothing is ever committed.
                try { await transaccion.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch (DbException) { }
                await transaccion.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Dos escrituras que no tocan filas (un borrado y una asignación) por el mismo camino que las
    /// lecturas: las dos tienen que rebotar con el error de solo lectura del motor.
    /// </summary>
    public async Task<ReadOnlyProbeResult> ProbeReadOnlyAsync(AgentPrincipal principal, CancellationToken cancellationToken)
    {
        var config = Config(principal);
        if (!TieneConexion(config))
            return new ReadOnlyProbeResult(false, $"La empresa '{principal.AliasDatos}' no tiene conexión.");

        // Both statements have WHERE 1 = 0, so even an accepted write would change no row.
        string[] escrituras =
        [
            "DELETE FROM COMPROBANTES WHERE 1 = 0",
            "UPDATE COMPROBANTES SET CODIGO = CODIGO WHERE 1 = 0",
        ];
        await using var conexion = Abrir(config!);
        try
        {
            await conexion.OpenAsync(cancellationToken).ConfigureAwait(false);
            foreach (var escritura in escrituras)
            {
                // Each write gets its own transaction, which is rolled back in the finally
                // whatever the outcome.
                await using var transaccion = SqlConsultaHelper.AbrirLecturaSola(conexion);
                if (transaccion is null)
                    return new ReadOnlyProbeResult(false, "No se pudo abrir la transacción de solo lectura.");
                try
                {
                    await using var comando = conexion.CreateCommand();
                    comando.Transaction = transaccion;
                    comando.CommandText = escritura;
                    await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // Reaching this line means the engine accepted a write, which fails the probe
                    // at once.
                    return new ReadOnlyProbeResult(false, $"La identidad de lectura pudo ejecutar: {escritura}");
                }
                catch (DbException ex) when (EsSoloLectura(ex))
                {
                    // Rebotó como debe.
                }
                catch (DbException ex)
                {
                    // Any other database error fails the probe, because it does not show that the
                    // transaction is read-only.
                    return new ReadOnlyProbeResult(false, $"La prueba de solo lectura falló por otra causa: {ex.Message}");
                }
                finally
                {
                    try { await transaccion.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch (DbException) { }
                }
            }
            return new ReadOnlyProbeResult(true, "El borrado y la asignación rebotaron: la transacción es de solo lectura.");
        }
        catch (DbException ex)
        {
            return new ReadOnlyProbeResult(false, $"No se pudo conectar para la prueba de solo lectura: {ex.Message}");
        }
    }

    /// <summary>
    /// A Firebird error matches either by its top code or by any code in its error collection.
    /// </summary>
    private static bool EsSoloLectura(DbException ex) => ex switch
    {
        PostgresException pg => pg.SqlState == PgSoloLectura,
        FbException fb => fb.ErrorCode == FbSoloLectura || fb.Errors.Any(e => e.Number == FbSoloLectura),
        _ => false,
    };

    private EmpresaConfig? Config(AgentPrincipal principal) =>
        string.IsNullOrWhiteSpace(principal.AliasDatos) ? null : _empresas.ObtenerConfigPorAlias(principal.AliasDatos);

    /// <summary>
    /// Firebird connections use the pooled connection string built from the company's own
    /// credentials and server.
    /// </summary>
    private DbConnection Abrir(EmpresaConfig config) => config.EsPostgres
        ? new NpgsqlConnection(_pool.GenerarConnectionStringPostgres(config))
        : new FbConnection(_pool.GenerarConnectionStringConPooling(config.User, config.Pass, config.Database, config.Server, config.Port));
}
