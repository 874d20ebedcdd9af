/*
 * Runs a batch that invoices the pending lines of the marked groups, one group per cantera and
 * account, and also offers a preview that records nothing. FacturarAsync validates the request and
 * claims a per-user batch key in LotesEnCurso. It reads the receipt options once, then loads each
 * group's pending lines and either applies them to an FCP (acopio) or emits one invoice per
 * emission from ArmarEmisionesAsync. Each result is annotated, optionally mailed, counted, and
 * published to the shared progress object, which ObtenerProgreso reads under the same key.
 * PrevisualizarAsync walks the groups the same way but builds view rows instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Mail;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.FacturacionQuincena;
using QuataTia.DTOs.Stock;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class FacturacionQuincenaService : ServiceErrorBase, IFacturacionQuincenaService
    {
        /// <summary>
        /// Builds the group summary from its lines. It drops applied lines, totals the applicable
        /// and pending quantities, warns about blocked remitos and stray blocked lines, then picks
        /// a state: bloqueado, espera-fcp, factura, parcial or aplica.
        /// </summary>
        private static FacturacionQuincenaResumenDTO Resumir(List<Linea> lineas, bool esAcopio, Fcp fcp)
        {
            // With no lines at all, the summary keeps its defaults and no Estado is set.
            var resumen = new FacturacionQuincenaResumenDTO();

            // Solo las líneas que faltan facturar.
            if (lineas.Count == 0) return resumen;
            lineas = lineas.Where(l => !l.Aplicado).ToList();
            // Every line was already applied, so the group reports the "aplicado" state instead of
            // an empty summary.
            if (lineas.Count == 0) return new FacturacionQuincenaResumenDTO { Estado = "aplicado", Sugerencia = "Aplicado" };

            resumen.CantidadAplicable = lineas.Sum(l => l.Aplicable);
            // Pending is the total quantity minus the applicable part. For example, lines of 10
            // and 5 with 8 applicable give a pending of 7.
            resumen.CantidadPendiente = lineas.Sum(l => l.Cantidad) - resumen.CantidadAplicable;
            // The 0.0001 threshold treats decimal leftovers as zero; the same threshold decides
            // "parcial" further down.
            resumen.PuedeAplicar = resumen.CantidadAplicable > 0.0001m;

            // Remitos con todas sus líneas bloqueadas.
            var porRemito = lineas.GroupBy(l => l.Remito).ToList();
            // A remito counts as blocked only when every one of its remaining lines is blocked; a
            // remito with a single usable line is not counted.
            var remitosBloqueados = porRemito.Where(g => g.All(l => l.Estado == "bloqueado")).ToList();
            resumen.RemitosBloqueados = remitosBloqueados.Count;
            if (remitosBloqueados.Count > 0)
            {
                var primero = remitosBloqueados[0].First();
                // With several blocked remitos, only the first one's reason is shown, next to the
                // total count.
                resumen.Advertencia = remitosBloqueados.Count == 1
                    ? $"Remito {primero.NroRemito} bloqueado: {primero.MotivoCorto}."
                    : $"{remitosBloqueados.Count} remitos bloqueados: {primero.MotivoCorto}.";
            }
            // These are blocked lines inside remitos that are not fully blocked. For example, 5
            // blocked lines of which 3 sit in fully blocked remitos leaves 2.
            var conPrecio = lineas.Count(l => l.Estado == "bloqueado") - remitosBloqueados.Sum(g => g.Count());
            if (conPrecio > 0)
                resumen.Advertencia = (resumen.Advertencia + " " + (conPrecio == 1 ? "1 línea sin precio queda afuera." : conPrecio + " líneas sin precio quedan afuera.")).Trim();

            if (!resumen.PuedeAplicar)
            {
                // Si todos los remitos están bloqueados es un bloqueo; si no, falta saldo en la FCP.
                if (remitosBloqueados.Count == lineas.Select(l => l.Remito).Distinct().Count())
                {
                    resumen.Estado = "bloqueado";
                    resumen.Sugerencia = "Bloqueado: " + remitosBloqueados[0].First().MotivoCorto;
                }
                else
                {
                    resumen.Estado = "espera-fcp";
                    resumen.SinFcp = true;
                    // A null FCP means no FCP was chosen at all; otherwise the FCP exists but has
                    // no balance left.
                    resumen.Sugerencia = fcp == null ? "Esperando FCP" : "Sin saldo en " + fcp.Texto;
                }
                return resumen;
            }

            // Non-acopio groups always get a new invoice, marked as partial when some quantity
            // stays pending.
            if (!esAcopio)
            {
                resumen.Estado = "factura";
                resumen.Sugerencia = resumen.CantidadPendiente > 0.0001m ? "Factura nueva · parcial" : "Factura nueva";
                return resumen;
            }

            var parcial = resumen.CantidadPendiente > 0.0001m;
            resumen.Estado = parcial ? "parcial" : "aplica";
            resumen.Sugerencia = (parcial ? "Parcial a " : "Aplica a ") + fcp.Texto;
            return resumen;
        }

        /// <summary>
        /// Copies every summary field onto the group DTO. Any field added to the summary must also
        /// be added here, or the group will not show it.
        /// </summary>
        private static void CopiarResumen(FacturacionQuincenaResumenDTO de, FacturacionQuincenaGrupoDTO a)
        {
            a.Estado = de.Estado;
            a.Sugerencia = de.Sugerencia;
            a.Advertencia = de.Advertencia;
            a.CantidadAplicable = de.CantidadAplicable;
            a.CantidadPendiente = de.CantidadPendiente;
            a.RemitosBloqueados = de.RemitosBloqueados;
            a.SinFcp = de.SinFcp;
            a.PuedeAplicar = de.PuedeAplicar;
        }

        /// <summary>
        /// El artículo se compara en mayúsculas: un mismo artículo puede estar cargado como
        /// "PIEDRA.PARTIDA" y como "Piedra.Partida", y así el mismo producto matchea igual.
        /// </summary>
        private static string Art(string codart)
        {
            // Null becomes empty, and the invariant culture keeps the upper-casing independent of
            // the server locale.
            return (codart ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Invoices the marked groups one by one and records one result per invoice. The batch
        /// counts as failed only when no invoice was recorded; per-group failures land in the
        /// results and the counters.
        /// </summary>
        public async Task<FacturacionQuincenaFacturarResponse> FacturarAsync(FacturacionQuincenaFacturarDTO pedido)
        {
            var response = new FacturacionQuincenaFacturarResponse();
            // Validar fills the response error itself, so the response is returned as is.
            if (!Validar(pedido, response)) return response;

            // Acá solo se facturan los marcados.
            pedido.VerTodos = false;

            // Groups without a cantera or with an account of zero or less are dropped silently
            // rather than reported.
            var grupos = (pedido.Grupos ?? new List<FacturacionQuincenaFacturarGrupoDTO>())
                .Where(g => !string.IsNullOrWhiteSpace(g.Cantera) && g.Cuenta > 0).ToList();
            if (grupos.Count == 0)
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateParameterError("Marcá al menos un grupo para facturar.");
                return response;
            }
            var compro = CodigoCompro(pedido.ComproFac);

            // Un solo lote por usuario a la vez; la clave lleva el alias.
            var claveLote = $"{Alias}|facquincena|{UserId}";
            var progreso = new ProgresoLote { Total = grupos.Count };
            // If the key is already present, a batch for this user and alias is running, and this
            // one is refused without touching it.
            if (!LotesEnCurso.TryAdd(claveLote, progreso))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateParameterError("Ya hay un lote de facturación en curso.");
                return response;
            }
            // The try starts only after the key was added, so the finally block removes only a key
            // this call owns.
            try
            {
            using (var db = _dbContextFactory.CreateDbContext(Alias))
            {
                var config = await _sistemaConfigService.GetConfigComprobanteContableAsync(Alias, compro);
                if (string.IsNullOrWhiteSpace(config.Codigo))
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateNotFoundError("No existe el comprobante '" + compro + "'.");
                    return response;
                }
                // El turno abierto de la primera caja habilitada; va con el mail.
                var cajas = ComprobanteCobPagGrabacionValidacion.FiltrarCajasHabilitadas(
                    await _cobrosPagosService.ObtenerCajasAsync(), c => c.Numero, config.CajasHabiliStr);
                // Without an enabled cash box the shift number stays 0.
                var turno = cajas.Count > 0 ? cajas[0].NromovTurnoAbierto : 0;

                var esPruebas = AfipAmbienteHelper.EsTesting(db);
                // In the testing environment, the response reports the test inbox the mails are
                // redirected to.
                if (esPruebas && pedido.EnviarMails) response.MailRedirigidoA = FenriTecPruebasHelper.CasillaPruebas;

                // El Reply-To se lee una vez por lote, no uno por mail.
                FenriTecParametrosHelper mailHelper = null;
                // mailHelper stays null when mails are off or when no Reply-To can be resolved
                // from the SMTP parameter.
                if (pedido.EnviarMails)
                {
                    var parametros = await _sistemaConfigService.GetParametrosAsync(Alias);
                    parametros.TryGetValue("SMTPSERVER", out var smtp);
                    var reply = FenriTecRemitenteHelper.ResolverReplyTo(smtp);
                    if (!string.IsNullOrWhiteSpace(reply))
                        mailHelper = new FenriTecParametrosHelper(reply, FenriTecRemitenteHelper.ResolverFromName(smtp));
                }

                // Las opciones de la factura se leen una vez por lote y se pasan hacia abajo.
                var opciones = await OpcionesFacturaAsync(db, pedido);
                // An option error aborts the whole batch before any group is processed.
                if (opciones.ErrorFac != "")
                {
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateNotFoundError(opciones.ErrorFac);
                    return response;
                }
                // The FCE query covers all groups at once, before the loop that emits the
                // invoices.
                await ConsultarFceAsync(db, pedido, grupos, opciones);

                foreach (var g in grupos)
                {
                    var lineas = await CargarPendientesAsync(db, pedido, g.Cantera.Trim(), g.Cuenta, g.Obra, true, true);
                    // The client name comes from the first line and only feeds the progress
                    // display; it is empty when the group has no lines.
                    var cliente = lineas.FirstOrDefault()?.Cliente ?? "";
                    progreso.Actual = cliente;
                    // A group with nothing pending counts as omitted, but progress is still
                    // published, so the front's counter keeps advancing.
                    if (lineas.Count == 0)
                    {
                        response.Omitidos++;
                        Publicar(progreso, response);
                        continue;
                    }

                    // Un grupo puede partirse en varias facturas.
                    async Task Emitir(FacturacionQuincenaResultadoDTO r, string competenteDe)
                    {
                        // Order matters here: the receipt description and the outcome text are set
                        // before the result is stored and mailed, and the counters are updated
                        // last.
                        await AnotarCompetenteAsync(db, r, competenteDe);
                        AnotarAceptacion(r);
                        response.Resultados.Add(r);
                        // El mail va por su cuenta: el OK del comprobante no depende de si el
                        // correo salió o no.
                        if (r.Success) await EnviarMailFacturaAsync(db, pedido, g.Cuenta, competenteDe, r, response, mailHelper);
                        Cuenta(response, r, lineas.Count);
                    }

                    // The first line decides whether the whole group is treated as acopio.
                    if (lineas[0].EsAcopio)
                    {
                        var r = await AplicarAcopioAsync(db, lineas, CodigoOcc(pedido.CodOcc), g.AsientoAcopio); // acopio: una sola factura
                        // An acopio result is labelled with the batch's invoice receipt code
                        // rather than a per-emission code.
                        await Emitir(r, opciones.ComproFac);
                    }
                    else
                    {
                        // No acopio: una factura por cada emisión que arma ClasificarAsync.
                        foreach (var em in await ArmarEmisionesAsync(db, pedido, lineas, opciones))
                            await Emitir(em.Puede ? await EmitirAsync(pedido, em.Compro, em.Boca, em.EsFce ? opciones.ConfigFce : opciones.ConfigFac, em.ParaGrabar, db, em.EsFce ? opciones.LibivaFce : opciones.LibivaFac, turno) : Bloqueado(em.ParaVer, em.Aviso), em.Compro);
                    }
                    // Publishing after each group lets ObtenerProgreso see the running counts
                    // mid-batch.
                    Publicar(progreso, response);
                }

                // A failure while writing the event log is only logged, so it cannot turn a
                // recorded batch into an error.
                try
                {
                    // The summary text is cut to 500 characters before it is stored.
                    await _useCaseEventLogService.AppendLogForCurrentRequestAsync(db, UserId,
                        Truncar($"Facturación {pedido.Desde:dd/MM/yyyy} a {pedido.Hasta:dd/MM/yyyy} {compro}{(string.IsNullOrWhiteSpace(pedido.CodArt) ? "" : " artículo " + pedido.CodArt.Trim())}. OK: {response.Ok} (parciales {response.Parciales}). Bloqueados: {response.Bloqueados}. Error: {response.ConError}. Omitidos: {response.Omitidos}. Mails: {response.MailsEnviados}.", 500),
                        null);
                }
                catch (Exception exLog) { MyLogger.logger.Error(exLog, "FacturacionQuincena: no se pudo escribir el log del lote"); }

                // Si no se grabó ni uno, se devuelve como error con el primer error del lote.
                if (response.Ok == 0)
                {
                    // The first failed result's error becomes the batch error. If there are no
                    // failed results, for example when every group was omitted, a generic message
                    // is used.
                    response.Success = false;
                    response.Error = ServiceErrorBase.CreateParameterError(
                        response.Resultados.FirstOrDefault(r => !r.Success)?.Error ?? "No se pudo facturar el lote.");
                }
                return response;
            }
            }
            catch (Exception ex)
            {
                // An unexpected exception discards the partial response as an error, even though
                // some invoices may already have been recorded.
                MyLogger.logger.Error(ex, "Error en FacturacionQuincena.FacturarAsync");
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("No se pudo facturar el lote.", ex);
                return response;
            }
            finally
            {
                // Siempre se libera, aun con excepción.
                LotesEnCurso.TryRemove(claveLote, out _);
            }
        }

        /// <summary>
        /// Avance del lote que se está facturando, para que el front muestre el contador.
        /// </summary>
        public FacturacionQuincenaProgresoResponse ObtenerProgreso()
        {
            // Reports the running batch of the current user and alias, reading the object that
            // FacturarAsync updates.
            var r = new FacturacionQuincenaProgresoResponse();
            if (string.IsNullOrEmpty(Alias))
            {
                r.Success = false;
                r.Error = ServiceErrorBase.CreateUnauthorizedError();
                return r;
            }
            // With no batch under the key, the default response is returned, with EnCurso left
            // false.
            if (!LotesEnCurso.TryGetValue($"{Alias}|facquincena|{UserId}", out var p)) return r;

            r.EnCurso = true;
            r.Total = p.Total;
            // The counters are written by the request that runs the batch, so they are read with
            // Volatile.Read to get current values from this thread.
            r.Procesados = Volatile.Read(ref p.Procesados);
            r.Ok = Volatile.Read(ref p.Ok);
            r.ConError = Volatile.Read(ref p.Error);
            r.MailsEnviados = Volatile.Read(ref p.MailsEnviados);
            r.Actual = p.Actual;
            return r;
        }

        /// <summary>
        /// Vista previa del lote sin grabar nada: una factura por cada grupo de acopio y una
        /// por cada emisión de los demás grupos, con su motivo.
        /// </summary>
        public async Task<FacturacionQuincenaVistaPreviaResponse> PrevisualizarAsync(FacturacionQuincenaFacturarDTO pedido)
        {
            // Mirrors FacturarAsync's group filtering and per-group branching, but only evaluates
            // lines and builds numbered view rows, so nothing is recorded and no lock is taken.
            var response = new FacturacionQuincenaVistaPreviaResponse();
            if (!Validar(pedido, response)) return response;
            pedido.VerTodos = false;

            var grupos = (pedido.Grupos ?? new List<FacturacionQuincenaFacturarGrupoDTO>())
                .Where(g => !string.IsNullOrWhiteSpace(g.Cantera) && g.Cuenta > 0).ToList();
            if (grupos.Count == 0)
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateParameterError("Marcá al menos un grupo para facturar.");
                return response;
            }
            try
            {
                using (var db = _dbContextFactory.CreateDbContext(Alias))
                {
                    var opciones = await OpcionesFacturaAsync(db, pedido);
                    if (opciones.ErrorFac != "")
                    {
                        response.Success = false;
                        response.Error = ServiceErrorBase.CreateNotFoundError(opciones.ErrorFac);
                        return response;
                    }
                    await ConsultarFceAsync(db, pedido, grupos, opciones);
                    var n = 0;
                    foreach (var g in grupos)
                    {
                        var lineas = await CargarPendientesAsync(db, pedido, g.Cantera.Trim(), g.Cuenta, g.Obra, true, true);
                        // Unlike FacturarAsync, an empty group is skipped without any count.
                        if (lineas.Count == 0) continue;

                        if (lineas[0].EsAcopio)
                        {
                            var saldosAcopio = await SaldosAcopioAsync(db, new List<int> { lineas[0].Obra }, CodigoOcc(pedido.CodOcc));
                            // Picks the FCP from the obra's balances, using the asiento chosen for
                            // the group.
                            var fcp = ElegirFcp(saldosAcopio.GetValueOrDefault(lineas[0].Obra), g.AsientoAcopio, false);
                            Evaluar(lineas, true, fcp);
                            // Only lines with an applicable quantity above the threshold make the
                            // acopio row emittable; the warning then lists the lines that stay
                            // out.
                            var acopios = lineas.Where(l => l.Aplicable > 0.0001m).ToList();
                            response.Facturas.Add(ArmarVista(lineas, ++n, true,
                                fcp == null ? "Sin FCP con saldo" : "Aplicar a " + fcp.Texto,
                                acopios.Count > 0, acopios.Count > 0 ? AvisoAfuera(lineas, acopios) : "La obra no tiene una FCP con saldo."));
                        }
                        else
                        {
                            // Mismo criterio que FacturarAsync: ClasificarAsync.
                            foreach (var em in await ArmarEmisionesAsync(db, pedido, lineas, opciones))
                            {
                                var puede = em.Puede;
                                var aviso = em.Aviso;
                                // For an emittable row, the warning about lines left out is added
                                // to any warning the emission already carries.
                                if (puede) aviso = Unir(aviso, AvisoAfuera(em.ParaVer, em.ParaGrabar));
                                // PtoRemito is padded to two digits, so 3 shows as "03". A row
                                // that cannot be emitted shows "sin boca" instead of its boca.
                                response.Facturas.Add(ArmarVista(em.ParaVer, ++n, false,
                                    !puede ? em.Compro + " · pto " + em.PtoRemito.ToString("00") + " · sin boca"
                                           : em.Compro + " · boca " + em.Boca + " · pto " + em.PtoRemito.ToString("00"),
                                    puede, aviso, em.EsFce, em.Boca));
                            }
                        }
                    }
                    // Si la consulta de opciones falló y hay facturas que no pueden emitirse, se avisa.
                    if (opciones.FalloConsulta != "" && response.Facturas.Any(f => !f.EsAcopio && !f.Puede))
                        response.Aviso = opciones.FalloConsulta;

                    // Fills the list names on the rows after they are built, in one pass.
                    await PonerNombresDeListaAsync(db, response.Facturas);

                    return response;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FacturacionQuincena.PrevisualizarAsync");
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError("No se pudo armar la vista previa del lote.", ex);
                return response;
            }
        }
            /// <summary>Mail del comprobante a la cuenta del grupo, solo si el lote pide mandar mails.</summary>
        private async Task EnviarMailFacturaAsync(SabioDbContext.SabioDbContext db, FacturacionQuincenaFacturarDTO pedido, int cuenta, string compro,
            FacturacionQuincenaResultadoDTO r, FacturacionQuincenaFacturarResponse response, FenriTecParametrosHelper mailHelper)
        {
            // When the batch does not ask for mails, nothing is sent and the result is left
            // untouched.
            if (!pedido.EnviarMails) return;
            // The recipient is the group account's address; EnviarPdfAsync also receives whether
            // the environment is testing.
            await EnviarPdfAsync(AfipAmbienteHelper.EsTesting(db), mailHelper, r, await MailCuentaAsync(db, cuenta), response, compro);
        }

        /// <summary>Anota el comprobante con que salió (o iba a salir) el resultado, con su descripción.</summary>
        private static async Task AnotarCompetenteAsync(SabioDbContext.SabioDbContext db, FacturacionQuincenaResultadoDTO r, string compro)
        {
            string codigo = (compro ?? "").Trim();
            // The description is read without tracking; a code missing from the table gives a null
            // description.
            string descri = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == codigo).Select(c => c.Descri).FirstOrDefaultAsync();
            // Trimming both parts avoids a trailing space. For example, code "FA" with no
            // description yields just "FA".
            r.Comprobante = (codigo + " " + (descri ?? "").Trim()).Trim();
        }

        /// <summary>Anota cómo terminó el resultado, en una línea para la grilla del lote.</summary>
        private static void AnotarAceptacion(FacturacionQuincenaResultadoDTO r)
        {
            // Successful results show their number, as applied or emitted. Failed ones show their
            // error, labelled as blocked or rejected according to Estado.
            r.Aceptacion = r.Success
                ? (r.AplicadoAcopio ? "Aplicado a " : "Emitido ") + r.Nrocom
                : (r.Estado == "bloqueado" ? "Bloqueado: " : "Rechazado: ") + r.Error;
        }

        /// <summary>Suma el comprobante a los contadores del lote según cómo terminó.</summary>
        private static void Cuenta(FacturacionQuincenaFacturarResponse response, FacturacionQuincenaResultadoDTO r, int lineas)
        {
            // A partial result counts both as OK and as partial, so Parciales is a subset of Ok.
            if (r.Success)
            {
                response.Ok++;
                if (r.Estado == "parcial") response.Parciales++;
            }
            else if (r.Estado == "bloqueado") response.Bloqueados++;
            else response.ConError++;
        }
    }
}
