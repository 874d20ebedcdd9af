using System;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services
{
    // Toda la caché que vive "detrás" de un alias (de una base).
    //
    // Su razón de ser es limpiarla cuando algo cambia en la base:
    // los catálogos cambiaron, hay otro precio BASE, etc.
    public sealed class CachesDeEmpresa
    {
        private readonly ICacheService       _cache;
        private readonly ISistemaConfigService    _sistema;
        private readonly ISqlCatalogService  _catalogo;
        private readonly ISabioDbContextFactory _contextos;

        public CachesDeEmpresa(ICacheService cache, ISistemaConfigService sistema, ISqlCatalogService catalogo, ISabioDbContextFactory contextos)
        {
            _cache     = cache;
            _sistema   = sistema;
            _catalogo  = catalogo;
            _contextos = contextos;
        }

        // Borra todas las claves cacheadas de un alias y las de su base (servidor/base).
        // Para los precios la clave lleva la base dentro: si dos alias comparten
        // base comparten entrada.
        // Devuelve cuántas claves que nombran al alias se quitaron.
        public async Task<int> LimpiarAsync(string alias)
        {
            // Runs first and counts alone toward the return value; the prefix removals below are
            // not counted.
            int borradas = _cache.RemoveDeAlias(alias);

            // Los descuentos se borran por la base, no por el alias.
            using (SabioDbContext.SabioDbContext db = _contextos.CreateDbContext(alias))
            {
                // Discounts and prices are keyed by database, so clearing one alias also clears
                // them for every other alias that shares that database.
                await _cache.RemoveByPrefixAsync(PreciosService.PrefijoDescuentos(db));
                
                // Los precios llevan la base DENTRO de la clave.
                await _cache.RemoveByPrefixAsync(CachePorBase.Prefijo(db));
            }

            // Each of these services clears its own per-alias cache; the order among them does not
            // matter.
            await _sistema.InvalidateComprobantesCacheAsync(alias);
            await _sistema.InvalidateParametrosCacheAsync(alias);
            await _sistema.InvalidateArbolCacheAsync(alias);
            await _sistema.InvalidateNodosCacheAsync(alias);
            await _sistema.InvalidatePermisosCacheAsync(alias);
            _catalogo.Invalidar(alias);

            return borradas;
        }   
    }
}
