using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Operaciones sobre los valores (cesiones y concursos) de un asiento que se revierte.
    /// </summary>
    public static class OperacionValoresService
    {
        /// <summary>
        /// Borra las cesiones de valores del asiento; como las otras tablas opcionales del
        /// circuito de valores, sólo si la base tiene la tabla cesiones.
        /// </summary>
        public static async Task BorrarCesionesAsync(int asient, SabioDbContext.SabioDbContext db)
        {
            bool hayTabla = await db.Database
                .SqlQueryRaw<int>("SELECT COUNT(*)::int AS \"Value\" FROM information_schema.tables WHERE table_name = 'cesiones'")
                .SingleAsync() > 0;
            if (hayTabla)
                await db.Database.ExecuteSqlRawAsync("DELETE FROM cesiones WHERE asient = {0}", asient);
        }

        /// <summary>
        /// Los valores que quedan en el concurso del asiento (los no internos; los internos ya se
        /// borraron) salen del concurso.
        /// </summary>
        public static async Task AnularConcursosAsync(int asient, SabioDbContext.SabioDbContext db)
        {
            await db.Movimvalor.Where(x => x.Concurso == asient && !x.Coninterno)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.Concurso, (int?)null));
        }
    }
}
