/*
 * Runs one of an export's three configured row actions against the database. It loads the export
 * header, picks the parameter text and the SQL for the chosen function, and opens the context's
 * connection once. Then it runs an optional previous statement, the main statement for each
 * request row, and an optional final statement with the last row. A local function adds an audit
 * entry for each execution to a list. The finally block passes that list to GrabarAuditoriaAsync
 * on every exit path.
 */
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using Comunes;
using QuataTia.DTOs.Exportaciones;
using System.Data.Common;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
public async Task<AccionFilasResponseDTO> EjecutarFuncionAsync(int numero, int funcion, AccionFilasRequestDTO request)
{
    // Only 1, 2 or 3 are accepted, and any other value returns an error before the database is
    // touched.
    if (funcion < 1 || funcion > 3)
        return new AccionFilasResponseDTO { ErrorMessage = "La función tiene que ser 1, 2 o 3." };

    var @alias = this.GetAlias();
    var auditoria = new List<LogAuditoriaFila>();
    try
    {
        try
        {
            using var _dbContext = _dbFactory.CreateDbContext(@alias);
            var cab = await _dbContext.Exportaciones
                .AsNoTracking()
                .Where(e => e.Numero == numero)
                .Select(e => new
                {
                    e.Nombre,
                    e.Parbt1,
                    e.Sqlbt1,
                    e.Presql1,
                    e.Possql1,
                    e.Parbt2,
                    e.Sqlbt2,
                    e.Presql2,
                    e.Possql2,
                    e.Parbt3,
                    e.Sqlbt3,
                    e.Presql3,
                    e.Possql3
                })
                .FirstOrDefaultAsync();

            if (cab == null)
                return new AccionFilasResponseDTO { ErrorMessage = $"La exportación {numero} no existe." };

            // The discard arm stands for function 3, because the range was checked above.
            var (parbt, sqlbt, presql, possql) = funcion switch
            {
                1 => (cab.Parbt1, cab.Sqlbt1, cab.Presql1, cab.Possql1),
                2 => (cab.Parbt2, cab.Sqlbt2, cab.Presql2, cab.Possql2),
                _ => (cab.Parbt3, cab.Sqlbt3, cab.Presql3, cab.Possql3),
            };

            // The parameter text and the main statement are required, while the previous and final
            // statements are optional.
            if (!HayTexto(parbt) || !HayTexto(sqlbt))
                return new AccionFilasResponseDTO { ErrorMessage = $"La función {funcion} no está configurada en el esquema." };

            var accion = NombreFuncion(parbt);
            var filtros = await ObtenerParametrosEntradaAsync(numero, FiltrosDeJson(request.Filtros), _dbContext);
            var filas = TiparFilas(request);

            var conexion = _dbContext.Database.GetDbConnection();
            // The connection is opened here so every statement below can run on it.
            if (conexion.State != System.Data.ConnectionState.Open)
                await conexion.OpenAsync();

            var resultado = new AccionFilasResponseDTO { Success = true };
            var salida = new StringBuilder();

            if (HayTexto(presql))
            {
                var (ok, msg) = await EjecutarSentenciaAsync(conexion, presql!, filtros, null);
                Anotar("SQL previo", presql, null, ok, msg);
                // A failed previous statement does not stop the row loop or clear Success, and
                // only its message is added to Resultado.
                if (!ok) salida.Append("Acción previa:").Append(msg).Append("\r\n");
            }

            // This stays null when the request has no rows, so the final statement then runs with
            // no row values.
            Dictionary<string, object?>? ultimaFila = null;
            foreach (var fila in filas)
            {
                ultimaFila = fila;
                var (ok, msg) = await EjecutarSentenciaAsync(conexion, sqlbt!, filtros, fila);
                Anotar("SQL por fila", sqlbt, fila, ok, msg);
                // A failing row does not abort the loop, so 5 rows with one failure give Ok = 4
                // and Mal = 1.
                if (ok) resultado.Ok++; else resultado.Mal++;
            }

            if (HayTexto(possql))
            {
                // The final statement receives the values of the last row processed, not every
                // row.
                var (ok, msg) = await EjecutarSentenciaAsync(conexion, possql!, filtros, ultimaFila);
                Anotar("SQL final", possql, ultimaFila, ok, msg);
                if (!ok) salida.Append("Acción final:").Append(msg).Append("\r\n");
            }

            resultado.Resultado = salida.ToString();
            return resultado;

            // This captures numero, cab, accion and filtros from the enclosing method, and adds
            // entries to the shared audit list.
            void Anotar(string funcionSql, string? sentencia, Dictionary<string, object?>? args, bool ok, string msg)
            {
                string argsJson = "";
                try
                {
                    var al = args != null ? args.ToList() : new List<KeyValuePair<string, object?>>();
                    if (filtros != null) al.AddRange(filtros);
                    argsJson = JsonSerializer.Serialize(al);
                }
                catch { }
                auditoria.AddRange(PartesAuditoria(numero, cab.Nombre, accion, funcionSql, sentencia ?? string.Empty, ParametrosSentencia(filtros!, args), ok, msg));
            }
        }
        catch (Exception e)
        {
            // Any exception, including one from opening the connection, becomes the response's
            // ErrorMessage, and the audit collected so far is still recorded.
            MyLogger.logger.Error(e, $"Error en EjecutarFuncionAsync(num={numero}, funcion={funcion})");
            return new AccionFilasResponseDTO { ErrorMessage = e.Message };
        }
    }
    finally
    {
        // This also runs after early returns, when the list may be empty.
        await GrabarAuditoriaAsync(@alias, numero, auditoria);
    }
}
}
