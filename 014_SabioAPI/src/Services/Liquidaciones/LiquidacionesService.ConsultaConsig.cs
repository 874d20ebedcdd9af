using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Liquidaciones;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Liquidaciones
{
    /// <summary>
    /// Liquidaciones
    /// </summary>
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        #region -- Liq Consignación → Consulta -------------------------

        /// <summary>
        /// Liq Consignación → Consulta. Calcula la liquidación (no la graba): ventas y remitos
        /// del período, grilla de cálculo y percepciones informadas.
        /// </summary>
        private async Task<(LiquiConsigConsultaResponseDTO Response, List<PercepcionALiquidar> PercepcionesALiquidar)>
        LiquiConsigConsultaAsync(SabioDbContext.SabioDbContext db, LiquiCasoDeUso caso, LiquiConsigConsultaRequestDTO request)
        {
            // Validación de impuestos del caso.
            var (ok, error) = await ConstruirImpuestosPreviewAsync(caso, db);
            // Only the error decides failure; the ok flag is not checked. On failure an empty
            // perceptions list is returned so callers never get null.
            if (error != null)
                return (new LiquiConsigConsultaResponseDTO { Success = false, Error = CreateParameterError(error) }, new List<PercepcionALiquidar>());
            var percepcionesALiquidar = new List<PercepcionALiquidar>();

            // A null, zero or negative request value all mean a new calculation; only a positive
            // number reopens that saved settlement.
            int enLiq = request.EnLiquidacion != null && request.EnLiquidacion > 0
                ? request.EnLiquidacion.Value
                : 0;

            // Si el caso no tiene tasa de Iva propia se usa la del caso o, en su defecto, la del request.
            decimal? ivaIndep = caso.IvaCero != 0
                ? null : (await IvaFijoAsync(db, caso) ?? request.Iva);

            List<LiquiVentaConsigDTO> ventas;
            // A saved settlement reads its sales as stored, so the request's period, rate and
            // exclusions play no part in which sales are listed.
            if (enLiq > 0)
            {
                // Liquidación grabada, modo consulta: abre lo ya grabado.
                ventas = await ObtenerLiquidarConsigAsync(db, enLiq);
            }
            else
            {
                ventas = await ObtenerVentasConsignadasAsync(request, ivaIndep, caso, db);
            }

            // Remittances are loaded in both modes; the settlement number tells the loader which
            // set to return.
            var remitosConsigResp = await ConsultarRemitosConsignados(request, caso, db, enLiq, ivaIndep);

            // Encabezado de la Consulta.
            var response = new LiquiConsigConsultaResponseDTO { ModoConsulta = enLiq > 0 };

            LiquiConsigResultado calculo;
            if (enLiq > 0)
            {
                // Grilla y pie de totales de la liquidación grabada, de lo grabado.
                calculo = LiquiConsigCalculo.TotalesDeConsulta(ventas, remitosConsigResp);

                // Encabezado de la liquidación grabada: período y % de comisión del primer renglón.
                var encabezado = await db.V_Liquido_Consignados_Monto.AsNoTracking()
                    .Where(v => v.Liqpro == enLiq)
                    .OrderBy(v => v.Fecha).ThenBy(v => v.Asient).ThenBy(v => v.Reglon)
                    .Select(v => new { v.Fecdes, v.Fechas, v.Lp_Comision })
                    .FirstOrDefaultAsync();
                response.ConsultaDesde = encabezado?.Fecdes;
                response.ConsultaHasta = encabezado?.Fechas;
                // The commission percentage is taken from the earliest row by date, entry and
                // line, and stays null when no row exists or the row has none.
                response.ConsultaComision = encabezado?.Lp_Comision != null
                    ? (decimal?)encabezado.Lp_Comision.Value : null;

                // El remito a mostrar: el primero de la lista.
                response.ConsultaRemitosDesde = remitosConsigResp.FirstOrDefault()?.Fecha;
            }
            else
            {
                // Exclusiones: solo cuando el caso lo permite.
                if (caso.PuedeExcluir)
                    ventas = LiquiConsigCalculo.AplicarExclusiones(
                        ventas, remitosConsigResp, request.VentasIncluidas, request.VentasExcluidas, request.RemitosExcluidos);

                // Comisión a la grilla según el criterio del caso.
                calculo = LiquiConsigCalculo.Calcular(ventas, remitosConsigResp, request.Comision, caso.PorcenMas, caso.ConCae);

                // Percepciones del período. Solo si el caso lo permite.
                if (caso.InformaPercepciones && request.PercepcionesDesde is DateTime pDesde && request.PercepcionesHasta is DateTime pHasta)
                {
                    // Both gross income perception codes of the case are passed together with the
                    // municipal one.
                    var (percepciones, aLiquidar) = await PercepcionesAsync(db, pDesde, pHasta, [caso.ConPerIBr, caso.ConPerIBr2], caso.ConPerMun);
                    response.Percepciones = percepciones;
                    percepcionesALiquidar = aLiquidar;
                }
            }

            // Ventas is assigned after exclusions, so the grid shows the filtered list that the
            // calculation used.
            response.Ventas = ventas;
            response.Remitos = remitosConsigResp;
            response.Avisos = calculo.Avisos;
            response.PieVentas = calculo.Pie;
            response.Totales = new LiquiConsigTotalesDTO
            {
                Vendido = calculo.TotVen,
                Remitado = calculo.TotRem,
                Comision = Math.Round(calculo.TotVen - calculo.TotRem, 2),
                PorcentajeComision = LiquiConsigCalculo.PorcentajeComision(calculo),
                PorcentajeSugerido = calculo.Sugerido,
                KilosVenta = calculo.KiloVen,
                KilosRemito = calculo.KiloRem
            };
            // Actions need both totals nonzero; either total at zero disables them whatever the
            // mode.
            response.AccionesHabilitadas = calculo.TotVen != 0 && calculo.TotRem != 0;

            // Motivo en rojo y habilitación: en modo consulta el motivo es el de consulta y no se
            // puede liquidar; en el modo normal el motivo es el de liquidar y el botón se calcula.
            if (enLiq > 0)
            {
                response.MotivoNoLiquida = "Es la consulta de una liquidación grabada.";
            }
            else
            {
                // In normal mode the reason comes from the calculation and the case's margin and
                // CAE settings; a null reason means it can be issued.
                response.MotivoNoLiquida = LiquiConsigCalculo.MotivoNoLiquida(calculo, caso.PorcenMas, caso.ConCae, out var tituloMotivo);
                response.TituloMotivo = tituloMotivo;
            }
            // Issuing is allowed only when no reason is set; in query mode the fixed reason always
            // blocks it, so a saved settlement is never issued again from here.
            response.PuedeLiquidar = response.MotivoNoLiquida == null;

            return (response, percepcionesALiquidar);
        }

        #endregion
    }
}
