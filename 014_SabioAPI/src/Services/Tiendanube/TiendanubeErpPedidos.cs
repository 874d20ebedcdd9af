/*
 * Reads voucher types from the Comprobantes table with Tabla MOVNOCONTABLES and Tipo 1, sorted by
 * code, and returns them as key/text options.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

public static class TiendanubeErpPedidos
{
    // Comprobantes candidatos a pedido: tabla MOVNOCONTABLES, tipo 1.
    public static async System.Threading.Tasks.Task<List<TiendanubeOpcionDTO>> ComprobantesDePedidoAsync(
        SabioDbContext.SabioDbContext db, CancellationToken ct = default)
    {
        // Only Codigo and Descri are fetched, untracked; trimming happens in memory after the list
        // loads.
        var listaComprobantesCru = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Tabla == "MOVNOCONTABLES" && c.Tipo == 1)
            .OrderBy(c => c.Codigo)
            .Select(c => new { c.Codigo, c.Descri })
            .ToListAsync(ct);
        // A null Descri concatenates as empty, so code "PED" with no description gives Texto "PED
        // · ".
        return listaComprobantesCru.Select(c => new TiendanubeOpcionDTO
            {
                Clave = c.Codigo!.Trim(),
                Texto = c.Codigo!.Trim() + " · " + c.Descri?.Trim(),
            }).ToList();
    }
}
