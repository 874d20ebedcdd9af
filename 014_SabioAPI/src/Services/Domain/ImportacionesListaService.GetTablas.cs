/*
 * Loads the lookup tables used by a price-list import from the database chosen by the alias and
 * packs them into one DTO. Rubros, subrubros, brands and models fill their own lists, sorted by
 * name, and each subrubro and model carries its parent number. Units, profiles, product types,
 * presentations, movement types and locations go into the Opciones dictionary under short fixed
 * keys, unsorted. All queries share one context and run one after another.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using SabioAPI.Services;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    // One option of a table: number, trimmed name and, for subrubros and models, the parent.
    private static ArticuloABMOpcionDTO V(int numero, string? nombre, int? padre = null) =>
        new() { Numero = numero, Nombre = (nombre ?? "").Trim(), Padre = padre };

    public async Task<ListaPreciosTablasDTO> GetTablasAsync(string @alias, CancellationToken ct)
    {
        // A new context per call targets the alias's database; await using disposes it when the
        // method returns or throws, so nothing leaks between tenants.
        await using SabioDbContext.SabioDbContext ctxLocal = _dbFactory.CreateDbContext(@alias);

        var dto = new ListaPreciosTablasDTO();

        // Queries are awaited one by one because a single EF Core context does not allow
        // concurrent operations on itself. A cancelled token throws out of the method and no
        // partial DTO is returned.
        var rubros = await ctxLocal.Rubros_Art
            .AsNoTracking()
            .OrderBy(x => x.Nombre)
            .Select(x => new { x.Numero, x.Nombre })
            .ToListAsync(ct);

        // V trims names only after loading, so the sort order reflects the stored, untrimmed
        // names.
        dto.Rubros = rubros.Select(x => V(x.Numero, x.Nombre)).ToList();

        var subrubros = await ctxLocal.Subrubros_Art
            .AsNoTracking()
            .OrderBy(x => x.Nombre)
            .Select(x => new { x.Numero, x.Nombre, x.Rubro })
            .ToListAsync(ct);

        // Rubro is cast to int? because V takes a nullable parent, which also lets subrubros link
        // to their rubro.
        dto.Subrubros = subrubros.Select(x => V(x.Numero, x.Nombre, (int?)x.Rubro)).ToList();

        var marcas = await ctxLocal.Marca
            .AsNoTracking()
            .OrderBy(x => x.Nombre)
            .Select(x => new { x.Numero, x.Nombre })
            .ToListAsync(ct);

        dto.Marcas = marcas.Select(x => V(x.Numero, x.Nombre)).ToList();

        var modelos = await ctxLocal.Modelo
            .AsNoTracking()
            .OrderBy(x => x.Nombre)
            .Select(x => new { x.Numero, x.Nombre, x.Marca })
            .ToListAsync(ct);

        dto.Modelos = modelos.Select(x => V(x.Numero, x.Nombre, x.Marca)).ToList();

        // These keys are the lookup names callers use. Lists under them keep the database's return
        // order, since no OrderBy is applied.
        dto.Opciones = new Dictionary<string, List<ArticuloABMOpcionDTO>>();

        var unidades = await ctxLocal.Unidades
            .AsNoTracking()
            .Select(x => new { x.Numero, x.Nombre })
            .ToListAsync(ct);

        dto.Opciones["UNIDAD"] = unidades.Select(x => V(x.Numero, x.Nombre)).ToList();

        var perfiles = await ctxLocal.Perfiles
            .AsNoTracking()
            .Select(x => new { x.Numero, x.Nombre })
            .ToListAsync(ct);

        dto.Opciones["PERFIL"] = perfiles.Select(x => V(x.Numero, x.Nombre)).ToList();

        var tipoProductos = await ctxLocal.Tipo_Producto
            .AsNoTracking()
            .Select(x => new { x.Numero, x.Nombre })
            .ToListAsync(ct);

        dto.Opciones["TIPPRO"] = tipoProductos.Select(x => V(x.Numero, x.Nombre)).ToList();

        var presentaciones = await ctxLocal.Presentaciones
            .AsNoTracking()
            .Select(x => new { x.Numero, x.Nombre })
            .ToListAsync(ct);

        dto.Opciones["PRESEN"] = presentaciones.Select(x => V(x.Numero, x.Nombre)).ToList();

        var tipoMovs = await ctxLocal.Tipomov
            .AsNoTracking()
            .Select(x => new { x.Numero, x.Nombre })
            .ToListAsync(ct);

        dto.Opciones["TIPMOV"] = tipoMovs.Select(x => V(x.Numero, x.Nombre)).ToList();

        // Only locations with Numero above zero are listed, so zero and negative numbers never
        // show up as choices.
        var ubicaciones = await ctxLocal.Ubicaciones_Art
            .AsNoTracking()
            .Where(x => x.Numero > 0)
            .Select(x => new { x.Numero, x.Nombre })
            .ToListAsync(ct);

        dto.Opciones["UBICAC"] = ubicaciones.Select(x => V(x.Numero, x.Nombre)).ToList();

        return dto;
    }
}
