/*
 * Reads the Arbol and Usecase tables without change tracking and returns an empty or null result
 * instead of throwing when a read fails. One method hands every tree node to RutasDeArbol; the
 * other picks a branch for a report, preferring Usecase and then falling back to Arbol.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using QuataTia.DTOs.Exportaciones;
using System.Linq.Expressions;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Client;
using RalbeTia.Sdk;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.Extensions.AI;
using Microsoft.SemanticKernel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

#pragma warning disable SKEXP0050, SKEXP0001

namespace SabioAPI.Services.Domain
{
    public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
    {
        private async Task<Dictionary<string, string>> ObtenerRutaPorFormularioAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            try
            {
                var nodos = await db.Arbol.AsNoTracking()
                    .Select(a => new { a.Codigo, a.Label, a.Padre })
                    .ToListAsync(ct);

                // Only code, label and parent are loaded, then turned into tuples for
                // RutasDeArbol.
                return RutasDeArbol(nodos.Select(a => (a.Codigo, a.Label, a.Padre)));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "ReportesIAService no pudo leer ARBOL para armar las rutas del menú");
                // A failed read yields an empty dictionary with case-insensitive keys, so callers
                // get no paths rather than an exception.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private async Task<(string Codigo, string Label)?> ElegirRamaExistenteAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            try
            {
                // Only the Formul null check runs in the database; the other filters run in memory
                // with case-insensitive comparisons.
                var registrosReporte = await db.Usecase.AsNoTracking()
                    .Where(u => u.Formul != null)
                    .Select(u => new { u.Formul, u.Rama, u.Esnodo, u.Oculta })
                    .ToListAsync(ct);

                // Example: visible node rows with branches "A", "a" and "B" form groups of 2 and
                // 1, so the first group wins and its key keeps the casing of its first row.
                var rama = registrosReporte
                    .Where(u => u.Esnodo == true && u.Oculta != true && string.Equals(u.Formul, "frmExportaciones", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(u.Rama))
                    .GroupBy(u => u.Rama, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault();

                // The label is left null on this path.
                if (!string.IsNullOrWhiteSpace(rama))
                    return (rama, null);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "ReportesIAService.ElegirRamaExistenteAsync no pudo leer USECASE");
            }

            // Reached when Usecase gave no branch or could not be read.
            try
            {
                var arbol = await db.Arbol.AsNoTracking()
                    .Select(a => new { a.Codigo, a.Label, a.Oculta })
                    .ToListAsync(ct);

                // With no ordering, "first" follows whatever order the database returns.
                var hoja = arbol.FirstOrDefault(a => a.Oculta != true && !string.IsNullOrWhiteSpace(a.Codigo));
                if (hoja != null) return (hoja.Codigo, hoja.Label);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "ReportesIAService.ElegirRamaExistenteAsync no pudo leer ARBOL");
            }

            // Null means neither table offered a usable branch.
            return null;
        }
    }
}
