#nullable disable
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain;

public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{
    /// <summary>
    /// Lists journal entries page by page; a page holds whole entries, so every line of an entry
    /// lands on the same page. Failures come back as Success = false with an error, never as an
    /// exception.
    /// </summary>
    public async Task<AsientosConsultaResponseDTO> ConsultarAsientosAsync(AsientosConsultaFiltrosDTO filtros)
    {
        filtros ??= new AsientosConsultaFiltrosDTO();
        var responseModel = new AsientosConsultaResponseDTO();

        var alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            responseModel.Success = false;
            responseModel.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return responseModel;
        }

        try
        {
            var esSupervisor = await _sistemaSupervisoresService.EsUsuarioSupervisorAsync(alias);
            var tienePresu = await EsContaPresuActivoAsync(alias);

            filtros.Alias = alias;

            using var factory = _dbFactory.CreateDbContext(alias);
            var query = ConstruirQueryAsientos(factory, filtros, esSupervisor, tienePresu);

            var pagina = Math.Max(1, filtros.Pagina);
            var pageSizeDefault = filtros.PageSize <= 0 ? 25 : filtros.PageSize;
            var pageSize = Math.Clamp(pageSizeDefault, 1, 100);

            // Paging counts distinct (Numero, Fecha) pairs, not lines: an entry with 6 lines still
            // counts as one toward PageSize.
            var idsQuery = query
                .Select(v => new { v.Numero, v.Fecha })
                .Distinct();

            // The count runs before Skip/Take, so TotalAsientos and TotalPaginas cover every entry
            // that matches the filters, not just this page.
            var totalAsientos = await idsQuery.CountAsync();

            var idsOrdenados = idsQuery
                .OrderBy(a => a.Fecha)
                .ThenBy(a => a.Numero);

            List<int> numerosPagina;
            // With SinPaginacion every matching number is returned, yet Pagina, PageSize and
            // TotalPaginas are still filled from the clamped values.
            if (filtros.SinPaginacion)
            {
                numerosPagina = await idsOrdenados
                    .Select(a => a.Numero)
                    .ToListAsync();
            }
            else
            {
                numerosPagina = await idsOrdenados
                    .Skip((pagina - 1) * pageSize)
                    .Take(pageSize)
                    .Select(a => a.Numero)
                    .ToListAsync();
            }

            var renglones = new List<AsientoRenglonConsultaDTO>();
            if (numerosPagina.Count > 0)
            {
                // The second query reapplies every filter plus the page's numbers, so lines of the
                // same Numero dated outside the date filter stay out.
                var datos = await query
                    .Where(v => numerosPagina.Contains(v.Numero))
                    .OrderBy(v => v.Fecha)
                    .ThenBy(v => v.Numero)
                    .ThenBy(v => v.Reglon)
                    .Select(v => new
                    {
                        v.Numero,
                        v.Fecha,
                        v.Concep,
                        v.Reglon,
                        v.Cuenta,
                        v.Descri,
                        v.Tipo,
                        v.Monto,
                        v.Nombre_Centro,
                        v.Presup,
                        v.Compro,
                        v.Nrocom
                    })
                    .ToListAsync();

                renglones = datos
                    .Select(f =>
                    {
                        var concepto = f.Concep?.Trim() ?? "";
                        var descripcion = f.Descri?.Trim() ?? "";

                        return new AsientoRenglonConsultaDTO
                        {
                            Grupo = $"Nro. {f.Numero} Fecha: {f.Fecha:dd/MM/yyyy} {concepto}",
                            Numero = f.Numero,
                            Fecha = f.Fecha.Date,
                            Concepto = concepto,
                            Renglon = f.Reglon,
                            Cuenta = f.Cuenta.Trim(),
                            Nombre = f.Tipo == "H"
                                        ? $"  a  {descripcion}"
                                        : descripcion,
                            Debe = f.Tipo == "D" ? f.Monto.GetValueOrDefault() : 0,
                            Haber = f.Tipo == "H" ? f.Monto.GetValueOrDefault() : 0,
                            CentroCosto = f.Nombre_Centro?.Trim(),
                            Presupuesto = f.Presup.GetValueOrDefault() == 1,
                            Compro = f.Compro?.Trim(),
                            Nrocom = f.Nrocom?.Trim()
                        };
                    })
                    .ToList();
            }

            responseModel.Renglones = renglones;
            responseModel.TotalAsientos = totalAsientos;
            responseModel.Pagina = pagina;
            responseModel.PageSize = pageSize;
            // With 53 entries and PageSize 25 this gives 3 pages; with 0 entries it gives 0.
            responseModel.TotalPaginas = (int)Math.Ceiling((double)totalAsientos / pageSize);

            return responseModel;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "ContabilidadConsultasService.ConsultarAsientosAsync");
            responseModel.Success = false;
            responseModel.Error = CreateGenericError("No se pudo completar la consulta de asientos.", ex);
            return responseModel;
        }
    }

    /// <summary>
    /// Builds a trial balance per account from V_Asientos within the optional date range, filtered
    /// to the caller's operator unless they are a supervisor.
    /// </summary>
    public async Task<BalanceResponseDTO> ConsultarBalanceAsync(BalanceFiltrosDTO filtros)
    {
        filtros ??= new BalanceFiltrosDTO();
        var responseModel = new BalanceResponseDTO();

        var alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            responseModel.Success = false;
            responseModel.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return responseModel;
        }

        try
        {
            var tienePresu = await EsContaPresuActivoAsync(alias);
            var esSupervisor = await _sistemaSupervisoresService.EsUsuarioSupervisorAsync(alias);

            using var factory = _dbFactory.CreateDbContext(alias);

            DateTime? desde = filtros.FechaDesde?.Date;
            // The upper bound is the next midnight, used with "<", so the whole FechaHasta day
            // counts even when Fecha carries a time of day.
            DateTime? hasta = filtros.FechaHasta.HasValue
                ? filtros.FechaHasta.Value.Date.AddDays(1)
                : null;
            var excluirCierre = filtros.ExcluirAsientosCierre;
            var soloPresupuesto = filtros.SoloPresupuesto;
            var alcance = filtros.Alcance ?? BalanceAlcance.Todos;
            // Blank cost centres are dropped and the rest trimmed and de-duplicated; an empty list
            // means no cost centre filter.
            var centrosCosto = filtros.CentrosCosto
                ?.Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Distinct()
                .ToList() ?? new List<string>();


            var datos = await EjecutarConTimeout(async () =>
            {
                var query = factory.V_Asientos.AsNoTracking();
                if (excluirCierre)
                {
                    query = query.Where(v => v.Concep != "Cierre");
                }

                if (desde.HasValue)
                {
                    query = query.Where(v => v.Fecha >= desde.Value);
                }

                if (hasta.HasValue)
                {
                    query = query.Where(v => v.Fecha < hasta.Value);
                }

                if (soloPresupuesto)
                    query = query.Where(v => v.Presup == 1);

                if (!esSupervisor)
                    query = query.Where(v => v.Operador == alias);

                // Rows with no cost centre are left out only when a cost centre filter is given.
                if (centrosCosto.Count > 0)
                    query = query.Where(v => v.Nombre_Centro != null
                        && centrosCosto.Contains(v.Nombre_Centro.Trim())
                    );

                List<BalanceAgregado> agregados;

                if (alcance == BalanceAlcance.SoloPresupuesto)
                {
                    // In this scope only debit lines are summed, and the same total goes into both
                    // Debe and Haber.
                    agregados = await query
                        .Where(v => v.Tipo=="D")
                        .GroupBy(v => v.Cuenta)
                        .Select(g => new BalanceAgregado
                        {
                            Cuenta = g.Key.Trim(),
                            Debe = g.Sum(v => v.Monto ?? 0),
                            Haber = g.Sum(v => v.Monto ?? 0)
                        })
                        .ToListAsync();
                }
                else
                {
                    agregados = await query
                        .GroupBy(v => v.Cuenta)
                        .Select(g => new BalanceAgregado
                        {
                            Cuenta = g.Key.Trim(),
                            Debe = g.Sum(v => v.Tipo == "D" ? v.Monto ?? 0 : 0),
                            Haber = g.Sum(v => v.Tipo == "H" ? v.Monto ?? 0 : 0)
                        })
                        .ToListAsync();
                }

                return agregados;
            });

            // 3) Resolver descripción de cuenta desde P_CUENTA del mismo BD.
            var cuentas = datos.Select(d => d.Cuenta).Distinct().ToList();

            // Account codes are trimmed on both sides because stored codes may carry padding; a
            // code with no description gets an empty string.
            var descripciones = await factory.P_Cuenta.AsNoTracking()
                .Where(c => cuentas.Contains(c.Codcuen.Trim()))
                .Select(c => new { Cuenta = c.Codcuen.Trim(), Descri = c.Descr.Trim() })
                .ToListAsync();

            var dicCuentas = descripciones
                .GroupBy(c => c.Cuenta)
                .ToDictionary(g => g.Key, g => g.First().Descri);

            // 4) Construir filas DTO; si no hay movimientos ni saldo, se omiten.
            var renglones = new List<BalanceRenglonDTO>(datos.Count);
            foreach (var d in datos)
            {
                // Accounts whose sums are both zero are left out of the result.
                if (d.Debe == 0 && d.Haber == 0)
                    continue;

                var descri = dicCuentas.TryGetValue(d.Cuenta, out var dv)
                    ? dv
                    : string.Empty;

                renglones.Add(new BalanceRenglonDTO
                {
                    Cuenta = d.Cuenta,
                    Descri = descri,
                    Debe = d.Debe,
                    Haber = d.Haber,
                    SaldoDebe = d.Debe > 0 ? d.Debe - d.Haber : 0,
                    SaldoHaber = d.Haber > 0 ? d.Haber - d.Debe : 0
                });
            }

            responseModel.Renglones = renglones;
            return responseModel;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "ContabilidadConsultasService.ConsultarBalanceAsync");
            responseModel.Success = false;
            responseModel.Error = CreateGenericError("No se pudo completar la consulta del balance.", ex);
            return responseModel;
        }
    }

    /// <summary>
    /// Lists open customer or supplier balances grouped by customer and issue date, with days
    /// elapsed since issue.
    /// </summary>
    public async Task<VencimientosResponseDTO> ConsultarVencimientosAsync(VencimientosFiltrosDTO filtros)
    {
        filtros ??= new VencimientosFiltrosDTO();
        var responseModel = new VencimientosResponseDTO();

        var alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            responseModel.Success = false;
            responseModel.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return responseModel;
        }

        try
        {
            // Only the three known account types pass, after trimming and upper-casing; if none is
            // left, sales and purchases are the default.
            var tiposExplicitos = filtros.TiposCtacte?
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim().ToUpperInvariant())
                .Where(t => t is TipoCtaCteVentas or TipoCtaCteCompras or TipoCtaCteOtros)
                .Distinct()
                .ToList()
                ?? new List<string>();

            var tiposCtacte = tiposExplicitos.Count > 0
                ? tiposExplicitos
                : new List<string> { TipoCtaCteVentas, TipoCtaCteCompras };

            var pagina = Math.Max(1, filtros.Pagina);
            var pageSize = filtros.PageSize <= 0
                ? DefaultPageSize
                : Math.Clamp(filtros.PageSize, 1, MaxPageSize);

            using var factory = _dbFactory.CreateDbContext(alias);

            var query = factory.Ctacte.AsNoTracking()
                .Where(x => tiposCtacte.Contains(x.Tipo!));

            if (filtros.CodClie.HasValue)
                query = query.Where(x => x.Codclie == filtros.CodClie.Value);

            if (filtros.Idefact.HasValue)
                query = query.Where(x => x.Idefact == filtros.Idefact.Value);

            // The balance is Importe - Cobro - Notacr with nulls taken as zero; by default rows
            // whose balance is zero are dropped before grouping.
            if (!filtros.IncluirCero)
                query = query.Where(x =>
                    (x.Importe ?? 0) - (x.Cobro ?? 0) - (x.Notacr ?? 0) != 0);

            // One output row per customer, issue date and company name, so several documents on
            // the same day are added together.
            var agrupadosQuery = query
                .GroupBy(x => new
                {
                    x.Codclie,
                    x.Emision,
                    RazonClie = x.Clientes != null ? x.Clientes.Razonsol : string.Empty
                })
                .Select(g => new
                {
                    g.Key.Codclie,
                    g.Key.Emision,
                    g.Key.RazonClie,
                    Importe = g.Sum(x => x.Importe ?? 0),
                    Cobro = g.Sum(x => x.Cobro ?? 0),
                    Notacr = g.Sum(x => x.Notacr ?? 0)
                });

            // The total counts grouped rows before paging, so it matches the number of rows that
            // can be paged through.
            var totalRenglones = await agrupadosQuery.CountAsync();
            var totalPaginas = (int)Math.Ceiling((double)totalRenglones / pageSize);

            var agrupados = await agrupadosQuery
                .OrderBy(x => x.Emision)
                .ThenBy(x => x.Codclie)
                .Skip((pagina - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            var hoy = DateTime.Today;
            var renglones = agrupados
                .Select(x => new VencimientoClienteDTO
                {
                    CodigoCliente = x.Codclie,
                    RazonSocial = x.RazonClie?.Trim(),
                    Emision = x.Emision,
                    Saldo = x.Importe - x.Cobro - x.Notacr,
                    DiasDemora = (int)(hoy - x.Emision.Date).TotalDays
                })
                .Where(x => x.Saldo != 0 || filtros.IncluirCero)
                .ToList();

            responseModel.Renglones = renglones;
            responseModel.Pagina = pagina;
            responseModel.PageSize = pageSize;
            responseModel.TotalRenglones = totalRenglones;
            responseModel.TotalPaginas = totalPaginas;
            return responseModel;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "ContabilidadConsultasService.ConsultarVencimientosAsync");
            responseModel.Success = false;
            responseModel.Error = CreateGenericError("No se pudo completar la consulta de vencimientos.", ex);
            return responseModel;
        }
    }

    /// <summary>
    /// Builds the shared filtered line query for journal entries; sorting and paging are left to
    /// the caller.
    /// </summary>
    private static IQueryable<V_AsientosModel> ConstruirQueryAsientos(
        SabioDbContext.SabioDbContext factory,
        AsientosConsultaFiltrosDTO filtros,
        bool esSupervisor,
        bool tienePresu)
    {
        var query = factory.V_Asientos.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(filtros.Concepto))
        {
            // When the second-to-last character of Concepto is ',' or '.', the search switches to
            // an exact match and that character is removed, e.g. "Venta.x" becomes "Ventax".
            var penultimo = filtros.Concepto.Length >= 2 ? filtros.Concepto[^2] : '\0';
            var comodinExcMedio = penultimo is ',' or '.';
            var cadenaLimpia = comodinExcMedio
                ? filtros.Concepto.Remove(filtros.Concepto.Length - 2, 1).Trim()
                : filtros.Concepto.Trim();

            // A leading or trailing '!' or '*' is stripped from the search text and instead leaves
            // out concepts that start or end with the same character.
            var objetivo = cadenaLimpia.TrimStart('!', '*').TrimEnd('!', '*');
            var quitarCallPrev = cadenaLimpia.StartsWith('!');
            var quitarCallPost = cadenaLimpia.EndsWith('!');
            var quitarLlaveInicio = cadenaLimpia.StartsWith('*');
            var quitarLlaveFinal = cadenaLimpia.EndsWith('*');

            query = query.Where(v =>
                (!quitarCallPrev || !v.Concep.StartsWith("!")) &&
                (!quitarCallPost || !v.Concep.EndsWith("!")) &&
                (!quitarLlaveInicio || !v.Concep.StartsWith("*")) &&
                (!quitarLlaveFinal || !v.Concep.EndsWith("*")) &&
                (comodinExcMedio
                    ? ((v.Concep.EndsWith(" ") || v.Concep.EndsWith(".") || v.Concep.EndsWith(","))
                        ? v.Concep.Trim() == objetivo
                        : (v.Concep == objetivo || v.Concep == objetivo + "."
                            || v.Concep == objetivo + ".\r\n" || v.Concep == objetivo + "\r\n"))
                    : v.Concep.Contains(objetivo)));
        }

        if (filtros.NumeroDesde.HasValue)
            query = query.Where(v => v.Numero >= filtros.NumeroDesde.Value);

        if (filtros.NumeroHasta.HasValue)
            query = query.Where(v => v.Numero <= filtros.NumeroHasta.Value);

        // A single Fecha takes priority over FechaDesde and FechaHasta, which are then ignored.
        if (filtros.Fecha.HasValue)
        {
            var fecha = filtros.Fecha.Value.Date;
            query = query.Where(v => v.Fecha == fecha);
        }
        else
        {
            if (filtros.FechaDesde.HasValue)
            {
                var desde = filtros.FechaDesde.Value.Date;
                query = query.Where(v => v.Fecha >= desde);
            }

            if (filtros.FechaHasta.HasValue)
            {
                // This is an exclusive next-day bound, so the whole FechaHasta day is included.
                var hasta = filtros.FechaHasta.Value.Date.AddDays(1);
                query = query.Where(v => v.Fecha < hasta);
            }
        }

        if (!esSupervisor)
            query = query.Where(v => v.Operador == filtros.Alias);

        switch (filtros.Tipo)
        {
            // This matches the upper-case "CIERRE", while the balance query matches "Cierre";
            // whether the two agree depends on the database collation.
            case FiltroTipoAsiento.SinCierre:
                query = query.Where(v => v.Concep != "CIERRE");
                break;
            case FiltroTipoAsiento.SoloMovimientos:
                query = query.Where(v => v.Concep != "CIERRE"
                                       && v.Concep != "CIERRE PATRIMONIAL");
                break;
        }

        if (filtros.Pendientes)
            query = query.Where(v => v.Existe.HasValue && v.Existe.Value >= 0);

        // The budget filter applies only when budget accounting is active for the company;
        // otherwise SoloPresupuesto is ignored.
        if (filtros.SoloPresupuesto && tienePresu)
            query = query.Where(v => v.Presup == 1);

        if (filtros.CentrosCosto is { Count: > 0 })
        {
            var centros = filtros.CentrosCosto
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .ToList();

            if (centros.Count > 0)
            {
                // Spaces are removed from the stored cost centre name, while the filter values are
                // only trimmed, so a value with an inner space never matches.
                query = query.Where(v =>
                    centros.Contains(v.Nombre_Centro.Replace(" ", string.Empty)));
            }
        }

        return query;
    }
}
