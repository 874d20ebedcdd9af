using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Comunes.Models.Stock;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using Comunes;

namespace SabioAPI.Services
{
    /// <summary>
    /// Servicio para consultas sobre el catálogo de tipos de producto.
    /// Tabla Tipo_Producto.
    /// </summary>
    public class TipoProductoService : ITipoProductoService
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;

        public TipoProductoService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
        {
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        /// <summary>
        /// Devuelve todos los tipos de producto ordenados por numero.
        /// Si falla o no hay tipos, devuelve una lista vacia.
        /// </summary>
        public async Task<List<TipoProducto>> ObtenerTiposProductosAsync()
        {
            // Any failure, including an unreachable tenant database, is logged and turned into an
            // empty list, so callers cannot tell "no types" from "error".
            try
            {
                string alias = Alias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerTiposProductosAsync");
                    return new List<TipoProducto>();
                }

                // Each call opens its own context for the tenant's database and disposes it before
                // returning, so no context outlives the request.
                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // Projection runs inside the query, so only the four mapped columns are read
                    // and no entity is tracked.
                    var tipos = await Proyectar(db.Tipo_Producto.AsNoTracking()
                        .OrderBy(t => t.Numero))
                        .ToListAsync();
                    return tipos;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener los tipos de productos");
                return new List<TipoProducto>();
            }
        }

        /// <summary>
        /// Devuelve un tipo de producto del catalogo por su numero, o null si no existe
        /// o hay un error.
        /// </summary>
        public async Task<TipoProducto?> ObtenerTipoProductoAsync(int numero)
        {
            // Un valor fuera del rango de short no puede existir en el catalogo,
            // asi que se resuelve como "no encontrado".
            if (numero < short.MinValue || numero > short.MaxValue) return null;

            try
            {
                string alias = Alias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerTipoProductoAsync");
                    return null;
                }

                // The range check above makes this cast lossless; e.g. 40000 is rejected before
                // here instead of wrapping to -25536 and matching a different row.
                short buscado = (short)numero;
                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    var tipo = await Proyectar(db.Tipo_Producto.AsNoTracking()
                        .Where(t => t.Numero == buscado))
                        .FirstOrDefaultAsync();
                    return tipo;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener el tipo de producto {Numero}", numero);
                return null;
            }
        }

        /// <summary>
        /// Tenant key comes from the "Alias" claim of the authenticated user, lowercased; null when
        /// there is no request context, no user or no such claim, which callers treat as an unknown
        /// company.
        /// </summary>
        private string? Alias() => _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

        /// <summary>
        /// A null Codafi is returned as 0, so callers never see null for it and cannot tell it from
        /// a stored 0.
        /// </summary>
        private static IQueryable<TipoProducto> Proyectar(IQueryable<Tipo_ProductoModel> tipos) =>
            tipos.Select(t => new TipoProducto
            {
                Numero = t.Numero,
                Nombre = t.Nombre,
                Codigo = t.Codigo,
                Codafi = t.Codafi ?? (short)0
            });
    }
}
