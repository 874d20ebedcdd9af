/*
 * Two lookups keyed by an entry number, both reading without change tracking. One joins
 * non-accounting detail links to movement details, sums quantities per document number, hands
 * those sums to the header loader and deduplicates the result. The other checks four movement
 * tables for a first matching row and collects a table tag and voucher code for each table that
 * has one.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    private static async Task<List<ComprobanteAplicacionLineaDTO>> CargarAplicacionesPorAsientoBidireccionalAsync(
        SabioDbContext.SabioDbContext db,
        int asient)
    {
        List<ComprobanteAplicacionLineaDTO> aplicaciones = new();

        // Detalles no contables vinculados al asiento, agrupados por número.
        var resumen = await (
            from c in db.Detconxnoconxart.AsNoTracking()
            where c.Asient == asient
            join d in db.Detmovnoconart.AsNoTracking() on c.Numint equals d.Numint
            group d by d.Numero into g
            select new
            {
                // The key is d.Numero, not d.Numint. Total and Aplica are the same sum, so each
                // group reports as fully applied: quantities 3, null and 2 give 5 and 5.
                Numint = g.Key,
                Total = g.Sum(x => x.Cantid ?? 0),
                Aplica = g.Sum(x => x.Cantid ?? 0)
            }).ToListAsync();

        // Every tuple is passed with Anulado set to -1.
        await AgregarCabecerasNoContablesAsync(
            db,
            aplicaciones,
            resumen.Select(g => (g.Numint, g.Total, g.Aplica, Anulado: -1)));

        // Headers loaded above may repeat, so deduplication runs last.
        return DeduplicarAplicaciones(aplicaciones);
    }

    private static async Task<List<(string Tabla, string Compro)>> CargarLineasComprobanteContableAsync(
        SabioDbContext.SabioDbContext db,
        int asient)
    {
        List<(string Tabla, string Compro)> lineas = new();

        var cabeceraContable = await db.Movcontables.AsNoTracking()
            .Where(m => m.Asient == asient)
            .Select(m => new { m.Compro })
            .FirstOrDefaultAsync();

        // Only the first matching row is read, and a null voucher code becomes an empty string.
        if (cabeceraContable is not null)
            lineas.Add((TablaContables, cabeceraContable.Compro ?? string.Empty));

        // The same number is matched against Numint here and Nroint for stock. One entry can yield
        // up to four lines, in a fixed order, and no match yields an empty list.
        var cabeceraNoContable = await db.Movnocontables.AsNoTracking()
            .Where(m => m.Numint == asient)
            .Select(m => new { m.Compro })
            .FirstOrDefaultAsync();

        if (cabeceraNoContable is not null)
            lineas.Add((TablaNoContables, cabeceraNoContable.Compro ?? string.Empty));

        var cancelatorio = await db.Cancelatorios.AsNoTracking()
            .Where(m => m.Numint == asient)
            .Select(m => new { m.Compro })
            .FirstOrDefaultAsync();

        if (cancelatorio is not null)
            lineas.Add((TablaCancelatorios, cancelatorio.Compro ?? string.Empty));

        var stock = await db.Mov_Articulos.AsNoTracking()
            .Where(m => m.Nroint == asient)
            .Select(m => new { m.Compro })
            .FirstOrDefaultAsync();

        if (stock is not null)
            lineas.Add((TablaStock, stock.Compro ?? string.Empty));

        return lineas;
    }
}
