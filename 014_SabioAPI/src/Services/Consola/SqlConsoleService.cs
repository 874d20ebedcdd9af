/*
 * Runs ad-hoc Firebird SQL, either one statement or a script, against a database chosen by alias,
 * and also offers cancellation, manual transaction status and close, catalog lookups and table
 * previews. EjecutarAsync validates the request, clamps the row and timeout limits, builds a
 * connection string and registers the execution id under the caller's owner key. It then sends the
 * statements either to a connection opened for this call (per-statement autocommit or dry run) or
 * to a manual transaction session reused across calls. Both paths classify each statement, reject
 * control statements and SET TERM, and run the rest through EjecutarSentenciaAsync with a
 * per-statement timeout. Each response gets its position and a preview, and the loop stops on
 * cancellation, timeout or, when asked, on error. Writes are logged, and committed DDL invalidates
 * the alias catalog.
 */
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Http;
using SabioAPI.Configuration;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services.Consola.Executors;
using SabioAPI.Services;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Consola;

/// <summary>
/// Consola SQL genérica: ejecución ad-hoc sobre cualquier alias.
/// Política de ejecución:
///  - SELECT (READ ONLY + CC que no escriben): autocommit y cierre — no deja
///    nada abierto ni trabado.
///  - Escrituras (INSERT/UPDATE/DELETE/UPDATE OR INSERT/MERGE/EXECUTE BLOCK/
///    CC que escriben): se ejecutan SIEMPRE dentro de una transacción, con
///    autocommit por defecto (un Commit interno al final de cada sentencia,
///    fuera del timeout/cancelación del usuario). Si el usuario pide
///    <see cref="SqlExecRequestDTO.DryRun"/>, se simula en vez de commitear.
///  - <see cref="SqlExecRequestDTO.TransactionSessionId"/> migra la sesión a
///    transacción manual (<see cref="ConsoleTransactionRegistry"/>): los
///    cambios se acumulan y se cierran con CerrarTransaccionAsync
///    (commit/rollback). El timeout no mata la transacción.
/// DDL dispara refresco del catálogo del alias al cerrar; la conexión aislada
/// y la transacción manual fuerzan pooling desactivado; cada escritura se
/// audita en el log (usuario, alias, SQL, filas afectadas, duración).
/// </summary>
public sealed class SqlConsoleService : ServiceErrorBase, ISqlConsoleService
{
    /// <summary>
    /// Maximum length of the whitespace-collapsed SQL kept in SqlPreview. Longer text is cut to 160
    /// characters plus an ellipsis.
    /// </summary>
    private const int MaxPreview = 160;

    private readonly IHttpContextAccessor _httpCtx;
    private readonly IConfiguracionEmpresasService _aliasService;
    private readonly IConnectionPoolConfiguration _poolConfig;
    /// <summary>
    /// Supplies the defaults and hard caps for rows, timeout and script length. It is read once
    /// here, so option changes made later are not seen by this instance.
    /// </summary>
    private readonly ConsolaSqlOptions _opts;
    /// <summary>
    /// Holds a cancellation source per running execution id. EjecutarAsync registers it and
    /// releases it in its finally, and Cancelar looks it up.
    /// </summary>
    private readonly ExecutionRegistry _registry;
    /// <summary>
    /// Manual transaction sessions keyed by session id, reused across calls until
    /// CerrarTransaccionAsync closes them.
    /// </summary>
    private readonly ConsoleTransactionRegistry _transacciones;
    private readonly FirebirdSqlConsoleExecutor _firebirdExecutor;
    /// <summary>
    /// Cached catalog per alias. It is invalidated after committed DDL and on an explicit refresh.
    /// </summary>
    private readonly ISqlCatalogService _catalogService;

    public SqlConsoleService(
        IHttpContextAccessor httpContextAccessor,
        IConfiguracionEmpresasService configService,
        IConnectionPoolConfiguration poolConfig,
        Microsoft.Extensions.Options.IOptions<ConsolaSqlOptions> options,
        ExecutionRegistry executionRegistry,
        ConsoleTransactionRegistry transacciones,
        FirebirdSqlConsoleExecutor firebirdExecutor,
        ISqlCatalogService catalogService)
    {
        _httpCtx = httpContextAccessor;
        _aliasService = configService;
        _poolConfig = poolConfig;
        _opts = options.Value;
        _registry = executionRegistry;
        _transacciones = transacciones;
        _firebirdExecutor = firebirdExecutor;
        _catalogService = catalogService;
    }

