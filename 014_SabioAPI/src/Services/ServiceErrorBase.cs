/*
 * Builds the error models that services return and turns exceptions into readable Spanish messages
 * for users. Derived services call the Create helpers, and each one ends in the three-argument
 * CreateErrorModel, which fills the title, status code and detail. CreateGenericError first sends
 * its message and exception through CombinarMensajeUsuario, which gets a detail from
 * ObtenerMensajeUsuario. That method tries the FirebirdEstructuraHelper and FirebirdErrorHelper
 * checks, then formats the first PostgreSQL or Firebird exception in the inner-exception chain,
 * and finally takes the first message that isn't Entity Framework wrapper text. Every member is
 * static, so no state is shared between calls.
 */
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using SabioAPI.Helpers;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;
using System;
using System.Linq;
using System.Data.Common;

namespace SabioAPI.Services
{
    /// <summary>
    /// Base class for services that contains common error handling methods.
    /// </summary>
    public abstract class ServiceErrorBase
    {
        /// <summary>
        /// Creates a standardized unauthorized error response.
        /// </summary>
        /// <param name="customMessage">Optional custom message.</param>
        /// <returns>Error model with unauthorized status.</returns>
        protected static ErrorModelDTO CreateUnauthorizedError(string customMessage = null)
        {
            // Only null picks the default text, because ?? does not replace an empty or blank
            // customMessage.
            string finalMessage = customMessage ?? "No se pudo obtener el entorno del usuario. Asegúrese de que el usuario esté autenticado.";
            return CreateErrorModel(finalMessage, 401, "Unauthorized");
        }

        /// <summary>
        /// Creates a standardized parameter error response.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <returns>Error model with bad request status.</returns>
        protected static ErrorModelDTO CreateParameterError(string message)
        {
            return CreateErrorModel(message, 400, "Bad Request");
        }

        /// <summary>
        /// Creates a standardized not found error response.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <returns>Error model with not found status.</returns>
        protected static ErrorModelDTO CreateNotFoundError(string message)
        {
            return CreateErrorModel(message, 404, "Not Found");
        }

        /// <summary>
        /// Creates a standardized forbidden error response: the user is known but may not do this.
        /// </summary>
        protected static ErrorModelDTO CreateForbiddenError(string message)
        {
            return CreateErrorModel(message, 403, "Forbidden");
        }

        /// <summary>
        /// Creates a standardized conflict error response: the request clashes with the current state.
        /// </summary>
        protected static ErrorModelDTO CreateConflictError(string message)
        {
            return CreateErrorModel(message, 409, "Conflict");
        }

        /// <summary>
        /// Creates a standardized error response based on status code.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="ex">The original exception.</param>
        /// <param name="code">HTTP status code for the error.</param>
        /// <returns>Error model with appropriate status.</returns>
        protected static ErrorModelDTO CreateGenericError(string message, Exception ex = null, int code = 500)
        {
            // The caller's message and the exception detail are merged before the status is
            // mapped, so the Detail field can carry both parts.
            string finalMessage = CombinarMensajeUsuario(message, ex);
            // Codes without a case here, such as 403 or 409, get the title "Error". For example,
            // CreateGenericError("x", null, 409) yields ErrorTitle "Error" with StatusCode 409.
            string state = code switch
            {
                400 => "Bad Request",
                401 => "Unauthorized",
                404 => "Not Found",
                500 => "Internal Server Error",
                _ => "Error"
            };
            return CreateErrorModel(finalMessage, code, state);
        }

        /// <summary>
        /// Mensaje legible para operaciones de ABM (unidad de negocio, etc.).
        /// </summary>
        protected static string ObtenerMensajeUsuario(Exception ex)
        {
            // A null result tells CombinarMensajeUsuario that there is no detail, so only the
            // caller's message is used.
            if (ex == null)
                return null;

            // This check runs before any other, so its fixed message wins even when the chain also
            // holds a PostgreSQL or Firebird exception.
            if (FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
                return "La base de datos no coincide con la versión del sistema. Aplique las actualizaciones de estructura pendientes o contacte al administrador.";

            // A null or blank result from the helper moves on to the chain search below.
            string firebirdUsuario = FirebirdErrorHelper.MensajeParaUsuario(ex);
            if (!string.IsNullOrWhiteSpace(firebirdUsuario))
                return firebirdUsuario;

            // Walks from the outer exception inward, and the first database exception found
            // decides the message, so wrapper messages above it are ignored.
            for (Exception inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner is PostgresException pg)
                    return FormatearMensajePostgres(pg);

                if (inner is FbException fbInner)
                    return FormatearMensajeFirebird(fbInner.Message);
            }

            // Reached only when the chain holds no PostgreSQL or Firebird exception. It returns
            // the first non-blank message that doesn't match the Entity Framework wrapper phrases.
            for (Exception inner = ex; inner != null; inner = inner.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(inner.Message) && !EsMensajeTecnicoEf(inner.Message))
                    return inner.Message.Trim();
            }

