/*
 * Reads consignment delivery-note lines from a database view and maps them to DTOs. Filters are
 * stacked on one query before a single database round trip: use case businesses and document
 * types, then liquidation membership or pending balance, then optional VAT rate and article codes.
 */
using QuataTia.DTOs.Liquidaciones;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Liquidaciones;

public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
{
    public async Task<List<LiquiRemitoConsigDTO>> ConsultarRemitosConsignados(
        LiquiConsigConsultaRequestDTO request, LiquiCasoDeUso? caso,
        SabioDbContext.SabioDbContext db, int enLiq = 0, decimal? iva = null)
    {
        // Caso must not be null; view rubros are business numbers offset by 10000, so business 5
        // matches rubro 10005.
        var rubros = caso!.Negocios.Select(n => n + 10000).ToList();
        var compros = caso.Compro3;

        var q = db.V_Remitos_Consignados_X_Monto_1
            .AsNoTracking()
            .Where(v => rubros.Contains(v.Numrub ?? 0) && compros.Contains(v.Compro));

        // A positive enLiq lists lines already in that liquidation, ignoring balance and date;
        // otherwise only lines with a nonzero balance since RemitosDesde.
        if (enLiq > 0)
        {
            q = q.Where(v => db.Det_Liquidaciones_X_Monto.Any(d =>
                d.Detrem == v.Numint && d.Comliq == enLiq));
        }
        else
        {
            q = q.Where(v => v.Salliq != 0 && v.Fecha >= request.RemitosDesde.Date);
        }

        if (iva.HasValue)
            q = q.Where(v => v.Iva == iva);

        var articulos = ListaComa(request.ArticulosRemito);
        // An empty article list leaves codes unfiltered.
        if (articulos.Count > 0)
            q = q.Where(v => articulos.Contains(v.Codart));

        var qy = await q
            .OrderBy(v => v.Fecha)
            .ThenBy(v => v.Nrocom)
            .ThenBy(v => v.Idline)
            .Select(v => new
            {
                v.Numint, v.Nocon, v.Compro, v.Fecha, v.Nrocom, v.Idline,
                v.Tipo, v.Cantid, v.Codart, v.Descri, v.Preuni, v.Neto, v.Salliq
            })
            .ToListAsync();

        // Nulls become zero or empty strings and text is trimmed.
        return qy.Select(v => new LiquiRemitoConsigDTO
        {
            Numint = v.Numint ?? 0,
            Nocon = v.Nocon ?? 0,
            Compro = v.Compro ?? string.Empty,
            Fecha = v.Fecha,
            Nrocom = v.Nrocom ?? string.Empty,
            IdLinea = v.Idline ?? 0,
            Tipo = v.Tipo?.Trim() ?? string.Empty,
            Cantid = v.Cantid ?? 0m,
            Codart = v.Codart?.Trim() ?? string.Empty,
            Descri = v.Descri?.Trim() ?? string.Empty,
            Preuni = v.Preuni ?? 0m,
            Neto = v.Neto ?? 0m,
            SaldoALiquidar = v.Salliq ?? 0m,
        }).ToList();
    }
}
