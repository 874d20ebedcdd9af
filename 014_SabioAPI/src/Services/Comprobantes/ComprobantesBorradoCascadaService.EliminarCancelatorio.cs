/*
 * Deletes a cancelatorio and its dependents, returning null on success or an error message. It
 * deletes detail rows, the application rows they point to, the linked accounting entries, and
 * finally the header.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Borra un comprobante en cascada para reemplazarlo: elimina detalles,
/// aplicaciones y asientos contables asociados antes de la cabecera.
/// </summary>
public partial class ComprobantesBorradoCascadaService
    : IComprobantesBorradoCascadaService
{
    public async Task<string?> EliminarCancelatorioAsync(
        SabioDbContext.SabioDbContext db, int numcan)
    {
        var entidad = await db.Cancelatorios
            .FirstOrDefaultAsync(c => c.Numint == numcan);
        if (entidad == null)
            return "Cancelatorio no encontrado.";

        // The origin/destination pairs are read before the detail rows are deleted, because
        // afterwards they could no longer be queried.
        var detalles = await db.Detcancelatorios
            .AsNoTracking()
            .Where(d => d.Numint == numcan)
            .Select(d => new { d.Origen, d.Destin })
            .ToListAsync();

        await db.Detcancelatorios
            .Where(d => d.Numint == numcan)
            .ExecuteDeleteAsync();

        foreach (var d in detalles)
        {
            // Each pair removes every matching application row. A repeated pair simply deletes
            // nothing the second time.
            await db.Detaplicaciones
                .Where(x => x.Origen == d.Origen && x.Destin == d.Destin)
                .ExecuteDeleteAsync();
        }

        // Entry numbers are collected before their link rows are deleted.
        var asients = await db.Asixcancelatorios
            .AsNoTracking()
            .Where(a => a.Numcan == numcan)
            .Select(a => a.Numasi)
            .ToListAsync();

        await db.Asixcancelatorios
            .Where(a => a.Numcan == numcan)
            .ExecuteDeleteAsync();

        foreach (var asient in asients)
        {
            // The first error stops the loop and is returned, so the header is never marked for
            // removal.
            string? e = await EliminarAsientoAsync(db, asient);
            if (e != null)
                return e;
        }

        // The bulk deletes above ran immediately, but this Remove only marks the tracked header.
        // The header is deleted when SaveChanges is called.
        db.Cancelatorios.Remove(entidad);
        return null;
    }
}
