/*
 * Deletes one export report by its number inside a single transaction and returns counts of what
 * was removed. It loads the export, the frmExportaciones use cases whose parameter starts with
 * that number and a comma, their user and group permissions, and the export's detail, output and
 * input rows. It then removes them in dependent-first batches before the export itself. Use cases
 * named in log entries are hidden and blocked instead of deleted.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using SabioDbContext;
using QuataTia.DTOs.RalbeTia;
using System.Text.Json;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Lógica de los reportes que expone Sabio para que los agentes los
    /// consulten: el catálogo de informes disponibles y las exportaciones
    /// (funciones frmExportaciones) realizadas en Sabio.
    /// </summary>
    public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
    {
        public async Task<InformeEliminado?> EliminarInformeAsync(SabioDbContext.SabioDbContext db, int numero, CancellationToken ct)
        {
            // Clearing the tracker makes later queries read fresh rows, so the saves below apply
            // only to entities this method loads.
            db.ChangeTracker.Clear();
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            var exp = await db.Exportaciones.FirstOrDefaultAsync(e => e.Numero == numero, ct);
            // An unknown number returns an empty result with a message, and the transaction is
            // disposed without a commit.
            if (exp == null)
                return new InformeEliminado("", 0, 0, 0, 0, 0, 0, $"No hay un informe #{numero} en esta empresa.");

            // The prefix test runs in memory after loading, and its trailing comma keeps report 1
            // from matching a parameter such as "12,...".
            var usecases = (await db.Usecase
                .Where(u => u.Formul != null && u.Formul.ToUpper() == "FRMEXPORTACIONES")
                .ToListAsync(ct))
                .Where(u => (u.Parame ?? "").StartsWith(numero.ToString() + ","))
                .ToList();
            var codigos = usecases.Select(u => u.Codigo).ToList();

            var perusu = await db.Perusuarios.Where(p => codigos.Contains(p.Casous)).ToListAsync(ct);
            var pergru = await db.Pergrupo.Where(p => codigos.Contains(p.Casous)).ToListAsync(ct);
            var referenciados = await db.Logs.Where(l => codigos.Contains(l.Casous)).Select(l => l.Casous).Distinct().ToListAsync(ct);

            var dets = await db.Detexportaciones.Where(d => d.Numexp == numero).ToListAsync(ct);
            var idsArchivos = dets.Select(a => a.Numero).ToList();
            var salida = await db.Salidaexportaciones.Where(x => idsArchivos.Contains(x.Numdet)).ToListAsync(ct);
            var entrada = await db.Entradaexportaciones.Where(e => e.Numexp == numero).ToListAsync(ct);

            db.Perusuarios.RemoveRange(perusu);
            db.Pergrupo.RemoveRange(pergru);
            foreach (var u in usecases)
            {
                // Codes found in logs keep their use case row, so the log entries still name an
                // existing one.
                if (referenciados.Contains(u.Codigo))
                {
                    u.Oculta = true;
                    u.Bloque = true;
                }
                else
                {
                    db.Usecase.Remove(u);
                }
            }
            await db.SaveChangesAsync(ct);

            // Output rows, which point at details through Numdet, are flushed before the details,
            // and the export is removed last.
            db.Salidaexportaciones.RemoveRange(salida);
            await db.SaveChangesAsync(ct);

            db.Detexportaciones.RemoveRange(dets);
            db.Entradaexportaciones.RemoveRange(entrada);
            await db.SaveChangesAsync(ct);

            db.Exportaciones.Remove(exp);
            await db.SaveChangesAsync(ct);

            await tx.CommitAsync(ct);
            var nombre = string.IsNullOrWhiteSpace(exp.Nombre) ? $"#{numero}" : exp.Nombre.Trim();
            // Deleted use cases are the loaded ones minus the referenced ones, and the last value
            // counts user and group permissions together.
            return new InformeEliminado(nombre, entrada.Count, dets.Count, salida.Count,
                usecases.Count - referenciados.Count, referenciados.Count, perusu.Count + pergru.Count);
        }
    }
}
