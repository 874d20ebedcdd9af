/*
 * Saves a non-accounting voucher while holding a lock keyed by the origin rows its lines apply, so
 * two concurrent saves against the same origin cannot both pass the balance check. The other
 * members support saving and editing. One moves pending balances of zero-quantity lines to
 * history, one writes the creation log entry, and one rewrites composition children. Two public
 * methods serve the rules window: one lists rule lines and one clears pending balances after a
 * permission check. Each method reads the alias claim from the current request and opens its
 * database context for that alias.
 */
using System.Globalization;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        /// <summary>
        /// Igual que GrabarNoConAsync, pero toma antes un bloqueo sobre las aplicaciones de las líneas:
        /// así dos altas simultáneas sobre el mismo documento origen no se pisan. Si no hay líneas con
        /// aplicación (p.ej. líneas solo libres), graba directo, sin candado.
        /// </summary>
        private async Task<GrabarNoConResponse> GrabarConBloqueoAsync(GrabarNoConRequest request, bool sinAvisosDelFormulario)
        {
            // Each line gives up to two keys. It gives "nc:{Ctrcom}" when it applies a
            // non-accounting origin row and has no Numint of its own yet, and
            // "co:{asient}:{reglon}" when it points at an accounting entry row. For example,
            // Ctrcom 57, Numint 0 and no accounting origin yields only "nc:57". Nulls are dropped
            // by OfType and duplicates are kept.
            var aplicaciones = (request?.Lineas ?? new List<GrabarNoConLineaDTO>())
                .SelectMany(l => new[]
                {
                    l.Ctrcom > 0 && l.Numint <= 0 ? $"nc:{l.Ctrcom}" : null,
                    l.OrigenAsient > 0 && l.OrigenReglon > 0 ? $"co:{l.OrigenAsient}:{l.OrigenReglon}" : null
                })
                .OfType<string>()
                .ToList();

            // With no keys there is nothing another save could contend for, so the save runs
            // without a lock.
            if (aplicaciones.Count == 0)
                return await GrabarNoConAsync(request, sinAvisosDelFormulario);

            var ctx = _contextAccessor.HttpContext;
            // A missing alias claim becomes an empty string rather than null before it is passed
            // to the lock helper.
            var alias = ctx?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;

            // A null result means the lock was not obtained. Because of the using declaration, a
            // lock that was obtained is disposed only when this method returns, after
            // GrabarNoConAsync has finished.
            using var bloqueo = await BloqueoAplicacionesHelper.TomarAsync(alias, aplicaciones);
            // Nothing is saved in this case. The user is asked to retry so the balance gets
            // checked again against current data.
            if (bloqueo == null)
                return new GrabarNoConResponse
                {
                    Error = "Otro usuario está grabando un comprobante que aplica lo mismo (el mismo pedido, remito o factura). Esperá unos segundos y volvé a grabar: se va a controlar con el saldo actualizado."
                };

            return await GrabarNoConAsync(request, sinAvisosDelFormulario);
        }

        /// <summary>
        /// Para las líneas con cantidad en cero que aplican un renglón origen (Ctrcom), pasa el saldo
        /// pendiente de ese origen a CANHIS y lo descuenta de su Cantid.
        /// </summary>
        private static async Task PasarLineasEnCeroAHistoricoAsync(
            SabioDbContext.SabioDbContext db, string codigoComprobante, List<GrabarNoConLineaDTO> lineas)
        {
            // Only zero-quantity lines that point at an origin row other than themselves qualify.
            // Distinct makes each origin appear once in the balance query.
            var ordenIdsConSaldo = lineas
                .Where(l => l.Cantid == 0 && l.Ctrcom > 0 && l.Ctrcom != l.Numint)
                .Select(l => l.Ctrcom)
                .Distinct()
                .ToList();
            if (ordenIdsConSaldo.Count == 0)
                return;

            var saldos = await SaldoOrigenReglaHelper.SaldosNoContablesAsync(db, ordenIdsConSaldo, codigoComprobante);
            // The saldos dictionary is keyed by origin Numint, and only origins with a positive
            // pending balance are touched.
            var conSaldo = saldos.Where(s => s.Value > 0).Select(s => s.Key).ToList();
            if (conSaldo.Count == 0)
                return;

            var ordenes = await db.Detmovnoconart.Where(d => conSaldo.Contains(d.Numint)).ToListAsync();
            foreach (var orden in ordenes)
            {
                // The indexer cannot miss here, because the rows were selected from keys taken out
                // of saldos.
                var pendiente = saldos[orden.Numint];
                // Null quantities count as zero. For example, Canhis 2, Cantid 10 and pending 4
                // become Canhis 6 and Cantid 6.
                orden.Canhis = (orden.Canhis ?? 0) + pendiente;
                orden.Cantid = (orden.Cantid ?? 0) - pendiente;
            }

            // The changes are saved at once, and that also saves any other tracked changes already
            // pending in the same context.
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Registra en el log de casos de uso el alta de un comprobante no contable.
        /// </summary>
        private async Task GrabarLogAltaNoConAsync(
            SabioDbContext.SabioDbContext db,
            short usuari,
            string codigo,
            string etiqueta,
            string nrocom,
            string nombreCuenta,
            string obsolmedorn,
            decimal total,
            int numint)
        {
            // Users with an id of zero or less get no log entry.
            if (usuari <= 0)
                return;

            var observTrim = obsolmedorn?.Trim() ?? string.Empty;
            var esA = ExtraerEsApartirDe(observTrim);
            // The first line holds code, label and formatted number, and the second holds account
            // name and observation. The amount uses es-AR formatting, so 1234.5 is written as
            // "1234,5".
            var descripcion =
                $"{codigo}" +
                $" {(etiqueta?.Trim() ?? string.Empty)}" +
                $" {FormatoNroComMostrar(nrocom)}" +
                $"\r\n{nombreCuenta?.Trim() ?? string.Empty}" +
                $" {observTrim}" +
                $"\r\nMonto: {total.ToString(CultureInfo.GetCultureInfo("es-AR"))}";
            if (esA != null)
                descripcion += $"\r\nEs a partir de {esA}";

            // The description is cut to 10000 characters when longer.
            if (descripcion.Length > 10000)
                descripcion = descripcion.Substring(0, 10000);

            // The log entry is tied to the voucher's Numint, and its use-case code comes from
            // CasoDeUsoLog.
            await _useCaseEventLog.AppendLogWithUseCaseCodeAsync(
                db,
                usuari,
                CasoDeUsoLog("CNOCON-", codigo),
                descripcion,
                numint,
                null);
        }

        /// <summary>
        /// Código de caso de uso que se graba en el log: el caso de uso efectivo de la solicitud,
        /// si lo hay; si no, el prefijo seguido del código del comprobante.
        /// </summary>
        private string CasoDeUsoLog(string prefijo, string codigo)
        {
            // A code obtained from the request takes precedence and is returned trimmed.
            var desdeUrl = UseCaseHeaderReader.GetEffectiveUseCaseCode(_contextAccessor.HttpContext);
            if (!string.IsNullOrWhiteSpace(desdeUrl))
                return desdeUrl.Trim();
            return prefijo + codigo.Trim();
        }

        /// <summary>
        /// Muestra el número guardado como: resto a partir de la posición 12, los primeros cuatro
        /// caracteres y los ocho siguientes, separados por guiones.
        /// </summary>
        private static string FormatoNroComMostrar(string nrocom)
        {
            var s = (nrocom ?? string.Empty).Trim();
            // Values shorter than 13 characters cannot be split, so they are returned trimmed and
            // unchanged.
            if (s.Length < 13)
                return s;
            // For example, "000100001234X" becomes "X-0001-00001234".
            return $"{s[12..].Trim()}-{s[..4]}-{s.Substring(4, 8)}";
        }

        /// <summary>Parte tras el último "A partir de " del detalle de la línea, o <c>null</c> si no hay.</summary>
        private static string? ExtraerEsApartirDe(string observ)
        {
            const string marca = "A partir de ";
            // The match ignores case and uses the last occurrence. For example, "envío A partir de
            // lote 5" yields "lote 5", and a marker with nothing after it yields null.
            var i = observ.LastIndexOf(marca, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                return null;
            var resto = observ[(i + marca.Length)..].Trim();
            return string.IsNullOrEmpty(resto) ? null : resto;
        }

        /// <summary>
        /// Regraba los hijos de composición del <paramref name="padre"/>: reutiliza los ya grabados con el
        /// mismo artículo, agrega los nuevos y quita los que sobran.
        /// </summary>
        private async Task RegrabarHijosComposicionAsync(
            SabioDbContext.SabioDbContext db,
            DetmovnoconartModel padre,
            List<ComposicionComprobantesHelper.HijoAGrabar>? hijos,
            List<DetmovnoconartModel> grabados,
            ComprobanteNoContableConfigDTO config,
            Func<int> proximoNumpad)
        {
            // The list starts with every saved child. Each match is removed from it, and whatever
            // remains is deleted at the end, so a null hijos list deletes all saved children.
            var sobran = new List<DetmovnoconartModel>(grabados);
            if (hijos != null)
            {
                // A parent without a Numpad takes the next one from the delegate, and this happens
                // only when there are children to write.
                if (padre.Numpad.GetValueOrDefault() == 0)
                {
                    padre.Numpad = proximoNumpad();
                    if (config.NOImprimePadres)
                        padre.Noimpr = 1;
                }

                foreach (var hijo in hijos)
                {
                    // Children are matched on trimmed Codart, ignoring case. Matched rows leave
                    // sobran, so a second child with the same article no longer finds a match and
                    // gets a new row.
                    var existente = sobran.FirstOrDefault(h =>
                        string.Equals((h.Codart ?? string.Empty).Trim(), hijo.Codart, StringComparison.OrdinalIgnoreCase));
                    if (existente == null)
                    {
                        var numint = await _pkSequenceService.GetNextAsync<DetmovnoconartModel>(db);
                        db.Detmovnoconart.Add(ComposicionComprobantesHelper.HijoNoContable(
                            padre, hijo, numint, config.NOImprimeHijos, config.SignoHijosOpuesto));
                    }
                    else
                    {
                        sobran.Remove(existente);
                        var actualizado = ComposicionComprobantesHelper.HijoNoContable(
                            padre, hijo, existente.Numint, config.NOImprimeHijos, config.SignoHijosOpuesto);
                        // The helper builds a fresh row, so the existing Ctrcom is copied back
                        // before SetValues overwrites the tracked entity. Without this the child
                        // would lose its origin link.
                        actualizado.Ctrcom = existente.Ctrcom;
                        db.Entry(existente).CurrentValues.SetValues(actualizado);
                    }
                }
            }

            if (sobran.Count > 0)
                db.Detmovnoconart.RemoveRange(sobran);
        }

        /// <summary>
        /// Returns rule lines for the voucher, or an empty response when its configuration has no
        /// rules. When accounting budget applies, a CONTAPRESU parameter exists and some line
        /// carries VAT, prices are converted back and the VAT is zeroed.
        /// </summary>
        public async Task<ObtenerReglasResponse> ObtenerReglasAsync(ObtenerReglasRequest request)
        {
            var response = new ObtenerReglasResponse();
            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = "Alias no identificado.";
                    return response;
                }

                var config = await _sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, request.CodigoComprobante);
                if (string.IsNullOrWhiteSpace(config.ReglasComprobantes))
                    return response;

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                response.Lineas = await ReglasArticulosQuery.ConsultarAsync(db, config, request, _stockReglasService);

                if (PresupuestoContableHelper.Aplica(config)
                    && response.Lineas.Any(l => l.Iva != 0)
                    && (await _sistemaConfigService.GetParametrosAsync(alias)).TryGetValue("CONTAPRESU", out var contaPresu))
                {
                    // VAT discrimination is looked up for the request account, and the dictionary
                    // default is used when the account is absent.
                    var discriminaIva = (await LecturaVentaGrabadaHelper.DiscriminaIvaAsync(db, [request.NroCuenta]))
                        .GetValueOrDefault(request.NroCuenta);
                    foreach (var linea in response.Lineas.Where(l => l.Iva != 0))
                    {
                        // The rate is zeroed after conversion, so the client receives a price with
                        // no separate VAT.
                        linea.Preuni = PresupuestoContableHelper.PrecioOrigen(linea.Preuni, linea.Iva, discriminaIva, contaPresu);
                        linea.Iva = 0;
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                // Any failure is logged, and its message is returned to the caller.
                MyLogger.logger.Error(ex, "ObtenerReglasAsync");
                response.Success = false;
                response.Error = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Lowers the pending quantity of non-accounting origin rows by the amounts typed in
        /// Aplica. It first requires an alias, the LIMPIPENDI permission, at least one applied
        /// line, and no amount above its current balance.
        /// </summary>
        public async Task<LimpiarPendientesReglasResponse> LimpiarPendientesReglasAsync(LimpiarPendientesReglasRequest request)
        {
            try
            {
                var claims = _contextAccessor.HttpContext?.User?.Claims;
                var alias = claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                    return new LimpiarPendientesReglasResponse { Success = false, Error = "Alias no identificado." };

                if (!await _sistemaConfigService.TienePermisoAsync(alias, "LIMPIPENDI"))
                    return new LimpiarPendientesReglasResponse
                    {
                        Success = false,
                        Error = "No tenés permiso para limpiar pendientes (LIMPIPENDI). Pedíselo a quien administra los permisos."
                    };

                // Lines are grouped by origin row and their Aplica values summed, keeping the
                // first line's Numero. For example, two lines on Numint 8 with Aplica 3 and 2 give
                // 5.
                var aplicado = (request.Lineas ?? new List<ReglaLineaDTO>())
                    .Where(l => l.Numint > 0 && l.Numero > 0 && l.Aplica > 0)
                    .GroupBy(l => l.Numint)
                    .ToDictionary(g => g.Key, g => (Numero: g.First().Numero, Aplica: g.Sum(l => l.Aplica)));
                if (aplicado.Count == 0)
                    return new LimpiarPendientesReglasResponse
                    {
                        Success = false,
                        Error = "Cargá Aplica en las líneas del pedido que querés limpiar (sólo se limpian comprobantes no contables)."
                    };

                // If the claim is missing or not numeric, userId stays 0.
                int.TryParse(claims?.FirstOrDefault(c => c.Type == "UserId")?.Value, out var userId);

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var saldos = await SaldoOrigenReglaHelper.SaldosNoContablesAsync(db, aplicado.Keys.ToList(), request.CodigoComprobante);
                // A missing balance counts as zero, and a tolerance of 0.0001 absorbs rounding.
                // With a balance of 5, an Aplica of 5.00005 passes.
                if (aplicado.Any(a => a.Value.Aplica > saldos.GetValueOrDefault(a.Key) + 0.0001m))
                    return new LimpiarPendientesReglasResponse
                    {
                        Success = false,
                        Error = "Una de las líneas tiene en Aplica más que su saldo pendiente. Volvé a abrir la ventana: alguien pudo haber aplicado ese pedido mientras tanto."
                    };

                // The transaction runs inside the execution strategy so that a retry re-executes
                // the whole block, since EF Core requires user-started transactions to run this
                // way when the strategy retries.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var transaction = await db.Database.BeginTransactionAsync();
                    var ids = aplicado.Keys.ToList();
                    var renglones = await db.Detmovnoconart.Where(d => ids.Contains(d.Numint)).ToListAsync();
                    foreach (var renglon in renglones)
                        renglon.Cantid = renglon.Cantid.GetValueOrDefault() - aplicado[renglon.Numint].Aplica;

                    foreach (var renglon in renglones)
                    {
                        // Quantities are written with up to four decimals in es-AR format, so 2.5
                        // is written as "2,5".
                        var cantidad = aplicado[renglon.Numint].Aplica.ToString("0.####", CultureInfo.GetCultureInfo("es-AR"));
                        await _useCaseEventLog.AppendLogWithUseCaseCodeAsync(
                            db,
                            (short)userId,
                            "LIMPIPENDI",
                            "Limpio pendiente desde reglas: " + renglon.Codart?.Trim() + " " + cantidad,
                            renglon.Numint,
                            null);
                    }

                    // Saving comes before the commit. An exception in between disposes the
                    // transaction uncommitted, and the catch below reports that nothing changed.
                    await db.SaveChangesAsync();
                    await transaction.CommitAsync();
                    return new LimpiarPendientesReglasResponse { Renglones = renglones.Count };
                });
            }
            catch (Exception ex)
            {
                // Every failure gets the same generic message, and the details go only to the log.
                MyLogger.logger.Error(ex, "LimpiarPendientesReglasAsync");
                return new LimpiarPendientesReglasResponse
                {
                    Success = false,
                    Error = "No se pudo completar la limpieza de los pendientes. No se cambió nada; probá de nuevo."
                };
            }
        }
    }
}
