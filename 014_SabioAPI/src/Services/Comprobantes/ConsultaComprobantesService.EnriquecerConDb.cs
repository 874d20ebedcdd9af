/*
 * Fills in extra fields on already-built comprobante items from the database, changing them in
 * place. Accounting items take text, CAE data, amounts and a deposit number from rows whose Asient
 * matches. Items from the non-accounting table take theirs from rows whose Numint equals the
 * item's Asient. Each pass first gathers distinct positive keys, loads only the matching rows
 * without change tracking, then copies values onto each item and passes the four amounts to
 * AplicarPorDesc.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesService : IConsultaComprobantesService
{
    public async Task EnriquecerConDbAsync(SabioDbContext.SabioDbContext db, List<ConsultaComprobantesItemDTO> items)
    {
        if (items.Count == 0)
            return;

        // Items with Asient zero or below stay out of the key list, so they are still visited by
        // the loop but never find a row.
        var asientosCon = items.Where(i => i.EsContable && i.Asient > 0).Select(i => i.Asient).Distinct().ToList();
        if (asientosCon.Count > 0)
        {
            var filas = await db.Movcontables.AsNoTracking()
                .Where(m => asientosCon.Contains(m.Asient))
                .Select(m => new { m.Asient, m.Texto1, m.Feccae, m.Nrocae, m.Nrodes, m.Neto1, m.Neto2, m.Nograb, m.Descue })
                .ToListAsync();

            var depAsientos = await db.Asientos.AsNoTracking()
                .Where(a => asientosCon.Contains(a.Numero))
                .Select(a => new { a.Numero, a.Deposi })
                .ToListAsync();

            foreach (var item in items.Where(i => i.EsContable))
            {
                // When several movement rows share an Asient, only the first one returned is used.
                var row = filas.FirstOrDefault(x => x.Asient == item.Asient);
                if (row is not null)
                {
                    item.Texto1 = row.Texto1;
                    item.Feccae = row.Feccae;
                    // An Nrocae already on the item wins, and the row's value is only a fallback
                    // for a blank one.
                    if (string.IsNullOrWhiteSpace(item.Nrocae))
                        item.Nrocae = row.Nrocae;
                    item.Nrodes = row.Nrodes;
                    AplicarPorDesc(item, row.Neto1, row.Neto2, row.Nograb, row.Descue);
                }

                var dep = depAsientos.FirstOrDefault(x => x.Numero == item.Asient);
                if (dep is not null)
                    item.DepositoNum = dep.Deposi;
            }
        }

        // Only items from the non-accounting table are queried, and the loop below matches only
        // those items by Asient against the fetched rows.
        var asientosNoCon = items
            .Where(i => !i.EsContable && i.Tabla.Equals(TablaNoContables, StringComparison.OrdinalIgnoreCase) && i.Asient > 0)
            .Select(i => i.Asient)
            .Distinct()
            .ToList();

        // With no keys left, returning here skips the second query entirely.
        if (asientosNoCon.Count == 0)
            return;

        var filasNoCon = await db.Movnocontables.AsNoTracking()
            .Where(m => asientosNoCon.Contains(m.Numint))
            .Select(m => new { m.Numint, m.Texto1, m.Nrodes, m.Deposi, m.Vended, m.Neto1, m.Neto2, m.Nograb, m.Descue })
            .ToListAsync();

        foreach (var item in items.Where(i => !i.EsContable && i.Tabla.Equals(TablaNoContables, StringComparison.OrdinalIgnoreCase)))
        {
            var row = filasNoCon.FirstOrDefault(x => x.Numint == item.Asient);
            if (row is null)
                continue;

            item.Texto1 = row.Texto1;
            item.Nrodes = row.Nrodes;
            item.DepositoNum = row.Deposi;
            // A salesperson already set to a non-zero value is kept, and the row's Vended fills
            // only a null or zero.
            if (item.Vended is null or 0)
                item.Vended = row.Vended;
            AplicarPorDesc(item, row.Neto1, row.Neto2, row.Nograb, row.Descue);
        }
    }
}
