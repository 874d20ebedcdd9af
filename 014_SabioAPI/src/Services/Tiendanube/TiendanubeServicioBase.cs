/*
 * Shared base for services that work on the caller's connected store. Alias derives a normalized
 * key from the current HTTP user. TiendaAsync uses that key to load the connection from
 * TiendanubeConexiones and reports any problem as the error element of the tuple, not as an
 * exception. AuditarAsync uses the same alias to open the database for a log entry. Fallar marks a
 * response DTO as failed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Tiendanube
{
    public abstract class TiendanubeServicioBase : ServiceErrorBase
    {
        protected TiendanubeServicioBase(IHttpContextAccessor http, TiendanubeConexiones conexiones)
        {
            Http = http;
            Conexiones = conexiones;
        }

        protected IHttpContextAccessor Http { get; }
        protected TiendanubeConexiones Conexiones { get; }

        protected string Alias()
        {
            // Trimming and lower-casing make " Foo " and "foo" resolve to the same connection; a
            // missing HttpContext or alias gives null.
            var alias = Http.HttpContext?.User.GetAlias()?.Trim().ToLowerInvariant();
            // An alias of only whitespace is empty after Trim and is returned as null, so callers
            // need to check only for null.
            return string.IsNullOrEmpty(alias) ? null : alias;
        }

        /// <summary>
        /// With no alias, both other elements are null; with no stored connection, the alias is
        /// kept and the connection is null.
        /// </summary>
        protected async Task<(string alias, TiendanubeConexion conexion, ErrorModelDTO error)> TiendaAsync(CancellationToken ct)
        {
            var alias = Alias();
            if (alias == null)
                return (null, null, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            var conexion = await Conexiones.LeerAsync(alias, ct);
            if (conexion == null)
                return (alias, null, CreateParameterError("No hay una tienda conectada. Conectala desde Ajustes."));

            return (alias, conexion, null);
        }

        protected async Task AuditarAsync(ISabioDbContextFactory dbFactory, IUseCaseEventLogService logs, string alias, string obsolmedorn, CancellationToken ct)
        {
            // Auditing is best-effort: any failure other than cancellation is logged as a warning
            // and swallowed, so a failed log write never fails the caller.
            try
            {
                var userId = Http.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                // A missing or non-numeric UserId claim leaves usuarioId at 0, and the entry is
                // still written.
                short.TryParse(userId, out var usuarioId);

                await using var db = dbFactory.CreateDbContext(alias);
                await logs.AppendLogWithUseCaseCodeAsync(db, usuarioId, "TIENDANUBE", obsolmedorn, null, null, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudo dejar en LOGS «{Obsolmedorn}» de {Alias}", obsolmedorn, alias);
            }
        }

        /// <summary>
        /// Mutates and returns the same dto, so a caller can build, fail and return it in one
        /// expression.
        /// </summary>
        protected static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
        {
            dto.Success = false;
            dto.Error = error;
            return dto;
        }
    }
}