    /// <summary>
    /// Falls back to "?" when there is no HTTP context or no user. It is used in audit lines and in
    /// the owner key.
    /// </summary>
    private string Usuario => _httpCtx.HttpContext?.User.GetUser() ?? "?";
    /// <summary>
    /// Owner key passed on every register, cancel, status and close call. For example, alias "E1"
    /// and user "u1" give "E1|u1", and with no HTTP context it is "|?".
    /// </summary>
    private string Dueno => (_httpCtx.HttpContext?.User.GetAlias() ?? "") + "|" + Usuario;

    /// <summary>
    /// Returns the statement's own response for a single statement, or an aggregate whose Results
    /// holds one response per statement for a script. Validation failures return before anything is
    /// registered or opened.
    /// </summary>
    public async Task<SqlExecResponseDTO> EjecutarAsync(
        SqlExecRequestDTO request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Alias))
            return Fail(CreateParameterError("Alias requerido."));
        if (request.Engine == SqlConsoleEngine.PostgreSQL)
            return Fail(CreateParameterError("Motor PostgreSQL no implementado."));

        // A non-empty Statements list means script mode, and its blank entries are dropped.
        // Otherwise Sql is wrapped as one statement, with null becoming an empty string.
        var esScript = request.Statements is { Count: > 0 };
        var sentencias = esScript
            ? request.Statements!.Where(s => !string.IsNullOrWhiteSpace(s.Sql)).ToList()
            : new List<SqlStatementDTO> { new() { Sql = request.Sql ?? "" } };
        // Count is zero when every script entry was blank. The All check catches a single
        // statement whose Sql is blank.
        if (sentencias.Count == 0 || sentencias.All(s => string.IsNullOrWhiteSpace(s.Sql)))
            return Fail(CreateParameterError("SQL requerido."));
        // The cap is checked after blanks are removed, so blank entries do not count toward it.
        if (sentencias.Count > _opts.MaxScriptStatements)
            return Fail(CreateParameterError(
                $"El script tiene {sentencias.Count} sentencias; el máximo es {_opts.MaxScriptStatements}."));
        // A dry run opens its own transaction on a per-call connection, which the manual-session
        // path never uses, so the combination is rejected up front.
        if (request.TransactionSessionId.HasValue && request.DryRun)
            return Fail(CreateParameterError(
                "La simulación no se combina con una transacción manual abierta."));

        var alias = request.Alias.Trim();
        // A client-supplied id lets the caller cancel with an id it already knows; otherwise a new
        // GUID is used.
        var executionId = request.ExecutionId ?? Guid.NewGuid();
        // Both limits are clamped after defaults apply. For example, MaxRows 0 becomes 1, and a
        // request for 999999 rows with AbsoluteMaxRows 10000 becomes 10000.
        var ctx = new Contexto(
            Alias: alias,
            MaxRows: Math.Clamp(request.MaxRows ?? _opts.DefaultMaxRows, 1, _opts.AbsoluteMaxRows),
            TimeoutSec: Math.Clamp(request.CommandTimeoutSec ?? _opts.DefaultTimeoutSec, 1, _opts.AbsoluteMaxTimeoutSec),
            Request: request,
            Token: cancellationToken,
            Blobs: new PresupuestoBlobs());
        string cs;
        try
        {
            // An unknown alias throws here and is reported as a "Conexión" error. This happens
            // before registration, so nothing has to be released.
            cs = BuildConnectionString(alias, request.IsolatedConnection);
        }
        catch (Exception ex)
        {
            return Fail(new ErrorModelDTO { ErrorTitle = "Conexión", Detail = ex.Message });
        }

        // Lets Cancelar stop this execution. Release runs in the finally below, before this source
        // is disposed at method exit.
        using var regCts = new CancellationTokenSource();
        // Registration fails when the id is already registered, and nothing runs in that case.
        if (!_registry.Register(executionId, regCts, Dueno))
            return Fail(CreateParameterError("Ya hay una ejecución con ese identificador."));
        try
        {
            var reqAbort = _httpCtx.HttpContext?.RequestAborted ?? CancellationToken.None;
            // Statements stop when Cancelar fires, when the client disconnects or when the
            // caller's token fires. ctx is a record, so it is copied with the linked token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(regCts.Token, reqAbort, cancellationToken);
            ctx = ctx with { Token = linked.Token };

            List<SqlExecResponseDTO> resultados;
            if (request.TransactionSessionId is { } sessionId)
            {
                resultados = await EjecutarEnTransaccionManualAsync(sessionId, cs, sentencias, ctx)
                    .ConfigureAwait(false);
            }
            else
            {
                resultados = await EjecutarConConexionPropiaAsync(cs, sentencias, ctx)
                    .ConfigureAwait(false);
            }
            // Every per-statement response carries the execution id, including those nested in a
            // script result.
            foreach (var r in resultados)
                r.ExecutionId = executionId;

            // Both execution paths add a response before they can stop, so index 0 always exists
            // when no exception escaped.
            if (!esScript) return resultados[0];
            // The script succeeds only if no statement failed, and it reports the first failure's
            // error. RowsAffected sums only positive counts, so 3, -1 and 2 give 5. The
            // transaction fields come from the last response.
            var primerError = resultados.FirstOrDefault(r => !r.Success);
            return new SqlExecResponseDTO
            {
                Success = primerError is null,
                Error = primerError?.Error,
                ExecutionId = executionId,
                StatementKind = "script",
                Results = resultados,
                DurationMs = resultados.Sum(r => r.DurationMs),
                RowsAffected = resultados.Where(r => r.RowsAffected > 0).Sum(r => r.RowsAffected),
                Cancelled = resultados.Any(r => r.Cancelled),
                HitTimeout = resultados.Any(r => r.HitTimeout),
                DryRun = request.DryRun,
                TransactionOpen = resultados.LastOrDefault()?.TransactionOpen ?? false,
                TransactionPendingStatements = resultados.LastOrDefault()?.TransactionPendingStatements ?? 0
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation that escapes a statement, for example while opening the connection or
            // waiting on the session lock, is reported as a successful, cancelled response with no
            // error.
            return new SqlExecResponseDTO { Success = true, ExecutionId = executionId, Cancelled = true };
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or FbException)
        {
            // These exceptions are expected outcomes, such as a session closed while waiting or a
            // rejected statement, so they are not logged. InvalidOperationException is titled
            // "Transacción".
            return Fail(new ErrorModelDTO
            {
                ErrorTitle = ex is InvalidOperationException ? "Transacción" : "Error SQL",
                Detail = ex.Message
            });
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the alias before it is returned as an SQL error.
            MyLogger.logger.Error(ex, "Consola SQL {Alias}", alias);
            return Fail(new ErrorModelDTO { ErrorTitle = "Error SQL", Detail = ex.Message });
        }
        finally
        {
            // Runs on every exit path, so the id can be registered again afterwards.
            _registry.Release(executionId, regCts);
        }
    }

    /// <summary>
    /// Modo autocommit: una conexión propia para toda la ejecución. SELECT
    /// read-only por cada sentencia; las escrituras van en su propia
    /// transacción y se commitean al final (salvo DryRun, que termina en
    /// Rollback).
    /// </summary>
    private async Task<List<SqlExecResponseDTO>> EjecutarConConexionPropiaAsync(
        string cs, List<SqlStatementDTO> sentencias, Contexto ctx)
    {
        var resultados = new List<SqlExecResponseDTO>();
        // One connection serves every statement of the call, and the server-side timeout is set
        // once for it.
        await using var conn = new FbConnection(cs);
        await conn.OpenAsync(ctx.Token).ConfigureAwait(false);
        await FijarTimeoutServidorAsync(conn, ctx.TimeoutSec).ConfigureAwait(false);

        // Non-null only in dry-run mode. Every statement then shares it, and the finally block
        // rolls it back.
        FbTransaction? txSimulacion = null;
        // Set only after a committed DDL, so DDL run in a dry run never invalidates the catalog.
        var huboDdl = false;
        try
        {
            if (ctx.Request.DryRun)
                txSimulacion = await AbrirEscrituraAsync(conn, ctx.TimeoutSec, ctx.Token).ConfigureAwait(false);

            for (var i = 0; i < sentencias.Count; i++)
            {
                var st = sentencias[i];
                var tipo = SqlSentencia.Clasificar(st.Sql);
                var rechazo = ValidarTipo(tipo);
                SqlExecResponseDTO r;
                if (rechazo is not null)
                {
                    r = Fail(rechazo);
                }
                else if (BasesDemo.EsDemo(conn.Database) && BasesDemo.SqlTocaCae(st.Sql))
                {
                    r = Fail(new ErrorModelDTO
                    {
                        ErrorTitle = "Base de demo",
                        Detail = "Esta es una base de demo del Playground: factura electrónico sólo contra la "
                                 + "homologación de ARCA, con el certificado de prueba de Sabio. No se le carga "
                                 + "un certificado propio ni se prende CAEA en un talonario."
                    });
                }
                else if (txSimulacion is not null)
                {
                    // Simulación: se ejecuta en la transacción abierta y se deshace al final.
                    r = await EjecutarSentenciaAsync(conn, txSimulacion, st, tipo, ctx).ConfigureAwait(false);
                }
                else
                {
                    // ExplainOnly forces a read-only transaction even for writes. Read-only
                    // transactions reach the rollback branch, so nothing is committed.
                    var soloLectura = tipo == SqlSentenciaTipo.Select || ctx.Request.ExplainOnly;
                    FbTransaction tx = soloLectura
                        ? await conn.BeginTransactionAsync(new FbTransactionOptions
                        {
                            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion
                        }, ctx.Token).ConfigureAwait(false)
                        : await AbrirEscrituraAsync(conn, ctx.TimeoutSec, ctx.Token).ConfigureAwait(false);
                    try
                    {
                        r = await EjecutarSentenciaAsync(conn, tx, st, tipo, ctx).ConfigureAwait(false);
                        // The retry applies only to a statement that ran read-only as a Select and
                        // failed with the read-only error. Explain-only runs never retry.
                        if (soloLectura && !ctx.Request.ExplainOnly && EsEscrituraEnLectura(r))
                        {
                            // Un SELECT que escribe: deshacé y
                            // reintentá en una transacción de escritura con autocommit.
                            await RollbackSeguroAsync(tx).ConfigureAwait(false);
                            await using var tx2 = await AbrirEscrituraAsync(conn, ctx.TimeoutSec, ctx.Token).ConfigureAwait(false);
                            r = await EjecutarSentenciaAsync(conn, tx2, st, tipo, ctx).ConfigureAwait(false);
                            if (r.Success && !r.Cancelled && !r.HitTimeout)
                            {
                                await tx2.CommitAsync(CancellationToken.None).ConfigureAwait(false);
                                // Audited as Exec because Auditar skips Select, so the write would
                                // otherwise leave no log line.
                                Auditar(ctx, st, SqlSentenciaTipo.Exec, r, "autocommit (select que escribe)");
                            }
                            else
                            {
                                await RollbackSeguroAsync(tx2).ConfigureAwait(false);
                            }
                        }
                        else if (r.Success && !r.Cancelled && !r.HitTimeout && !soloLectura)
                        {
                            await tx.CommitAsync(CancellationToken.None).ConfigureAwait(false);
                            huboDdl |= tipo == SqlSentenciaTipo.Ddl;
                            Auditar(ctx, st, tipo, r, "autocommit");
                        }
                        else
                        {
                            // Reached for every read-only statement and for any write that failed,
                            // was cancelled or timed out.
                            await RollbackSeguroAsync(tx).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Each per-statement transaction is disposed even when execution throws.
                        if (tx is not null) await tx.DisposeAsync();
                    }
                }

                Posicionar(r, st, i);
                // Marks the response as simulated whenever the shared dry-run transaction exists.
                r.DryRun = txSimulacion is not null;
                resultados.Add(r);
                // Stopping here skips the remaining statements, which then get no response.
                if (Frenar(r, ctx)) break;
            }
        }
        finally
        {
            if (txSimulacion is not null)
            {
                await RollbackSeguroAsync(txSimulacion).ConfigureAwait(false);
                await txSimulacion.DisposeAsync().ConfigureAwait(false);
            }
            // Si hubo DDL, el catálogo del alias quedó desactualizado.
            if (huboDdl)
                _catalogService.Invalidar(ctx.Alias);
        }

        return resultados;
    }

    /// <summary>
    /// Transacción manual: la sesión se reusa entre llamadas y sólo el
    /// Commit/Rollback de CerrarTransaccionAsync la cierra (o el Watchdog).
    /// </summary>
    private async Task<List<SqlExecResponseDTO>> EjecutarEnTransaccionManualAsync(
        Guid sessionId, string cs, List<SqlStatementDTO> sentencias, Contexto ctx)
    {
        // The connection string passed for the session has Pooling=false, so the connection
        // holding the open transaction is not taken from a pool.
        var sesion = await _transacciones.ObtenerOAbrirAsync(
            sessionId, ctx.Alias, Dueno, ForzarSinPooling(cs), ctx.TimeoutSec, ctx.Token).ConfigureAwait(false);
        var resultados = new List<SqlExecResponseDTO>();
        // Serializes calls on the same session. Waiting honors the linked token, and cancellation
        // while waiting surfaces in EjecutarAsync as a cancelled response.
        await sesion.Lock.WaitAsync(ctx.Token).ConfigureAwait(false);
        try
        {
            // Checked after the lock is acquired, because the session may have been closed while
            // this call waited. The exception maps to a "Transacción" error.
            if (!_transacciones.SigueAbierta(sesion))
                throw new InvalidOperationException("La transacción se cerró mientras esperabas: volvé a ejecutar.");
            // Set on every call, inside the session transaction, because each request may carry a
            // different timeout.
            await FijarTimeoutServidorAsync(sesion.Conexion, ctx.TimeoutSec, sesion.Transaccion)
                .ConfigureAwait(false);
            for (var i = 0; i < sentencias.Count; i++)
            {
                var st = sentencias[i];
                var tipo = SqlSentencia.Clasificar(st.Sql);
                var r = ValidarTipo(tipo) is { } rechazo
                    ? Fail(rechazo)
                    : await EjecutarSentenciaAsync(sesion.Conexion, sesion.Transaccion, st, tipo, ctx)
                        .ConfigureAwait(false);
                // Counts only clean, non-Select, non-explain statements. A script with INSERT,
                // SELECT and UPDATE that all succeed adds 2. Failed statements are not counted or
                // undone, and the transaction stays open.
                if (r.Success && tipo != SqlSentenciaTipo.Select && !ctx.Request.ExplainOnly &&
                    !r.Cancelled && !r.HitTimeout)
                {
                    sesion.Pendientes++;
                    sesion.HuboDdl |= tipo == SqlSentenciaTipo.Ddl;
                    Auditar(ctx, st, tipo, r, "transacción manual (sin confirmar)");
                }
                Posicionar(r, st, i);
                // Every response of this path reports the transaction as open, with the running
                // pending count.
                r.TransactionOpen = true;
                r.TransactionPendingStatements = sesion.Pendientes;
                resultados.Add(r);
                if (Frenar(r, ctx)) break;
            }
        }
        finally
        {
            // Medido desde el cierre: un script largo no se cuela por el watchdog.
            sesion.UltimoUso = DateTimeOffset.UtcNow;
            // Released in the finally so an exception cannot leave the session locked for later
            // calls.
            sesion.Lock.Release();
        }
        return resultados;
    }

    /// <summary>
    /// Una sentencia dentro de la transacción <paramref name="tx"/>: timeout y
    /// cancelación dan timeout/cancelled sin matar la transacción; una excepción
    /// propia del motor (FbException/InvalidOperation/Argument) es error de
    /// sentencia y deja la transacción en su sitio; lo demás se loguea y es error.
    /// </summary>
    private async Task<SqlExecResponseDTO> EjecutarSentenciaAsync(
        FbConnection conn, FbTransaction tx, SqlStatementDTO st,
        SqlSentenciaTipo tipo, Contexto ctx)
    {
        // El timeout cancela SÓLO la sentencia, nunca la transacción.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ctx.Token);
        // For example, TimeoutSec 30 cancels only this statement's token after 30 s. The
        // server-side timeout is 35 s.
        timeout.CancelAfter(TimeSpan.FromSeconds(ctx.TimeoutSec));
        // Only the executed text is normalized. The raw st.Sql is still used for the preview and
        // the audit line.
        var sql = SqlSentencia.NormalizarFinal(st.Sql);
        // ctx.Blobs is created once per EjecutarAsync call, so every statement of a script draws
        // on the same blob budget.
        var req = new SqlExecRequest
        {
            Sql = sql,
            Kind = tipo,
            MaxRows = ctx.MaxRows,
            CommandTimeoutSec = ctx.TimeoutSec,
            ExplainOnly = ctx.Request.ExplainOnly,
            Parameters = ctx.Request.Parameters,
            Blobs = ctx.Blobs
        };
        try
        {
            var r = await _firebirdExecutor.ExecuteAsync(conn, tx, req, timeout.Token).ConfigureAwait(false);
            var dto = Mapear(r);
            // The executor can report an interruption without throwing, and that case gets the
            // same marking as a thrown one.
            if (r.Interrupted)
                MarcarInterrupcion(dto, tipo, ctx);
            return dto;
        }
        catch (Exception ex) when (FirebirdSqlConsoleExecutor.EsInterrupcion(ex, timeout.Token))
        {
            // Starts as a success. MarcarInterrupcion turns it into a failure unless the statement
            // is a Select.
            var dto = new SqlExecResponseDTO { Success = true, StatementKind = SqlSentencia.Nombre(tipo) };
            MarcarInterrupcion(dto, tipo, ctx);
            return dto;
        }
        catch (Exception ex) when (ex is FbException or ArgumentException or InvalidOperationException)
        {
            // Engine and argument errors become statement errors, are not logged, and leave the
            // transaction usable.
            return Fail(new ErrorModelDTO { ErrorTitle = "Error SQL", Detail = ex.Message },
                tipo);
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with the alias but still returned as a per-statement
            // error.
            MyLogger.logger.Error(ex, "Consola SQL {Alias}: sentencia", ctx.Alias);
            return Fail(new ErrorModelDTO { ErrorTitle = "Error SQL", Detail = ex.Message },
                tipo);
        }
    }

    private static void MarcarInterrupcion(SqlExecResponseDTO dto, SqlSentenciaTipo tipo, Contexto ctx)
    {
        // ctx.Token is the linked caller token. If it fired, the cause is a cancel; if only the
        // statement token fired, it is a timeout.
        dto.Cancelled = ctx.Token.IsCancellationRequested;
        dto.HitTimeout = !dto.Cancelled;
        dto.HasMore = tipo == SqlSentenciaTipo.Select;
        // An interrupted Select stays successful, with HasMore set for its partial rows. Any other
        // kind becomes a failure saying it was not applied.
        if (tipo == SqlSentenciaTipo.Select) return;
        dto.Success = false;
        dto.Error = new ErrorModelDTO
        {
            ErrorTitle = "Error SQL",
            Detail = dto.Cancelled
                ? "Cancelada: la sentencia no se aplicó."
                : $"Se cortó por timeout ({ctx.TimeoutSec} s): la sentencia no se aplicó. Subí el timeout si hace falta."
        };
    }

    /// <summary>
    /// El SELECT abrió transacción de lectura, corrió un procedimiento que
    /// escribe y Firebird lo rechazó por ser read-only: es una escritura
    /// disfrazada, no un fallo — se deshace y se reintenta en una transacción
    /// de escritura.
    /// </summary>
    private static bool EsEscrituraEnLectura(SqlExecResponseDTO r) =>
        !r.Success && r.Error?.Detail?.Contains("read-only transaction", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Los controles de transacción (COMMIT/ROLLBACK/SET TRANSACTION) y SET
    /// TERM no se ejecutan en este flujo: la consola ya los maneja (Commit/
    /// Rollback manuales y el intérprete de scripts).
    /// </summary>
    private static ErrorModelDTO? ValidarTipo(SqlSentenciaTipo tipo) => tipo switch
    {
        SqlSentenciaTipo.Control => new ErrorModelDTO
        {
            ErrorTitle = "Error SQL",
            Detail = "COMMIT, ROLLBACK y SET TRANSACTION los maneja la consola: usá el modo de transacción manual y sus botones Commit / Rollback."
        },
        SqlSentenciaTipo.SetTerm => new ErrorModelDTO
        {
            ErrorTitle = "Error SQL",
            Detail = "SET TERM es una directiva de script, no SQL: ejecutá el texto con «Ejecutar script» (la consola lo interpreta)."
        },
        _ => null
    };

    /// <summary>
    /// The linked token is checked too, so a cancel that arrives after a statement finished still
    /// stops the script. Without StopOnError, failed statements are skipped past.
    /// </summary>
    private static bool Frenar(SqlExecResponseDTO r, Contexto ctx) =>
        r.Cancelled || r.HitTimeout || ctx.Token.IsCancellationRequested
        || (!r.Success && ctx.Request.StopOnError);

    /// <summary>
    /// Line and column are clamped to at least 1, so a single statement with no position reports
    /// 1:1.
    /// </summary>
    private static void Posicionar(SqlExecResponseDTO r, SqlStatementDTO st, int indice)
    {
        r.StatementIndex = indice;
        r.StatementStartLine = Math.Max(1, st.StartLine);
        r.StatementStartColumn = Math.Max(1, st.StartColumn);
        // Runs of whitespace collapse to one space. A 200-character result keeps its first 160
        // characters plus "…".
        var compacto = System.Text.RegularExpressions.Regex.Replace(st.Sql.Trim(), @"\s+", " ");
        r.SqlPreview = compacto.Length > MaxPreview ? compacto[..MaxPreview] + "…" : compacto;
    }

    /// <summary>
    /// Logs at Warning level and skips Select and explain-only runs. The SQL is cut to 1000
    /// characters plus an ellipsis.
    /// </summary>
    private void Auditar(Contexto ctx, SqlStatementDTO st, SqlSentenciaTipo tipo,
        SqlExecResponseDTO r, string modo)
    {
        if (ctx.Request.ExplainOnly || tipo == SqlSentenciaTipo.Select) return;
        var sql = st.Sql.Trim();
        if (sql.Length > 1000) sql = sql[..1000] + "…";
        MyLogger.logger.Warning(
            "Consola SQL {Usuario}@{Alias} [{Modo}] {Tipo}: {Filas} filas en {Ms} ms. {Sql}",
            Usuario, ctx.Alias, modo, SqlSentencia.Nombre(tipo), r.RowsAffected, r.DurationMs, sql);
    }

    /// <summary>
    /// STATEMENT TIMEOUT como red del lado servidor: mata la sentencia en
    /// curso incluso después de que el cliente se desconecta (cancelar no
    /// siempre cancela la query en el provider).
    /// </summary>
    private static async Task FijarTimeoutServidorAsync(FbConnection conn, int timeoutSec,
        FbTransaction? tx = null)
    {
        try
        {
            // Adds 5 s to the client timeout, so 30 gives SET STATEMENT TIMEOUT 35 SECOND and the
            // client-side cancel fires first.
            await using var cmd = new FbCommand($"SET STATEMENT TIMEOUT {timeoutSec + 5} SECOND", conn, tx);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (FbException)
        {
            // Provider viejo: el tope queda en los CommandTimeout de cliente.
        }
    }

    /// <summary>
    /// Transacción de escritura READ COMMITTED que espera los bloqueos hasta
    /// <paramref name="timeoutSec"/> segundos.
    /// </summary>
    private static async Task<FbTransaction> AbrirEscrituraAsync(
        FbConnection conn, int timeoutSec, CancellationToken ct) =>
        await conn.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait,
            WaitTimeout = TimeSpan.FromSeconds(timeoutSec)
        }, ct).ConfigureAwait(false);

    /// <summary>
    /// Uses CancellationToken.None so the rollback still runs after the user cancelled. Every
    /// exception is swallowed.
    /// </summary>
    private static async Task RollbackSeguroAsync(FbTransaction tx)
    {
        try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception)
        {
            // La transacción ya puede estar cerrada por el servidor.
        }
    }

    /// <summary>
    /// The owner key goes with the id, and the registry decides whether this caller may cancel.
    /// </summary>
    public bool Cancelar(Guid executionId) => _registry.TryCancel(executionId, Dueno);

    public SqlTransactionStatusDTO EstadoTransaccion(Guid sessionId)
        => _transacciones.Estado(sessionId, Dueno);

    public async Task<SqlTransactionStatusDTO> CerrarTransaccionAsync(Guid sessionId, bool confirmar)
    {
        // The catalog is invalidated only when the registry reports it and returns the session's
        // alias.
        var (estado, alias, invalidar) = await _transacciones.CerrarAsync(sessionId, Dueno, confirmar)
            .ConfigureAwait(false);
        if (invalidar && alias is not null)
            _catalogService.Invalidar(alias);
        return estado;
    }

    public Task<SqlCatalogDTO> ObtenerCatalogoAsync(string alias, bool refrescar, CancellationToken cancellationToken)
    {
        // A refresh drops the cached catalog, so the next read rebuilds it.
        if (refrescar) _catalogService.Invalidar(alias);
        return _catalogService.ObtenerCatalogoAsync(alias, cancellationToken);
    }

    public Task<IReadOnlyList<SqlColumnDTO>> ObtenerColumnasAsync(string alias, string objeto, CancellationToken cancellationToken)
        => _catalogService.ObtenerColumnasAsync(alias, objeto, cancellationToken);

    /// <summary>
    /// Vista previa de una tabla: SELECT FIRST N * FROM tabla vía
    /// <see cref="EjecutarAsync"/>. La tabla se valida antes de armar el SQL
    /// — el identificador va quoteado y sólo admite [A-Za-z][A-Za-z0-9_$]*.
    /// </summary>
    public async Task<SqlExecResponseDTO> PreviewTablaAsync(string alias, string tabla, int limit, CancellationToken cancellationToken)
    {
        // For example, table "clientes" with limit 50 runs SELECT FIRST 50 * FROM "CLIENTES".
        if (string.IsNullOrWhiteSpace(alias))
            return Fail(CreateParameterError("Alias requerido."));
        if (string.IsNullOrWhiteSpace(tabla) || !IdentificadorSimple.IsMatch(tabla.Trim()))
            return Fail(CreateParameterError("Nombre de tabla inválido."));
        // The limit is clamped the same way as MaxRows, so 0 becomes 1.
        var n = Math.Clamp(limit, 1, _opts.AbsoluteMaxRows);
        var nombre = tabla.Trim().ToUpperInvariant();
        // Goes through the full EjecutarAsync path: registration, a read-only transaction and the
        // default timeout.
        return await EjecutarAsync(new SqlExecRequestDTO
        {
            Alias = alias.Trim(),
            Sql = $"SELECT FIRST {n} * FROM \"{nombre}\"",
            MaxRows = n,
            CommandTimeoutSec = _opts.DefaultTimeoutSec,
            Engine = SqlConsoleEngine.Firebird
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Letters, digits, underscore and dollar only, starting with a letter. Quotes and spaces can
    /// therefore never reach the generated SQL.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IdentificadorSimple =
        new(@"^[A-Za-z][A-Za-z0-9_$]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// A missing alias throws InvalidOperationException. An isolated connection turns pooling off;
    /// otherwise fixed pool limits are applied.
    /// </summary>
    private string BuildConnectionString(string alias, bool isolated)
    {
        var aliasConfig = _aliasService.ObtenerConfigPorAlias(alias)
            ?? throw new InvalidOperationException($"No hay configuración para el alias '{alias}'.");
        var cs = _poolConfig.GenerarConnectionStringConPooling(
            aliasConfig.User, aliasConfig.Pass, aliasConfig.Database, aliasConfig.Server, aliasConfig.Port);
        return isolated ? ForzarSinPooling(cs) : PoolPropio(cs);
    }

    /// <summary>
    /// Overrides or appends MaxPoolSize=20 and MinPoolSize=0 on the generated string.
    /// </summary>
    private static string PoolPropio(string cs)
    {
        cs = PonerClave(cs, "MaxPoolSize", "20");
        return PonerClave(cs, "MinPoolSize", "0");
    }

    /// <summary>
    /// Replaces an existing key=value case-insensitively, or appends it. For example, "Server=x;"
    /// with MaxPoolSize becomes "Server=x;MaxPoolSize=20".
    /// </summary>
    private static string PonerClave(string cs, string clave, string valor)
    {
        var r = new System.Text.RegularExpressions.Regex(clave + @"\s*=\s*[^;]*",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return r.IsMatch(cs)
            ? r.Replace(cs, clave + "=" + valor)
            : cs.TrimEnd().TrimEnd(';') + ";" + clave + "=" + valor;
    }

    /// <summary>
    /// For example, "...;Pooling=true" becomes "...;Pooling=false", and a string with no Pooling
    /// key gets ";Pooling=false" appended.
    /// </summary>
    private static string ForzarSinPooling(string connectionString)
    {
        if (System.Text.RegularExpressions.Regex.IsMatch(
                connectionString, @"Pooling\s*=", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return System.Text.RegularExpressions.Regex.Replace(
                connectionString, @"Pooling\s*=\s*(true|false)", "Pooling=false",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        return connectionString.TrimEnd().TrimEnd(';') + ";Pooling=false";
    }

    /// <summary>
    /// StatementKind is filled only when the statement kind is known.
    /// </summary>
    private static SqlExecResponseDTO Fail(ErrorModelDTO err, SqlSentenciaTipo? tipo = null) => new()
    {
        Success = false,
        Error = err,
        StatementKind = tipo.HasValue ? SqlSentencia.Nombre(tipo.Value) : null
    };

    /// <summary>
    /// Per-call settings shared by every statement. It is a record so EjecutarAsync can swap in the
    /// linked token with `with`.
    /// </summary>
    private sealed record Contexto(
        string Alias,
        int MaxRows,
        int TimeoutSec,
        SqlExecRequestDTO Request,
        CancellationToken Token,
        PresupuestoBlobs Blobs);

    /// <summary>
    /// HasMore is true when either the row cap or the byte cap was hit. The blob tuple items map in
    /// order to token, row, column and byte length.
    /// </summary>
    private static SqlExecResponseDTO Mapear(SqlExecResult r) => new()
    {
        Success = true,
        StatementKind = SqlSentencia.Nombre(r.Kind),
        Columns = r.Columns.Select(c => new SqlColumnMetaDTO
        {
            Name = c.Name,
            ProviderTypeName = c.ProviderTypeName,
            ClrTypeName = c.ClrTypeName,
            IsBlob = c.IsBlob,
            IsTextBlob = c.IsTextBlob,
            IsNullable = c.IsNullable,
            BaseTable = c.BaseTable,
            BaseColumn = c.BaseColumn
        }).ToList(),
        Rows = r.Rows,
        RowsAffected = r.RowsAffected,
        DurationMs = r.DurationMs,
        HasMore = r.HitRowCap || r.HitByteCap,
        HitRowCap = r.HitRowCap,
        HitByteCap = r.HitByteCap,
        Warning = r.Warning,
        Plan = r.Plan,
        PlanWarnings = r.PlanWarnings,
        BlobTokens = r.BlobTokens
            .Select(b => new SqlBlobTokenDTO
            {
                Token = b.Item1,
                RowIndex = b.Item2,
                ColumnIndex = b.Item3,
                ByteLength = b.Item4
            })
            .ToList()
    };
}
