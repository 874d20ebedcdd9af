/*
 * Looks up the Forpagos number for a name containing "contado", falling back to the lowest number.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibreVentasErp
    {
        private static async Task<short> ObtenerNumeroFormaPagoContadoAsync(SabioDbContext.SabioDbContext db,
                                                                     CancellationToken ct)
        {
            // Sorting by Numero makes the lowest-numbered match win and sets the fallback.
            var list = await db.Forpagos.AsNoTracking()
                              .OrderBy(f => f.Numero)
                              .Select(f => new { f.Numero, f.Nombre })
                              .ToListAsync(ct);

            // A null name counts as empty and never matches; case is ignored.
            var cont = list.FirstOrDefault(f => (f.Nombre ?? "").Contains("contado",
                                           StringComparison.OrdinalIgnoreCase));
            // Rows 1 "Tarjeta" and 3 "Contado" give 3; without a match, 1; an empty table gives 0.
            return cont?.Numero ?? list.FirstOrDefault()?.Numero ?? (short)0;
        }
    }
}
