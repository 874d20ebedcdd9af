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
    }
}
