/*
 * Reads and maintains a catalog through FaeTipDesposteContext. PartesAsync builds its own context
 * from a connection string and returns a map from Numero to Partmed, with an empty map on any
 * failure. The list, save and delete methods hand the caller's SabioDbContext straight to static
 * methods on FaeTipDesposteContext. UsadoEnDesposteAsync checks, through a context made from that
 * same SabioDbContext, whether any Despostes row refers to a given id.
 */
using FirebirdSql.EntityFrameworkCore.Firebird;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas
{
    internal static class FaeTipDesposteCatalogo
    {
        public static async Task<Dictionary<int, int>> PartesAsync(string connectionString, bool postgres)
        {
            // A null or empty connection string yields an empty map without opening any context.
            if (string.IsNullOrEmpty(connectionString))
                return new Dictionary<int, int>();

            try
            {
                // The provider follows the company's engine, as SabioDbContextFactory chose it.
                var b = new DbContextOptionsBuilder<FaeTipDesposteContext>();
                var options = postgres ? b.UseNpgsql(connectionString).Options : b.UseFirebird(connectionString).Options;

                // The context is disposed when the method returns, whether the query succeeds or
                // throws.
                await using var db = new FaeTipDesposteContext(options);

                // Only Numero and Partmed are projected and tracking is off, since the rows are
                // read once and not changed.
                var lista = await db.Tipos
                    .AsNoTracking()
                    .Select(t => new { t.Numero, t.Partmed })
                    .ToListAsync();

                // A duplicate Numero makes ToDictionary throw, and the catch below turns that into
                // an empty map, as it does for connection or query errors.
                return lista.ToDictionary(t => t.Numero, t => t.Partmed);
            }
            catch (Exception ex)
            {
                // The error is logged as a warning and not rethrown, so an empty result can mean
                // either no rows or a failed read.
                Comunes.MyLogger.logger.Warning(ex, "No se pudo leer FAE_TIPDESPOSTE.PARTMED.");
                return new Dictionary<int, int>();
            }
        }

        /// <summary>
        /// The Ok flag from ListarConEstadoAsync is discarded, so callers here receive only the
        /// list.
        /// </summary>
        public static async Task<List<HaciendaTipoDesposteDTO>> ListarAsync(SabioDbContext.SabioDbContext db)
        {
            var (_, lista) = await ListarConEstadoAsync(db);
            return lista;
        }

        public static Task<(bool Ok, List<HaciendaTipoDesposteDTO> Lista)> ListarConEstadoAsync(
            SabioDbContext.SabioDbContext db)
        {
            return FaeTipDesposteContext.ListarConEstadoAsync(db);
        }

        /// <summary>
        /// Ok, Id and Mensaje come back unchanged from FaeTipDesposteContext.GuardarAsync.
        /// </summary>
        public static Task<(bool Ok, int Id, string Mensaje)> GuardarAsync(
            SabioDbContext.SabioDbContext db,
            HaciendaTipoDesposteDTO request)
        {
            return FaeTipDesposteContext.GuardarAsync(db, request);
        }

        public static Task<(bool Ok, string Mensaje)> EliminarAsync(
            SabioDbContext.SabioDbContext db,
            int id)
        {
            return FaeTipDesposteContext.EliminarAsync(db, id);
        }

        public static async Task<bool> UsadoEnDesposteAsync(
            SabioDbContext.SabioDbContext db,
            int id)
        {
            // await using disposes the context returned by Desde when the method ends, and accepts
            // a null result.
            await using var cat = FaeTipDesposteContext.Desde(db);
            // With no context from Desde, the id is reported as unused.
            if (cat == null)
                return false;

            // True as soon as any Despostes row has Tipdes equal to id, for example id 3 with one
            // row whose Tipdes is 3.
            return await cat.Despostes
                .AsNoTracking()
                .AnyAsync(d => d.Tipdes == id);
        }
    }
}
