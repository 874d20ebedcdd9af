using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services
{
    public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
    {
        /// <inheritdoc />
        public async Task<List<TalonarioListDTO>> TalonariosListRelatedAsync(string? compro,
            bool todos,
            CancellationToken cancellationToken)
        {
            var alias = TryGetAliasFromJwt();
            // With no alias, an empty list is returned before any database context is opened.
            if (string.IsNullOrEmpty(alias)) return [];
            await using SabioDbContext.SabioDbContext ctx = _sabioDbContextFactory.CreateDbContext(alias);
            IQueryable<TalonariosModel> baseQ = ctx.Talonarios.AsNoTracking();
            if (!todos)
            {
                // The distinct talonario numbers become a Contains filter, translated into an IN
                // list in the query.
                var ids = await ctx.Comproxtal
                    .AsNoTracking()
                    .Where(c => c.Compro == compro
                                && c.Letra != null
                                && c.Letra != "")
                    .Select(c => c.Talona)
                    .Distinct()
                    .ToListAsync(cancellationToken);
                baseQ = baseQ.Where(t => ids.Contains(t.Numero));
            }
            List<TalonariosModel> rows = await baseQ.OrderBy(t => t.Nombre).ToListAsync(cancellationToken);
            IReadOnlyList<TalonariosModel> list = rows;
            // Counts links across every comprobante, not only compro, so a talonario linked to
            // three comprobantes gets Cantid 3.
            var cantById = await ctx.Comproxtal
                .AsNoTracking()
                .GroupBy(c => c.Talona)
                .Select(g => new { Talona = g.Key, Cnt = g.Count() })
                .ToDictionaryAsync(x => x.Talona, x => x.Cnt, cancellationToken);
            var letraById = await ctx.Comproxtal
                .AsNoTracking()
                .Where(c => c.Compro == compro)
                .ToDictionaryAsync(c => c.Talona, c => c.Letra, cancellationToken);
            var tipcaeByBoca = await CargarTiposCaePorBocaAsync(ctx, list.Select(t => t.Boca), cancellationToken);
            var numtals = await LeerGenTalBatchAsync(ctx, list.Select(t => t.Numero), cancellationToken);
            List<TalonarioListDTO> result = new(list.Count);
            foreach (TalonariosModel row in list)
            {
                // A missing key leaves the default, so unlinked talonarios get a null letter and
                // zero count and number.
                letraById.TryGetValue(row.Numero, out string? l);
                cantById.TryGetValue(row.Numero, out int cant);
                tipcaeByBoca.TryGetValue(row.Boca, out string? tipcae);
                numtals.TryGetValue(row.Numero, out int numtal);
                result.Add(new TalonarioListDTO
                {
                    Numero = row.Numero,
                    Nombre = row.Nombre,
                    Boca = row.Boca,
                    Letra = l,
                    Cantid = cant,
                    Activo = !string.IsNullOrEmpty(l),
                    Numtal = numtal,
                    Tipcae = tipcae,
                    Concae = row.Concae,
                    Escaea = row.Escaea,
                    Estilo = row.Estilo,
                    Tipimp = row.Tipimp
                    
                });
            }
            return result;
        }
    }
}
