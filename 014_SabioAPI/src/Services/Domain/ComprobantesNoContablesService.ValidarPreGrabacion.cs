/*
 * Checks a non-accounting voucher request against its per-voucher configuration before it is
 * saved, and returns every problem found rather than stopping at the first one. It also changes
 * the request itself: blank header fields get default values, and some zero quantities are raised
 * to one. The checks run in a fixed order: totals and limits, the date, the FILTROART article
 * filter, the account, the lines, duplicate articles, deposits, sales units and minimum
 * profitability. The local Err helper pairs each message with the field and tab it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalbeTia.Sdk;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.NoCon;
using SabioDbContext;
using Serilog;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        private async Task<(List<string> Errores, List<GrabarNoConErrorCampoDTO> Campos)> ValidarPreGrabacionDinamicaAsync(
            GrabarNoConRequest request, ComprobanteNoContableConfigDTO config, string alias,
            List<GrabarNoConDatoItemDTO>? valores, List<GrabarNoConLineaDTO> lineas)
        {
            var errores = new List<string>();
            var campos = new List<GrabarNoConErrorCampoDTO>();
            var cab = request.Cabecera;

            // Only the minimum-profitability check uses this flag.
            bool esAstento = ((ComprobanteConfigDTO)config).Tipo == 1;

            var codigoComprobante = request.CodigoComprobante.Trim().ToUpperInvariant();

#pragma warning disable CS0618
            // These defaults are written into request.Cabecera, so the caller sees a zero Moneda,
            // Tasa, Lispre, Vended or Estado as 1 after validation.
            if (cab.Moneda == 0) cab.Moneda = 1;
            if (cab.Tasa == 0)
            {
                cab.Tasa = 1;
            }
            if (cab.Lispre == 0) cab.Lispre = 1;
            if (cab.Vended == 0) cab.Vended = 1;
            if (cab.Estado == 0) cab.Estado = 1;
#pragma warning restore CS0618

            #region Validaciones de totales y límites

            // When the configuration hides prices, neither total check runs, so a zero or negative
            // total passes.
            if (!((ComprobanteConfigDTO)config).OcultaPrecios && cab.Total < 0) Err("El total del comprobante no puede ser negativo.");
            if (!((ComprobanteConfigDTO)config).OcultaPrecios && cab.Total == 0 && !((ComprobanteConfigDTO)config).AceptaMontoCero) Err("El total del comprobante no puede ser cero.");
            // A MontoLimite of zero or less turns the limit off. For example, with a limit of
            // 1000, a total of 1000.01 is rejected and 1000 passes.
            if (((ComprobanteConfigDTO)config).MontoLimite > 0 && cab.Total > ((ComprobanteConfigDTO)config).MontoLimite)
                Err($"El total supera el monto límite permitido ({((ComprobanteConfigDTO)config).MontoLimite:N2}).");
            if (((ComprobanteConfigDTO)config).LimiteLineas > 0 && lineas.Count > ((ComprobanteConfigDTO)config).LimiteLineas)
                Err($"La cantidad de líneas supera el límite de {((ComprobanteConfigDTO)config).LimiteLineas}.");

            #endregion

            #region Validaciones de fecha

            var hoy = DateTime.Today;
            // Only the date part is compared with the local current day, so the time of day never
            // matters.
            if (((ComprobanteConfigDTO)config).BloqueaFechaMayor && cab.Fecha.Date > hoy)
                Err("No se permite una fecha mayor a la del día.", "fecha", "principal");
            if (((ComprobanteConfigDTO)config).BloqueaFechaMenor && cab.Fecha.Date < hoy)
                Err("No se permite una fecha menor a la del día.", "fecha", "principal");

            #endregion

            #region Validaciones por FILTROART

            var prmsArt = await _sistemaConfigService.GetParametrosAsync(alias);
            // The code matches as a substring of Texto1, ignoring case, so a short code can match
            // inside a longer one listed there.
            if (prmsArt.TryGetValue("FILTROART", out var filtroArt) &&
                !string.IsNullOrWhiteSpace(filtroArt.Texto1) &&
                filtroArt.Texto1.Contains(codigoComprobante, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(filtroArt.Memo1))
            {
                using var dbFiltro = _sabioDbContextFactory.CreateDbContext(alias);
                await ValidarFiltroArticulosAsync(dbFiltro, filtroArt, lineas, Err);
                // The errors counted here include any already raised by the total and date checks.
                // Any error at this point skips every later check.
                if (errores.Count > 0) return (errores, campos);
            }

            #endregion

            #region Validaciones existencia (cuentas y artículos)

            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            if (cab.Ctacte > 0)
            {
                var cuenta = await db.Cuentas.AsNoTracking()
                    .Where(c => c.Numint == cab.Ctacte)
                    .Select(c => new { c.Habili, c.Causa })
                    .FirstOrDefaultAsync();
                // A Habili of true means the account is disabled. The trimmed Causa is appended to
                // the message, and when Causa is empty only the prefix remains.
                if (cuenta == null) Err($"La cuenta {cab.Ctacte} no existe. Elegí una cuenta válida.", "cuenta", "principal");
                else if (cuenta.Habili == true) Err(("¡Cuenta deshabilitada! " + cuenta.Causa?.Trim()).Trim(), "cuenta", "principal");
            }

            #endregion

            #region Validaciones de líneas

            foreach (var linea in lineas.Where(l => !string.IsNullOrWhiteSpace(l.Codart)))
            {
                var art = linea.Codart!.Trim();
                // A zero quantity is allowed by rule when the line points at another record:
                // Ctrcom is set and differs from its own Numint, or OrigenAsient is set.
                bool esAsigna = ((ComprobanteConfigDTO)config).PasaCeroPorRegla
                    && linea.Cantid == 0 && ((linea.Ctrcom > 0 && linea.Ctrcom != linea.Numint) || linea.OrigenAsient > 0);
                // This writes 1 into the request line, so the zero-quantity error below cannot
                // fire for it.
                if (!esAsigna && ((ComprobanteConfigDTO)config).MuestraColumnaEnUnidad != 0 && linea.Cantid == 0)
                {
                    linea.Cantid = 1;
                }
                // Because this is an else-if, the zero-price check runs only for lines that pass
                // the quantity check.
                if (!esAsigna && linea.Cantid == 0) Err($"Verifique cantidad CERO para Artículo: {art}");
                else if (!((ComprobanteConfigDTO)config).OcultaPrecios && ((ComprobanteConfigDTO)config).BloqueaLineaEnCero && linea.Preuni == 0)
                    Err($"No se permiten líneas en cero, verifique el artículo: {art}");
            }

            if (((ComprobanteConfigDTO)config).NoDuplicarArticulos)
            {
                // Codes are compared trimmed and upper-cased, so " ab" and "AB" count as the same
                // article. Only the first duplicate group is reported.
                var dup = lineas.Where(l => !string.IsNullOrWhiteSpace(l.Codart))
                    .GroupBy(l => l.Codart!.Trim().ToUpperInvariant())
                    .FirstOrDefault(g => g.Count() > 1)?.Key;
                if (!string.IsNullOrEmpty(dup)) Err($"El código ({dup.Trim()}) está duplicado.");
            }

            #endregion

            #region Validaciones de depósitos y ubicaciones

            if (((ComprobanteConfigDTO)config).VerUbicacionXLinea && ((ComprobanteConfigDTO)config).AfectaStock && cab.Deposi > 0)
            {
                var msgDepo = await ValidarDepositosUbicacionesAsync(db, lineas, cab.Deposi);
                if (!string.IsNullOrEmpty(msgDepo)) Err(msgDepo);
            }

            #endregion

            #region Validaciones de unidades de venta

            if (((ComprobanteConfigDTO)config).ValidaUnidadVentaArticulo)
            {
                // Every line is passed here, including lines with a blank article code.
                var msgUV = await UnidadVentaHelper.ValidarAsync(db, lineas.Select(l => (l.Codart, l.Cantid)));
                if (msgUV != null) Err(msgUV);
            }

            #endregion

            #region Rentabilidad mínima

            if (esAstento && ((ComprobanteConfigDTO)config).RentabilidadMinima != 0)
            {
                decimal totCostoRep = 0, totVentaNeto = 0;
                // Example: Cantid 2 and Cosrep 50 give a cost of 100. Preuni 80 with Descue 10
                // gives 72, and with Pordes 5 the sale is 72 × 2 × 0.95 = 136.8. The profitability
                // is then (136.8 / 100 − 1) × 100 = 36.8.
                foreach (var l in lineas)
                {
                    if (l.Cantid == 0 || string.IsNullOrWhiteSpace(l.Codart) || l.Preuni == 0) continue;
                    totCostoRep += Math.Round(l.Cantid * l.Cosrep, 2, MidpointRounding.AwayFromZero);
                    var pu = l.Preuni * (1 - l.Descue / 100m);
                    totVentaNeto += Math.Round(pu * l.Cantid * (1 - cab.Pordes / 100m), 2, MidpointRounding.AwayFromZero);
                }
                // If either total is zero, profitability counts as 0, which fails any positive
                // minimum.
                decimal rent = totCostoRep != 0 && totVentaNeto != 0
                    ? Math.Round((totVentaNeto / totCostoRep - 1) * 100, 2, MidpointRounding.AwayFromZero) : 0;
                if (rent < ((ComprobanteConfigDTO)config).RentabilidadMinima)
                    Err($"No se permite una venta con rentabilidad menor a {((ComprobanteConfigDTO)config).RentabilidadMinima:N2}%.", "rentabilidad", "datos");
            }

            #endregion

            return (errores, campos);

            // This helper writes into the errores and campos lists of the enclosing method. It is
            // also handed to ValidarFiltroArticulosAsync, so errors raised there land in the same
            // lists. FilaKey is left empty, so errors are tied to a field and tab but not to a
            // row.
            void Err(string msg, string? campo = "lineas", string? tabla = "lineas")
            {
                errores.Add(msg);
                if (campo != null)
                {
                    campos.Add(new GrabarNoConErrorCampoDTO
                    {
                        Campo = campo,
                        Tab = tabla ?? "",
                        FilaKey = ""
                    });
                }
            }
        }
    }
}
