using System.Collections.Concurrent;
using System.Data.Common;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using SabioAPI.Configuration;
using QuataTia.DTOs.Consola;

namespace SabioAPI.Services.Consola;

/// <summary>
/// Transacción SQL manual de la Consola: UNA conexión y UNA FbTransaction abiertas por
/// id, con las sentencias apiladas hasta que el usuario confirme (COMMIT) o
/// deshaga (ROLLBACK). La transacción vive AQUÍ, entre peticiones.
///
/// WAIT explícito con tiempo acotado (WaitTimeout) para fallar en segundos con el error
/// del motor en vez de quedar colgado esperando un lock.
///
/// Las transacciones sin uso durante más de TransactionIdleMinutes se deshacen solas
/// (barrido periódico) y su id queda marcado para informarlo.
///
/// El estado va en memoria de este proceso: con varias réplicas detrás del balanceo, las
/// siguientes peticiones del mismo usuario pueden caer en otra réplica (que responde "no hay
/// transacción abierta"). Desplegado con réplicas, hace falta afinidad de sesión.
/// </summary>
public sealed class ConsoleTransactionRegistry : IDisposable
{
    public const string MsgDeshechaPorInactividad =
        "La transacción manual se deshizo por inactividad: lo que no habías confirmado se perdió. Volvé a ejecutarlo.";

    private readonly ConcurrentDictionary<Guid, Sesion> _sesiones = new();
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _barridas = new();
    private readonly TimeSpan _inactividad;
    private readonly Timer _barrido;
    private bool _disposed;

