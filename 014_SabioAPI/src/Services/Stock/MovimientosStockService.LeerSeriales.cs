/*
 * Fills the serial fields of recorded stock-movement lines in place, using one query that links
 * movement-serial rows to the serial table, then matching them to lines in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;
using QuataTia.DTOs;
using QuataTia.DTOs.Stock.MovimientosStock;
using Serilog;

namespace SabioAPI.Services.Stock
{
    /// <summary>
    /// Service for Movimientos de Stock (Administración de Stock — Movimientos tab).
    /// Table: MOV_ARTICULOS.
    /// </summary>
    public partial class MovimientosStockService : IMovimientosStockService
    {
        private async Task LeerSeriales(List<MovStockLineaGrabadaDTO> detalles, SabioDbContext.SabioDbContext db)
        {
            var numeros = detalles.Select(d => d.Numero).ToList();
            // The Contains filter becomes a single SQL IN over all line numbers, so the number of
            // lines doesn't change the number of queries.
            var seriales = await db.Movserialesart.AsNoTracking()
                .Join(db.Seriales.AsNoTracking(),
                    ms => ms.Nroser,
                    s => s.Numint,
                    (ms, s) => new { ms.Movart, ms.Nroser, s.Serial })
                .Where(x => numeros.Contains(x.Movart))
                .ToListAsync();

            foreach (var det in detalles)
            {
                // If a movement has several serials, only the first returned is kept; lines
                // without a match keep their current values.
                var s = seriales.FirstOrDefault(s => s.Movart == det.Numero);
                if (s != null) { det.Nroser = s.Nroser; det.Serial = s.Serial; }
            }
        }
    }
}
