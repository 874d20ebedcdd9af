/*
 * Ranks missing items by how often each article code repeats and summarizes every kept code,
 * resolving location numbers to display codes with one lookup query. Groups are counted, sorted
 * and cut to cuantos before the context is opened; only the first five results get DondeHay
 * filled.
 */
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.BuhoV2;

public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
{
    private async Task<List<FaltanteRepetidoBuhoDTO>> FaltantesAsync(List<Faltante> faltantes, int cuantos)
    {
        // Empty input returns before a database context is created.
        if (faltantes.Count is 0) return [];
        // Ties in count are ordered by code, so counts 3, 3, 1 with cuantos 2 keep both threes,
        // lower code first.
        var grupos = faltantes.GroupBy(f => f.Codart).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(cuantos).ToList();
        var resultado = new List<FaltanteRepetidoBuhoDTO>();
        await using var db = _dbFactory.CreateDbContext(Alias);
        var ubicaciones = grupos.SelectMany(g => g.Select(f => f.Ubicar)).Distinct().ToList();
        // One query covers locations of all kept groups; each name falls back from Codigo to
        // Nombre, then empty.
        var codigos = (await db.Ubicaciones_Art.AsNoTracking()
            .Where(u => ubicaciones.Contains(u.Numero))
            .Select(u => new { u.Numero, u.Codigo, u.Nombre })
            .ToListAsync())
            .ToDictionary(u => u.Numero, u => (u.Codigo ?? u.Nombre ?? string.Empty).Trim());
        foreach (var g in grupos)
        {
            // Locations missing from the lookup or blank are dropped, and duplicates removed.
            var posiciones = g.Select(f => f.Ubicar).Where(p => codigos.ContainsKey(p)).Distinct().Select(p => codigos[p]).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();
            var item = new FaltanteRepetidoBuhoDTO
            {
                Codart = g.Key,
                Descri = g.First().Descri,
                Veces = g.Count(),
                Posiciones = posiciones,
                Equipos = g.Select(f => f.EquipoId).Distinct().Count(),
                Ultima = g.Max(f => f.Momento),
            };
            if (resultado.Count < 5) item.DondeHay = await DondeHayAsync(g.Key, posiciones);
            resultado.Add(item);
        }
        return resultado;
    }
}
