using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services
{
    // Prefijo para las claves cacheadas de una BASE concreta.
    // El servidor y el nombre de la base van EN la clave, a propósito:
    // si dos alias apuntan a la misma base, comparten la entrada.
    // Si dos alias apuntan a bases distintas con el mismo NOMBRE,
    // quedan separados por el servidor.
    //
    // Así, nada que se cachee de una base podrá servirse para otra base.
    public static class CachePorBase
    {
        /// <summary>
        /// The key depends on the connection's DataSource and Database only, so it is the same for
        /// every alias that resolves to the same server and database. Example: "base|srv1|ventas|".
        /// </summary>
        public static string Prefijo(DbContext db)
        {
            System.Data.Common.DbConnection conn = db.Database.GetDbConnection();
            return $"base|{conn.DataSource}|{conn.Database}|";
        }
    }
}
