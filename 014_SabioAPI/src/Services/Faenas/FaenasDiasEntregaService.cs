/*
 * Loads the delivery-day matrix as DTOs sorted by faena day, presentation and number, and searches
 * an already loaded list. A caller can load once with ObtenerMatrizAsync and pass the list to
 * Resolver for each lookup, so lookups run no query.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Faenas.Comunes;

namespace SabioAPI.Services.Faenas;

public class FaenasDiasEntregaService : IFaenasDiasEntregaService
{
    public async Task<List<FaenaDiaEntregaDTO>> ObtenerMatrizAsync(SabioDbContext.SabioDbContext db)
    {
        var matriz = await db.Fae_Dias_Ent
            .AsNoTracking()
            .OrderBy(d => d.Diafae)
            .ThenBy(d => d.Presen)
            .ThenBy(d => d.Numero)
            .Select(d => new FaenaDiaEntregaDTO
            {
                Numero = d.Numero,
                DiaFaena = d.Diafae,
                Presentacion = d.Presen,
                DiaEntrega = d.Diaent,
                SemanaSiguiente = d.Semsig == "S",
                Familia = d.Famili,
            })
            .ToListAsync();

        return matriz;
    }

    public FaenaDiaEntregaDTO? Resolver(IReadOnlyList<FaenaDiaEntregaDTO> matriz, short diaFaena, string presentacion)
    {
        // With a list from ObtenerMatrizAsync, duplicates yield the lowest Numero; no match
        // returns null.
        return matriz.FirstOrDefault(d => d.DiaFaena == diaFaena && d.Presentacion == presentacion);
    }
}
