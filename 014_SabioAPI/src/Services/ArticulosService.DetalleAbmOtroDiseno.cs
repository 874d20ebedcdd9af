/*
 * Builds the full view of one article for its maintenance screen, and separately its price lists,
 * reading from a database chosen per caller. Both methods take the tenant from the current user's
 * claims, open a short-lived context and pass it to shared mapping helpers and the stock services.
 * The detail merges prices, general data, cached physical and committed stock, incoming stock,
 * per-warehouse stock and stock-related article fields into one DTO. Either method returns null
 * when the tenant or the article cannot be resolved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Server;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.Reportes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        public async Task<ArticuloABMDetalleDTO?> ObtenerDetalleParaABMAsync(string codart)
        {
            // The database is picked from the caller's "Alias" claim, lowercased. With no HTTP
            // context, no user or no such claim, the method returns null before any query runs.
            string? alias = _contextAccessor.HttpContext?.User?.Claims
                                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias)) return null;
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // ── Reusar métodos existentes ─────────────────────────────────────
            var precios = await MapPreciosAbmAsync(db, codart);
            // A null price result ends the call with null, so the caller sees the article as not
            // found. The stock and article queries below are never reached in that case.
            if (precios == null) return null;

            // ── Stock: reusar methods del service (que tienen cache interno) ──
            var stockFisico = await _stockService.ObtenerStockFisicoConCacheAsync(
                db, new List<string> { codart }, null, CacheService);

            // Committed stock is asked for with the Comprometido type through the same cache as
            // physical stock, so repeated calls for the same article may not hit the database.
            var stockComprometido = await _stockReglasService
                .ObtenerStockComprometidoConCacheAsync(
                    db, new List<string> { codart }, (short)StockComprometidoTipo.Comprometido, CacheService);

            // Incoming stock is queried directly, not through the cache, and keyed by article
            // code. A code with no row counts as 0 further down.
            var stockAIngresar = await _stockReglasService
                .QueryStockAIngresarPorArticulo(db, (short)StockComprometidoTipo.Comprometido, [codart])
                .ToDictionaryAsync(x => x.Codart, x => x.Cantidad);

            // ── Datos complementarios del artículo ────────────────────────────
            var articulo = await db.Articulos.AsNoTracking()
                .Where(a => a.Codigo == codart)
                .Select(a => new
                {
                    a.Nivmin,
                    a.Nivrep,
                    a.Nivopt,
                    a.Codmtx,
                    a.Codafi,
                    a.Remcar,
                    a.Peso,
                    a.Volumen,
                    a.Vtaweb,
                    NivelDestacado = a.Nivel_Destacado,
                    a.Conpic,
                    a.Wooid
                })
                .FirstOrDefaultAsync();

            var stockPorDepositos = await MapStockPorDepositosAbmAsync(db, codart);
            // GetValueOrDefault turns an article absent from the stock results into zero stock,
            // not an error.
            var stockFis = stockFisico.GetValueOrDefault(codart, 0m);
            var stockComp = stockComprometido.GetValueOrDefault(codart, 0m);

            var datosGenerales = await MapDatosGeneralesAbmAsync(db, codart);

            // Available stock is physical minus committed with no floor: 10 physical and 3
            // committed give 7, while 2 and 5 give -3. If the article row was not found, levels,
            // weight and volume fall back to 0, flags to false and codes to null.
            var detalle = new ArticuloABMDetalleDTO
            {
                DatosGenerales = datosGenerales,
                Precios = precios,
                Stock = new ArticuloABMStockDTO
                {
                    StockFisico = stockFis,
                    StockComprometido = stockComp,
                    StockDisponible = stockFis - stockComp,
                    StockAIngresar = stockAIngresar.GetValueOrDefault(codart, 0m),
                    NivelMinimo = articulo?.Nivmin ?? 0,
                    NivelReposicion = articulo?.Nivrep ?? 0,
                    NivelOptimo = articulo?.Nivopt ?? 0,
                    StockPorDepositos = stockPorDepositos,
                    Codmtx = articulo?.Codmtx,
                    Codafi = articulo?.Codafi,
                    Remcar = articulo?.Remcar,
                    Peso = articulo?.Peso ?? 0,
                    Volumen = articulo?.Volumen ?? 0,
                    AptoWebTienda = articulo?.Vtaweb ?? false,
                    NivelDestacado = articulo?.NivelDestacado ?? 0,
                    PickingOtrasUbicaciones = articulo?.Conpic ?? false,
                    WooCommerceId = articulo?.Wooid ?? 0
                }
            };

            return detalle;
        }

        public async Task<ArticuloABMListasDTO?> ObtenerListasDePreciosAbmAsync(string codart)
        {
            string? alias = _contextAccessor.HttpContext?.User?.Claims
                                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias)) return null;
            // The context is disposed when the method returns, so the helper below must finish its
            // queries before then.
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Verificar que el artículo existe
            var existe = await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == codart);
            // Existence is checked first so that an unknown code yields null rather than a DTO
            // with an empty list.
            if (!existe) return null;

            // Reusar MapListasDePreciosAbmAsync
            var listas = await MapListasDePreciosAbmAsync(db, codart, soloListasWeb: false);

            // The lists come from the shared helper with soloListasWeb set to false.
            return new ArticuloABMListasDTO { Listas = listas };
        }
    }
}
