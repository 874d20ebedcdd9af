/*
 * Builds the preview of a non-consignment settlement: it checks the case's taxes, runs the
 * compiled sales query, maps each row to a sale, totals the sales and decides whether settling is
 * allowed. ConsultarNoConsigAsync drives this flow. Only for a fresh query that has a perception
 * period and perception tax numbers on the case does it call PercepcionesAsync, which sums the
 * unsettled perceptions of that period. The perceptions found are returned next to the response.
 * The list stays empty when the tax check fails or perceptions are not queried.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Liquidaciones;

namespace SabioAPI.Services.Liquidaciones
{
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        private async Task<(LiquiNoConsigConsultaResponseDTO response,
            List<PercepcionALiquidar> percepcionesEncontradas)>
            ConsultarNoConsigAsync(
                SabioDbContext.SabioDbContext db,
                LiquiCasoDeUso caso,
                LiquiNoConsigConsultaRequestDTO request)
        {
            var percepcionesEncontradas = new List<PercepcionALiquidar>();

            // Validación de impuestos del caso (002 y 024 deben ser válidos)
            var (impuestosProblema, impuestosError) = await ConstruirImpuestosPreviewAsync(caso, db);
            // A tax error returns before any sales query runs, so the caller gets a failed
            // response and an empty perception list.
            if (impuestosError != null)
                return (new LiquiNoConsigConsultaResponseDTO
                {
                    Success = false,
                    Error = CreateParameterError(impuestosError)
                }, percepcionesEncontradas);

            // Query base sobre V_Liquido_Producto
            var (q, modoConsulta, compraBuscada) = await CompilarAsync(request, db, caso);

            // Sorting by date and then entry happens in the database, so the materialized list
            // keeps that order.
            var paso1 = q.OrderBy(v => v.Fecha).ThenBy(v => v.Asient);
            // Projecting to only the needed columns limits what is read. ToListAsync materializes
            // the rows, so the conversions below run in memory.
            var paso2 = await paso1.Select(v => new
            {
                v.Asient,
                v.Reglon,
                v.Fecha,
                v.Compro,
                v.Nrocom,
                v.Codart,
                v.Descri,
                v.Cantid,
                v.Totnet,
                v.L_Factor,
                v.L_Comisi,
                v.Numlis,
                v.Codafi
            }).ToListAsync();
            // Null numbers become 0 and null texts become empty. Liquida is net minus commission,
            // so Totnet 1000 and L_Comisi 150 give 850. Producto uses the raw Codart, so a null
            // code yields "-" followed by the description.
            var paso3 = paso2
                .Select(v => new LiquiVentaNoConsigDTO
                {
                    Asient = v.Asient ?? 0,
                    Reglon = v.Reglon ?? 0,
                    Fecha = v.Fecha,
                    Compro = v.Compro ?? string.Empty,
                    Nrocom = v.Nrocom ?? string.Empty,
                    Codart = v.Codart ?? string.Empty,
                    Producto = $"{v.Codart}-{v.Descri}",
                    Cantid = (decimal)v.Cantid.GetValueOrDefault(),
                    Neto = (decimal)v.Totnet.GetValueOrDefault(),
                    Factor = (decimal)v.L_Factor.GetValueOrDefault(),
                    Comision = (decimal)v.L_Comisi.GetValueOrDefault(),
                    Liquida = (decimal)v.Totnet.GetValueOrDefault()
                        - (decimal)v.L_Comisi.GetValueOrDefault(),
                    Lista = v.Numlis ?? 0,
                    Codafi = v.Codafi?.Trim() ?? string.Empty
                })
                .ToList();
            var paso4 = new LiquiNoConsigConsultaResponseDTO{Ventas = paso3};
            // A positive mode means a saved settlement is being looked up, as the not-settle
            // reason below also shows.
            paso4.ModoConsulta = modoConsulta > 0;
            var response = paso4;

            // The control receives response.Avisos so it can add warnings there. Its flags feed
            // the not-settle reason.
            var control = ControlarNoConsig(paso3, caso.ConCae, response.Avisos);
            // The commission percentage for net 2000 and commission 300 is 100/2000*300 = 15,
            // rounded to 6 decimals. A zero net gives 0, which avoids dividing by zero.
            response.Totales = new LiquiNoConsigTotalesDTO
            {
                Vendido = paso3.Sum(v => v.Neto),
                Comision = paso3.Sum(v => v.Comision),
                Liquidar = paso3.Sum(v => v.Neto) - paso3.Sum(v => v.Comision),
                PorcentajeComision = paso3.Sum(v => v.Neto) != 0
                    ? Math.Round(100m / paso3.Sum(v => v.Neto) * paso3.Sum(v => v.Comision), 6)
                    : 0
            };
            response.AccionesHabilitadas = paso3.Sum(v => v.Neto) != 0;
            // A negative net total selects Compro2. A zero or positive total selects Compro1.
            response.ComprobanteAEmitir = paso3.Sum(v => v.Neto) < 0 ? caso.Compro2 : caso.Compro1;

            // Percepciones del periodo (no es obligatorio tenerlas para emitir la liquidación)
            if (modoConsulta == 0 && compraBuscada != "-"
                && request.PercepcionesDesde.HasValue && request.PercepcionesHasta.HasValue
                && (caso.ConPerIBr != 0 || caso.ConPerMun != 0))
            {
                // Provincial numbers are passed only when ConPerIBr is set. A zero ConPerIBr2 is
                // dropped inside PercepcionesAsync.
                var (percepciones, percepcionesCalculadas) = await PercepcionesAsync(
                    db, request.PercepcionesDesde.Value, request.PercepcionesHasta.Value,
                    caso.ConPerIBr != 0 ? [caso.ConPerIBr, caso.ConPerIBr2] : [], caso.ConPerMun);
                response.Percepciones = percepciones;
                percepcionesEncontradas = percepcionesCalculadas;
            }

            // The checks are tried in order and the first match wins. A saved settlement overrides
            // every other reason, and an empty sales total is reported last.
            response.MotivoNoLiquida = modoConsulta > 0
                ? "Es la consulta de una liquidación grabada."
                : control.HayCodAfiEnCero
                    ? "Hay productos sin código de corte AFIP."
                : control.HayCodListaEnCero
                    ? "Hay productos sin comisión o lista de precio asignada."
                : control.HayCodEnNegativo
                    ? "Hay códigos en negativo. No podrá continuar. Cambie el periodo o filtre por signo."
                : !response.AccionesHabilitadas
                    ? "No hay ventas para liquidar."
                    : null;
            // Settling is allowed only when no reason was set.
            response.PuedeLiquidar = response.MotivoNoLiquida == null;

            return (response, percepcionesEncontradas);
        }

        /// <summary>
        /// Las percepciones de ventas (no anuladas) del período todavía sin liquidar, de los impuestos
        /// provinciales y del municipal del caso (los números en cero no cuentan): los totales a informar
        /// y cada percepción a marcar como liquidada.
        /// </summary>
        private static async Task<(LiquiPercepcionesInformadasDTO Percepciones, List<PercepcionALiquidar> ALiquidar)> PercepcionesAsync(
            SabioDbContext.SabioDbContext db, DateTime desde, DateTime hasta, List<int> provinciales, int municipal)
        {
            // Zeros are dropped and duplicates removed. If the municipal number equals a
            // provincial one, it is kept once, and its rows then count only as municipal.
            var numeros = provinciales.Where(n => n != 0).Append(municipal).Where(n => n != 0).Distinct().ToList();
            // With no numbers the database is not queried. Otherwise rows must be unsettled
            // (Liqpro null or 0), not annulled, dated within the period and on a voucher of type
            // 1.
            var filas = numeros.Count == 0 ? [] : await (
                from d in db.Detimpuestos.AsNoTracking()
                join m in db.Movcontables.AsNoTracking() on d.Asiento equals m.Asient
                where numeros.Contains(d.Numimp) && (d.Liqpro == null || d.Liqpro == 0)
                      && m.Fecanu == null && m.Fecha >= desde.Date && m.Fecha <= hasta.Date
                      && db.Comprobantes.Any(c => c.Codigo == m.Compro && c.Tipo == 1)
                select new { d.Asiento, d.Numimp, Base = d.Baseim ?? 0m, Monto = d.Monto ?? 0m }).ToListAsync();

            // Each row is marked municipal when its tax number equals the municipal number.
            var aLiquidar = filas.Select(f => new PercepcionALiquidar(f.Asiento, f.Numimp, f.Numimp == municipal)).ToList();
            // Every non-municipal row, including those of both provincial numbers, is summed as
            // IIBB.
            var iibb = filas.Where(f => f.Numimp != municipal).ToList();
            var muni = filas.Where(f => f.Numimp == municipal).ToList();
            return (new LiquiPercepcionesInformadasDTO
            {
                Iibb = iibb.Sum(f => f.Monto),
                IibbBase = iibb.Sum(f => f.Base),
                Municipal = muni.Sum(f => f.Monto),
                MunicipalBase = muni.Sum(f => f.Base),
                Cantidad = filas.Count
            }, aLiquidar);
        }
    }
}
