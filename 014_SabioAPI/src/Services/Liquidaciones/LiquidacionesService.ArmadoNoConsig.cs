/*
 * Builds everything needed to create a non-consignment settlement and searches settlements already
 * saved. The builder re-runs the settlement query and checks that its sold and commission totals
 * still match what the client saw. It then resolves VAT, voucher code and numbering, composes the
 * description texts and commission percentage, and returns the save request with the sale rows it
 * covers. The search filters non-annulled accounting entries by the use case's voucher codes and
 * optional text. Each step reports failure as a message or error object.
 */
using System.Globalization;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.Liquidaciones;
using SabioDbContext;

namespace SabioAPI.Services.Liquidaciones
{
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        // ---- ALTAS CORE ---------------------------------------------------

        private async Task<(ArmadoLiquidacion? Armado, string? Error)> ArmarLiquidacionACrearAsync(
            SabioDbContext.SabioDbContext db, string alias, LiquiCasoDeUso caso, LiquiNoConsigLiquidarRequestDTO request)
        {
            // A positive saved-settlement number means the request is viewing an existing
            // settlement, so nothing is created; a null value fails the pattern and continues.
            if (request.EnLiquidacion is > 0)
                return (null, "Es la consulta de una liquidación grabada.");
            var (consulta, percepciones) = await ConsultarNoConsigAsync(db, caso, request);
            if (!consulta.Success) return (null, consulta.Error?.Detail ?? "No se pudo consultar la liquidación.");
            if (consulta.MotivoNoLiquida != null) return (null, consulta.MotivoNoLiquida);
            var vendido = consulta.Totales.Vendido;
            var comision = consulta.Totales.Comision;
            // Creation proceeds only if both freshly computed totals agree with the values the
            // user confirmed, so sales taken by another settlement in between are not billed on
            // stale figures.
            if (!(IgualAlVisto(vendido, request.Liquidar.VendidoVisto) && IgualAlVisto(comision, request.Liquidar.ComisionVista)))
                return (null, "Las ventas cambiaron desde la consulta (otra liquidación pudo tomar parte). Volvé a consultar.");
            // A VAT rate fixed by the use case overrides the one chosen in the request.
            var iva = (await IvaFijoAsync(db, caso)) ?? request.Iva;
            if (iva == null) return (null, "Elegí la alícuota de IVA de la liquidación.");
            // A negative sold total selects Compro2; zero or positive selects Compro1.
            var codigo = vendido < 0 ? caso.Compro2 : caso.Compro1;
            if (string.IsNullOrWhiteSpace(codigo))
                return (null, $"No se pudo encontrar el código de comprobante {(vendido < 0 ? "Compro2" : "Compro1")} del caso de uso.");
            var (config, talonario, boca, talError) = await ResolverNumeracionPuntoVentaAsync(alias, codigo, db, exigeGenerado: false, caso.ConCae);
            if (talError != null) return (null, talError);
            string? numero = null;
            // The null-forgiving operator relies on the resolver returning a config whenever it
            // reports no error; a client-supplied number is used only when the numbering is not
            // generated.
            var numeroEditable = !config!.EsGenerado;
            if (numeroEditable)
            {
                // Accepts four digits, an optional hyphen and eight digits, e.g. "000100000123"
                // becomes "0001-00000123"; anything else leaves numero null.
                var m = System.Text.RegularExpressions.Regex.Match((request.Liquidar.Numero ?? string.Empty).Trim(), @"^(\d{4})-?(\d{8})$");
                if (m.Success) numero = $"{m.Groups[1].Value}-{m.Groups[2].Value}";
            }
            // Sorting by date makes the first and last sales the period bounds; a missing date
            // falls back to today.
            var ventasAsc = consulta.Ventas.OrderBy(v => v.Fecha).ToList();
            var desde = ventasAsc.First().Fecha ?? DateTime.Today;
            var hasta = ventasAsc.Last().Fecha ?? DateTime.Today;
            var negocios = await NombresNegociosAsync(db, caso);
            // Caps business names at 15 characters plus "..." to keep the description short.
            if (negocios.Length > 15) negocios = negocios[..15] + "...";
            var exclusiones = string.Empty;
            if (!string.IsNullOrWhiteSpace(request.ExcluyeCodigos))
                exclusiones += "Excluye: " + request.ExcluyeCodigos.Trim() + " ";
            if (caso.ConCae && !string.IsNullOrWhiteSpace(request.ExcluyeCortes))
                exclusiones += "Excluye corte: " + request.ExcluyeCortes.Trim() + " ";
            var rango = $"{desde:dd/MM} al {hasta:dd/MM}";
            var texto = $"Liq.NO Consig. {negocios} {rango} {exclusiones}";
            var texto2 = $"Rendición desde {rango} {negocios}";
            // The amount is stored positive; the sign is carried by the voucher code chosen above.
            var totalLiq = Math.Abs(vendido);
            // Commission as a percentage of sales: sold 2000 and commission 150 give 100 / 2000 ×
            // 150 = 7.5; zero sales give 0 instead of dividing by zero.
            var pctLiq = vendido != 0 ? Math.Round(100m / vendido * comision, 6) : 0m;
            var grabarReq = await ArmarRequestAsync(db, alias, caso, codigo, request.Liquidar, talonario, numero, texto, texto2,
                totalLiq, iva.Value, pctLiq, desde, hasta, consulta.Percepciones, percepciones);
            var armado = new ArmadoLiquidacion
            {
                Request = grabarReq,
                Config = config!,
                Percepciones = percepciones,
                NumeroEditable = numeroEditable,
                Talonario = talonario,
                Boca = boca
            };
            // Keeps each covered sale's entry and row, in date order, so the caller can mark them
            // as settled.
            armado.Renglones.AddRange(ventasAsc.Select(v => (v.Asient, v.Reglon)));
            return (armado, null);
        }

