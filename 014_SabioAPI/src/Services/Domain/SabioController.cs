/*
 * Builds id–label lookup lists from any entity set of the signed-in user's company, with the
 * columns chosen at runtime. The company context is opened per call from the "Alias" claim.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.FacturacionQuincena;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Combos armados sobre una tabla de la empresa del usuario: el id sale de la columna
    /// ColumnaId y el texto de las columnas de ColumnaLabel, unidas con " - ".
    /// </summary>
    public class SabioController
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISabioDbContextFactory _dbContextFactory;

        public SabioController(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory dbContextFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _dbContextFactory = dbContextFactory;
        }

        /// <summary>
        /// Loads the whole T table untracked, then works in memory. Id is read through reflection
        /// on the property named ColumnaId. An unknown property name, or a null value, gives an
        /// empty Id. Label runs every ColumnaLabel selector on the row and joins the results with "
        /// - ", so selectors returning "10" and "Norte" give "10 - Norte". A missing alias claim is
        /// passed to the factory as an empty string.
        /// </summary>
        public async Task<List<FacturacionQuincenaLookupsDTO>> ObtenerListaLookUp<T>(FiltroComboDinamicoDTO<T> filtro) where T : class
        {
            string alias = _httpContextAccessor.HttpContext?.User?.Claims?
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;
            await using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);
            List<T> filas = await db.Set<T>().AsNoTracking().ToListAsync();
            var columnaId = typeof(T).GetProperty(filtro.ColumnaId);
            return filas.Select(f => new FacturacionQuincenaLookupsDTO
            {
                Id = Convert.ToString(columnaId?.GetValue(f)) ?? string.Empty,
                Label = string.Join(" - ", filtro.ColumnaLabel.Select(c => Convert.ToString(c(f)))),
            }).ToList();
        }
    }
}
