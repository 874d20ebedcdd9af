/*
 * Runs per-voucher actions for the voucher query: emailing the voucher PDF, finding the use case
 * and form that open a liquidation, zero-adjusting an electronic liquidation that has a CAE, and
 * sending a voucher to Ralmevan. Each public method resolves the company alias and loads the row
 * context with ObtenerContextoFilaAsync. It returns a failure DTO from its own Error helper at the
 * first failed check, and only then opens a per-alias database context from the factory.
 * EsTablaContable picks between Movcontables keyed by Asient and Movnocontables keyed by Numint.
 * Except in AjustarLiquidacionAsync, unexpected exceptions are logged and turned into a generic
 * message.
 */
using SabioAPI.Services.Domain;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Liquidaciones;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Net.Http;
using System.Text.Json;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : Interfaces.IConsultaComprobantesAccionesService
    {
        /// <summary>
        /// Steps run in this order: alias, row context, permission, account lookup, an optional
        /// update of the account mail, choice of recipient, PDF, SMTP parameters, test-environment
        /// redirection, send. Each step returns an error DTO as soon as it fails.
        /// </summary>
        public async Task<ConsultaComprobanteAccionResponseDTO> EnviarMailAsync(ConsultaComprobanteEnviarMailRequestDTO request)
        {
            var alias = ObtenerAlias();
            if (alias is null)
                return ErrorAccion("No se pudo identificar la empresa.");

            var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
            if (ctx is null)
                return ErrorAccion("No encontramos el comprobante.");
            if (ctx.Error is not null)
                return ErrorAccion(ctx.Error);

            // Checked before any database context is opened, so a caller without REIMCOMPRO (or
            // the specific REICOM- permission for this Compro) never reaches the account data.
            if (!await TienePermisoOEspecificoAsync(alias, "REIMCOMPRO", "REICOM-", ctx.Compro))
                return ErrorAccion("No tenés permiso para enviar este comprobante por mail.");

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var esContable = EsTablaContable(ctx.Tabla);
                string? mailCuenta = null;
                string? nombreCuenta = null;
                int? cuentaId = null;

                if (esContable)
                {
                    var m = await db.Movcontables.AsNoTracking().FirstOrDefaultAsync(m => m.Asient == request.Asient);
                    if (m is not null)
                    {
                        // A nonzero Numtit takes priority over Ctacte. For example, Numtit 0 with
                        // Ctacte 1520 looks up account 1520, while Numtit 88 looks up 88 whatever
                        // Ctacte holds.
                        cuentaId = m.Numtit != 0 ? m.Numtit : m.Ctacte;
                        nombreCuenta = m.Titula;
                    }
                }
                else
                {
                    var m = await db.Movnocontables.AsNoTracking().FirstOrDefaultAsync(m => m.Numint == request.Asient);
                    if (m is not null)
                        cuentaId = m.Ctacte;
                }

                // The pattern `is > 0` is false for null, zero and negative ids, so the account
                // lookup is skipped in all those cases.
                if (cuentaId is > 0)
                {
                    // This query is tracked (no AsNoTracking) so that the Mail assignment below is
                    // persisted by SaveChangesAsync.
                    var cta = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == cuentaId.Value);
                    if (cta is not null)
                    {
                        mailCuenta = cta.Mail;
                        // Titula from the contable row wins when present. The account name only
                        // fills in a null name, which is always the case for non-contable rows.
                        nombreCuenta ??= cta.Nombre;

                        // The update needs the flag and a recipient containing '@'. It is saved
                        // before the PDF is built, so the new mail stays stored even if the PDF or
                        // the send fails later.
                        if (request.ActualizarMailCuenta
                            && !string.IsNullOrWhiteSpace(request.Destinatario)
                            && request.Destinatario.Contains('@'))
                        {
                            cta.Mail = request.Destinatario.Trim();
                            mailCuenta = cta.Mail;
                            await db.SaveChangesAsync();
                        }
                    }
                }

                // An explicit recipient from the request overrides the account's stored mail. Both
                // are trimmed before the '@' check.
                var destinatario = !string.IsNullOrWhiteSpace(request.Destinatario)
                    ? request.Destinatario.Trim()
                    : mailCuenta?.Trim();

                if (string.IsNullOrWhiteSpace(destinatario) || !destinatario.Contains('@'))
                    return ErrorAccion("La cuenta no tiene un correo válido. Completá el destinatario.");

                var pdf = await _reportesService.ImprimirComprobante(alias, request.Asient, esContable);
                // The list pattern `[]` matches a zero-length array, so both a null and an empty
                // PDF are rejected.
                if (pdf is null or [])
                    return ErrorAccion("No se pudo armar el PDF del comprobante: no tiene diseño de impresión.");

                var configMail = await _sistemaConfigService.GetParametrosAsync(alias);
                // The TryGetValue result is ignored. A missing SMTPSERVER entry leaves smtp null,
                // ResolverReplyTo then returns null, and the reply-to error below is returned.
                configMail.TryGetValue("SMTPSERVER", out var smtp);
                var replyTo = ResolverReplyTo(smtp);
                if (string.IsNullOrWhiteSpace(replyTo))
                    return ErrorAccion("Configurá la dirección de respuesta en Sabio Mail (correo de la empresa).");
                // When Nrocom is null the internal number is shown instead. Example: Compro "FC"
                // and Nrocom "0003/12" give subject "FC 0003/12" and attachment "FC 0003-12.pdf".
                var numeroVisible = ctx.Nrocom ?? request.Asient.ToString();
                var asunto = ctx.Compro + " " + numeroVisible;
                var textoMensaje = asunto;
                var cuerpo = "Atención: " + nombreCuenta + " se adjunta comprobante " + numeroVisible + Environment.NewLine + "Saludos cordiales.";
                // '/' is replaced because it cannot appear inside a file name.
                var pdfNombre = asunto.Replace('/', '-') + ".pdf";
                // A blank or missing Descri falls back to a fixed literal, and the sender name is
                // always trimmed.
                var descri = string.IsNullOrWhiteSpace(smtp?.Descri) ? "MelvaZa" : smtp!.Descri.Trim();

                var parms = new Mail.FenriTecParametrosHelper(replyTo, descri);
                // The test flag comes from the database through AfipAmbienteHelper. Resolver
                // returns the address, subject and body actually used, and the final message
                // compares para against the requested recipient.
                var esPruebas = Afip.AfipAmbienteHelper.EsTesting(db);
                var (para, asuntoFinal, cuerpoFinal) = Mail.FenriTecPruebasHelper.Resolver(
                    esPruebas, destinatario, textoMensaje, cuerpo, null, false);

                // The stream wraps the PDF bytes and is disposed when the try block exits, after
                // the send has finished.
                using var pdfStream = new MemoryStream(pdf);
                // SendFenriTec is synchronous, so it runs on the thread pool. Only the exact
                // string "OK" counts as success. Any other text is shown with leading '-'
                // characters stripped, for example "-Auth failed" becomes "Auth failed".
                var resultado = await Task.Run(() => FuncionesComunes.SendFenriTec(parms, para, "", "", asuntoFinal, cuerpoFinal, "", pdfStream, pdfNombre)).ConfigureAwait(false);
                if (resultado != "OK")
                    return ErrorAccion(string.IsNullOrWhiteSpace(resultado) ? "No se pudo enviar el mail." : resultado.TrimStart('-'));

                return OkAccion(esPruebas
                    ? $"Ambiente de pruebas: el mail salió a {para} en vez de {destinatario}."
                    : "Mail enviado a " + destinatario + ".");
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.EnviarMailAsync");
                return ErrorAccion("No se pudo enviar el mail. Revisá la configuración de correo e intentá de nuevo.");
            }
        }

        /// <summary>
        /// Memo2 is tried before Texto1. Each is accepted only when it contains '@' and is returned
        /// trimmed. A null parameter or two unusable values give null.
        /// </summary>
        private static string? ResolverReplyTo(ParametrosModel? smtp)
        {
            if (smtp is null)
                return null;
            if (!string.IsNullOrWhiteSpace(smtp.Memo2) && smtp.Memo2.Contains('@'))
                return smtp.Memo2.Trim();
            if (!string.IsNullOrWhiteSpace(smtp.Texto1) && smtp.Texto1.Contains('@'))
                return smtp.Texto1.Trim();
            return null;
        }

        /// <summary>
        /// Builds the same failure shape as the other Error helpers: Success false, the text in
        /// both Mensaje and Detail, and status 400.
        /// </summary>
        private static ConsultaComprobanteReimprimirResponseDTO ErrorReimprimir(string detail)
            => new()
            {
                Success = false,
                Mensaje = detail,
                Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = detail },
            };

        /// <summary>
        /// Unlike the other helpers, this one leaves Mensaje unset and carries the text only in
        /// Error.Detail.
        /// </summary>
        private static ConsultaDatosReimpresionDTO ErrorDatos(string detail)
            => new()
            {
                Success = false,
                Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = detail },
            };

        /// <summary>
        /// Works only on contable rows. Whether the liquidation is consigned depends on
        /// Det_Liquidaciones_X_Monto rows with Comliq equal to the asiento, and that one flag picks
        /// the form name, the view read for negocios, and the view read for IVA rates.
        /// </summary>
        public async Task<ConsultaComprobanteLiquidacionResponseDTO> ObtenerLiquidacionAsync(ConsultaComprobanteAccionRequestDTO request)
        {
            var alias = ObtenerAlias();
            if (alias is null)
                return ErrorLiq("No se pudo identificar la empresa.");

            var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
            if (ctx is null)
                return ErrorLiq("No encontramos el comprobante.");
            if (ctx.Error is not null)
                return ErrorLiq(ctx.Error);
            if (!EsTablaContable(ctx.Tabla))
                return ErrorLiq("Ver liquidación solo está disponible en comprobantes contables.");

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var consignada = await db.Det_Liquidaciones_X_Monto
                    .AsNoTracking()
                    .AnyAsync(d => d.Comliq == request.Asient);

                var formulario = consignada ? "frmLiquiConsig" : "frmLiquiNoConsig";

                var negocios = consignada
                    ? await NegociosConsignadosAsync(db, request.Asient)
                    : await NegociosNoConsignadosAsync(db, request.Asient);

                // The distinct non-null IVA values come from the same view as the negocios, so
                // both inputs to the use-case search describe the same set of rows.
                var ivas = consignada
                    ? await db.V_Liquido_Consignados_Monto
                        .AsNoTracking()
                        .Where(v => v.Liqpro == request.Asient && v.Iva != null)
                        .Select(v => v.Iva!.Value)
                        .Distinct()
                        .ToListAsync()
                    : await db.V_Liquido_Producto
                        .AsNoTracking()
                        .Where(v => v.Liqpro == request.Asient && v.Iva != null)
                        .Select(v => v.Iva!.Value)
                        .Distinct()
                        .ToListAsync();

                // Compro is normalized (null becomes empty, then trimmed) because it is used both
                // to match the use case and in the error text.
                var compro = (ctx.Compro ?? string.Empty).Trim();
                // The point of sale comes from the first four characters of Nrocom, or 0 when they
                // cannot be parsed.
                var caso = await ObtenerUseCasePorNegocioBocaIva(formulario, compro, negocios, ivas, PuntoDeVenta(ctx.Nrocom), db);
                if (caso is null)
                {
                    var quien = consignada ? "consignados" : "no consignados";
                    // Example: negocios [3, 7] add " del negocio 3, 7" to the message, and an
                    // empty list adds nothing.
                    var sitio = negocios.Count == 0 ? string.Empty : " del negocio " + string.Join(", ", negocios);
                    return ErrorLiq($"No hay un caso de uso de liquidación de {quien} que emita {compro}{sitio}. Revisá el árbol de casos de uso.");
                }

                return new ConsultaComprobanteLiquidacionResponseDTO
                {
                    Success = true,
                    Mensaje = "Se identificó la liquidación.",
                    UseCase = caso.UseCase,
                    Formulario = formulario,
                    Parametros = "Asiento=" + request.Asient,
                    Asiento = request.Asient,
                    EsConsignada = consignada,
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.ObtenerLiquidacionAsync");
                return ErrorLiq("No se pudo resolver la liquidación. Intentá de nuevo.");
            }
        }

        /// <summary>
        /// Reads the distinct non-null Negoci values of the non-consigned product view for this
        /// liquidation and converts them to int for the caller.
        /// </summary>
        private static async Task<List<int>> NegociosNoConsignadosAsync(SabioDbContext.SabioDbContext db, int asiento)
        {
            var negocios = await db.V_Liquido_Producto
                .AsNoTracking()
                .Where(v => v.Liqpro == asiento && v.Negoci != null)
                .Select(v => v.Negoci!.Value)
                .Distinct()
                .ToListAsync();
            return negocios.Select(n => (int)n).ToList();
        }

        /// <summary>La línea del caso de uso alcanza para el IVA de la operación (sin discriminar o alícuota en el detalle).</summary>
        private static bool MismoIva(LiquiCasoDeUso caso, Dictionary<int, decimal> alicuotas, List<decimal> ivas)
        {
            // Matches when there are no IVA rates, when the use case has no PorIva code, or when
            // IvaCero is set. Otherwise the PorIva code must map to a rate in alicuotas that
            // appears in ivas. Example: PorIva 5 mapping to 21m with ivas [21m, 10.5m] gives true,
            // and ivas [10.5m] gives false.
            if (ivas.Count == 0 || caso.PorIva == 0 || caso.IvaCero != 0)
                return true;
            return alicuotas.TryGetValue(caso.PorIva, out var cuanto) && ivas.Contains(cuanto);
        }

        /// <summary>
        /// Example: "0003-00001234" gives 3, and "AB12-..." gives 0. A null Nrocom or one shorter
        /// than four characters also gives 0 without parsing.
        /// </summary>
        private static int PuntoDeVenta(string? nrocom)
            => nrocom is { Length: >= 4 } && int.TryParse(nrocom.AsSpan(0, 4), out var boca) ? boca : 0;

        private static ConsultaComprobanteLiquidacionResponseDTO ErrorLiq(string detail)
            => new()
            {
                Success = false,
                Mensaje = detail,
                Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = detail },
            };

        /// <summary>
        /// Same failure shape as ErrorLiq, built for the adjustment response type.
        /// </summary>
        private static ConsultaComprobanteAjustarLiqResponseDTO ErrorAju(string detail)
            => new()
            {
                Success = false,
                Mensaje = detail,
                Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = detail },
            };

        /// <summary>Ajuste a cero electrónico WSLSP (Historial Acciones "AJULIQCERO"). Solo para comprobantes con CAE.</summary>
        public async Task<ConsultaComprobanteAjustarLiqResponseDTO> AjustarLiquidacionAsync(ConsultaComprobanteAjustarLiqRequestDTO request)
        {
            // Unlike the other actions, the general AJULIQCERO permission is checked before the
            // row lookup. No try/catch is used here, so exceptions from the queries or the
            // adjustment service reach the caller.
            var alias = ObtenerAlias();
            if (alias is null)
                return ErrorAju("No se pudo identificar la empresa.");

            if (!await _sistemaConfigService.TienePermisoAsync(alias, "AJULIQCERO"))
                return ErrorAju("No tenés permiso para ajustar la liquidación a cero.");

            var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
            if (ctx is null)
                return ErrorAju("No encontramos el comprobante.");
            if (ctx.Error is not null)
                return ErrorAju(ctx.Error);
            if (!EsTablaContable(ctx.Tabla))
                return ErrorAju("El ajuste a cero solo aplica a liquidaciones contables.");

            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var nrocae = await db.Movcontables.AsNoTracking()
                .Where(m => m.Asient == request.Asient).Select(m => m.Nrocae).FirstOrDefaultAsync();
            // The CAE is read from the contable row. A blank value stops the adjustment before the
            // external service is called.
            if (string.IsNullOrWhiteSpace(nrocae))
                return ErrorAju("Solo se pueden ajustar a cero liquidaciones electrónicas con CAE.");

            // The test flag comes from a case-insensitive substring check on the alias, not from
            // the AfipAmbienteHelper check used when mailing.
            var testing = alias.Contains("modelo_test", StringComparison.OrdinalIgnoreCase);
            // Without Confirmar only validation runs. A log entry is written only after a
            // confirmed adjustment that succeeds.
            var resultado = request.Confirmar
                ? await _caeWslspAjusteService.AjustarAsync(alias, request.Asient, testing)
                : await _caeWslspAjusteService.ValidarAsync(alias, request.Asient, testing);

            if (resultado.Success && request.Confirmar)
                await RegistrarLogAsync(alias, "AJULIQCERO", request.Asient, ctx,
                    "Ajuste a cero " + ctx.Compro + " " + ctx.Nrocom + " CAE: " + nrocae);

            // Fills in Error for failures that lack one, using Mensaje or a default text, so
            // callers can always read Error.Detail on failure.
            if (!resultado.Success && resultado.Error is null)
                resultado.Error = new ErrorModelDTO { ErrorTitle = "Error", StatusCode = 400, Detail = resultado.Mensaje ?? "No se pudo ajustar a cero" };
            return resultado;
        }

        public async Task<ConsultaComprobanteRalmevanResponseDTO> EnviarRalmevanAsync(ConsultaComprobanteRalmevanRequestDTO request)
        {
            var alias = ObtenerAlias();
            if (alias is null)
                return ErrorRalmevan("No se pudo identificar la empresa.");
            // The address number is checked before the row lookup because the Ralmevan
            // configuration cannot be built without it.
            if (request.NroDireccion <= 0)
                return ErrorRalmevan("Falta nroDireSG (ConPedidoRalmevan del caso de uso).");

            var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
            if (ctx is null)
                return ErrorRalmevan("No encontramos el comprobante.");
            if (ctx.Error is not null)
                return ErrorRalmevan(ctx.Error);

            try
            {
                var config = await _sistemaConfigService.GetParametrosAsync(alias);
                // The APITUTTO entry must exist and have a non-blank Texto1.
                if (!config!.TryGetValue("APITUTTO", out var apiRalmevan) || apiRalmevan is null || string.IsNullOrWhiteSpace(apiRalmevan.Texto1))
                    return ErrorRalmevan("Falta la configuración de envío a Ralmevan (APITUTTO).");

                // ArmarConfigRalmevan returns either a configuration or an error text; errorConfig
                // is read only on failure.
                if (!ArmarConfigRalmevan(apiRalmevan, request.NroDireccion, out var ralmevan, out var errorConfig))
                    return ErrorRalmevan(errorConfig!);

                // The tax-code parameter is optional. Without it, CodigosImpuestos keeps whatever
                // ArmarConfigRalmevan set.
                if (config.TryGetValue(ParametroImpuestosRalmevan, out var impuestosRalmevan)
                    && impuestosRalmevan is not null)
                {
                    ralmevan!.CodigosImpuestos = ParsearCodigosImpuestosRalmevan(impuestosRalmevan.Memo1);
                }

                string texto;
                // Contable rows are sent as a liquidation note and non-contable rows as an order.
                // Either call returns a text, which is the response or the reason nothing was
                // sent.
                if (EsTablaContable(ctx.Tabla))
                    texto = await EnviarNotaLiquidoRalmevanAsync(alias, request.Asient, ralmevan!);
                else
                    texto = await EnviarPedidoNoConRalmevan(alias, request.Asient, ralmevan!);

                // A new context is opened after the send, and the returned text is stored in
                // Texto1 (limited through Truncar to 250) whether or not the send went through.
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);

                if (EsTablaContable(ctx.Tabla))
                {
                    var mov = await db.Movcontables.FirstOrDefaultAsync(m => m.Asient == request.Asient);
                    if (mov is not null)
                        mov.Texto1 = Truncar(texto, 250);
                }
                else
                {
                    var mov = await db.Movnocontables.FirstOrDefaultAsync(m => m.Numint == request.Asient);
                    if (mov is not null)
                        mov.Texto1 = Truncar(texto, 250);
                }

                // Runs even when no row was found, in which case there are no tracked changes to
                // save.
                await db.SaveChangesAsync();

                // Success here means only that no exception occurred. The outcome of the send
                // itself is in Mensaje and Texto1.
                return new ConsultaComprobanteRalmevanResponseDTO
                {
                    Success = true,
                    Mensaje = texto,
                    Texto1 = texto,
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ConsultaComprobantesAccionesService.EnviarRalmevanAsync");
                return ErrorRalmevan("No se pudo enviar a Ralmevan. Intentá de nuevo o revisá la configuración.");
            }
        }

        /// <summary>
        /// Same as the non-consigned version, but it reads the consigned amounts view.
        /// </summary>
        private static async Task<List<int>> NegociosConsignadosAsync(SabioDbContext.SabioDbContext db, int asiento)
        {
            var negocios = await db.V_Liquido_Consignados_Monto
                .AsNoTracking()
                .Where(v => v.Liqpro == asiento && v.Negoci != null)
                .Select(v => v.Negoci!.Value)
                .Distinct()
                .ToListAsync();
            return negocios.Select(n => (int)n).ToList();
        }

        /// <summary>
        /// Envía a Ralmevan la nota de una liquidación contable: los remitos liquidados (por número,
        /// con su neto) y los impuestos que arma ArmarImpuestosNotaLiquidadaAsync, que valida contra
        /// el total de la nota. Devuelve la respuesta o el motivo por el que no se envió.
        /// </summary>
        private async Task<string> EnviarNotaLiquidoRalmevanAsync(string alias, int asiento, ConfigRalmevanApi cfg)
        {
            // Uses its own context, separate from the one EnviarRalmevanAsync opens afterwards to
            // store the result.
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var cab = await db.Movcontables.AsNoTracking().FirstOrDefaultAsync(m => m.Asient == asiento);
            if (cab == null)
                return "No se encontro la liquidacion para enviar.";

            // Amounts are grouped by Nrocom, with null Totnet counted as 0, summed, rounded to 2
            // decimals, and zero totals dropped. Example: rows R1 100.004 and R1 50 give 150.00,
            // while R2 10 and R2 -10 give 0 and are left out.
            var remitos = (await db.V_Liquido_Producto.AsNoTracking()
                    .Where(v => v.Liqpro == asiento)
                    .Select(v => new { v.Nrocom, v.Totnet })
                    .ToListAsync())
                .GroupBy(v => v.Nrocom)
                .Select(g => new { nroRemito = NroRemitoRalmevan(g.Key), importe = Math.Round((decimal)g.Sum(x => x.Totnet ?? 0d), 2) })
                .Where(r => r.importe != 0m)
                .ToList();
            if (remitos.Count == 0)
                return "La liquidacion no tiene remitos para enviar.";

            // The note total passed in is the sum of the rounded remito amounts. The second
            // element of the returned tuple is discarded.
            var (impuestos, _, error) = await ArmarImpuestosNotaLiquidadaAsync(db, cfg, cab, asiento, remitos.Sum(r => r.importe));
            if (error != null)
                return error;

            // codFor falls back to CodForNotaLiquidoRalmevan when the configuration leaves it
            // blank. The date is formatted with the invariant culture so the yyyy-MM-dd form does
            // not depend on the server locale.
            var payload = new
            {
                codEmp = cfg.CodEmp,
                codFor = string.IsNullOrWhiteSpace(cfg.CodForNota) ? CodForNotaLiquidoRalmevan : cfg.CodForNota,
                fecha = cab.Fecha.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                cuenta = CuentaRalmevan(cfg, cab.Ctacte),
                nroDireccion = cfg.NroDireccion,
                referencia = ReferenciaSabio(cab.Nrocom),
                remitos = remitos.Select(r => new { codFor = CodRxRemitoRalmevan, r.nroRemito, r.importe }),
                impuestos = impuestos.Select(i => new { tipo = i.Tipo, codCpt = i.CodCpt, tasa = i.Tasa, importe = i.Importe })
            };

            // The note is posted to "/api/notas". Whatever PostRalmevanAsync returns becomes the
            // text stored by the caller.
            return await PostRalmevanAsync(cfg, "/api/notas", payload);
        }
    }
}
