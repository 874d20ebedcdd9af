/*
 * Computes total physical stock, available stock and, optionally, the stock valuation for the
 * articles selected by a catalog query. Physical and committed quantities are summed by joining
 * the query with stock queries on Codart, and available stock is their difference. When a
 * valuation mode is chosen, it loads the article codes once and fetches stock and prices in
 * batches of MaxCodartsPorLoteFirebird codes. It then multiplies price by stock per article and
 * adds the results.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Stock.ConsultaElementos;
using SabioDbContext;
using System.Linq.Expressions;
using Serilog;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        #region Patch 22 PLUS - Totales de Stock y Valuación para Consulta de Elementos

        /// <summary>
        /// Obtiene los totales de stock físico, disponible y valuación aplicando los filtros.
        /// </summary>
        public async Task<ConsultaElementosTotalesDTO> obtenerTotalesStockValuac(ConsultaElementosFiltrosDTO filtros, SabioDbContext.SabioDbContext db, IQueryable<V_CatalogoModel> query)
        {
            var totales = new ConsultaElementosTotalesDTO();
            // An empty deposit list is turned into null, so the stock queries get the same
            // argument for an empty filter as for a missing one.
            var depositosFiltro = filtros.Depositos != null && filtros.Depositos.Count > 0 ? filtros.Depositos : null;
            var stockFisicoPorDeposito = _stockService.QueryStockFisicoDepositos(db, depositosFiltro);

            var stockComprometido = _stockReglasService.QueryStockComprometidoPorArticulo(db, 0);

            // This is an inner join, so articles without stock rows add nothing, and every
            // matching row is summed. The cast to decimal? lets SumAsync return null on no rows,
            // which becomes 0.
            totales.TotFis = await query.Join(stockFisicoPorDeposito, c => c.Codart, s => s.Codart, (c, s) => (decimal?)s.Cantidad).SumAsync() ?? 0;
            var totComprometidos = await query.Join(stockComprometido, c => c.Codart, s => s.Codart, (c, s) => (decimal?)s.Cantidad).SumAsync() ?? 0;

            // Nothing clamps this value, so it is negative when committed stock exceeds physical
            // stock.
            totales.TotDis = totales.TotFis - totComprometidos;

            // Any other Valuac value leaves Valuac at its default.
            if (filtros.Valuac >= 1 && filtros.Valuac <= 5)
            {
                var articulosFiltrados = await query.Select(x => x.Codart).ToListAsync();

                if (articulosFiltrados.Count > 0)
                {
                    // Converts the 1-based mode to a 0-based index; for example, Valuac 3 gives
                    // index 2.
                    short listaIndex = (short)(filtros.Valuac - 1);
                    // Only mode 5 passes the explicit price list from the filters.
                    short? listaPrecio = filtros.Valuac == 5 ? filtros.Lista : (short?)null;

                    // Keys ignore case, and a later batch overwrites an earlier entry for the same
                    // code.
                    var depositosValuac = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    // If the limit were 1000, 2500 codes would go in batches of 1000, 1000 and
                    // 500.
                    for (int i = 0; i < articulosFiltrados.Count; i += MaxCodartsPorLoteFirebird)
                    {
                        var chunk = articulosFiltrados.Skip(i).Take(MaxCodartsPorLoteFirebird).ToList();
                        var depositosChunk = await _stockService.ObtenerStockFisicoConCacheAsync(db, chunk, depositosFiltro, CacheService);
                        foreach (var kvp in depositosChunk)
                            depositosValuac[kvp.Key] = kvp.Value;
                    }

                    // Null numeric fields become 0. ToDictionary requires each Codart to appear
                    // only once in the query.
                    var preciosBaseTodos = (await query
                        .Select(x => new { x.Codart, x.Cosrep, x.Prelis, x.Poruti, x.Iva, x.Bonifi, x.Impint, x.Moneda })
                        .ToListAsync())
                        .ToDictionary(x => x.Codart, x => new DatosBasePrecio
                        {
                            Codart = x.Codart,
                            Cosrep = x.Cosrep ?? 0,
                            Prelis = x.Prelis ?? 0,
                            Poruti = x.Poruti ?? 0,
                            Iva = x.Iva ?? 0,
                            Bonifi = x.Bonifi ?? 0,
                            Impint = x.Impint ?? 0,
                            Moneda = x.Moneda
                        });

                    var preciosPorLote = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < articulosFiltrados.Count; i += MaxCodartsPorLoteFirebird)
                    {
                        var chunk = articulosFiltrados.Skip(i).Take(MaxCodartsPorLoteFirebird).ToList();
                        // Only codes that have base price data are handed to the price
                        // calculation.
                        var datosPrecioChunk = chunk
                            .Where(c => preciosBaseTodos.ContainsKey(c))
                            .ToDictionary(c => c, c => preciosBaseTodos[c]);

                        var precioChunk = await _preciosService.CalcularPreciosArticulosAsync(
                            db,
                            chunk,
                            listaIndex,
                            listaPrecio,
                            filtros.Moneda,
                            filtros.Fecha,
                            datosPrecioChunk);

                        foreach (var kvp in precioChunk)
                            preciosPorLote[kvp.Key] = kvp.Value;
                    }

                    decimal sumaTotal = 0;
                    foreach (var codart in articulosFiltrados)
                    {
                        // Missing stock or price counts as zero. For example, price 10.50 and
                        // stock 3 add 31.50.
                        var stockFis = depositosValuac.TryGetValue(codart, out var sf) ? sf : 0;
                        var precio = preciosPorLote.TryGetValue(codart, out decimal pv) ? pv : 0;
                        sumaTotal += precio * stockFis;
                    }
                    // Math.Round without a mode rounds midpoints to even, so 12.345 becomes 12.34.
                    totales.Valuac = Math.Round(sumaTotal, 2);
                }
            }

            return totales;
        }

        #endregion
    }

}
