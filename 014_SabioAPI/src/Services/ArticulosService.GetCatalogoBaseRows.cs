/*
 * Loads catalog rows from the V_Catalogo view for a list of article codes. It queries in lots of
 * at most MaxCodartsPorLoteFirebird codes, one after another on the given context without change
 * tracking. It then reorders the combined rows to follow the caller's code order.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Stock.ConsultaElementos;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {

        private async Task<List<CatalogoBaseRow>> GetCatalogoBaseRowsAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codarts)
        {
            // An empty list returns an empty result without querying the database.
            if (codarts.Count == 0)
            {
                return new List<CatalogoBaseRow>();
            }

            var rows = new List<CatalogoBaseRow>();

            // Five codes with a lot size of two give lots starting at 0, 2 and 4, so three queries
            // run.
            for (int i = 0; i < codarts.Count; i += MaxCodartsPorLoteFirebird)
            {
                List<string> lote = codarts
                    .Skip(i)
                    .Take(MaxCodartsPorLoteFirebird)
                    .ToList();
                // Codes with no matching catalog row simply contribute nothing.
                IQueryable<V_CatalogoModel> q = db.V_Catalogo.AsNoTracking()
                    .Where(x => lote.Contains(x.Codart));

                List<CatalogoBaseRow> parte = await q
                    .Select(x => new CatalogoBaseRow
                    {
                        Codart = x.Codart,
                        Descri = x.Descri,
                        Nomrub = x.Nomrub,
                        Ubicac = x.Ubicac,
                        Cosrep = x.Cosrep,
                        Prelis = x.Prelis,
                        Poruti = x.Poruti,
                        Iva = x.Iva,
                        Bonifi = x.Bonifi,
                        Impint = x.Impint,
                        Moneda = x.Moneda
                    })
                    .ToListAsync();

                rows.AddRange(parte);
            }

            // Zero or one row needs no reordering.
            if (rows.Count > 1)
            {
                var orderMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < codarts.Count; i++)
                {
                    // A code listed twice keeps its last position, and lookups ignore case.
                    orderMap[codarts[i]] = i;
                }

                // Rows whose code is not in the map sort last, and the stable OrderBy keeps query
                // order among ties.
                rows = rows
                    .OrderBy(r => orderMap.TryGetValue(r.Codart, out int idx) ? idx : int.MaxValue)
                    .ToList();
            }

            return rows;
        }
    }
}
