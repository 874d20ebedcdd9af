using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.Helpers
{
    /// <summary>
    /// Lectura centralizada de los errores que levanta el motor de base — Firebird
    /// (EXECUTE EXCEPTION de los triggers de validacion) y Postgres (RAISE EXCEPTION de las
    /// funciones de trigger). Extrae por el prefijo EX_* el motivo de negocio y, ademas, el
    /// SQLCODE / SQLSTATE que expone el proveedor.
    /// </summary>
    public static class FirebirdErrorHelper
    {
        /// <summary>
        /// Nombre de excepcion solo (una linea completa, sin coma ni texto).
        /// </summary>
        private static readonly Regex NombreExcepcion =
            new(@"^EX_[A-Z0-9_]+$", RegexOptions.Compiled);

        /// <summary>
        /// Disparador en el mensaje de Firebird.
        /// </summary>
        private static readonly Regex Disparador =
            new(@"At trigger '([^']+)'", RegexOptions.Compiled);

        /// <summary>
        /// Nombre de la funcion de trigger en el CONTEXT de Postgres ("function banco_chequeras_bi()").
        /// </summary>
        private static readonly Regex FuncionPostgres =
            new(@"function (\w+)\(", RegexOptions.Compiled);

        #region API pública

        /// <summary>Inspecciona la cadena de causas hasta hallar un <see cref="FbException"/>.</summary>
        public static FbException? BuscarFirebird(Exception? ex)
        {
            // Walks InnerException links and returns the first match, so an FbException wrapped by
            // other layers is still found; null input returns null.
            for (Exception? actual = ex; actual is not null; actual = actual.InnerException)
                if (actual is FbException fb) return fb;
            return null;
        }

        /// <summary>
        /// Inspecciona la cadena de causas hasta hallar un <see cref="PostgresException"/>
        /// (espejo de <see cref="BuscarFirebird"/> para Postgres).
        /// </summary>
        /// <param name="ex">Excepcion a inspeccionar en profundidad</param>
        /// <returns>PostgresException asociada o null si no se encuentra</returns>
        public static PostgresException? BuscarPostgres(Exception? ex)
        {
            for (Exception? actual = ex; actual is not null; actual = actual.InnerException)
                if (actual is PostgresException pg) return pg;
            return null;
        }

        /// <summary>True si en alguna causa hay un bloqueo/serializacion (deadlock o lock conflict) —
        /// motor-agnostico: evalua un <see cref="FbException"/> (335544336 / 335544345 / 335544878) y
        /// un <see cref="PostgresException"/> (40001 / 40P01 / 55P03).
        /// </summary>
        /// <param name="ex">Excepcion a inspeccionar, con o sin envoltorios</param>
        /// <returns>True si algun elemento de la cadena de causas es un bloqueo</returns>
        public static bool EsConflictoDeBloqueo(Exception? ex)
        {
            // Both engines are checked at every level, so a mix of wrappers from either provider
            // is handled in one pass.
            for (Exception? actual = ex; actual is not null; actual = actual.InnerException)
            {
                if (actual is FbException fb)
                {
                    int codigo = fb.ErrorCode;
                    if (codigo == 335544336 || codigo == 335544345 || codigo == 335544878)
                        return true;
                }
                if (actual is PostgresException pg && pg.SqlState is "40001" or "40P01" or "55P03")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Violación de integridad referencial (Firebird 335544466, Postgres 23503).
        /// </summary>
        /// <param name="ex">Excepcion a inspeccionar en profundidad</param>
        /// <returns>True si alguna causa indica violación de foránea</returns>
        public static bool EsViolacionDeClaveForanea(Exception? ex)
        {
            for (Exception? actual = ex; actual is not null; actual = actual.InnerException)
            {
                if (actual is FbException fb)
                {
                    if (fb.ErrorCode == 335544466)
                        return true;
                    // The top ErrorCode can be a different status than the foreign key one, so the
                    // full Errors list is also searched for the same number.
                    if (fb.Errors.Any(x => x.Number == 335544466))
                        return true;
                }
                if (actual is PostgresException pg && pg.SqlState == "23503")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Desglosa el error del motor: nombre de excepcion de negocio (EX_*) en la primera linea,
        /// el mensaje en la siguiente que no sea "At ..." y el trigger de la linea "At trigger".
        /// </summary>
        /// <param name="ex">Excepcion ya capturada</param>
        /// <returns>Detalle estructurado o null si no hay error de motor en la cadena de causas</returns>
        public static DetalleFirebird? Analizar(Exception? ex)
        {
            // Firebird is tried first; Postgres is only analysed when no FbException is in the
            // chain.
            FbException? fb = BuscarFirebird(ex);
            if (fb is null)
            {
                var pg = BuscarPostgres(ex);
                return pg is null ? null : AnalizarPostgres(pg);
            }

            var porLinea = (fb.Message ?? string.Empty)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            string? excepcion = null, mensaje = null;
            // The business name and message are taken only when the first line is exactly an EX_*
            // name; otherwise both stay null and the error is not a business rule.
            if (porLinea.Count > 0 && NombreExcepcion.IsMatch(porLinea[0]))
            {
                excepcion = porLinea[0];
                // The message is the first line after the name that does not start with "At ",
                // skipping the trigger and procedure location lines.
                mensaje = porLinea.Skip(1).FirstOrDefault(l => !l.StartsWith("At ", StringComparison.OrdinalIgnoreCase));
            }

            // The trigger is searched over the whole message, so it is filled even when there is
            // no EX_* name.
            string? trigger = Disparador.Match(fb.Message ?? string.Empty) is { Success: true } t
                ? t.Groups[1].Value : null;

            return new DetalleFirebird(excepcion, mensaje, trigger, fb.ErrorCode);
        }

        /// <summary>
        /// Desglose de un error del motor Postgres: EX_* desde <see cref="PostgresException.Detail"/>,
        /// mensaje desde MESSAGE_TEXT y funcion de trigger desde el CONTEXT.
        /// </summary>
        /// <param name="pg">Excepcion Postgres obtenida</param>
        /// <returns>Detalle estructurado</returns>
        private static DetalleFirebird AnalizarPostgres(PostgresException pg)
        {
            string? detalle = pg.Detail?.Trim();
            // On Postgres the EX_* name is expected alone in Detail; any other text there leaves
            // Excepcion null.
            string? excepcion = detalle is not null && NombreExcepcion.IsMatch(detalle) ? detalle : null;

            // El nombre de la funcion de trigger en el CONTEXT — el equivalente a
            // "At trigger '...'" del Firebird.
            string? trigger = FuncionPostgres.Matches(pg.Where ?? string.Empty)
                .Select(m => m.Groups[1].Value)
                .FirstOrDefault(f => !f.Equals("fb_excepcion", StringComparison.OrdinalIgnoreCase))
                ?.ToUpperInvariant();

            // SqlCode is 0 here; callers tell the engines apart by EstadoPostgres being non-null.
            return new DetalleFirebird(excepcion, pg.MessageText, trigger, 0) { EstadoPostgres = pg.SqlState };
        }

        /// <summary>Solo el motivo de negocio para mostrar al usuario, con una sugerencia si la hay,
        /// o null si la causa no es una regla de negocio.
        /// </summary>
        /// <param name="ex">Error bruto</param>
        /// <returns>Mensaje</returns>
        public static string? MensajeParaUsuario(Exception? ex)
        {
            DetalleFirebird? det = Analizar(ex);
            // Returns null for non-business errors or an empty message, so callers can fall back
            // to a generic text.
            if (det is null || !det.EsReglaDeNegocio || string.IsNullOrWhiteSpace(det.Mensaje))
                return null;

            // Normalises to exactly one trailing period, e.g. "Stock insuficiente..." becomes
            // "Stock insuficiente.".
            string motivo = det.Mensaje.TrimEnd('.') + ".";
            string? sugerencia = Sugerencia(det.Excepcion);
            return string.IsNullOrEmpty(sugerencia) ? motivo : $"{motivo} {sugerencia}";
        }

        /// <summary>
        /// Recomendación breve para el usuario según la excepción de negocio.
        /// </summary>
        /// <param name="excepcion">Nombre técnico de la excepción de negocio (EX_*)</param>
        /// <returns>Texto breve o string.Empty</returns>
        private static string Sugerencia(string? excepcion) => excepcion switch
        {
            "EX_NRO_DUPLICADO" => 
                "Revisá la numeración del talonario: el próximo número ya está usado por otro comprobante.",
            "EX_STOCK_NEGATIVO" => 
                "Revisá las cantidades o el stock disponible de los artículos del comprobante.",
            "EX_IVA_CERRADO" => 
                "Elegí una fecha dentro de un período de IVA abierto.",
            "EX_ASIENTOS_BLOQUEADOS" => 
                "Elegí una fecha posterior al último cierre contable.",
            "EX_CUENTA_NO_IMPUTABLE" => 
                "Seleccioná una cuenta imputable: las cuentas título no admiten movimientos.",
            "EX_CONTRATO_EN_USO" => 
                "Primero hay que dar de baja los movimientos asociados.",
            _ => string.Empty
        };

        /// <summary>
        /// Texto único y legible del error (para bitácora): «EX_NRO_DUPLICADO: …
        /// [trigger ...] (sqlcode ...)» o el equivalente Postgres («(sqlstate ...)»).
        /// </summary>
        /// <param name="ex">Error bruto.</param>
        /// <returns>Texto para el log y las respuestas de error</returns>
        public static string Describir(Exception? ex)
        {
            var det = Analizar(ex);
            // No engine error in the chain: only the outer exception type name is logged, or a
            // fixed text when ex is null.
            if (det is null) return ex?.GetType().Name ?? "sin excepción";

            var sb = new StringBuilder();
            if (det.EsReglaDeNegocio) sb.Append(det.Excepcion);
            else sb.Append(det.EstadoPostgres is null ? "FbException" : "PostgresException");
            if (!string.IsNullOrWhiteSpace(det.Mensaje)) sb.Append(": ").Append(det.Mensaje);
            if (!string.IsNullOrWhiteSpace(det.Trigger)) sb.Append(" [trigger ").Append(det.Trigger).Append(']');
            if (det.EstadoPostgres is null)
                sb.Append(" (sqlcode ").Append(det.SqlCode).Append(')');
            else
                sb.Append(" (sqlstate ").Append(det.EstadoPostgres).Append(')');
            return sb.ToString();
        }
        #endregion API pública

        /// <param name="Excepcion">Código de negocio EX_XXX.</param>
        /// <param name="Mensaje">Motivo del error.</param>
        /// <param name="Trigger">Trigger que levantó la excepción.</param>
        /// <param name="SqlCode">Código Firebird; <c>0</c> si es un error de Postgres
        /// (ese dato viaja en <see cref="EstadoPostgres"/>).</param>
        public sealed record DetalleFirebird(string? Excepcion, string? Mensaje, string? Trigger, int SqlCode)
        {
            /// <summary>
            /// True si la excepción es de negocio (tiene un nombre EX_*).
            /// </summary>
            public bool EsReglaDeNegocio => !string.IsNullOrEmpty(Excepcion);

            /// <summary>SQLSTATE si es un error de Postgres; null si es de Firebird.
            /// </summary>
            public string? EstadoPostgres { get; init; }
        }
    }
}
