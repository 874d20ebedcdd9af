/*
 * Loads consigned sales with a nonzero balance for a liquidation request and maps them to DTOs.
 * The database query filters by date range, business-derived rubro, product type, optional IVA and
 * optional article list, then orders by date, entry and line. The loaded rows are filtered again
 * in memory by CasoDeUsoLiqui.CorrespondeAlCaso and projected, with unit price derived from net
 * and quantity.
 */
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using QuataTia.DTOs.Liquidaciones;
using System.Linq;
using System.Linq.Expressions;

namespace SabioAPI.Services.Liquidaciones;

public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
{
    private static async Task<List<LiquiVentaConsigDTO>> ObtenerVentasConsignadasAsync(
        LiquiConsigConsultaRequestDTO request, decimal? iva, LiquiCasoDeUso caso, SabioDbContext.SabioDbContext db)
    {
        // Each business code is offset by 10000 to match Numrub, e.g. negocio 5 matches rubro
        // 10005.
        List<int> rubros = caso.Negocios.Select(n => n + 10000).ToList();
        List<short> tipPro = caso.TipPro.Select(t => (short)t).ToList();

        // Null Numrub or Tippro compares as 0, so such rows pass only if 0 is in the lists.
        IQueryable<V_Ventas_Consignadas_X_MontoModel> ventas = db.V_Ventas_Consignadas_X_Monto.AsNoTracking()
            .Where(v => v.Saldo != 0 && v.Fecha >= request.Desde.Date && v.Fecha <= request.Hasta.Date
                && rubros.Contains(v.Numrub ?? 0) && tipPro.Contains(v.Tippro ?? 0));
        // A null iva keeps every rate; otherwise only rows with exactly that rate remain.
        if (iva != null) ventas = ventas.Where(v => v.Iva == iva);
        List<string> articulos = ListaComa(request.ArticulosVenta);
        // An empty article list leaves the query unfiltered by article.
        if (articulos.Count > 0) ventas = ventas.Where(v => articulos.Contains(v.Articulo));

        List<V_Ventas_Consignadas_X_MontoModel> modelos = await ventas
            .OrderBy(v => v.Fecha).ThenBy(v => v.Asient).ThenBy(v => v.Reglon)
            .ToListAsync();

        bool esRalmevan = caso.Negocios.Contains(100);

        // CorrespondeAlCaso runs in memory after ToListAsync, so it needs no SQL translation, and
        // the earlier ordering is kept.
        return modelos
            .Where(v => CasoDeUsoLiqui.CorrespondeAlCaso(v.Numrub.GetValueOrDefault(), v.Tippro.GetValueOrDefault(), request.DesdeCeroKm, esRalmevan))
            .Select(v =>
            {
                decimal neto = (decimal)v.Neto.GetValueOrDefault();
                // Preuni is neto divided by cantid: Neto 150 and Cantid 3 give 50, while a zero
                // quantity yields 0 instead of dividing by zero.
                decimal cantid = (decimal)v.Cantid.GetValueOrDefault();
                return new LiquiVentaConsigDTO
                {
                    Asient = v.Asient.GetValueOrDefault(),
                    Reglon = v.Reglon.GetValueOrDefault(),
                    Fecha = v.Fecha,
                    Compro = v.Compro ?? string.Empty,
                    Nrocom = v.Nrocom ?? string.Empty,
                    Nombre = v.Nombre?.Trim() ?? string.Empty,
                    Articulo = v.Articulo?.Trim() ?? string.Empty,
                    Descri = v.Descri?.Trim() ?? string.Empty,
                    Preuni = cantid != 0 ? neto / cantid : 0m,
                    Neto = neto,
                    Saldo = (decimal)v.Saldo.GetValueOrDefault(),
                    Codafi = v.Codafi?.Trim() ?? string.Empty,
                };
            })
            .ToList();
    }
}
