/*
 * Builds accounting reports for one fiscal year from the journal-entry view V_AsientosModel,
 * filtered by the calendar year of FechaEmision. Each public method runs its body inside Task.Run
 * and gets a context from _context.GetDbContextAsync. The ledger methods then sum DetAsientoMonto
 * per account-code prefix, and the sign rule depends on the group. GetCuentasMayorAsync totals per
 * account code, GetCuentasMayorSucursalAsync totals per document labelled with a branch found
 * through ComprobantesModel and Bodega, and GetResultadosAsync returns only income and expense
 * accounts. GetBalanceGeneralAsync runs no query and returns empty totals, ratios and sections,
 * while the other three attach a ConsultaBitacoraDTO carrying filtros.Usuario.
 */
using DocumentFormat.OpenXml.Office2013.PowerPoint.Roaming;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
    {
        /// <summary>
        /// Returns an empty balance shell for filtros.AnioFiscal. Totals, ratios and sections are
        /// new empty objects in both branches, so no figures are produced either way; only
        /// SucursalId and SucursalNombre differ between the two results.
        /// </summary>
        public async Task<BalanceResponseDTO> GetBalanceGeneralAsync(BalanceFiltrosDTO filtros)
        {
            // Task.Run moves the whole body onto a thread-pool thread, and the awaited task yields
            // the lambda's returned DTO.
            return await Task.Run(async () =>
            {
                // The context is obtained here, but this method runs no query on it.
                var db = await this._context.GetDbContextAsync();

                // Detectar si hay filtro real por sucursal
                bool hasSucursalFilter = filtros?.SucursalId != null && filtros.SucursalId.Value > 0;

                // A null or non-positive SucursalId counts as no branch filter; for example,
                // SucursalId 0 and SucursalId -3 both produce the consolidated shell with
                // SucursalId 0.
                if (!hasSucursalFilter)
                {
                    return new BalanceResponseDTO
                    {
                        AnioFiscal = filtros.AnioFiscal,
                        SucursalId = 0,
                        SucursalNombre = "Consolidado",
                        Totales = new BalanceTotalesDTO(),
                        Ratios = new List<RatioDTO>(),
                        Secciones = new List<BalanceSeccionDTO>()
                    };
                }

                // With a positive branch id, the shell carries that id and SucursalNombre is left
                // unset.
                return new BalanceResponseDTO
                {
                    AnioFiscal = filtros.AnioFiscal,
                    SucursalId = filtros.SucursalId.Value,
                    Totales = new BalanceTotalesDTO(),
                    Ratios = new List<RatioDTO>(),
                    Secciones = new List<BalanceSeccionDTO>()
                };
            });
        }

        /// <summary>
        /// Builds the general ledger for filtros.AnioFiscal as one MayorCuentaDTO per account code,
        /// totalled across all branches, plus a log entry. The lists are appended in the fixed
        /// order 1.1, 1.2, 2.1, 2.2, 3.1, 4, 5, and no ordering is applied within a group.
        /// </summary>
        public async Task<MayorResponseDTO> GetCuentasMayorAsync(MayorFiltrosDTO filtros)
        {
            bool hasSucursalFilter = filtros?.SucursalId != null && filtros.SucursalId.Value != 0;

            return await Task.Run(async () =>
            {
                var db = await this._context.GetDbContextAsync();

                // This is a deferred query. Each category query below composes onto this year
                // filter and runs as its own database round trip.
                var asientosDelAnio = db.V_AsientosModel

                    .Where(a => a.FechaEmision.Year == filtros.AnioFiscal);

                // AnyAsync reports whether the year has at least one entry line. Its result only
                // chooses the Resultado text of the log, so a year with no entries still returns
                // an empty Cuentas list, only with the error message.
                var executeConsulta = asientosDelAnio.AnyAsync(filtros.CancellationToken);
                await executeConsulta;

                // For asset groups 1.1 and 1.2, debit ("D") lines add to the balance and credit
                // ("C") lines reduce it, so SaldoFinal is the net balance. For
                // example, debits of 500 and 200 with a credit of 300 give 400.
                var executeActivoCorriente = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("1.1") && (v.DetAsientoD == "D" || v.DetAsientoD == "C"))
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoD == "C" ? -v.DetAsientoMonto : v.DetAsientoMonto)
                    })
                    .ToListAsync(filtros.CancellationToken);

                await executeActivoCorriente;
                var executeActivoNoCorriente = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("1.2") && (v.DetAsientoD == "D" || v.DetAsientoD == "C"))
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoD == "C" ? -v.DetAsientoMonto : v.DetAsientoMonto)
                    })
                    .ToListAsync(filtros.CancellationToken);

                await executeActivoNoCorriente;

                // Liability groups 2.1 and 2.2 and equity group 3.1 sum only credit lines; debit
                // lines are filtered out rather than subtracted. For example, credits of 300 and
                // 200 with a debit of 100 on one 2.1 account give 500.
                var executePasivoCorriente = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("2.1") && v.DetAsientoD == "C")
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoMonto)
                    })
                    .ToListAsync(filtros.CancellationToken);

                await executePasivoCorriente;
                var executePasivoNoCorriente = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("2.2") && v.DetAsientoD == "C")
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoMonto)
                    })
                    .ToListAsync(filtros.CancellationToken);

                await executePasivoNoCorriente;
                var executeCapital = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("3.1") && v.DetAsientoD == "C")
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoMonto)
                    })
                    .ToListAsync(filtros.CancellationToken);

                await executeCapital;

                // Income (prefix "4") keeps only credit lines and expenses (prefix "5") keep only
                // debit lines, each summed per account code. StartsWith compares text, so "4" also
                // takes codes such as "40" or "4.9". Codes outside the seven prefixes, for example
                // "3.2" or "6", appear in no list.
                var executeIngresos = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("4") && v.DetAsientoD == "C")
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoMonto)
                    })
                    .ToListAsync(filtros.CancellationToken);

                await executeIngresos;
                var executeGastos = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("5") && v.DetAsientoD == "D")
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoMonto)
                    })
                    .ToListAsync(filtros.CancellationToken);

                // Every query runs on the same db instance, so each is awaited before the next one
                // starts, and all eight have finished here before any result is read. GetResult below is only called on tasks that have
                // already completed, so it never blocks.
                await Task.WhenAll(
                    executeConsulta, executeActivoCorriente, executeActivoNoCorriente, executePasivoCorriente, executePasivoNoCorriente,
                    executeCapital, executeIngresos, executeGastos
                    );

                bool consultaExitosa = executeConsulta.ConfigureAwait(true).GetAwaiter().GetResult();
                var listActivoCorriente = executeActivoCorriente.ConfigureAwait(true).GetAwaiter().GetResult();
                var listActivoNoCorriente = executeActivoNoCorriente.ConfigureAwait(true).GetAwaiter().GetResult();
                var listPasivoCorriente = executePasivoCorriente.ConfigureAwait(true).GetAwaiter().GetResult();
                var listPasivoNoCorriente = executePasivoNoCorriente.ConfigureAwait(true).GetAwaiter().GetResult();
                var listCapital = executeCapital.ConfigureAwait(true).GetAwaiter().GetResult();
                var listIngresos = executeIngresos.ConfigureAwait(true).GetAwaiter().GetResult();
                var listGastos = executeGastos.ConfigureAwait(true).GetAwaiter().GetResult();

                // The seven prefixes are disjoint, so an account code lands in at most one list
                // and appears at most once in resultado.
                var resultado = new List<MayorCuentaDTO>();

                foreach (var item in listActivoCorriente)
                {
                    // For asset groups the saldo is negative when credits exceed debits; for
                    // example, a debit of 100 and credits of 250 give -150.
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorCuentaDTO
                    {
                        Codigo = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listActivoNoCorriente)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorCuentaDTO
                    {
                        Codigo = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listPasivoCorriente)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorCuentaDTO
                    {
                        Codigo = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listPasivoNoCorriente)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorCuentaDTO
                    {
                        Codigo = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listCapital)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorCuentaDTO
                    {
                        Codigo = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listIngresos)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorCuentaDTO
                    {
                        Codigo = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listGastos)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorCuentaDTO
                    {
                        Codigo = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                // Fecha is the server's local time from DateTime.Now, and Usuario is echoed
                // unchanged from the filters.
                var ret = new MayorResponseDTO
                {
                    Cuentas = resultado,
                    Bitacora = new ConsultaBitacoraDTO
                    {
                        Fecha = DateTime.Now,
                        Resultado = consultaExitosa ? "Todo operó correctamente" : "Ocurrió un error en el proceso de consultar los movimientos de cada cuenta.",
                        Usuario = filtros.Usuario,
                        Origen = "API_SABIO",
                    }
                };

                return ret;
            });
        }

        /// <summary>
        /// Branch version of the ledger. Instead of grouping by account code, it groups entry lines
        /// by NumComprobante, so each output row is one document's total within a category,
        /// labelled with the branch of that document's Bodega. Only the five balance-sheet groups
        /// (1.1, 1.2, 2.1, 2.2, 3.1) are produced, and income and expenses are not. Rows are not
        /// merged, so one SucursalId can appear many times, once per document and category.
        /// </summary>
        public async Task<MayorResponseDTO> GetCuentasMayorSucursalAsync(MayorSucursalFiltrosDTO filtros)
        {
            bool hasSucursalFilter = filtros?.SucursalId != null && filtros.SucursalId.Value != 0;

            return await Task.Run(async () =>
            {
                var db = await this._context.GetDbContextAsync();

                var asientosDelAnio = db.V_AsientosModel
                    .Where(a => a.FechaEmision.Year == filtros.AnioFiscal);

                // As in GetCuentasMayorAsync, this result only decides the log message.
                var executeConsulta = asientosDelAnio.AnyAsync(filtros.CancellationToken);
                await executeConsulta;

                // Obtener los documentos que se consolidan, y su ID de sucursal asociado
                var executeDocumentos = db.ComprobantesModel
                        .Where(c => c.GrupoAsiento == "BORR" && c.Anulada == false)
                        .AsNoTracking()
                        .ToListAsync(filtros.CancellationToken);

                // Both tasks have started by this point, and WhenAll waits for the document list
                // to finish before the GetResult calls below read it, so those calls return
                // without blocking.
                await Task.WhenAll(executeConsulta, executeDocumentos);

                var consultaExitosa = executeConsulta.ConfigureAwait(true).GetAwaiter().GetResult();
                // ToDictionary throws ArgumentException if two loaded comprobantes share a
                // NumComprobante, so the method relies on that number being unique among
                // non-cancelled "BORR" documents.
                var documentosPorId = executeDocumentos.ConfigureAwait(true).GetAwaiter().GetResult()
                    .ToDictionary(c => c.NumComprobante, c => c);

                // The sign rule matches the general ledger: debits add and credits subtract. For
                // example, a document with debits of 800 and a credit of 300 on 1.1 accounts
                // yields Saldo 500, even when those lines touch several different 1.1 accounts.
                var activoCorriente = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("1.1") && (v.DetAsientoD == "D" || v.DetAsientoD == "C")) // Prefijos de cuentas que comprenden a Activo Corriente
                    .GroupBy(v => v.NumComprobante); // Agrupar por el numero interno del documento, para obtener a que sucursal se le asoció

                // Each group's branch is resolved in two steps. First, the document's BodegaId is
                // taken from documentosPorId; then the first Bodega row with that id supplies
                // SucursalId. ToList runs synchronously and without filtros.CancellationToken.
                var resultadoActivoCorriente = activoCorriente
                    .Select(g =>
                        new
                        {
                            SucursalId = db.Bodega
                                            .Where(b => b.BodegaId == documentosPorId[g.Key].BodegaId)
                                            .Select(b => new BodegaChapida
                                            {
                                                SucursalId = b.SucursalId
                                            })
                                            .FirstOrDefault(),
                            Saldo = g.Sum(v => v.DetAsientoD == "C" ? -v.DetAsientoMonto : v.DetAsientoMonto)
                        }
                    )
                    .ToList();

                // Applies the same debit-minus-credit netting to non-current assets under prefix
                // 1.2, again one total per document.
                var activoNoCorriente = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("1.2") && (v.DetAsientoD == "D" || v.DetAsientoD == "C"))
                    .GroupBy(v => v.NumComprobante);

                var listActivoNoCorriente = activoNoCorriente
                    .Select(g =>
                        new
                        {
                            SucursalId = db.Bodega
                                            .Where(b => b.BodegaId == documentosPorId[g.Key].BodegaId)
                                            .Select(b => new BodegaChapida
                                            {
                                                SucursalId = b.SucursalId
                                            })
                                            .FirstOrDefault(),
                            Saldo = g.Sum(v => v.DetAsientoD == "C" ? -v.DetAsientoMonto : v.DetAsientoMonto)
                        }
                    )
                    .ToList();

                // For 2.1, 2.2 and 3.1, only credit lines are summed per document, mirroring the
                // general ledger. A document with only debit lines on these accounts produces no
                // row at all.
                var pasivoCorriente = asientosDelAnio
                        .Where(v => v.CodigoCuenta.StartsWith("2.1") && v.DetAsientoD == "C")
                        .GroupBy(v => v.NumComprobante);

                var listPasivoCorriente = pasivoCorriente
                    .Select(g =>
                        new
                        {
                            SucursalId = db.Bodega
                                            .Where(b => b.BodegaId == documentosPorId[g.Key].BodegaId)
                                            .Select(b => new BodegaChapida
                                            {
                                                SucursalId = b.SucursalId
                                            })
                                            .FirstOrDefault(),
                            Saldo = g.Sum(v => v.DetAsientoMonto)
                        }
                    )
                    .ToList();

                var pasivoNoCorriente = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("2.2") && v.DetAsientoD == "C")
                    .GroupBy(v => v.NumComprobante);

                var listPasivoNoCorriente = pasivoNoCorriente
                    .Select(g =>
                        new
                        {
                            SucursalId = db.Bodega
                                            .Where(b => b.BodegaId == documentosPorId[g.Key].BodegaId)
                                            .Select(b => new BodegaChapida
                                            {
                                                SucursalId = b.SucursalId
                                            })
                                            .FirstOrDefault(),
                            Saldo = g.Sum(v => v.DetAsientoMonto)
                        }
                    )
                    .ToList();

                var capital = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("3.1") && v.DetAsientoD == "C")
                    .GroupBy(v => v.NumComprobante);

                var listCapital = capital
                    .Select(g =>
                        new
                        {
                            SucursalId = db.Bodega
                                            .Where(b => b.BodegaId == documentosPorId[g.Key].BodegaId)
                                            .Select(b => new BodegaChapida
                                            {
                                                SucursalId = b.SucursalId
                                            })
                                            .FirstOrDefault(),
                            Saldo = g.Sum(v => v.DetAsientoMonto)
                        }
                    )
                    .ToList();

                // Only the branch id and the saldo are kept; the document number used for grouping
                // and the account codes are not in the output.
                var resultado = new List<MayorSucursalCuentaDTO>();

                foreach (var item in resultadoActivoCorriente)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorSucursalCuentaDTO
                    {
                        SucursalId = item.SucursalId.SucursalId,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listActivoNoCorriente)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorSucursalCuentaDTO
                    {
                        SucursalId = item.SucursalId.SucursalId,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listPasivoCorriente)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorSucursalCuentaDTO
                    {
                        SucursalId = item.SucursalId.SucursalId,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listPasivoNoCorriente)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorSucursalCuentaDTO
                    {
                        SucursalId = item.SucursalId.SucursalId,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listCapital)
                {
                    decimal saldoFinal = item.Saldo;
                    resultado.Add(new MayorSucursalCuentaDTO
                    {
                        SucursalId = item.SucursalId.SucursalId,
                        SaldoFinal = saldoFinal
                    });
                }

                // Rows go into SucursalCuentas, and Cuentas is not set by this method.
                var ret = new MayorResponseDTO
                {
                    SucursalCuentas = resultado,
                    Bitacora = new ConsultaBitacoraDTO
                    {
                        Fecha = DateTime.Now,
                        Resultado = consultaExitosa ? "Todo operó correctamente" : "Ocurrió un error en el proceso de consultar los movimientos de cada cuenta.",
                        Usuario = filtros.Usuario,
                        Origen = "API_SABIO",
                    }
                };

                return ret;
            });
        }

        /// <summary>
        /// Builds the income statement for filtros.AnioFiscal from per-account totals of credit
        /// lines under "4" and debit lines under "5". These are returned as separate lists together
        /// with a log entry. No net result is computed here.
        /// </summary>
        public async Task<ResultadosDTO> GetResultadosAsync(ResultadosFiltrosDTO filtros)
        {
            return await Task.Run(async () =>
            {
                var db = await this._context.GetDbContextAsync();
                
                var asientosDelAnio = db.V_AsientosModel
                    .Where(a => a.FechaEmision.Year == filtros.AnioFiscal);

                // Both queries are only built at this point; they execute at the ToListAsync calls
                // below, after the log lookup.
                var ingresos = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("4") && v.DetAsientoD == "C") // Prefijos de cuentas que comprenden a Ingresos
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoMonto)
                    });

                var gastos = asientosDelAnio
                    .Where(v => v.CodigoCuenta.StartsWith("5") && v.DetAsientoD == "D")
                    .GroupBy(v => v.CodigoCuenta)
                    .Select(g => new
                    {
                        Codigo = g.Key,
                        Saldo = g.Sum(v => v.DetAsientoMonto)
                    });

                // The log entry depends only on whether a BitacoraApiModel row exists for this
                // endpoint, compared in lower case. Every field is either a fixed value or the
                // caller's user, and nothing is read from the row itself. If no row matches,
                // FirstOrDefaultAsync returns null and the response's Bitacora is null.
                var bitacora = await db.BitacoraApiModel
                    .Where(b => b.Endpoint.ToLower() == "get/conta/contabilidad/resultados")
                    .Select(b => new ConsultaBitacoraDTO
                    {
                        Fecha = DateTime.Now,
                        Resultado = "Todo operó bien",
                        Usuario = filtros.Usuario,
                        Origen = "API_SABIO",
                        Error = "Ninguno",
                        ErrorDetalle = "Ninguno"
                    })
                    .FirstOrDefaultAsync();

                // These run one after the other on the same context and, unlike the ledger
                // queries, are not given a cancellation token.
                var listIngresos = await ingresos.ToListAsync();
                var listGastos = await gastos.ToListAsync();

                var resIngre = new List<ResultadosIngresosDTO>();
                var resGastos = new List<ResultadosGastosDTO>();

                foreach (var item in listIngresos)
                {
                    var saldoFinal = item.Saldo;

                    resIngre.Add(new ResultadosIngresosDTO
                    {
                        KeyCuenta = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                foreach (var item in listGastos)
                {
                    var saldoFinal = item.Saldo;

                    resGastos.Add(new ResultadosGastosDTO
                    {
                        KeyCuenta = item.Codigo,
                        SaldoFinal = saldoFinal
                    });
                }

                return new ResultadosDTO
                {
                    Ingresos = resIngre,
                    Gastos = resGastos,
                    Bitacora = bitacora
                };

            });
        }
    }
}
