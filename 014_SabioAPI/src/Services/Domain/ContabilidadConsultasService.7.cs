using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Domain;

public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{
    /// <summary>
    /// Builds the trial balance: sums debits and credits per account and type, rolls them up the
    /// five account levels, then filters by account range and zero balances. Failures come back in
    /// the response, not as exceptions.
    /// </summary>
    public async Task<BalanceResponseDTO> ConsultarBalanceAsync(BalanceFiltrosDTO filtros)
    {
        // A null filter counts as "no filters": every date, unit, cost centre and branch.
        filtros ??= new BalanceFiltrosDTO();
        var response = new BalanceResponseDTO();

        var alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return response;
        }

        try
        {
            var esSupervisor = await _usuarioService.EsUsuarioSupervisorAsync(alias);
            var incluirSoloCierreSistema = await ResolverFiltroPresupuestoAsync(alias, filtros.Presupuesto);
            using var db = _dbContextFactory.CreateDbContext(alias);

            var query = db.V_Asientos.AsNoTracking();

            if (filtros.FechaDesde.HasValue)
            {
                // Only the date part is compared, so a FechaHasta with a time of day still keeps
                // the entries dated that day.
                var desde = filtros.FechaDesde.Value.Date;
                query = query.Where(v => v.Fecha >= desde);
            }
            if (filtros.FechaHasta.HasValue)
            {
                var hasta = filtros.FechaHasta.Value.Date;
                query = query.Where(v => v.Fecha <= hasta);
            }
            // Zero or negative means "all"; only positive codes filter.
            if (filtros.UniNeg > 0)
                query = query.Where(v => v.Unineg == filtros.UniNeg);
            if (filtros.CenCos > 0)
                query = query.Where(v => v.Cencos == filtros.CenCos);
            if (filtros.Sucursal > 0)
                query = query.Where(v => v.Numsuc == filtros.Sucursal);
            // In local currency, entries for plan accounts marked Gencta are left out before
            // grouping.
            if (filtros.MonedaLocal)
                query = query.Where(v => !db.Plancuentas.Any(p => p.Cuenta == v.Cuenta && p.Gencta == true));

            query = ContabilidadConsultasService.AplicarFiltrosComunes(
                db,
                query,
                esSupervisor,
                incluirSoloCierreSistema,
                filtros.ExcluirSucursales);

            // Agregar: sumar montos de v_asientos por cuenta y tipo
            List<BalanceAgregado> agregados;
            if (filtros.MonedaLocal)
            {
                // Convertir a moneda local con la tasa (1 si no hay tasa o es cero)
                agregados = await query
                    .GroupBy(v => new { v.Cuenta, v.Tipo })
                    .Select(g => new BalanceAgregado
                    {
                        Cuenta = g.Key.Cuenta,
                        Tipo = g.Key.Tipo,
                        Monto = g.Sum(x => (x.Monto ?? 0) * (x.Tasa == null || x.Tasa == 0 ? 1m : x.Tasa.Value))
                    })
                    .ToListAsync();
            }
            else
            {
                // Null amounts count as zero, so a group of nulls adds 0 rather than dropping the
                // account.
                agregados = await query
                    .GroupBy(v => new { v.Cuenta, v.Tipo })
                    .Select(g => new BalanceAgregado
                    {
                        Cuenta = g.Key.Cuenta,
                        Tipo = g.Key.Tipo,
                        Monto = g.Sum(x => x.Monto ?? 0)
                    })
                    .ToListAsync();
            }

            // Obtener plan de cuentas completo ordenado
            var plancuentas = await db.Plancuentas.AsNoTracking().OrderBy(p => p.Cuenta)
                .Select(p => new { p.Cuenta, p.Descri })
                .ToListAsync();

            var cuentas = new List<BalanceCuentaDTO>(plancuentas.Count);
            var cuentaMap = new Dictionary<string, BalanceCuentaDTO>(plancuentas.Count);
            foreach (var cf in plancuentas)
            {
                // Account codes are trimmed here and in the aggregates so both sides match as
                // dictionary keys.
                var cuenta = cf.Cuenta.Trim();
                var dto = new BalanceCuentaDTO
                {
                    Cuenta = cuenta,
                    CuentaFormateada = FormatearCuenta(cuenta),
                    Descri = cf.Descri?.Trim() ?? "",
                    Nivel = CalcularNivel(cuenta),
                    Imputable = !cuenta.EndsWith("0000")
                };
                cuentas.Add(dto);
                cuentaMap[cuenta] = dto;
            }

            // Mapear agregados a DTOs y acumular totales padres iterativamente
            foreach (var agg in agregados)
            {
                var cuenta = agg.Cuenta.Trim();
                // Codes shorter than 12 characters cannot be cut into the level prefixes and are
                // skipped.
                if (cuenta.Length < 12) continue;

                // Cuentas padre (cuenta sin sufijo): se acumula hacia arriba iterativamente
                string[] padres = {
                    cuenta.Substring(0, 1) + "00000000000", // nivel 1
                    cuenta.Substring(0, 3) + "000000000",   // nivel 2
                    cuenta.Substring(0, 5) + "0000000",     // nivel 3
                    cuenta.Substring(0, 8) + "0000",        // nivel 4
                    cuenta                                    // nivel 5 (hoja)
                };

                // Each amount goes to its leaf and to every ancestor in the plan. For example,
                // 110102030001 also adds to 110102030000, 110100000000, 110000000000 and
                // 100000000000. Ancestors missing from the plan are skipped.
                foreach (var padre in padres)
                {
                    if (!cuentaMap.TryGetValue(padre, out var dtoPadre)) continue;
                    // Types other than "D" and "H" add nothing, but the balance is still
                    // recalculated.
                    if (agg.Tipo == "D") dtoPadre.Debe += agg.Monto;
                    else if (agg.Tipo == "H") dtoPadre.Haber += agg.Monto;
                    dtoPadre.Saldo = dtoPadre.Debe - dtoPadre.Haber;
                }
            }

            // Filtrar por rango de cuentas
            IEnumerable<BalanceCuentaDTO> filtradas = cuentas;
            if (!string.IsNullOrWhiteSpace(filtros.CuentaDesde))
            {
                var desde = filtros.CuentaDesde.Trim();
                // Ordinal comparison of codes of equal length follows the account order; both
                // bounds are inclusive.
                filtradas = filtradas.Where(f => string.CompareOrdinal(f.Cuenta, desde) >= 0);
            }
            if (!string.IsNullOrWhiteSpace(filtros.CuentaHasta))
            {
                var hasta = filtros.CuentaHasta.Trim();
                filtradas = filtradas.Where(f => string.CompareOrdinal(f.Cuenta, hasta) <= 0);
            }
            if (filtros.OcultarSaldoCero)
            {
                // Parent accounts with a zero balance are hidden as well, even if their children
                // have movement.
                filtradas = filtradas.Where(f => f.Saldo != decimal.Zero);
            }

            response.Cuentas = filtradas.ToList();
            // Totals use only the rows left after filtering, so a narrowed range gives narrowed
            // totals.
            response.TotalDebe = response.Cuentas.Where(f => f.Imputable).Sum(f => f.Debe);
            response.TotalHaber = response.Cuentas.Where(f => f.Imputable).Sum(f => f.Haber);
            response.Saldo = response.TotalDebe - response.TotalHaber;

            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "ContabilidadConsultasService.ConsultarBalanceAsync");
            response.Success = false;
            response.Error = CreateGenericError("No se pudo completar la consulta del balance.", ex, 500);
            return response;
        }
    }
}