            // Reached when every message in the chain is blank or generic wrapper text, so the
            // outer message is returned even if it is such text.
            return ex.Message.Trim();
        }

        protected static string CombinarMensajeUsuario(string message, Exception ex)
        {
            // Trailing periods are removed so exactly one can be added back. For example, "Error
            // al guardar.." becomes "Error al guardar".
            string baseMsg = (message ?? "").Trim().TrimEnd('.');
            string detail = ObtenerMensajeUsuario(ex);

            // With no detail, a blank message becomes the generic text, and otherwise the message
            // gets a single period.
            if (string.IsNullOrWhiteSpace(detail))
                return string.IsNullOrEmpty(baseMsg) ? "Ocurrió un error inesperado." : baseMsg + ".";

            // Returns the detail alone when it already contains the base text, case-insensitively,
            // so nothing is repeated. Otherwise the result is, for example, "Error al guardar. Ya
            // existe un registro con la misma clave (duplicado)."
            if (string.IsNullOrEmpty(baseMsg) || detail.Contains(baseMsg, StringComparison.OrdinalIgnoreCase))
                return detail;

            return baseMsg + ". " + detail;
        }

        private static bool EsMensajeTecnicoEf(string message)
        {
            // These are case-insensitive substring matches, so any message that contains one of
            // the phrases counts as technical.
            return message.Contains("See the inner exception", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("An error occurred while saving the entity changes", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("saving the entity changes", StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatearMensajeFirebird(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return "Error de base de datos.";

            // Ignorar líneas técnicas y tomar la primera línea semántica.
            var lines = message.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // The message is split on line feeds, entries are trimmed and empty ones dropped, and
            // the first line that doesn't start with a diagnostic prefix is chosen.
            string? semanticLine = lines.FirstOrDefault(l =>
                !l.StartsWith("Dynamic SQL Error", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("SQL error code", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("At line", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("At trigger", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("At procedure", StringComparison.OrdinalIgnoreCase));

            // If every line is diagnostic, the last line is used instead.
            string resolved = semanticLine
                              ?? lines.LastOrDefault(l => l.Length > 0)
                              ?? message.Trim();

            // This branch runs before the constraint branches, so a message with "Column unknown"
            // never reaches them.
            if (resolved.Contains("Column unknown", StringComparison.OrdinalIgnoreCase))
            {
                // For "Column unknown NOMBRE", the token is "NOMBRE" and the result is "Columna
                // inexistente en la base de datos: NOMBRE." An empty token gives the generic
                // structure message.
                var col = ExtraerTokenDespuesDe(resolved, "Column unknown");
                if (!string.IsNullOrEmpty(col))
                    return $"Columna inexistente en la base de datos: {col}.";
                return "La base de datos no tiene una columna requerida. Verifique que la estructura esté actualizada.";
            }

            // Checked before the duplicate branch; a message such as "violation of PRIMARY or
            // UNIQUE KEY" is left to the duplicate branch below.
            if ((resolved.Contains("violation of", StringComparison.OrdinalIgnoreCase) &&
                 !resolved.Contains("UNIQUE KEY", StringComparison.OrdinalIgnoreCase)) ||
                resolved.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase) ||
                resolved.Contains("foreign key", StringComparison.OrdinalIgnoreCase))
            {
                return
                    "No se puede guardar: hay datos relacionados o un valor no válido en un campo enlazado.";
            }

            // The "unique" match also catches the "PRIMARY or UNIQUE KEY" messages that the
            // previous branch passed over.
            if (resolved.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
                resolved.Contains("unique", StringComparison.OrdinalIgnoreCase) ||
                resolved.Contains("attempt to store duplicate", StringComparison.OrdinalIgnoreCase))
            {
                return "Ya existe un registro con la misma clave (duplicado).";
            }

            // Any other text is normalised to a single trailing period. For example, "lock
            // conflict.." becomes "lock conflict.".
            return resolved.TrimEnd('.') + ".";
        }

        private static string FormatearMensajePostgres(PostgresException pg)
        {
            // The choice follows the SQLSTATE code, not the message text. Foreign-key and unique
            // violations share their wording with the Firebird formatter.
            return pg.SqlState switch
            {
                PostgresErrorCodes.ForeignKeyViolation =>
                    "No se puede guardar: hay datos relacionados o un valor no válido en un campo enlazado.",
                PostgresErrorCodes.UniqueViolation =>
                    "Ya existe un registro con la misma clave (duplicado).",
                PostgresErrorCodes.NotNullViolation =>
                    $"validation error for column \"{((pg.TableName ?? string.Empty).ToUpperInvariant())}\".\"{(pg.ColumnName ?? string.Empty).ToUpperInvariant()}\", value \"*** null ***\".",
                PostgresErrorCodes.CheckViolation =>
                    $"Operation violates CHECK constraint {pg.ConstraintName?.ToUpperInvariant()} on view or table {pg.TableName?.ToUpperInvariant()}.",
                PostgresErrorCodes.NumericValueOutOfRange or PostgresErrorCodes.DivisionByZero or PostgresErrorCodes.StringDataRightTruncation =>
                    "arithmetic exception, numeric overflow, or string truncation.",
                PostgresErrorCodes.LockNotAvailable or PostgresErrorCodes.DeadlockDetected or PostgresErrorCodes.SerializationFailure =>
                    "deadlock.",
                _ => $"{pg.MessageText.Trim().TrimEnd('.')}."
            };
        }

        /// <summary>
        /// Asigna error y mensaje legible a una respuesta de ABM (unidad de negocio, etc.).
        /// </summary>
        protected static void CompletarMensajeRespuesta(CuentaABMResponseDTO response)
        {
            // Success is always cleared. Mensaje is copied from Error.Detail only when an Error
            // exists and Mensaje is blank, so a message that is already set is kept.
            response.Success = false;
            if (response.Error != null && string.IsNullOrWhiteSpace(response.Mensaje))
                response.Mensaje = response.Error.Detail;
        }

        private static string? ExtraerTokenDespuesDe(string texto, string prefijo)
        {
            // The search is case-insensitive, so "column unknown" also matches. A missing prefix
            // returns null.
            int idx = texto.IndexOf(prefijo, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return null;

            var resto = texto[(idx + prefijo.Length)..].Trim();
            int espacio = resto.IndexOfAny(new[] { ' ', '\r', '\n', '.', ',' });
            // If no delimiter is found, or the delimiter is the first character, the whole trimmed
            // remainder is returned.
            if (espacio <= 0)
                return resto;

            return resto[..espacio].Trim();
        }

        protected static ErrorModelDTO CreateErrorModel(string message, int code)
        {
            // Uses the same status-to-title mapping as CreateGenericError, but passes the message
            // through unchanged.
            string state = code switch
            {
                400 => "Bad Request",
                401 => "Unauthorized",
                404 => "Not Found",
                500 => "Internal Server Error",
                _ => "Error"
            };
            return CreateErrorModel(message, code, state);
        }

        /// <summary>
        /// Creates an error model with the specified parameters.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="code">Status code.</param>
        /// <param name="state">Error state description.</param>
        /// <returns>Error model.</returns>
        protected static ErrorModelDTO CreateErrorModel(string message, int code, string state)
        {
            // The title text goes into ErrorTitle and the message into Detail, with no other
            // fields set here.
            return new ErrorModelDTO
            {
                ErrorTitle = state,
                StatusCode = code,
                Detail = message
            };
        }

        internal static string MayusculasSinNulo(string valor)
        {
            // A null value becomes empty before upper-casing, and the invariant culture keeps the
            // result the same whatever the current culture is.
            return (valor ?? string.Empty).ToUpperInvariant();
        }
    }
}
