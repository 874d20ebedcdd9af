/*
 * Computes available stock per article code as physical stock minus committed stock over an
 * optional set of deposits. Depositos folds a single deposit or a deposit list into one nullable
 * list, which callers pass to CalcularAsync; that list goes to both stock services, each given the
 * cache service.
 */
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services;

public static class StockDisponibleTienda
{
    /// <summary>
    /// A non-empty list wins; otherwise a positive single deposit becomes a one-item list;
    /// otherwise null. E.g. (3, null) gives [3], (3, [1, 2]) gives [1, 2], (0, []) gives null.
    /// </summary>
    public static List<short>? Depositos(short? deposito, List<short>? depositos)
    {
        if (depositos != null && depositos.Count > 0)
        {
            return depositos;
        }

        if (deposito.HasValue && deposito.Value > 0)
        {
            return [deposito.Value];
        }

        return null;
    }

    public static async Task<Dictionary<string, decimal>> CalcularAsync(
        SabioDbContext.SabioDbContext db,
        List<string> codigos,
        List<short>? depositos,
        IStockService stockService,
        IStockReglasService stockReglasService,
        ICacheService cacheService)
    {
        var fisico = await stockService.ObtenerStockFisicoConCacheAsync(
            db,
            codigos,
            depositos,
            cacheService);

        var comprometido = await ComprometidoAsync(
            db,
            codigos,
            depositos,
            stockReglasService,
            cacheService);

        // Distinct keeps ToDictionary from seeing a repeated key; a code missing from either
        // source counts as 0, e.g. physical 10 and committed 4 give 6, and the result can go
        // negative.
        return codigos.Distinct().ToDictionary(
            c => c,
            c => fisico.GetValueOrDefault(c, 0m)
                - comprometido.GetValueOrDefault(c, 0m));
    }

    private static async Task<Dictionary<string, decimal>> ComprometidoAsync(
        SabioDbContext.SabioDbContext db,
        List<string> codigos,
        List<short>? depositos,
        IStockReglasService stockReglasService,
        ICacheService cacheService)
    {
        // With no deposits the cached lookup is called with deposit 0.
        if (depositos == null || depositos.Count == 0)
        {
            return await stockReglasService.ObtenerStockComprometidoConCacheAsync(
                db,
                codigos,
                deposito: 0,
                cacheService);
        }

        if (depositos.Count == 1)
        {
            return await stockReglasService.ObtenerStockComprometidoConCacheAsync(
                db,
                codigos,
                deposito: depositos[0],
                cacheService);
        }

        // With two or more deposits the cache is not used; rows are read straight from the
        // committed-stock query, and rows with a null or empty code are skipped so every key is
        // non-null.
        var filas = await stockReglasService
            .QueryStockComprometidoDepositos(db, depositos, codigos)
            .ToListAsync();

        return filas
            .Where(f => !string.IsNullOrEmpty(f.Codart))
            .ToDictionary(f => f.Codart!, f => f.Cantidad);
    }
}
