/*
 * Builds one CRM dashboard snapshot for the caller's alias, using a single database context
 * created for that alias. Company rows from V_Crm_Equipos are filtered to non-test, non-internal
 * rows that have both a CUIT and a name. Those rows are collapsed to one entry per CUIT and then
 * matched in memory with monthly plan totals summed from Detplanesfac. The counts and the three
 * rankings are computed in memory from that list. Ticket statistics and recent tickets come from
 * sibling helpers that are awaited one after another on the same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
  public partial class CRMTicketsService : ICRMTicketsService
  {
    public async Task<CrmDashboardOverviewDTO> ObtenerDashboardOverviewAsync(int top = 10)
    {
      string CuentaCorreo = this._httpContextAccessor.HttpContext?.User.GetAlias();
      // The context is created from the alias, so a null HttpContext or an empty alias returns a
      // default DTO instead of throwing.
      if (string.IsNullOrEmpty(CuentaCorreo))
      {
        MyLogger.logger.Warning("CRMTicketsService.ObtenerDashboardOverviewAsync: no se pudo obtener el alias");
        return new CrmDashboardOverviewDTO();
      }

      // Clamps the ranking size to 1..50, but a value below 1 falls back to 10 rather than 1. For
      // example, 0 becomes 10 and 80 becomes 50.
      if (top < 1)
        top = 10;
      if (top > 50)
        top = 50;

      using SabioDbContext.SabioDbContext db = this._dbContextFactory.CreateDbContext(CuentaCorreo);

      // ── Resumen de tickets ────────────────────────────────
      CrmDashboardStatsDTO tickets = await ObtenerEstadisticasInternoAsync(db, CuentaCorreo);

      // ── Equipos: datos principales ────────────────────────
      var equiposData =
        await db.V_Crm_Equipos
          .AsNoTracking()
          .Where(e => e.Test != 1 && e.Interno != 1
                   && e.Cuit != null && e.Cuit != ""
                   && e.Nombre != null && e.Nombre != "")
          .Select(e => new
          {
            e.Numint, e.Nombre, e.Cuit, e.Nro_Estado, e.Estado_Comercial,
            Cant30 = e.Cant30 ?? 0L
          })
          .ToListAsync();

      // Deduplica por CUIT — la vista puede devolver varias cuentas por cuit
      var equiposRaw = equiposData
        .GroupBy(e => e.Cuit)
        .Select(g =>
        {
          // The query has no ordering, so Numint, name and state come from whichever row of the
          // group is first. Cant30 is summed over every row in the group: two accounts with Cant30
          // values of 5 and 7 give 12. Only the chosen Numint is later matched to a plan total.
          var e = g.First();
          // A null state becomes 0 and a null commercial state becomes "Sin Estado". Both values
          // still reach the counts and the rankings below.
          return (Numint: e.Numint,
                  Nombre: e.Nombre ?? "",
                  Cuit: g.Key,
                  Nro_Estado: e.Nro_Estado ?? 0,
                  Estado_Comercial: e.Estado_Comercial ?? "Sin Estado",
                  Cant30: (int)g.Sum(x => x.Cant30));
        })
        .ToList();

      // ── Total mensual via DetPlanesFac ────────────────────
      // DetPlanesFac tiene una fila por ítem del plan por cuenta (N filas por cuenta).
      // Sumamos (Cantid × Monto) por cuenta para obtener el precio mensual total.
      List<int> cuentaIds = equiposRaw.Select(e => e.Numint).Distinct().ToList();
      // If this stays empty, every company's TotalMensual resolves to 0m through TryGetValue.
      // Zero-total companies are then left out of the plan ranking.
      Dictionary<int, decimal> planPorCuenta = new();

      // Skips the query when there are no accounts. Each account's total is the sum of quantity
      // times amount, with nulls treated as 0. For example, (2 × 150) + (1 × 100) = 400.
      if (cuentaIds.Count > 0)
      {
        // Los planes parados se excluyen con la regla "Parado IS NULL OR Parado == 0".
        planPorCuenta = (await db.Detplanesfac
          .AsNoTracking()
          .Where(d => cuentaIds.Contains(d.Ctacte)
                   && (d.Parado == null || d.Parado == 0))
          .Select(d => new { d.Ctacte, Cantid = d.Cantid ?? 0m, Monto = d.Monto ?? 0m })
          .ToListAsync())
          .GroupBy(f => f.Ctacte)
          .ToDictionary(g => g.Key, g => g.Sum(x => x.Cantid * x.Monto));
      }

      // ── Armar lista con total mensual ──────────────────────
      var equipos = equiposRaw
        .Select(e => (
          e.Numint, e.Nombre, e.Cuit, e.Nro_Estado, e.Estado_Comercial, e.Cant30,
          TotalMensual: planPorCuenta.TryGetValue(e.Numint, out var plan) ? plan : 0m
        ))
        .ToList();

      // ── Métricas de negocio ──────────────────────────────
      int empresasVencidas   = equipos.Count(e => e.Nro_Estado > 1 && e.Nro_Estado < 6);
      // States 2 to 5 count as overdue and state 6 as without service, while states 0 and 1 fall
      // in neither group. The attention list below therefore holds states 2 to 6. It is ordered by
      // monthly total, with ties broken by name.
      int empresasSinServicio = equipos.Count(e => e.Nro_Estado == 6);

      // ── TOP por plan mensual (descendente) ────────────────
      List<CrmDashboardRankingItemDTO> topPorPlanMensual = equipos
        .Where(e => e.TotalMensual > 0)
        .OrderByDescending(e => e.TotalMensual)
        .Take(top)
        .Select(e => new CrmDashboardRankingItemDTO
        {
          CuentaNumint = e.Numint,
          Nombre = e.Nombre,
          Cuit = e.Cuit,
          EstadoComercial = e.Estado_Comercial,
          NroEstado = e.Nro_Estado,
          Valor = e.TotalMensual,
          ValorSecundario = e.Cant30
        })
        .ToList();

      // ── Empresas con atención (vencidas + sin servicio) ───
      List<CrmDashboardRankingItemDTO> empresasConAtencion = equipos
        .Where(e => (e.Nro_Estado > 1 && e.Nro_Estado < 6) || e.Nro_Estado == 6)
        .OrderByDescending(e => e.TotalMensual)
        .ThenBy(e => e.Nombre)
        .Take(top)
        .Select(e => new CrmDashboardRankingItemDTO
        {
          CuentaNumint = e.Numint,
          Nombre = e.Nombre,
          Cuit = e.Cuit,
          EstadoComercial = e.Estado_Comercial,
          NroEstado = e.Nro_Estado,
          Valor = e.TotalMensual,
          ValorSecundario = e.Cant30
        })
        .ToList();

      // ── TOP por accesos del mes (Cant30) ──────────────────
      List<CrmDashboardRankingItemDTO> topPorAccesos = equipos
        .Where(e => e.Cant30 > 0)
        .OrderByDescending(e => e.Cant30)
        .Take(top)
        .Select(e => new CrmDashboardRankingItemDTO
        {
          CuentaNumint = e.Numint,
          Nombre = e.Nombre,
          Cuit = e.Cuit,
          EstadoComercial = e.Estado_Comercial,
          NroEstado = e.Nro_Estado,
          Valor = e.Cant30,
          ValorSecundario = e.TotalMensual
        })
        .ToList();

      // ── Tickets recientes ─────────────────────────────────
      List<TicketResumenDTO> ticketsRecientes =
        await ObtenerTicketsRecientesInternoAsync(db, Math.Max(top, 15));

      // TotalMensualPlanFac sums every company, not only the ranked ones. The access ranking swaps
      // Valor and ValorSecundario compared with the other two rankings. Recent tickets use at
      // least 15 rows: top 10 gives 15 and top 30 gives 30.
      return new CrmDashboardOverviewDTO
      {
        Tickets = tickets,
        TotalEmpresas = equipos.Count,
        EmpresasVencidas = empresasVencidas,
        EmpresasSinServicio = empresasSinServicio,
        TotalMensualPlanFac = equipos.Sum(e => e.TotalMensual),
        TopPorPlanMensual = topPorPlanMensual,
        EmpresasConAtencion = empresasConAtencion,
        TopPorAccesos = topPorAccesos,
        TicketsRecientes = ticketsRecientes
      };
    }
  }
}
