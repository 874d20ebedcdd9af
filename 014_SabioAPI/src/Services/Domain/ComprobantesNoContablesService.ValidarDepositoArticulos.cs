/*
 * Checks a document's lines against the header warehouse and returns an error message, or null
 * when every line passes. It gathers the lines' article codes and location numbers, loads each
 * article's stock-control flag and each location's warehouse in two queries, then scans the lines
 * in order.
 */
using Comunes.Interfaces;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        // Verifica que los articulos con control de stock esten ubicados en el deposito de la cabecera
        private static async Task<string?> ValidarDepositoArticulosAsync(
            List<GrabarNoConLineaDTO> lineas,
            SabioDbContext.SabioDbContext db,
            short depositoCab)
        {
            // Codes are trimmed and de-duplicated ignoring case, so "ab " and "AB" are queried
            // once.
            var codigos = lineas
                .Where(l => !string.IsNullOrWhiteSpace(l.Codart))
                .Select(l => l.Codart.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no codes there is nothing to check, so both queries are skipped.
            if (codigos.Count == 0)
                return null;

            var articulos = await db.Articulos
                .AsNoTracking()
                .Where(a => codigos.Contains(a.Codigo))
                .Select(a => new { a.Codigo, a.Muestk })
                .ToDictionaryAsync(a => a.Codigo, StringComparer.OrdinalIgnoreCase);

            // Lines with Ubicar of zero or less are left out here and in the loop, so they are
            // never rejected.
            var ubicaciones = lineas
                .Where(l => !string.IsNullOrWhiteSpace(l.Codart) && l.Ubicar > 0)
                .Select(l => l.Ubicar)
                .Distinct()
                .ToList();

            var depositosPorUbicacion = await db.Ubicaciones_Art
                .AsNoTracking()
                .Where(u => ubicaciones.Contains(u.Numero))
                .ToDictionaryAsync(u => u.Numero, u => u.Deposi);

            foreach (var linea in lineas)
            {
                // Codes absent from Articulos are skipped.
                if (!string.IsNullOrWhiteSpace(linea.Codart)
                    && linea.Ubicar > 0
                    && articulos.TryGetValue(linea.Codart.Trim(), out var articulo))
                {
                    // A null Muestk counts as no stock control.
                    if (articulo.Muestk.GetValueOrDefault())
                    {
                        // An unknown location leaves deposito at 0. A location in warehouse 2
                        // under header 3 gives "depósito incorrecto: 2 y debería ser 3", and only
                        // the first such line is reported.
                        if (!depositosPorUbicacion.TryGetValue(linea.Ubicar, out var deposito) || deposito != depositoCab)
                        {
                            return $"Artículo: {linea.Codart.Trim()} en depósito incorrecto: {deposito} y debería ser {depositoCab}";
                        }
                    }
                }
            }

            // Null tells the caller the lines are valid.
            return null;
        }
    }
}
