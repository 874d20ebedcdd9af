/*
 * Helpers for the agenda's links to other records. BuscarClientesPorEmpresaCoreAsync matches a
 * fuzzy name against a per-alias client list that ClientesPorEmpresa keeps for ten minutes.
 * AnotarVinculosAsync fills the display name of each item's link, with one batched query per table
 * among Cuentas, CasosLegales, Asuntos and Productos.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Search;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    private static async Task<List<AgendaVinculoOpcionDTO>> BuscarClientesPorEmpresaCoreAsync(string buscado, string alias, SabioDbContext.SabioDbContext db)
    {
        // A missing or expired entry for the alias triggers a reload of the whole list; a fresh
        // entry is reused without a query.
        if (!ClientesPorEmpresa.TryGetValue(alias, out var cache) || cache.ExpiraUtc < DateTime.UtcNow)
        {
            var clientes = await db.Cuentas
                .AsNoTracking()
                .Where(c => c.Tipo == 1 && c.Habili != true)
                .Select(c => new { c.Numint, c.Nombre })
                .ToListAsync();

            var opciones = clientes
                .Select(c => (c.Numint, Nombre: (c.Nombre ?? string.Empty).Trim()))
                .ToList();

            // The new entry expires ten minutes after the load and replaces any older one for the
            // alias.
            cache = (DateTime.UtcNow.AddMinutes(10), opciones);
            ClientesPorEmpresa[alias] = cache;
        }

        var matches = cache.Cacheados
            .Select(x => new { x.Numero, x.Nombre, Score = FuzzyFieldMatch.Score(buscado, x.Nombre, isAlias: false) })
            .Where(x => x.Score > 0)
            .ToList();

        if (matches.Count == 0)
            return new List<AgendaVinculoOpcionDTO>();

        var mejor = matches.Max(x => x.Score);

        // The kept scores are those within 10 of the best, but never below 24. A best of 40 keeps
        // 30 and up, a best of 30 keeps 24 and up, and a best under 24 keeps nothing. The
        // survivors are sorted by name, not by score, and capped at 12.
        return matches
            .Where(x => x.Score >= Math.Max(24, mejor - 10))
            .OrderBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .Take(12)
            .Select(x => new AgendaVinculoOpcionDTO
            {
                Numero = x.Numero,
                Nombre = x.Nombre
            })
            .ToList();
    }

    /// <summary>
    /// Sets Vinculo.Nombre on the items in place; items with no link are left alone.
    /// </summary>
    private static async Task AnotarVinculosAsync(IReadOnlyList<AgendaItemDTO> items, SabioDbContext.SabioDbContext db)
    {
        // Keys have the form tipo:numero. Links with a blank key or a non-positive number are
        // ignored, and one key is kept per type and number.
        var vinculos = items.Select(x => x.Vinculo)
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Clave) && x.Numero > 0)
            .GroupBy(x => new { x.Tipo, x.Numero })
            .Select(x => x.Select(h => h.Clave!).First())
            .ToList();

        if (vinculos.Count == 0)
            return;

        // Keys are grouped by type prefix into deduplicated number lists, so each table is queried
        // once. int.Parse expects the part after the colon to be numeric.
        var clientesNums = vinculos.Where(v => v!.StartsWith($"{(int)ActividadVinculoTipo.Cliente}:", StringComparison.Ordinal))
            .Select(v => int.Parse(v!.Split(':')[1])).Distinct().ToList();
        var casosNums = vinculos.Where(v => v!.StartsWith($"{(int)ActividadVinculoTipo.CasoLegal}:", StringComparison.Ordinal))
            .Select(v => int.Parse(v!.Split(':')[1])).Distinct().ToList();
        var asuntosNums = vinculos.Where(v => v!.StartsWith($"{(int)ActividadVinculoTipo.Asunto}:", StringComparison.Ordinal))
            .Select(v => int.Parse(v!.Split(':')[1])).Distinct().ToList();
        var productosNums = vinculos.Where(v => v!.StartsWith($"{(int)ActividadVinculoTipo.ProductoComercial}:", StringComparison.Ordinal))
            .Select(v => int.Parse(v!.Split(':')[1])).Distinct().ToList();

        // A type with no numbers skips its query.
        List<(int Numero, string Nombre)> clientes = clientesNums.Count == 0
            ? new List<(int Numero, string Nombre)>()
            : await db.Cuentas.Where(c => clientesNums.Contains(c.Numint))
                .Select(c => new ValueTuple<int, string>(c.Numint, c.Nombre ?? string.Empty)).ToListAsync();

        List<(short Numero, string Nombre)> casos = casosNums.Count == 0
            ? new List<(short Numero, string Nombre)>()
            : await db.CasosLegales.Where(c => casosNums.Contains(c.Idcasolegal))
                .Select(c => new ValueTuple<short, string>(c.Idcasolegal, c.Referencia ?? string.Empty)).ToListAsync();

        List<(short Numero, string Nombre)> asuntos = asuntosNums.Count == 0
            ? new List<(short Numero, string Nombre)>()
            : await db.Asuntos.Where(a => asuntosNums.Contains(a.Idasunto))
                .Select(a => new ValueTuple<short, string>(a.Idasunto, a.Nombre ?? string.Empty)).ToListAsync();

        List<(int Numero, string Nombre)> productos = productosNums.Count == 0
            ? new List<(int Numero, string Nombre)>()
            : await db.Productos.Where(p => productosNums.Contains(p.IDProducto))
                .Select(p => new ValueTuple<int, string>(p.IDProducto, p.Nombre ?? string.Empty)).ToListAsync();

        // The same tipo:numero keys are rebuilt from the rows found and mapped to their names. A
        // link whose record wasn't found gets no entry and keeps its current name.
        var dic = clientes.Select(x => $"{(int)ActividadVinculoTipo.Cliente}:{x.Numero}")
            .Concat(casos.Select(x => $"{(int)ActividadVinculoTipo.CasoLegal}:{x.Numero}"))
            .Concat(asuntos.Select(x => $"{(int)ActividadVinculoTipo.Asunto}:{x.Numero}"))
            .Concat(productos.Select(x => $"{(int)ActividadVinculoTipo.ProductoComercial}:{x.Numero}"))
            .ToDictionary(x => x, x =>
            {
                var p = x.Split(':');
                var tipo = int.Parse(p[0]);
                var num = int.Parse(p[1]);
                return tipo switch
                {
                    (int)ActividadVinculoTipo.Cliente => clientes.FirstOrDefault(c => c.Numero == num).Nombre,
                    (int)ActividadVinculoTipo.CasoLegal => casos.FirstOrDefault(c => c.Numero == num).Nombre,
                    (int)ActividadVinculoTipo.Asunto => asuntos.FirstOrDefault(c => c.Numero == num).Nombre,
                    (int)ActividadVinculoTipo.ProductoComercial => productos.FirstOrDefault(c => c.Numero == num).Nombre,
                    _ => null
                };
            });

        foreach (var item in items)
        {
            if (item.Vinculo is null || string.IsNullOrWhiteSpace(item.Vinculo.Clave))
                continue;

            // The lookup uses the item's own Clave, so every item sharing a key receives the name.
            if (dic.TryGetValue(item.Vinculo.Clave, out var n))
                item.Vinculo.Nombre = n;
        }
    }
}
