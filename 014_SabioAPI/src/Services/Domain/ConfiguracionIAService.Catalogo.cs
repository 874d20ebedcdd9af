/*
 * Builds a read-only inventory of use cases for the database named by the alias. It checks read
 * permission first, then loads a narrow projection of use-case rows and of menu-tree branches.
 * From these it derives totals, the busiest forms, node counts per branch, and warnings about
 * orphan screens, screens without a form, and blocked cases. A missing permission returns an empty
 * result carrying only a warning.
 */
using Microsoft.EntityFrameworkCore;

using SabioAPI.Interfaces;

using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Services.Domain;


public sealed partial class ConfiguracionIAService : ServiceErrorBase, IConfiguracionIAService
{
    public async Task<CasoUsoInventarioDTO> InventarioAsync(string alias, CancellationToken ct = default)
    {
        CasoUsoInventarioDTO resultado = new();

        // Without permission the method returns before creating a context, so every count keeps
        // its default value.
        if (!await PuedeLeerAsync(alias, PermisoVerCasosUso))
        {
            resultado.Avisos.Add(SinLectura(PermisoVerCasosUso, "la configuración de casos de uso"));
            return resultado;
        }

        await using SabioDbContext.SabioDbContext db = _db.CreateDbContext(alias);

        //  Solo se consultan las columnas que el inventario necesita: así sigue siendo barato.
        var filas = await db.Usecase
            .AsNoTracking()
            .Select(u => new { u.Codigo, u.Esnodo, u.Formul, u.Parame, u.Rama })
            .ToListAsync(ct);

        // Del árbol solo interesan el código y la etiqueta.
        var ramas = await db.Arbol
                .AsNoTracking()
                .Select(a => new { a.Codigo, a.Label })   // solo Codigo y Label
                .ToListAsync(ct);
        // Branch codes are trimmed and compared case-insensitively, and the screen-to-branch
        // lookups below use the same rule.
        HashSet<string> ramasSet = ramas
            .Select(r => (r.Codigo ?? "").Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);


        resultado.Total = filas.Count;
        // Esnodo is nullable, so null and false both count as permissions and Pantallas plus
        // Permisos always equals Total.
        resultado.Pantallas = filas.Count(f => f.Esnodo == true);
        resultado.Permisos = filas.Count(f => f.Esnodo != true);
        resultado.ConParame = filas.Count(f => !string.IsNullOrWhiteSpace(f.Parame));
        resultado.Ramas = ramasSet.Count;

        // Forms are merged by trimmed, case-insensitive name, so "FrmA" and "frma " form one group
        // of 2. Only the top 15 by screen count are kept, with ties ordered by name.
        resultado.Formularios = filas
            .Where(f => f.Esnodo == true && !string.IsNullOrWhiteSpace(f.Formul))
            .GroupBy(f => (f.Formul ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new CasoUsoFormularioDTO(g.Key, g.Count()))
            .OrderByDescending(f => f.Pantallas)
            .ThenBy(f => f.Formul, StringComparer.OrdinalIgnoreCase)
            .Take(15)
            .ToList();

        Dictionary<string, int> porRama = filas
            .Where(f => f.Esnodo == true)
            .GroupBy(f => (f.Rama ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Every Arbol row yields an entry, and GetValueOrDefault gives 0 nodes to a branch that no
        // screen uses.
        resultado.RamasDelMenu = ramas
            .Select(r => new CasoUsoRamaDTO
            {
                Codigo = (r.Codigo ?? "").Trim(),
                Etiqueta = (r.Label ?? "").Trim(),
                Nodos = porRama.GetValueOrDefault((r.Codigo ?? "").Trim()),
            })
            .OrderByDescending(r => r.Nodos)
            .ThenBy(r => r.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToList();

        //  Pantallas que cuelgan de una rama que no existe: no se dibujan.
        List<string> huerfanas = filas
            .Where(f => f.Esnodo == true && !ramasSet.Contains((f.Rama ?? "").Trim()))
            .Select(f => (f.Codigo ?? "").Trim())
            .ToList();

        // The message names at most 8 codes. With 10 orphans it reports 10, lists 8 and appends
        // "…".
        if (huerfanas.Count > 0)
        {
            resultado.Avisos.Add(
                $"{huerfanas.Count} pantalla(s) cuelgan de una rama que no existe y no se dibujan: " +
                string.Join(", ", huerfanas.Take(8)) + (huerfanas.Count > 8 ? "…" : "") + "."
            );
        }

        int sinFormulario = filas.Count(f => f.Esnodo == true && string.IsNullOrWhiteSpace(f.Formul));
        if (sinFormulario > 0)
            resultado.Avisos.Add($"{sinFormulario} pantalla(s) no tienen formulario: no abren nada.");

        // This is a separate count query over all use cases, screens and permissions alike.
        int bloqueados = await db.Usecase.AsNoTracking().CountAsync(u => u.Bloque == true, ct);
        if (bloqueados > 0)
        {
            resultado.Avisos.Add(
                $"{bloqueados} caso(s) de uso están bloqueados: quedan denegados a todo usuario " +
                "no supervisor aunque se los otorguen."
            );
        }

        return resultado;
    }
}
