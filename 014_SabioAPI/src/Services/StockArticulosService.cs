/*
 * Returns the articles holding positive stock at one warehouse position for the current user's
 * environment. The lowercased "Alias" claim of the HTTP user picks which database context the
 * factory creates. The position code is resolved to its row, the stock service's movement query is
 * filtered by that row's number and summed per article, then joined to the articles table for
 * descriptions and sorted by them. Failures are returned inside the response DTO rather than
 * thrown: 500 for a missing alias or any exception, 404 for an unknown position.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.StockArticulos;
using SabioDbContext;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services;

public class StockArticulosService : IStockArticulosService
{
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IStockService _stockService;
    private readonly IHttpContextAccessor _contextAccessor;

    public StockArticulosService(
        ISabioDbContextFactory sabioDbContextFactory,
        IStockService stockService,
        IHttpContextAccessor httpContextAccessor)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _stockService = stockService;
        _contextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Obtiene los artículos que tienen stock en una posición específica.
    /// </summary>
    public async Task<ObtenerStockArticulosResponseDTO> ConsultarArticulosXPosicionAsync(string posicion)
    {
        var r = new ObtenerStockArticulosResponseDTO();

        try
        {
            // Any null along the chain yields a null alias, which is handled as an error below.
            string? alias = _contextAccessor.HttpContext?.User?
                                .Claims?.FirstOrDefault(c => c.Type == "Alias")?
                                .Value?.ToLower();

            if (string.IsNullOrEmpty(alias))
            {
                MyLogger.logger.Error("No se pudo obtener el alias del usuario");
                r.Success = false;
                r.Error = new()
                {
                    ErrorTitle = "Internal Server Error",
                    StatusCode = 500,
                    Detail = "No se pudo obtener el entorno."
                };
                return r;
            }

            // The context is created before the position check, so even an empty position needs a
            // valid alias; it is disposed when the method returns.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // An empty or null position is a success with an empty list, not an error.
            if (string.IsNullOrEmpty(posicion))
            {
                r.Success = true;
                r.StockArticulos = [];
                return r;
            }

            var posicionModel = await db.Ubicaciones_Art
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Codigo == posicion);

            if (posicionModel == null)
            {
                r.Success = false;
                r.Error = new()
                {
                    ErrorTitle = "Not Found",
                    StatusCode = 404,
                    Detail = "No se ha encontrado la posicion ingresada."
                };
                return r;
            }

            // Only the location filter is supplied, using the position's Numero rather than the
            // Codigo the caller passed.
            var movimientos = _stockService.QueryMovimientosArticulos(db, null, null, ubicaciones: [posicionModel.Numero]);

            // Nothing runs yet; this is composed with the join and read in one round trip at
            // ToListAsync. Null quantities count as zero and articles whose net is zero or
            // negative are dropped, e.g. movements +10 and -4 give 6 and are kept, +3 and -3 give
            // 0 and are left out.
            var stock = movimientos
                .GroupBy(m => m.Codart)
                .Select(g => new StockPorArticuloDto
                {
                    Codart = g.Key ?? string.Empty,
                    Cantidad = g.Sum(v => v.Cantid ?? 0)
                })
                .Where(s => s.Cantidad > 0);

            // An inner join, so stock codes without a matching article row are left out of the
            // result.
            var query = stock
                .Join(db.Articulos.AsNoTracking(),
                      s => s.Codart,
                      a => a.Codigo,
                      (s, a) => new { s, a })
                .OrderBy(x => x.a.Descri);

            var result = await query.Select(x => new
            {
                Codart = x.s.Codart,
                Descri = x.a.Descri,
                Cantidad = x.s.Cantidad
            }).ToListAsync();

            // Runs in memory on the loaded rows; a null description becomes an empty string.
            var lstStockArticulos = result
                .Select(x => new StockArticulosResponseDTO
                {
                    codigo = x.Codart,
                    descripcion = x.Descri ?? string.Empty,
                    cantidad = x.Cantidad
                })
                .ToList();

            r.Success = true;
            r.StockArticulos = lstStockArticulos;
        }
        catch (Exception ex)
        {
            // Any exception from the lookups or the query ends up here and is reported as a 500
            // with a fixed message.
            MyLogger.logger.Error(ex, "Se produjo una excepcion al intentar obtener el stock por posicion.");
            r.Success = false;
            r.Error = new()
            {
                ErrorTitle = "Internal Server Error",
                StatusCode = 500,
                Detail = "Se produjo una excepcion al intentar obtener el stock por posicion."
            };
        }

        return r;
    }
}
