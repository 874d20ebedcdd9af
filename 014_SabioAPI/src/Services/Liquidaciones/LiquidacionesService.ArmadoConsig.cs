/*
 * Builds a consignment settlement from a request and returns either the assembled
 * `ArmadoLiquidacion` or an error message, never both. It rejects bad input, re-runs the
 * consultation, and checks that the recomputed totals still match what the user saw. It then
 * resolves the VAT rate and the numbering talonario and point of sale. Finally it writes the
 * descriptive texts and adds the per-remito amounts to apply.
 */
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Liquidaciones;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Liquidaciones
{
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        private async Task<(ArmadoLiquidacion? armado, string? error)> ArmarLiquidacionAsync(
            SabioDbContext.SabioDbContext db, string alias,
            LiquiConsigLiquidarRequestDTO request, LiquiCasoDeUso caso, int userId)
        {
            var nidLiqui = request.EnLiquidacion;
            // A positive `EnLiquidacion` marks a saved settlement being viewed, so nothing is
            // built. Null or zero continues.
            if (nidLiqui is > 0)
            {
                return (null, "Es la consulta de una liquidación grabada.");
            }
            // Only a negative commission is rejected; zero passes.
            if (request.Comision < 0)
            {
                return (null, "La comisión debe ser mayor a cero.");
            }
            var (consulta, percepciones) = await LiquiConsigConsultaAsync(db, caso, request);
            if (!consulta.Success)
            {
                return (null, consulta.Error?.Detail ?? "No se pudo consultar la liquidación.");
            }
            if (consulta.MotivoNoLiquida is not null)
            {
                return (null, consulta.MotivoNoLiquida);
            }

            var vendido = consulta.Totales.Vendido;
            var remitado = consulta.Totales.Remitado;
            // Recomputed sold total and commission must equal the values the client displayed. A
            // mismatch means the underlying sales or remitos changed in between.
            if (!IgualAlVisto(vendido, request.Liquidar.VendidoVisto)
                || !IgualAlVisto(consulta.Totales.Comision, request.Liquidar.ComisionVista))
            {
                return (null, "Las ventas o los remitos cambiaron desde la consulta (otra liquidación pudo tomar parte). Volvé a consultar.");
            }
            var iva = await IvaFijoAsync(db, caso) ?? request.Iva;
            // A nonzero `caso.IvaCero` overrides everything. Otherwise the fixed rate from
            // `IvaFijoAsync` is used, falling back to the request's rate. If both are null the
            // pattern fails and the user must choose one.
            if ((caso.IvaCero != 0 ? caso.IvaCero : iva) is not decimal ivaDelDoc)
            {
                return (null, "Elegí la alícuota de IVA de la liquidación.");
            }
            var (config, talonario, boca, errorTalonario) =
                await ResolverNumeracionPuntoVentaAsync(alias, caso.Compro1, db, exigeGenerado: true, caso.ConCae);
            if (errorTalonario is not null)
            {
                return (null, errorTalonario);
            }
            // A remito is referenced only when it is marked `Liquida` and not `NoLiquida`. Numbers
            // are ordered by date and deduplicated.
            var remitosIncluidos = consulta.Remitos.Where(r => !r.NoLiquida && r.Liquida);
            var remitosReferenciados = string.Join(", ", remitosIncluidos
                .OrderBy(r => r.Fecha)
                .Select(r => r.Nrocom.Trim()).Distinct());
            var vtasALiquidar = consulta.Ventas.Where(v => !v.NoLiquida).OrderBy(v => v.Fecha).ToList();
            // Requires at least one sale not marked `NoLiquida`, since `First` and `Last` throw on
            // an empty list. A sale with no date falls back to today.
            var fechaLiqui = vtasALiquidar.First().Fecha ?? DateTime.Today;
            var fechaHasta = vtasALiquidar.Last().Fecha ?? DateTime.Today;
            var cliente = await NombresNegociosAsync(db, caso);
            // The client name is cut to 10 characters to keep the document texts short.
            if (cliente.Length > 10)
            {
                cliente = cliente[..10];
            }
            var filtro = string.Empty;
            if (!string.IsNullOrWhiteSpace(request.ArticulosVenta))
            {
                filtro += $"Solo Vtas de: {request.ArticulosVenta.Trim()} ";
            }
            if (!string.IsNullOrWhiteSpace(request.ArticulosRemito))
            {
                filtro += $"Solo Remitos de: {request.ArticulosRemito.Trim()} ";
            }
            if (caso.PuedeExcluir && request.VentasExcluidas.Count > 0)
            {
                filtro += $"Excluye {request.VentasExcluidas.Count} lineas de Vtas. ";
            }
            if (caso.PuedeExcluir && request.RemitosExcluidos.Count > 0)
            {
                filtro += $"Excluye {request.RemitosExcluidos.Count} lineas de Remitos. ";
            }
            // For example, sales from 3 March to 15 April give "03/03 al 15/04".
            var rango = $"{fechaLiqui:dd/MM} al {fechaHasta:dd/MM}";

            // The percentage argument is (1 − remitado/vendido)·100 rounded to 6 places, so
            // vendido must be nonzero. For example, vendido 1000 and remitado 800 give 20.
            var armado = new ArmadoLiquidacion
            {
                Request = await ArmarRequestAsync(
                    db, alias, caso, caso.Compro1, request.Liquidar, talonario,
                    null,
                    $"Liq.Consig. {cliente} {rango} de {remitosReferenciados} {filtro}",
                    $"Rendición desde {rango} por {cliente} de {remitosReferenciados}",
                    vendido, ivaDelDoc, Math.Round((1m - remitado / vendido) * 100, 6),
                    fechaLiqui,
                    fechaHasta,
                    consulta.Percepciones, percepciones),
                Config = config,
                Percepciones = percepciones,
                Talonario = talonario,
                Boca = boca
            };
            // Only sales with an applied remito and a nonzero amount add a (remito, asiento,
            // renglón, amount) entry.
            armado.PorMonto.AddRange(vtasALiquidar
                .Where(v => v.RemitoAplicado != 0 && v.ALiquidar != 0)
                .Select(v => (v.RemitoAplicado, v.Asient, v.Reglon, v.ALiquidar)));
            return (armado, null);
        }
    }
}
