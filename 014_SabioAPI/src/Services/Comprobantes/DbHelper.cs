namespace SabioAPI.Services.Comprobantes
{
    using System.Data;
    using System.Data.Common;
    using Microsoft.EntityFrameworkCore;

    /// <summary>
    /// Llamadas directas a procedimientos de la base del contexto.
    /// </summary>
    internal static class DbHelper
    {
        /// <summary>
        /// Ejecuta un procedimiento con los parámetros dados y devuelve el primer valor de su
        /// salida como texto; si la llamada falla, WasSuccessful es false.
        /// </summary>
        public static async Task<(string? Item1, bool WasSuccessful)> ExecStoredProcedureSingleAsync(
            DbContext db, string procedimiento, params (string Nombre, object? Valor)[] parametros)
        {
            DbConnection cn = db.Database.GetDbConnection();
            bool abrir = cn.State != ConnectionState.Open;
            try
            {
                if (abrir) await cn.OpenAsync();
                await using DbCommand cmd = cn.CreateCommand();
                string lista = string.Join(", ", parametros.Select(p => "@" + p.Nombre));
                cmd.CommandText = LecturaComoFirebird.EsPostgres(cn)
                    ? $"SELECT * FROM {procedimiento}({lista})"
                    : $"EXECUTE PROCEDURE {procedimiento}({lista})";
                foreach ((string nombre, object? valor) in parametros)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = "@" + nombre;
                    p.Value = valor ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                object? r = await cmd.ExecuteScalarAsync();
                return (r is null or DBNull ? null : Convert.ToString(r), true);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Warning(ex, "{Procedimiento}", procedimiento);
                return (null, false);
            }
            finally
            {
                if (abrir) await cn.CloseAsync();
            }
        }

        /// <summary>Abre la conexión del contexto si todavía no está abierta.</summary>
        public static async Task OpenAsync(DbConnection cn)
        {
            if (cn.State != ConnectionState.Open) await cn.OpenAsync();
        }

        public static void AddParameter(DbCommand cmd, string nombre, object? valor)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = nombre;
            p.Value = valor ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        public static Task<DbDataReader> ExecuteReaderAsync(DbCommand cmd) => cmd.ExecuteReaderAsync();

        /// <summary>Valor de la columna; un NULL da 0.</summary>
        public static int GetInt32(DbDataReader r, string columna)
        {
            object v = r[columna];
            return v is DBNull ? 0 : Convert.ToInt32(v);
        }

        /// <summary>Valor de la columna; un NULL da "".</summary>
        public static string GetString(DbDataReader r, string columna)
        {
            object v = r[columna];
            return v is DBNull ? string.Empty : Convert.ToString(v) ?? string.Empty;
        }

        /// <summary>Contenido binario de la columna; un NULL da un arreglo vacío.</summary>
        public static byte[] GetBlobData(DbDataReader r, string columna)
        {
            object v = r[columna];
            return v is byte[] b ? b : [];
        }
    }
}
