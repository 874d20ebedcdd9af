/*
 * Builds a general-ledger report for the company resolved by ObtenerAlias. It reads the supervisor
 * flag and the budget filter, then opens a database context for that alias. It computes an opening
 * balance from the entries dated before FechaDesde. Then it either groups the entries by month, or
 * lists each movement with running balances and optional paging. Failures are logged and returned
 * as an error response rather than thrown.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;
using System.Linq.Expressions;

namespace SabioAPI.Services.Domain
{
    public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
    {
        public async Task<MayorResponseDTO> ConsultarMayorAsync(MayorFiltrosDTO? filtros)
        {
            // A null filter is replaced by a default instance, so the rest of the method never has
            // to null-check filtros.
            filtros = filtros ?? new MayorFiltrosDTO();
            MayorResponseDTO response = new MayorResponseDTO();

            string alias = ObtenerAlias();
            // Without an alias there is no database to open, so this returns an unauthorized error
            // before any query runs.
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                bool esSupervisor = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);

                bool? flagSeleccionado = null;
                // The ContaPresu setting is checked only when both Reales and Presupuesto are
                // requested. When it is active, flagSeleccionado stays null. Otherwise
                // ResolverFiltroPresupuestoAsync derives the flag from Presupuesto.
                bool contaPresuActivo = filtros.Reales && filtros.Presupuesto;
                if (contaPresuActivo)
                    contaPresuActivo = await EsContaPresuActivoAsync(alias);
                if (!contaPresuActivo)
                    flagSeleccionado = await ResolverFiltroPresupuestoAsync(alias, filtros.Presupuesto);

                // Every query below runs inside this per-alias context, which is disposed when the
                // block ends, including on return.
                using (SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias))
                {
                    IQueryable<V_AsientosModel> query = ConstruirQueryMayor(db, filtros, esSupervisor, flagSeleccionado);
                    decimal saldoInicial = 0m;
                    // The opening balance is taken from the filtered query before the date range
                    // is applied, so it sees the entries earlier than FechaDesde.
                    if (filtros.FechaDesde.HasValue)
                    {
                        DateTime desde = filtros.FechaDesde.Value.Date;
                        // With UsarFechaIngreso the entry date is Fecing, falling back to Fecha
                        // when Fecing is null. The cast lets the ?? operator compare nullable
                        // dates.
                        IQueryable<V_AsientosModel> baseAntesDesde = filtros.UsarFechaIngreso
                            ? query.Where(v => (v.Fecing ?? (DateTime?)v.Fecha) < desde)
                            : query.Where(v => v.Fecha < desde);
                        // Sums are grouped by Tipo in the database, and only the D and H groups
                        // count. For example, D 1000 and H 400 give an opening balance of 600,
                        // while any other Tipo is ignored.
                        var sumaPorTipo = await baseAntesDesde
                            .GroupBy(v => v.Tipo)
                            .Select(g => new { Tipo = g.Key, Monto = g.Sum(x => x.Monto ?? 0m) })
                            .ToListAsync();
                        decimal sumaD = sumaPorTipo.Where(s => s.Tipo == "D").Sum(s => s.Monto);
                        decimal sumaH = sumaPorTipo.Where(s => s.Tipo == "H").Sum(s => s.Monto);
                        saldoInicial = sumaD - sumaH;
                    }

                    // The date range is applied only after the opening balance is taken, so the
                    // earlier rows are excluded from the report but not from that balance.
                    query = AplicarRangoFechasMayor(query, filtros);

                    if (filtros.Mensualizado)
                    {
                        var mensualesRaw = filtros.UsarFechaIngreso
                            ? await query
                                .GroupBy(v => new { Ano = (v.Fecing ?? v.Fecha).Year, Mes = (v.Fecing ?? v.Fecha).Month })
                                .Select(g => new
                                {
                                    Ano = g.Key.Ano,
                                    Mes = g.Key.Mes,
                                    Debe = g.Where(x => x.Tipo == "D").Sum(x => x.Monto ?? 0m),
                                    Haber = g.Where(x => x.Tipo == "H").Sum(x => x.Monto ?? 0m)
                                })
                                .ToListAsync()
                            : await query
                                .GroupBy(v => new { Ano = v.Fecha.Year, Mes = v.Fecha.Month })
                                .Select(g => new
                                {
                                    Ano = g.Key.Ano,
                                    Mes = g.Key.Mes,
                                    Debe = g.Where(x => x.Tipo == "D").Sum(x => x.Monto ?? 0m),
                                    Haber = g.Where(x => x.Tipo == "H").Sum(x => x.Monto ?? 0m)
                                })
                                .ToListAsync();

                        // Months are sorted in memory and accumulated from the opening balance.
                        // With an opening balance of 600, a month with D 200 and H 50 gets Saldo
                        // 150 and Acumulado 750. Months with no entries are not produced.
                        decimal acumulado = saldoInicial;
                        foreach (var m in mensualesRaw.OrderBy(m => m.Ano).ThenBy(m => m.Mes))
                        {
                            decimal saldo = m.Debe - m.Haber;
                            acumulado += saldo;
                            response.Meses.Add(new MayorMesDTO
                            {
                                AnoMes = $"{m.Ano:0000}-{m.Mes:00}",
                                Debe = m.Debe,
                                Haber = m.Haber,
                                Saldo = saldo,
                                Acumulado = acumulado
                            });
                        }

                        // In monthly mode TotalCount is the number of months, and no paging is
                        // applied.
                        response.TotalDebe = response.Meses.Sum(m => m.Debe);
                        response.TotalHaber = response.Meses.Sum(m => m.Haber);
                        response.TotalCount = response.Meses.Count;
                    }
                    else
                    {
                        // Only the needed columns are fetched. The effective date depends on
                        // UsarFechaIngreso, so the rows are ordered in memory afterwards.
                        var rows = await query
                            .Select(v => new
                            {
                                v.Numero,
                                v.Fecha,
                                v.Fecing,
                                v.Reglon,
                                v.Concep,
                                v.Tipo,
                                v.Monto,
                                v.Observ,
                                v.Compro,
                                v.Nrocom
                            })
                            .ToListAsync();

                        // A row goes to Debe or Haber by its Tipo, and a row of any other Tipo
                        // gets zero in both. Rows sort by effective date, then Numero, then
                        // Reglon.
                        var ordenadas = rows
                            .Select(r => new
                            {
                                r.Numero,
                                Fecha = filtros.UsarFechaIngreso ? (r.Fecing ?? r.Fecha) : r.Fecha,
                                r.Reglon,
                                r.Concep,
                                Debe = r.Tipo == "D" ? (r.Monto ?? 0m) : 0m,
                                Haber = r.Tipo == "H" ? (r.Monto ?? 0m) : 0m,
                                r.Observ,
                                r.Compro,
                                r.Nrocom
                            })
                            .OrderBy(f => f.Fecha)
                            .ThenBy(f => f.Numero)
                            .ThenBy(f => f.Reglon)
                            .ToList();

                        // These comprobante records are passed to ResolverTipoComprobante for each
                        // row, together with the row's Compro value.
                        Dictionary<string, ComprobantesModel> comprobantes = await _sistemaConfigService.GetComprobantesAsync(alias);

                        // Saldo runs from zero within the range, while Acumulado continues from
                        // the opening balance. With an opening balance of 600 and a first row of D
                        // 100, that row gets Saldo 100 and Acumulado 700.
                        decimal saldoAcumulado = 0m;
                        decimal saldoGlobalAcumulado = saldoInicial;
                        response.Movimientos = new List<MayorMovimientoDTO>(ordenadas.Count);
                        foreach (var f in ordenadas)
                        {
                            decimal debe = f.Debe;
                            decimal haber = f.Haber;
                            saldoAcumulado += debe - haber;
                            saldoGlobalAcumulado += debe - haber;

                            response.Movimientos.Add(new MayorMovimientoDTO
                            {
                                Asiento = f.Numero,
                                Fecha = f.Fecha,
                                Concepto = f.Concep?.Trim() ?? "",
                                Debe = debe,
                                Haber = haber,
                                Saldo = saldoAcumulado,
                                Acumulado = saldoGlobalAcumulado,
                                Detalle = f.Observ?.Trim(),
                                Compro = f.Compro?.Trim(),
                                Nrocom = f.Nrocom?.Trim(),
                                TipoComprobante = ResolverTipoComprobante(comprobantes, f.Compro)
                            });
                        }

                        // Totals and running balances are computed over all rows before paging. So
                        // they cover the whole result, and a later page's balances continue from
                        // the earlier pages.
                        response.TotalDebe = response.Movimientos.Sum(m => m.Debe);
                        response.TotalHaber = response.Movimientos.Sum(m => m.Haber);
                        response.TotalCount = response.Movimientos.Count;

                        // Paging applies only when both values are positive, and Pagina counts
                        // from 1. For example, Pagina 3 with PageSize 50 skips 100 rows.
                        if (filtros.Pagina > 0 && filtros.PageSize > 0)
                        {
                            response.Pagina = filtros.Pagina;
                            response.PageSize = filtros.PageSize;
                            response.Movimientos = response.Movimientos
                                .Skip((filtros.Pagina - 1) * filtros.PageSize)
                                .Take(filtros.PageSize)
                                .ToList();
                        }
                    }

                    // Saldo is the net movement within the range. Acumulado adds it to the opening
                    // balance, so it matches the last row's Acumulado before paging.
                    response.SaldoInicial = saldoInicial;
                    response.Saldo = response.TotalDebe - response.TotalHaber;
                    response.Acumulado = saldoInicial + response.Saldo;

                    return response;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the database or the configuration service, is
                // logged and turned into a generic 500 error response.
                MyLogger.logger.Error(ex, "ContabilidadConsultasService.ConsultarMayorAsync");
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("No se pudo completar la consulta de mayores.", ex, 500);
                return response;
            }
        }
    }
}
