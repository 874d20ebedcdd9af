/*
 * Builds the set of article codes from the catalog view that pass the store filters, optionally
 * narrowed to articles with an offer valid today. Each filter narrows the database query only when
 * its list is non-empty or its flag is set. Codes are trimmed and compared case-insensitively. An
 * offer that carries a code matches that article directly; an offer without one matches by group
 * through CalzaCon.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using QuataTia.DTOs;
using QuataTia.DTOs.Catalogo;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;


namespace SabioAPI.Services.TiendaActividad
{
    public sealed partial class TiendaActividadService
        : ServiceErrorBase,
        ITiendaActividadService
    {

        private async Task<HashSet<string>> CodigosFiltradosAsync(
        SabioDbContext.SabioDbContext db,
        TiendaFiltrosDTO f,
        CancellationToken ct)
        {
            var q = db.V_Catalogo.AsNoTracking();

            var rubros = f.Rubros.Distinct().ToList();
            var subs = f.Subrubros.Distinct().ToList();
            var marcas = f.Marcas.Distinct().ToList();

            // Codes are trimmed before the empty check, so a filter made only of blank codes
            // applies no code restriction at all.
            var codigos = f.Articulos
                .Select(c => c.Trim())
                .Where(c => c.Length > 0)
                .Distinct()
                .ToList();

            // An empty list means no restriction on that field; every applied filter is combined
            // with AND.
            if (rubros.Count > 0) q = q.Where(c => rubros.Contains(c.Rubro));
            if (subs.Count > 0) q = q.Where(c => subs.Contains(c.Subrub));
            if (marcas.Count > 0) q = q.Where(c => marcas.Contains(c.Marca));
            if (codigos.Count > 0) q = q.Where(c => codigos.Contains(c.Codart));
            if (f.Liquidacion) q = q.Where(c => c.Esliqui == 1);
            if (f.Destacados) q = q.Where(c => c.Nivel_Destacado > 0);

            // 1. CATÁLOGO
            var pares = await q
                .Select(c => new
                {
                    Codigo =
                        c.Codart,
                    Rubro =
                        c.Rubro,
                    Subrub =
                        c.Subrub,
                    Marca =
                        c.Marca
                })
                .ToListAsync(ct);

            // Codes that differ only in case or surrounding spaces collapse into one set entry.
            if (!f.Ofertas)
                return pares.Select(a => a.Codigo.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // 2. OFERTAS
            var tipo = await TipoDeOfertaAsync(db, ct);
            // DateTime.Today has no time part, so offers starting or expiring today still count,
            // and a null date leaves that side open.
            var hoy = DateTime.Today;

            var ofertasAll = await db.V_Descuentos_X_Vta.AsNoTracking()
                .Where(d => d.Tipo == tipo && d.Puede_Aplicar == 1
                            && (d.Fecvig == null || d.Fecvig <= hoy)
                            && (d.Feccad == null || d.Feccad >= hoy))
                .Select(d => new OfertaDeGrupo(d.Codart, d.Rubro, d.Subrub, d.Marca))
                .ToListAsync(ct);

            var porCodigo = ofertasAll.Where(o => !string.IsNullOrWhiteSpace(o.Codart))
                                 .Select(o => o.Codart.Trim())
                                 .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Offers with a blank code become group rules for CalzaCon.
            var porGrupo = ofertasAll.Where(o => string.IsNullOrWhiteSpace(o.Codart)).ToList();
            // The group check runs in memory, testing each catalog row against every group offer.
            pares = [.. pares.Where(a => porCodigo.Contains(a.Codigo.Trim()) || porGrupo.Any(o => o.CalzaCon(a.Rubro, a.Subrub, a.Marca)))];

            return pares.Select(a => a.Codigo.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Una oferta de V_DESCUENTOS_X_VTA. Sin código vale para un grupo: calza con el artículo
        /// cuando cada dato que trae coincide; el subrubro y la marca vacíos valen para todos, y el
        /// rubro 0 también (la vista no lo da vacío).
        /// </summary>
        private sealed record OfertaDeGrupo(string? Codart, short Rubro, short? Subrub, short? Marca)
        {
            /// <summary>
            /// For example, an offer with Rubro 0, Subrub null and Marca 5 matches any article of
            /// brand 5, whatever its rubro and subrubro.
            /// </summary>
            public bool CalzaCon(short rubro, short subrub, int marca) =>
                (Rubro == 0 || Rubro == rubro) && (Subrub == null || Subrub == subrub) && (Marca == null || Marca == marca);
        }
    }
}
