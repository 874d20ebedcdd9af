/*
 * Loads the discount-type catalog from the tenant database chosen by the caller's "Alias" claim,
 * keeps either individual or grouped types, and maps each row to a DTO with null strings replaced
 * by empty ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Comunes.Models.ZENRIVEX;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Lee el catálogo de tipos de descuento de la BD del tenant.
    /// Tabla origen: Tipos_Descuentos.
    /// </summary>
    public class TiposDescuentosService : ITiposDescuentosService
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;

        public TiposDescuentosService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
        {
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        /// <inheritdoc />
        public async Task<List<TipoDescuentoDTO>> ObtenerTiposDescuentoAsync(int enGrupo = 0)
        {
            // The alias is lowercased, and it ends up null when there is no HttpContext, user or
            // "Alias" claim.
            string alias = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerTiposDescuentoAsync");
                return new List<TipoDescuentoDTO>();
            }

            // Each call opens its own context for this tenant, which is disposed when the using
            // block ends.
            using (var db = _sabioDbContextFactory.CreateDbContext(alias))
            {
                // The whole table is read before filtering, and query exceptions are not caught
                // here, so they reach the caller.
                var todos = await db.Tipos_Descuentos
                    .AsNoTracking()
                    .ToListAsync();

                // Filtrar en memoria por Engrupo
                // (0 = individual / distinto de 0 = en grupo).
                var filtrados = enGrupo == 0
                    ? todos.Where(x => x.Engrupo == false || x.Engrupo == null).ToList()
                    : todos.Where(x => x.Engrupo == true).ToList();

                // Null Nombre, Descri or Color become empty strings, while Engrupo stays nullable,
                // so individual types may carry null.
                return filtrados
                    .Select(x => new TipoDescuentoDTO
                    {
                        Numero = x.Numero,
                        Nombre = x.Nombre ?? string.Empty,
                        Descri = x.Descri ?? string.Empty,
                        Color = x.Color ?? string.Empty,
                        Engrupo = x.Engrupo
                    })
                    .ToList();
            }
        }
    }
}
