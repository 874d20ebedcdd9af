using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using System;

namespace SabioAPI.Helpers
{
    /// <summary>
    /// Detector de errores de estructura de la base de datos: una columna, tabla, vista,
    /// procedimiento o función que el código usa y que la base todavía no tiene definida.
    /// Separa este desajuste de un fallo de red o de datos.
    /// </summary>
    public static class FirebirdEstructuraHelper
    {
        /// <summary>
        /// <c>true</c> si en la cadena de causas hay un error de estructura de la base de datos:
        /// <list type="bullet">
        /// <item><description>Firebird: "Column unknown", "Table unknown", "View unknown" o
        /// "Procedure unknown" en el mensaje de un <see cref="FbException"/>.</description></item>
        /// <item><description>Postgres: el SQLSTATE 42703 (undefined_column), 42P01 (undefined_table)
        /// o 42883 (undefined_function).</description></item>
        /// </list>
        /// </summary>
        public static bool EsDesajusteEstructura(Exception? ex)
        {
            // Walks the whole cause chain; the first structural error found at any level returns
            // true.
            for (Exception? actual = ex; actual is not null; actual = actual.InnerException)
            {
                if (actual is PostgresException pg && pg.SqlState is "42703" or "42P01" or "42883")
                    return true;

                if (actual is FbException fb)
                {
                    // Firebird gives no specific code checked here, so the match is by English
                    // message text, ignoring case.
                    string mensaje = fb.Message;
                    if (mensaje.Contains("Column unknown", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (mensaje.Contains("Table unknown", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (mensaje.Contains("View unknown", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (mensaje.Contains("Procedure unknown", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }
    }
}