        async Task<LiquiGrabadasResponseDTO> ILiquidacionesService.BuscarGrabadasAsync(string useCase, string? texto)
        {
            try
            {
                var alias = ObtenerAlias();
                if (string.IsNullOrEmpty(alias))
                    return new LiquiGrabadasResponseDTO { Success = false, Error = CreateUnauthorizedError() };
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var (caso, caseError) = await GetCasoDeUsoLiquidacionAsync(db, useCase, null);
                if (caso == null)
                    return new LiquiGrabadasResponseDTO { Success = false, Error = caseError };
                // Drops empty codes and duplicates when both voucher codes are equal.
                var codigos = new[] { caso.Compro1, caso.Compro2 }
                    .Where(c => c != "").Distinct().ToList();
                // Only entries whose voucher type is 2 and that have no annulment date are
                // candidates.
                var q = db.Movcontables.AsNoTracking()
                    .Join(db.Comprobantes.AsNoTracking(),
                        m => m.Compro, c => c.Codigo, (m, c) => new { m, c })
                    .Where(x => x.c.Tipo == 2 && x.m.Fecanu == null && codigos.Contains(x.m.Compro))
                    .Select(x => x.m);
                var t = texto?.Trim().ToUpperInvariant() ?? string.Empty;
                if (t != "")
                {
                    // NumberStyles.None rejects signs and spaces; non-numeric text yields -1 so
                    // the entry-number test does not match normal entries.
                    var asiento = int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var a) ? a : -1;
                    // Text matches the entry number, the voucher number, or the uppercased
                    // remarks.
                    q = q.Where(m => m.Asient == asiento || m.Nrocom.Contains(t) || (m.Observ ?? "").ToUpper().Contains(t));
                }
                // Returns at most the 50 highest entry numbers.
                List<LiquiGrabadaDTO> lista = await q.OrderByDescending(m => m.Asient).Take(50)
                    .Select(m => new LiquiGrabadaDTO { Asient = m.Asient, Compro = m.Compro, Nrocom = m.Nrocom, Fecha = m.Fecha, Observ = m.Observ ?? string.Empty })
                    .ToListAsync();
                // Trims padding from the stored text fields.
                foreach (var x in lista) { x.Compro = x.Compro.Trim(); x.Nrocom = x.Nrocom.Trim(); x.Observ = x.Observ.Trim(); }
                return new LiquiGrabadasResponseDTO { Liquidaciones = lista };
            }
            catch (Exception ex)
            {
                // Logs the exception and returns a generic error instead of throwing.
                MyLogger.logger.Error(ex, "Liquidaciones: buscador de liquidaciones grabadas {UseCase}", useCase);
                return new LiquiGrabadasResponseDTO { Success = false, Error = CreateGenericError("No se pudieron buscar las liquidaciones grabadas.", ex) };
            }
        }
    }
}
