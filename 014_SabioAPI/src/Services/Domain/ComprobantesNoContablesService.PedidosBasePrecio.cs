/*
 * Two read-only helpers for the non-accounting voucher service.
 * ObtenerPedidosPendientesDeFacturarAsync finds the company from the user's "Alias" claim, reads
 * the ESTADOSWMS parameter and opens its own context. It then sums the totals of an account's
 * recent, non-cancelled orders in the four configured states whose voucher has Cprstk 1 and Sigcpr
 * "-". ObtenerDatosBasePrecio runs on the context it is given and maps each article code to its
 * Impint.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;
using System.Data;

namespace SabioAPI.Services.Domain;

public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
{
  #region Obtener Pedidos Pendientes de Facturar
  public async Task<decimal> ObtenerPedidosPendientesDeFacturarAsync(int ctacte)
  {
    try
    {
      HttpContext? context = _contextAccessor.HttpContext;
      string? aliasEmpresa = context?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
      if (string.IsNullOrEmpty(aliasEmpresa))
      {
        MyLogger.logger.Error("No se pudo obtener el alias del usuario en ObtenerPedidosPendientesDeFacturarAsync");
        return 0;
      }

      Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(aliasEmpresa);
      // A missing ESTADOSWMS row, or a Boole2 that is null or false, turns the feature off and
      // gives 0 without querying the orders.
      if (!parametros.TryGetValue("ESTADOSWMS", out ParametrosModel? pes) || pes.Boole2.GetValueOrDefault() == false)
        return 0;

      short estadoPreparandoPedido = FuncionesComunes.NNInt16(pes.Numer1);
      short estadoPedidoEntregado = FuncionesComunes.NNInt16(pes.Numer2);
      short estadoVenta = FuncionesComunes.NNInt16(pes.Texto1);
      short estadoFacturado = FuncionesComunes.NNInt16(pes.Texto2);

      // Only orders whose Estado is one of these four values count.
      short[] estadosPendientes = [estadoPreparandoPedido, estadoPedidoEntregado, estadoVenta, estadoFacturado];
      // The 60-day window starts from DateTime.Today on the server clock, so an order dated 61
      // days ago is left out.
      DateTime fechaDesde = DateTime.Today.AddDays(-60);

      using var db = _sabioDbContextFactory.CreateDbContext(aliasEmpresa);

      // A null Total counts as 0, and no matching rows also sum to 0. Orders whose Compro has no
      // matching Comprobantes row drop out of the inner join.
      decimal resultado = await db.Movnocontables
          .AsNoTracking()
          .Join(db.Comprobantes.AsNoTracking(), ped => ped.Compro, c => c.Codigo,
                (ped, c) => new { ped, c })
          .Where(x =>
              x.ped.Ctacte == ctacte &&
              x.ped.Fecanu == null &&
              estadosPendientes.Contains(x.ped.Estado) &&
              x.ped.Fecha >= fechaDesde &&
              x.c.Cprstk == 1 &&
              x.c.Sigcpr == "-")
          .SumAsync(x => x.ped.Total ?? 0);

      return resultado;
    }
    catch (Exception e)
    {
      MyLogger.logger.Error(e, "Error en ObtenerPedidosPendientesDeFacturarAsync");
      return 0;
    }
  }
  #endregion

  #region ObtenerDatosBasePrecio
  public async Task<Dictionary<string, decimal>> ObtenerDatosBasePrecio(IEnumerable<GrabarNoConLineaDTO> lineas, SabioDbContext.SabioDbContext db)
  {
    // Codes are trimmed and de-duplicated ignoring case before the query, so "ab1" and " AB1 "
    // produce one lookup value.
    var codigos = lineas.Select(l => l.Codart.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // Codes that have no row in Articulos get no key in the result, so callers must handle a
    // missing key.
    var resultados = await db.Articulos
        .AsNoTracking()
        .Where(a => codigos.Contains(a.Codigo))
        .Select(a => new { a.Codigo, a.Impint })
        .ToListAsync();

    // Tolera duplicados, toma la primera aparición
    return resultados
        .GroupBy(a => a.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First().Impint ?? 0, StringComparer.OrdinalIgnoreCase);
  }
  #endregion
}
