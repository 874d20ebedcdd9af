/*
 * Runs a text search over articles with a context opened for the alias from TryGetAlias, returning
 * at most take projected items built by ArticulosQueryHelper.Proyectar.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        public async Task<List<ArticuloABMBusquedaItemDTO>> BuscarAsync(string texto, int take, CancellationToken ct)
        {
            using var db = _dbFactory.CreateDbContext(TryGetAlias());
            return await ArticulosQueryHelper.Proyectar(db, texto, take).ToListAsync();
        }
    }
}
