/*
 * Runs two paged, read-only queries against the accounting database of the company named by the
 * alias from ObtenerAlias; with no alias, each returns an unauthorized error before opening a
 * context. The journal-entry query pages whole entries. It counts and orders the distinct
 * number/date pairs of the query built by ConstruirQueryAsientos, then loads every line for the
 * page's entry numbers and splits amounts into debit and credit. The due-dates query filters
 * current-account rows, groups them by client and emission date, pages the groups, and works out
 * the balance and days elapsed for each. Any exception is logged and returned as a generic error
 * response.
 */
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
    // Tipos de cuenta corriente de la consulta de vencimientos: ventas, compras y otros.
    private const string TipoCtaCteVentas = "V";
    private const string TipoCtaCteCompras = "C";
    private const string TipoCtaCteOtros = "O";
    /// <summary>
    /// Page-size bounds for the due-dates query; the entries query applies the same values as
    /// literals.
    /// </summary>
    private const int DefaultPageSize = 25;
    private const int MaxPageSize = 100;

    public async Task<AsientosConsultaResponseDTO> ConsultarAsientosAsync(AsientosConsultaFiltrosDTO filtros)
    {
        // A null filter object is treated as an empty one, so every filter takes its default.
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
            var esSupervisor = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);
            var tienePresu = await EsContaPresuActivoAsync(alias);

            // The resolved alias overwrites whatever alias the caller put in the filters before
            // they reach ConstruirQueryAsientos.
            filtros.Alias = alias;

            using var factory = _factory.CreateDbContext(alias);
            var query = ConstruirQueryAsientos(factory, filtros, esSupervisor, tienePresu);

            // Examples: Pagina -3 becomes 1, PageSize 0 becomes 25, and PageSize 500 is clamped to
            // 100.
            var pagina = Math.Max(1, filtros.Pagina);
            var pageSizeDefault = filtros.PageSize <= 0 ? 25 : filtros.PageSize;
            var pageSize = Math.Clamp(pageSizeDefault, 1, 100);

            // Paging counts entries, not lines; one entry spans several lines, and an entry number
            // that appears on two dates counts as two pairs.
            var idsQuery = query
                .Select(v => new { v.Numero, v.Fecha })
                .Distinct();

            // The total covers every entry, even when SinPaginacion returns them all.
            var totalAsientos = await idsQuery.CountAsync();

            var idsOrdenados = idsQuery
                .OrderBy(a => a.Fecha)
                .ThenBy(a => a.Numero);

            List<int> numerosPagina;
            // Without paging, all entry numbers are returned, but the reported Pagina, PageSize
            // and TotalPaginas are still computed from the clamped values.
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
                // Lines are matched by number alone, so any line in the filtered query with one of
                // the page's numbers is returned whatever its date, ordered by date, number and
                // line.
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

                        // Mapping runs in memory on the materialized rows; concept and description
                        // are trimmed, and null becomes empty.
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
            // Example: 51 entries at 25 per page give ceil(2.04) = 3 pages, and zero entries give
            // 0.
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
            // Normalizes the requested types: it drops blanks, trims, uppercases, keeps only V, C
            // or O, and removes duplicates, so [" v", "x", "V", "o"] becomes ["V", "O"].
            var tiposExplicitos = filtros.TiposCtacte?
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim().ToUpperInvariant())
                .Where(t => t is TipoCtaCteVentas or TipoCtaCteCompras or TipoCtaCteOtros)
                .Distinct()
                .ToList()
                ?? new List<string>();

            // If no valid type remains, sales and purchases are queried and "other" is left out.
            var tiposCtacte = tiposExplicitos.Count > 0
                ? tiposExplicitos
                : new List<string> { TipoCtaCteVentas, TipoCtaCteCompras };

            var pagina = Math.Max(1, filtros.Pagina);
            // Unlike the entries query, a non-positive size goes straight to the default and a
            // positive one is clamped to 1..100.
            var pageSize = filtros.PageSize <= 0
                ? DefaultPageSize
                : Math.Clamp(filtros.PageSize, 1, MaxPageSize);

            using var factory = _factory.CreateDbContext(alias);

            var query = factory.Ctacte.AsNoTracking()
                .Where(x => tiposCtacte.Contains(x.Tipo!));

            if (filtros.CodClie.HasValue)
                query = query.Where(x => x.Codclie == filtros.CodClie.Value);

            if (filtros.Idefact.HasValue)
                query = query.Where(x => x.Idefact == filtros.Idefact.Value);

            // Drops rows whose own outstanding amount (importe minus cobro minus notacr, with
            // nulls as zero) is zero.
            if (!filtros.IncluirCero)
                query = query.Where(x =>
                    (x.Importe ?? 0) - (x.Cobro ?? 0) - (x.Notacr ?? 0) != 0);

            // Groups by client and emission date; the client's name comes from a correlated lookup
            // in Clientes and is empty when no client matches.
            var agrupadosQuery = query
                .GroupBy(x => new
                {
                    x.Codclie,
                    x.Emision,
                    RazonClie = factory.Clientes.Where(c => c.Codclie == x.Codclie).Select(c => c.Razonsol).FirstOrDefault() ?? string.Empty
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

            // Counts groups, not current-account rows, so TotalRenglones and TotalPaginas refer to
            // grouped lines.
            var totalRenglones = await agrupadosQuery.CountAsync();
            var totalPaginas = (int)Math.Ceiling((double)totalRenglones / pageSize);

            // Ordering by emission date and then client keeps the pages stable across requests.
            var agrupados = await agrupadosQuery
                .OrderBy(x => x.Emision)
                .ThenBy(x => x.Codclie)
                .Skip((pagina - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            // DiasDemora counts whole days from the emission date to today, ignoring time of day;
            // a future emission gives a negative number.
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
            // The failure is logged with the method name; the response carries only a generic
            // message built from the exception.
            Comunes.MyLogger.logger.Error(ex, "ContabilidadConsultasService.ConsultarVencimientosAsync");
            responseModel.Success = false;
            responseModel.Error = CreateGenericError("No se pudo completar la consulta de vencimientos.", ex);
            return responseModel;
        }
    }

}
