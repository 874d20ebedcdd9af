/*
 * Narrows an Entity Framework Core query over comprobante rows by date range, balance state,
 * application state and parts of the document number. Each static helper takes the query by ref
 * and reassigns it with extra Where clauses, so the filters combine as AND and nothing runs
 * against the database until the caller enumerates the query. A helper whose input is empty or
 * whose code matches no case leaves the query unchanged.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesService : IConsultaComprobantesService
    {
        // -------------------------------------------------------
        // Filtros
        // -------------------------------------------------------

        private static void AplicarFiltroFechas(ref IQueryable<V_Comprobantes_BaseModel> query, ConsultaComprobantesFiltrosDTO filtros)
        {
            // tipoFecha = 1 -> Vencimiento (Fecven)
            if (filtros.TipoFecha == 1)
            {
                // Only TipoFecha 1 uses Fecven; every other value falls to the Fecha branch.
                // Whenever a bound is given, rows whose chosen date is null are dropped.
                if (filtros.FechaDesde.HasValue)
                    query = query.Where(v => v.Fecven != null && v.Fecven >= filtros.FechaDesde.Value.Date);
                if (filtros.FechaHasta.HasValue)
                {
                    // Makes the upper bound inclusive for the whole day: any time on the
                    // FechaHasta day becomes that day at 23:59:59.9999999, so rows stamped late
                    // that day still match.
                    var hasta = filtros.FechaHasta.Value.Date.AddDays(1).AddTicks(-1);
                    query = query.Where(v => v.Fecven != null && v.Fecven <= hasta);
                }
            }
            else // tipoFecha = 2 -> Comprobante (Fecha) para todos
            {
                if (filtros.FechaDesde.HasValue)
                    query = query.Where(v => v.Fecha != null && v.Fecha >= filtros.FechaDesde.Value.Date);
                if (filtros.FechaHasta.HasValue)
                {
                    var hasta = filtros.FechaHasta.Value.Date.AddDays(1).AddTicks(-1);
                    query = query.Where(v => v.Fecha != null && v.Fecha <= hasta);
                }
            }
        }

        /// <summary>
        /// With saldos 0 or any code above 4, no filter is added. Codes 1 and 2 treat a null Saldo
        /// as 0, so a non-annulled row with null Saldo counts as cancelled.
        /// </summary>
        private static void AplicarFiltroSaldos(ref IQueryable<V_Comprobantes_BaseModel> query, short saldos)
        {
            switch (saldos)
            {
                case 1:
                    // No cancelados: Fecanu == null AND Saldo != 0
                    query = query.Where(v => v.Fecanu == null && (v.Saldo ?? 0) != 0);
                    break;
                case 2:
                    // Cancelados: Fecanu == null AND Saldo == 0
                    query = query.Where(v => v.Fecanu == null && (v.Saldo ?? 0) == 0);
                    break;
                case 3:
                    // Anulados: Fecanu != null
                    query = query.Where(v => v.Fecanu != null);
                    break;
                case 4:
                    // Todos: Fecanu == null (excluye anulados)
                    query = query.Where(v => v.Fecanu == null);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Every case except the default also drops annulled rows through Fecanu == null.
        /// </summary>
        private static void AplicarFiltroAplicaciones(ref IQueryable<V_Comprobantes_BaseModel> query, short aplicaciones)
        {
            switch (aplicaciones)
            {
                case 1:
                    // Fecanu == null AND Aplica IN (null, 0)
                    query = query.Where(v =>
                        v.Fecanu == null
                        && (v.Aplica == null || v.Aplica == 0)
                    );
                    break;
                // The ±0.01 band counts balances with small rounding remainders as settled. A row
                // with Aplica 1 matches whatever its balance.
                case 2:
                    // Cancelados: Fecanu == null AND (Aplica == 1 OR Saldo entre -0.01 y 0.01)
                    query = query.Where(v =>
                        v.Fecanu == null
                        && (v.Aplica == 1
                            || ((v.Saldo ?? 0) <= 0.01m
                                && (v.Saldo ?? 0) >= -0.01m))
                    );
                    break;
                // Worked example: with Total 100, a Saldo of 50 matches, but a Saldo of 99.995
                // fails because it must be below 99.99. Totals of 0.01 or less never match.
                case 3:
                    // No cancelados con imputaciones: Fecanu == null AND Saldo > 0.01 AND Total > 0.01 AND Saldo < (Total - 0.01)
                    query = query.Where(v =>
                        v.Fecanu == null
                        && (v.Saldo ?? 0) > 0.01m
                        && (v.Total ?? 0) > 0.01m
                        && (v.Saldo ?? 0) < (v.Total ?? 0) - 0.01m
                    );
                    break;
                default:
                    break;
            }
        }

        private static void AplicarFiltroNroCom(ref IQueryable<V_Comprobantes_BaseModel> query, ConsultaComprobantesFiltrosDTO filtros)
        {
            // En Entity Framework se puede filtrar directamente sobre Nrocom
            if (!string.IsNullOrWhiteSpace(filtros.Letra))
            {
                // Letra is trimmed and uppercased, then must be a prefix of Nrocom. Boca and
                // Numero below are substring matches anywhere in Nrocom, so a Numero of "12" also
                // matches a Nrocom whose boca part contains "12".
                var letra = filtros.Letra.Trim().ToUpperInvariant();
                query = query.Where(v => v.Nrocom != null && v.Nrocom.StartsWith(letra));
            }
            if (!string.IsNullOrWhiteSpace(filtros.Boca))
            {
                var boca = filtros.Boca.Trim();
                query = query.Where(v => v.Nrocom != null && EF.Functions.Like(v.Nrocom, $"%{boca}%"));
            }
            if (!string.IsNullOrWhiteSpace(filtros.Numero))
            {
                var num = filtros.Numero.Trim();
                query = query.Where(v => v.Nrocom != null && EF.Functions.Like(v.Nrocom, $"%{num}%"));
            }
        }
    }
}
