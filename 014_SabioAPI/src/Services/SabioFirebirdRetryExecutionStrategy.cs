using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.EntityFrameworkCore.Firebird.Infrastructure;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SabioAPI.Services
{
    /// <summary>
    /// Reintenta cuando la conexión se corta en vuelo.
    /// En <c>OnRetry</c> se vacía el pool (Firebird o Npgsql) antes de reintentar para forzar una conexión nueva,
    /// así el reintento no vuelve a tropezar con el mismo socket muerto.
    /// </summary>
    public sealed class SabioFirebirdRetryExecutionStrategy : ExecutionStrategy
    {
        public SabioFirebirdRetryExecutionStrategy(
            ExecutionStrategyDependencies dependencies,
            int maxRetryCount,
            TimeSpan maxRetryDelay)
            : base(dependencies, maxRetryCount, maxRetryDelay)
        {
        }

        /// <summary>
        /// Only connection failures are retried; server errors such as constraint violations fail
        /// immediately.
        /// </summary>
        protected override bool ShouldRetryOn(Exception exception)
            => IsTransientConnectionFailure(exception);

        protected override void OnRetry()
        {
            // Vacía el pool para que el reintento no tome la conexión muerta
            try
            {
                // Clearing the pool forces the next attempt to open a new socket instead of
                // reusing the dead one.
                DbConnection dbConn = Dependencies.CurrentContext.Context.Database.GetDbConnection();
                if (dbConn is FbConnection fb)
                    FbConnection.ClearPool(fb);
                else if (dbConn is NpgsqlConnection npg)
                    NpgsqlConnection.ClearPool(npg);
                MyLogger.logger.Warning("Base: conexión cortada; se vació el pool y se reintenta con una conexión nueva");
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "Base: no se pudo vaciar el pool antes de reintentar");
            }

            // Runs after the pool is cleared so the base retry logic proceeds normally.
            base.OnRetry();
        }

        /// <summary>
        /// Falla transitoria de conexión: socket cortado, error de transporte, corte de conexión de Firebird
        /// o <c>NpgsqlException</c> transitoria. Las <c>PostgresException</c> (errores reales del servidor) no se reintentan.
        /// </summary>
        public static bool IsTransientConnectionFailure(Exception? ex)
        {
            // Recorre toda la cadena de InnerException
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is SocketException)
                    return true;

                if (cur is IOException io && io.InnerException is SocketException)
                    return true;

                // IOException de transporte sin el SocketException interno
                if (cur is IOException ioTransportar)
                {
                    var mensaje = ioTransportar.Message ?? string.Empty;
                    // Matching is on message text, which depends on the language of the driver's
                    // messages.
                    if (mensaje.Contains("transport", StringComparison.OrdinalIgnoreCase) || mensaje.Contains("pipe", StringComparison.OrdinalIgnoreCase) || mensaje.Contains("Unable to write", StringComparison.OrdinalIgnoreCase) || mensaje.Contains("Unable to read", StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                // PostgresException derives from NpgsqlException but reports a real server error,
                // so it is excluded even when marked transient.
                if (cur is NpgsqlException npg && npg.IsTransient && npg is not PostgresException)
                    return true;

                if (cur is FbException fb)
                {
                    var mensaje = fb.Message ?? string.Empty;
                    if (mensaje.Contains("Error writing data to the connection", StringComparison.OrdinalIgnoreCase)
                        || mensaje.Contains("Error reading data from the connection", StringComparison.OrdinalIgnoreCase)
                        || mensaje.Contains("connection shutdown", StringComparison.OrdinalIgnoreCase)
                        || mensaje.Contains("network", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
