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
    }
}
