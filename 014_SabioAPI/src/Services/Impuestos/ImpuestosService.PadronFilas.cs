/*
 * Summarises Alicuotasper rows per jurisdiction, names each one from Impuestos, and caches the
 * list for an hour. On a cache miss it groups the rows first, then looks up names only for the
 * grouped ids.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.Impuestos;
using SabioDbContext;

namespace SabioAPI.Services.Impuestos
{
    public partial class ImpuestosService : ServiceErrorBase, IImpuestosService
    {
        public async Task<List<ImpuestosPadronFilaDTO>> GetPadronFilas(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            var cacheKey = $"impuestos:padrones:{Alias}";
            // The key includes Alias, so each Alias value has its own cached list.
            if (cache.TryGetValue(cacheKey, out List<ImpuestosPadronFilaDTO>? cached) && cached != null)
                return cached;

            // Each Max is taken separately, so Desde, Hasta and Publicado may come from different
            // rows of the same jurisdiction.
            var resumen = await db.Alicuotasper
                .AsNoTracking()
                .GroupBy(a => a.Jurisd)
                .Select(g => new { Jurisd = g.Key, Filas = g.Count(), Desde = g.Max(x => x.Vigdsd), Hasta = g.Max(x => x.Vighst), Publicado = g.Max(x => x.Fecpub) })
                .ToListAsync(ct);

            var ids = resumen.Select(g => g.Jurisd).ToList();
            var nombres = await db.Impuestos
                .AsNoTracking()
                .Where(i => ids.Contains(i.Numero))
                .ToDictionaryAsync(i => i.Numero, i => i.Nombre, ct);

            var result = resumen
                .Select(g => new ImpuestosPadronFilaDTO
                {
                    Jurisd = g.Jurisd,
                    Impuesto = nombres.TryGetValue(g.Jurisd, out var n) ? n : null,
                    Filas = g.Filas,
                    Desde = g.Desde,
                    Hasta = g.Hasta,
                    Publicado = g.Publicado,
                })
                .OrderBy(f => f.Jurisd)
                .ToList();

            // Size = 1 counts against the cache's SizeLimit if one is set, and the entry expires
            // one hour after it is stored.
            cache.Set(cacheKey, result, new MemoryCacheEntryOptions { Size = 1, AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1) });
            return result;
        }
    }
}
