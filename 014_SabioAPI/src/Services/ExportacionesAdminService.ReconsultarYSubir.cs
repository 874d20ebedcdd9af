/*
 * Looks up an export by number in the database chosen by alias, takes the SQL of its
 * lowest-numbered detail row, builds parameters from its input entries and runs that SQL on the
 * context's connection. It may add an IS_MODI_ column, then passes the table to EnviarPostAsync. A
 * missing export or missing SQL ends early with an ErrorMessage.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using Serilog;
using System.Data;
using System.Data.Common;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
    /// <summary>
    /// Runs the export's first SQL file again and uploads the result; errors come back in
    /// ErrorMessage rather than as exceptions.
    /// </summary>
    public async Task<AccionFilasResponseDTO?> ReconsultarYSubirAsync(string alias, int numero)
    {
        using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

        // Projects only the flags needed later, so the full entity is not loaded.
        var exp = await db.Exportaciones
            .AsNoTracking()
            .Where(e => e.Numero == numero)
            .Select(e => new { e.Conchk, e.Ismodi, e.Edicam })
            .FirstOrDefaultAsync();

        if (exp is null)
        {
            return new AccionFilasResponseDTO
            {
                ErrorMessage = $"La exportación {numero} no existe."
            };
        }

        // Ordering by Numero makes the first file the detail row with the smallest Numero.
        DetexportacionesModel? det = await db.Detexportaciones
            .AsNoTracking()
            .Where(d => d.Numexp == numero)
            .OrderBy(d => d.Numero)
            .FirstOrDefaultAsync();

        if (det is null || !HayTexto(det.Sql))
        {
            return new AccionFilasResponseDTO
            {
                ErrorMessage = $"La exportación {numero} no tiene un archivo con SQL."
            };
        }

        var entradasRaw = await db.Entradaexportaciones
            .AsNoTracking()
            .Where(e => e.Numexp == numero)
            .Select(e => new { e.Key, e.Tipo, e.Valdef })
            .ToListAsync();

        Dictionary<string, object?> filtros = new(StringComparer.OrdinalIgnoreCase);
        // Keyed type 40 entries with a blank default get today's date. Keys ignore case, so two
        // keys differing only in case share one entry, and the later one wins.
        foreach (var e in entradasRaw
                     .Where(e => e.Tipo?.Trim() == "40" && string.IsNullOrWhiteSpace(e.Valdef)
                              && !string.IsNullOrEmpty(e.Key)))
        {
            filtros[e.Key] = DateTime.Today;
        }

        Dictionary<string, object?> parametros = await ObtenerParametrosEntradaAsync(numero, filtros, db);
        DbConnection conn = db.Database.GetDbConnection();
        // EjecutarSqlArchivoAsync is handed the raw DbConnection, so it is opened here if it is
        // not already open.
        if (conn.State != ConnectionState.Open)
        {
            await conn.OpenAsync();
        }

        DataTable resultado = await EjecutarSqlArchivoAsync(conn, det.Sql!, parametros);

        if (exp.Ismodi == true && HayTexto(exp.Edicam))
        {
            // Each existing row is set to false in the new column.
            DataColumn mod = resultado.Columns.Add("IS_MODI_", typeof(bool));
            foreach (DataRow dr in resultado.Rows)
                dr[mod] = false;
        }

        return await EnviarPostAsync(numero, alias, resultado);
    }
}