    public ConsoleTransactionRegistry(IOptions<ConsolaSqlOptions> options)
    {
        // Clamped to at least one minute, so a zero or negative setting cannot roll back
        // transactions on every sweep.
        _inactividad = TimeSpan.FromMinutes(Math.Max(1, options.Value.TransactionIdleMinutes));
        // The callback discards the task: exceptions inside BarrerAsync are not observed here, and
        // a slow sweep can overlap the next tick.
        _barrido = new Timer(
            _ => _ = BarrerAsync(),
            null,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Devuelve la transacción abierta con ESTE id, o abre una nueva con esta conexión.
    /// Validar que sea del mismo alias y de quien pide evita mezclar conexiones.
    /// </summary>
    public async Task<Sesion> ObtenerOAbrirAsync(
        Guid id, string alias, string dueno, string connectionString, int esperaLockSeg, CancellationToken ct)
    {
        // Ids rolled back by the sweep stay marked for up to 12 hours, so reusing one throws
        // instead of silently opening a fresh, empty transaction.
        if (_barridas.ContainsKey(id))
        {
            throw new InvalidOperationException(MsgDeshechaPorInactividad);
        }

        if (_sesiones.TryGetValue(id, out var existente))
        {
            Validar(existente, alias, dueno);
            return existente;
        }

        var conn = new FbConnection(connectionString);
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);

            // ReadCommitted with RecVersion and a bounded Wait: a locked row fails after
            // WaitTimeout with the engine's error instead of hanging. Zero or negative seconds
            // become one.
            var tx = await conn.BeginTransactionAsync(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.ReadCommitted
                                    | FbTransactionBehavior.RecVersion
                                    | FbTransactionBehavior.Wait,
                WaitTimeout = TimeSpan.FromSeconds(Math.Max(1, esperaLockSeg)),
            }, ct).ConfigureAwait(false);

            var sesion = new Sesion
            {
                Id = id,
                Alias = alias,
                Dueno = dueno,
                Conexion = conn,
                Transaccion = tx,
                Inicio = DateTimeOffset.UtcNow,
                UltimoUso = DateTimeOffset.UtcNow,
            };

            // TryAdd decides which of two concurrent opens for the same id wins; the loser must
            // roll back and dispose its own connection so it never leaks.
            if (!_sesiones.TryAdd(id, sesion))
            {
                // Otra petición llegó a la vez con el mismo id:
                // cerrar la recién abierta y usar la que quedó registrada.
                await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                await conn.DisposeAsync().ConfigureAwait(false);

                // The winner is validated too: a concurrent request from another user or alias
                // must not get it just because it lost the race.
                var ganadora = _sesiones[id];
                Validar(ganadora, alias, dueno);
                return ganadora;
            }

            return sesion;
        }
        catch
        {
            // Any failure in opening or beginning disposes the connection before rethrowing;
            // nothing is registered in that case.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Compares by reference, not only by id: the same id could have been removed and registered
    /// again with a different session.
    /// </summary>
    public bool SigueAbierta(Sesion s) => _sesiones.TryGetValue(s.Id, out var actual) && ReferenceEquals(actual, s);

    /// <summary>
    /// Estado de la transacción manual de este id para quien pregunta. Si no hay ninguna
    /// abierta, el mensaje indica si se deshizo por inactividad.
    /// </summary>
    public SqlTransactionStatusDTO Estado(Guid id, string dueno)
    {
        if (!_sesiones.TryGetValue(id, out var s) || !string.Equals(s.Dueno, dueno, StringComparison.OrdinalIgnoreCase))
        {
            return new SqlTransactionStatusDTO
            {
                Open = false,
                Message = _barridas.ContainsKey(id) ? MsgDeshechaPorInactividad : null,
            };
        }

        return new SqlTransactionStatusDTO
        {
            Open = true,
            Alias = s.Alias,
            PendingStatements = s.Pendientes,
            StartedUtc = s.Inicio,
        };
    }

    /// <summary>
    /// COMMIT o ROLLBACK de la transacción del usuario. Cierra la conexión y deja la consola
    /// libre. Si el motor rechaza la operación, la transacción sigue abierta.
    /// </summary>
    /// <returns>
    /// El DTO de estado, el alias de la transacción (null si no había ninguna) y si debe
    /// invalidarse también la caché de tablas (COMMIT de una transacción con DDL).
    /// </returns>
    public async Task<(SqlTransactionStatusDTO Estado, string? AliasInvalidado, bool InvalidarCacheTablas)> CerrarAsync(
        Guid id, string dueno, bool confirmar)
    {
        if (!_sesiones.TryGetValue(id, out var s) || !string.Equals(s.Dueno, dueno, StringComparison.OrdinalIgnoreCase))
        {
            var barrida = _barridas.ContainsKey(id);
            return (
                new SqlTransactionStatusDTO
                {
                    Success = !confirmar && !barrida,
                    Open = false,
                    Message = barrida ? MsgDeshechaPorInactividad : "No hay una transacción abierta.",
                },
                null,
                false);
        }

        // Waits for any execution running on the same connection, so commit or rollback never
        // overlaps a statement.
        await s.Lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Dos clics o una pestaña recuperada: el barrido pudo cerrarla entre medio.
            if (!SigueAbierta(s))
            {
                return (
                    new SqlTransactionStatusDTO { Success = !confirmar, Open = false, Message = "La transacción ya estaba cerrada." },
                    null,
                    false);
            }

            // Captured before closing so the message and log report the count that was confirmed
            // or discarded.
            var pendientes = s.Pendientes;

            try
            {
                if (confirmar)
                {
                    await s.Transaccion.CommitAsync().ConfigureAwait(false);
                }
                else
                {
                    await s.Transaccion.RollbackAsync().ConfigureAwait(false);
                }
            }
            catch (FbException fb)
            {
                // La sesión queda abierta (nada se confirmó aún) para que el usuario
                // reintente o aborte del todo.
                return (
                    new SqlTransactionStatusDTO
                    {
                        Success = false,
                        Open = true,
                        Alias = s.Alias,
                        PendingStatements = pendientes,
                        Message = $"No se pudo {(confirmar ? "confirmar" : "deshacer")}: {fb.Message}",
                    },
                    s.Alias,
                    false);
            }

            // Removed only after the engine accepted the operation; on FbException the session
            // stays registered and can be retried.
            _sesiones.TryRemove(id, out _);
            await CerrarConexionAsync(s).ConfigureAwait(false);

            MyLogger.logger.Warning(
                "Consola SQL {Dueno}@{Alias}: transacción manual {Accion} ({Pendientes} sentencias)",
                dueno, s.Alias, confirmar ? "confirmada" : "deshecha", pendientes);

            return (
                new SqlTransactionStatusDTO
                {
                    Success = true,
                    Open = false,
                    Alias = s.Alias,
                    PendingStatements = 0,
                    Message = confirmar
                        ? $"Commit: {pendientes} sentencia(s) confirmadas."
                        : $"Rollback: {pendientes} sentencia(s) deshechas.",
                },
                s.Alias,
                s.HuboDdl && confirmar);
        }
        finally
        {
            s.Lock.Release();
        }
    }

