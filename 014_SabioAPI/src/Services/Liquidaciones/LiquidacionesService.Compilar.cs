/*
 * Builds an unexecuted, no-tracking query over V_Liquido_Producto for one use case, restricted to
 * the case's businesses. CompilarAsync picks either unliquidated rows inside the request's date
 * range or the rows of one given liquidation, then narrows them by IVA, product type, sign and
 * excluded codes or cuts. It returns the query with the resolved liquidation number and sign.
 */
using SabioAPI.Services.Domain;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using QuataTia.DTOs.Liquidaciones;
using QuataTia.DTOs.Reportes;
using SabioDbContext;
using System.Data;
using System.Linq.Expressions;

namespace SabioAPI.Services.Liquidaciones
{
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        public static async Task<(IQueryable<V_Liquido_ProductoModel> Query, int EnLiq, string Signo)> CompilarAsync(LiquiNoConsigConsultaRequestDTO request, SabioDbContext.SabioDbContext db, LiquiCasoDeUso caso)
        {
            // A null, zero or negative EnLiquidacion becomes 0, which selects the date-range mode
            // below.
            int enLiq = (request.EnLiquidacion != null && request.EnLiquidacion > 0) ? (int)request.EnLiquidacion : 0;

            decimal? iva = await IvaFijoAsync(db, caso);
            // The case's fixed IVA wins, and the request's Iva applies only when there is none; if
            // both are null, no IVA filter is added.
            iva ??= request.Iva;
            string signo = SignoNoConsig(caso, request);
            List<long> negocios = caso.Negocios.Select(n => (long)n).ToList();

            IQueryable<V_Liquido_ProductoModel> query = db.V_Liquido_Producto.AsNoTracking()
                .Where(v => negocios.Contains(v.Negoci ?? 0));
            if (enLiq <= 0)
            {
                // A null Liqpro counts as 0.
                query = query.Where(v => (v.Liqpro ?? 0) == 0 && v.Fecha >= request.Desde.Date && v.Fecha <= request.Hasta.Date);
            }
            else
            {
                query = query.Where(v => v.Liqpro == enLiq);
            }
            if (iva != null)
            {
                query = query.Where(v => v.Iva == iva);
            }

            // Only the first entry of caso.TipPro is applied.
            short tipPro = (short)caso.TipPro[0];
            query = query.Where(v => v.Tippro == tipPro);
            if (signo != null)
            {
                query = query.Where(v => v.Signo == signo);
            }
            // Each excluded code adds its own Where, so all exclusions hold together.
            foreach (string cod in ListaComa(request.ExcluyeCodigos))
            {
                query = query.Where(v => v.Codart != cod);
            }
            if (caso.ConCae)
            {
                foreach (string afi in ListaComa(request.ExcluyeCortes))
                {
                    query = query.Where(v => v.Codafi != afi);
                }
            }
            // Nothing has run against the database yet.
            return (query, enLiq, signo);
        }
    }
}
