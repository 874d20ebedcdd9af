using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services
{
    /// <summary>
    /// Crea el contexto de la base de una empresa, por alias.
    /// </summary>
    public interface ISabioDbContextFactory
    {
        /// <summary>
        /// Un contexto nuevo por llamada; quien lo pide lo descarta.
        /// </summary>
        SabioDbContext.SabioDbContext CreateDbContext(string alias);

        /// <summary>
        /// El PARAME (pares CLAVE=valor separados por comas) del caso de uso <paramref name="codigo"/> en USECASE, o null si
        /// la empresa no lo tiene. Con <paramref name="fabrica"/> se lee en un contexto nuevo de esta fábrica, sin seguimiento.
        /// </summary>
        async Task<string?> ObtenerParaMeAsync(string alias, string codigo, bool fabrica = true)
        {
            using SabioDbContext.SabioDbContext db = CreateDbContext(alias);
            return await db.Usecase.AsNoTracking().Where(u => u.Codigo == codigo).Select(u => u.Parame).FirstOrDefaultAsync();
        }
    }
}