    // ---- Internos ----

    private static void Validar(Sesion s, string alias, string dueno)
    {
        if (!string.Equals(s.Dueno, dueno, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("La transacción pertenece a otro usuario.");
        }
        if (!string.Equals(s.Alias, alias, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"La transacción abierta es de '{s.Alias}'. Confirmala o deshacela antes de cambiar de conexión.");
        }
    }

    private async Task BarrerAsync()
    {
        if (_disposed)
        {
            return;
        }

        var ahora = DateTimeOffset.UtcNow;

        // Purgar las marcas de barrida viejas para que el diccionario no crezca.
        foreach (var mark in _barridas.ToArray())
        {
            // Idle marks are kept 12 hours, e.g. a mark set at 08:00 is purged on the first sweep
            // after 20:00.
            if (ahora - mark.Value > TimeSpan.FromHours(12))
            {
                _barridas.TryRemove(mark);
            }
        }

        var limite = ahora - _inactividad;
        foreach (var kv in _sesiones.ToArray())
        {
            var s = kv.Value;

            // Solo las inactivas y sin nada en vuelo sobre la conexión.
            if (s.UltimoUso >= limite || !await s.Lock.WaitAsync(0).ConfigureAwait(false))
            {
                continue;
            }

            try
            {
                // Removes only if the entry is still this same instance, so a session registered
                // again under the id is not touched.
                if (!_sesiones.TryRemove(new KeyValuePair<Guid, Sesion>(kv.Key, s)))
                {
                    continue;
                }

                // Marked before the rollback so that, even if it fails, later requests report the
                // idle rollback.
                _barridas[kv.Key] = ahora;

                try
                {
                    await s.Transaccion.RollbackAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex,
                        "Consola SQL: no se pudo deshacer la transacción inactiva de {Dueno}@{Alias}",
                        s.Dueno, s.Alias);
                }

                MyLogger.logger.Warning(
                    "Consola SQL {Dueno}@{Alias}: transacción manual deshecha por inactividad ({Pendientes} sentencias)",
                    s.Dueno, s.Alias, s.Pendientes);

                await CerrarConexionAsync(s).ConfigureAwait(false);
            }
            finally
            {
                s.Lock.Release();
            }
        }
    }

    private static async Task CerrarConexionAsync(Sesion s)
    {
        try
        {
            await s.Transaccion.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        try
        {
            await s.Conexion.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Synchronous shutdown: pending sessions are rolled back, not committed. Each step swallows
    /// its own error so one bad connection does not stop the rest.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _barrido.Dispose();

        foreach (var s in _sesiones.Values)
        {
            try
            {
                s.Transaccion.Rollback();
            }
            catch (Exception)
            {
            }
            try
            {
                s.Transaccion.Dispose();
            }
            catch (Exception)
            {
            }
            try
            {
                s.Conexion.Dispose();
            }
            catch (Exception)
            {
            }
        }

        _sesiones.Clear();
    }

    public sealed class Sesion
    {
        public Guid Id { get; init; }
        public string Alias { get; init; } = "";
        /// <summary>Usuario de la plataforma dueño de la transacción.</summary>
        public string Dueno { get; init; } = "";
        public FbConnection Conexion { get; init; } = null!;
        public FbTransaction Transaccion { get; init; } = null!;
        public DateTimeOffset Inicio { get; init; }
        public DateTimeOffset UltimoUso { get; set; }
        public int Pendientes { get; set; }

        /// <summary>
        /// La transacción ejecutó DDL: al confirmarla hay que invalidar también la caché de tablas.
        /// </summary>
        public bool HuboDdl { get; set; }

        /// <summary>Una ejecución a la vez sobre la conexión (FbConnection no la admite).</summary>
        public SemaphoreSlim Lock { get; } = new(1, 1);
    }
}
