/*
 * Reads the consigned sale lines tied to one settlement number from a database view and maps them
 * to LiquiVentaConsigDTO objects, replacing nulls with defaults.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Services;
using QuataTia;
using QuataTia.DTOs;
using QuataTia.DTOs.Liquidaciones;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Liquidaciones
{
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        /// <summary>
        /// Rows come back ordered by date, entry and line, and a settlement with no rows yields an
        /// empty list. Neto and ALiquidar both start from the view's Totnet. Preuni and Cantidad
        /// are converted to decimal, and a missing number becomes zero.
        /// </summary>
        public async Task<List<LiquiVentaConsigDTO>> ObtenerLiquidarConsigAsync(SabioDbContext.SabioDbContext db, int enLiq)
        {
            // The anonymous projection limits the query to these columns, and AsNoTracking avoids
            // change tracking for rows that are only read. The DTO mapping runs after ToListAsync,
            // so Trim and the casts run in memory.
            var filas = await db.V_Liquido_Consignados_Monto
                .AsNoTracking()
                .Where(v => v.Liqpro == enLiq)
                .OrderBy(v => v.Fecha)
                .ThenBy(v => v.Asient)
                .ThenBy(v => v.Reglon)
                .Select(v => new
                {
                    v.Asient,
                    v.Reglon,
                    v.Fecha,
                    v.Compro,
                    v.Nrocom,
                    v.Nombre,
                    v.Articulo,
                    v.Descri,
                    v.Preuni,
                    v.Totnet,
                    v.Cantid,
                    v.Codafi,
                    v.Nrorem
                })
                .ToListAsync();

            // Los campos de texto vienen con relleno de espacios; se recortan en memoria.
            return filas
                .Select(v => new LiquiVentaConsigDTO
                {
                    Asient = v.Asient.GetValueOrDefault(),
                    Reglon = v.Reglon.GetValueOrDefault(),
                    Fecha = v.Fecha,
                    Compro = v.Compro ?? string.Empty,
                    Nrocom = v.Nrocom ?? string.Empty,
                    Nombre = v.Nombre?.Trim() ?? string.Empty,
                    Articulo = v.Articulo?.Trim() ?? string.Empty,
                    Descri = v.Descri?.Trim() ?? string.Empty,
                    Preuni = (decimal)v.Preuni.GetValueOrDefault(),
                    Neto = v.Totnet.GetValueOrDefault(),
                    ALiquidar = v.Totnet.GetValueOrDefault(),
                    Cantidad = (decimal)v.Cantid.GetValueOrDefault(),
                    Codafi = v.Codafi?.Trim() ?? string.Empty,
                    NroRemito = v.Nrorem?.Trim()                // puede ser null
                })
                .ToList();
        }
    }
}
