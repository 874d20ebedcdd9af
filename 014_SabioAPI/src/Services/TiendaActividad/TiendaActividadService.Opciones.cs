/*
 * Builds the option lists for the store screens' autocompletes and combos: sellers, categories,
 * subcategories and brands, each read from its table with only number and name, plus the parent
 * category for subcategories. Every list drops rows with blank names, trims the names, sorts by
 * the trimmed name and maps the number to Valor and the name to Texto. The category rows are read
 * once and serve two purposes: they build the category list, and they build a number-to-name
 * lookup that fills each subcategory's Detalle. The queries are awaited one after another on the
 * same context, since EF Core does not allow concurrent operations on one DbContext.
 */
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.TiendaActividad
{
    public sealed partial class TiendaActividadService
    {
        // ----------------------------
        // Opciones unificadas (autocomplete + combos)
        // ----------------------------

        public async Task<TiendaOpcionesDTO> ObtenerOpcionesAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // rubros (para mapear subrubro->rubro nombre)
            var rubros = await db.Rubros_Art
                .AsNoTracking()
                .Select(r => new
                {
                    r.Numero,
                    r.Nombre
                })
                .ToListAsync(ct);

            // Keyed by category number, so a repeated Numero would make ToDictionary throw. Null
            // names become empty strings here, and blank-named categories stay in this lookup even
            // though the category list below leaves them out.
            var nombreRubro = rubros.ToDictionary(
                r => r.Numero,
                r => (r.Nombre ?? "").Trim()
            );

            var dto = new TiendaOpcionesDTO();

            // Vendedores
            dto.Vendedores = (await db.Vendedores
                    .AsNoTracking()
                    .Select(v => new
                    {
                        v.Numero,
                        v.Nombre
                    })
                    .ToListAsync(ct))
                .Where(v => !string.IsNullOrWhiteSpace(v.Nombre))
                .OrderBy(v => v.Nombre.Trim())
                .Select(v => new TiendaOpcionDTO
                {
                    Valor = v.Numero.ToString(),
                    Texto = v.Nombre.Trim(),
                    Detalle = v.Numero.ToString()
                })
                .ToList();

            // Rubros
            dto.Rubros = rubros
                .Where(r => !string.IsNullOrWhiteSpace(r.Nombre))
                .OrderBy(r => r.Nombre.Trim())
                .Select(r => new TiendaOpcionDTO
                {
                    Valor = r.Numero.ToString(),
                    Texto = r.Nombre.Trim()
                })
                .ToList();

            // Subrubros (Subrubros_Art trae Rubro => sirve para detalle)
            var subrubros = await db.Subrubros_Art
                .AsNoTracking()
                .Select(s => new
                {
                    s.Numero,
                    s.Nombre,
                    s.Rubro
                })
                .ToListAsync(ct);

            // Detalle gets the parent category's name. A subcategory whose Rubro matches no
            // category gets null, and one whose category has a blank name gets an empty string.
            dto.Subrubros = subrubros
                .Where(s => !string.IsNullOrWhiteSpace(s.Nombre))
                .OrderBy(s => s.Nombre.Trim())
                .Select(s => new TiendaOpcionDTO
                {
                    Valor = s.Numero.ToString(),
                    Texto = s.Nombre.Trim(),
                    Detalle = nombreRubro.GetValueOrDefault(s.Rubro)
                })
                .ToList();

            // Marcas (catálogo)
            var marcas = await db.Marca
                .AsNoTracking()
                .Select(m => new
                {
                    m.Numero,
                    m.Nombre
                })
                .ToListAsync(ct);

            dto.Marcas = marcas
                .Where(m => !string.IsNullOrWhiteSpace(m.Nombre))
                .OrderBy(m => m.Nombre.Trim())
                .Select(m => new TiendaOpcionDTO
                {
                    Valor = m.Numero.ToString(),
                    Texto = m.Nombre.Trim()
                })
                .ToList();

            return dto;
        }
    }
}
