// The first form of these members of CRMTicketsService.Implementacion (another ticket-detail projection and the mail reply over a notification design no file holds), kept out of the build: see its Compile Remove line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM

{
public partial class CRMTicketsService : ICRMTicketsService
{
            /// <summary>
            /// The history comes first because both the shown text and the hours-since-activity
            /// figure below are taken from it.
            /// </summary>
            var historial = await CrmTicketResumenQueryHelper.ProyectarHistorialRelacionAsync(db, r);
            // El detalle se alimenta del ÚLTIMO mensaje de la conversación; el texto largo cae a la sidecar.
            var ultimo = (historial != null && historial.Count > 0) ? historial[historial.Count - 1] : null;
            /// <summary>
            /// With no history, the text falls back to the sanitized FechaEfectivo field of the
            /// relation, and a sidecar text found on the next line replaces either choice.
            /// </summary>
            string textoFinal = ultimo != null ? ultimo.Contenido : SanitizarTextoFirebird(r.FechaEfectivo);
            string textoSidecar = CrmMediaStorageService.LeerTextoSidecarFirebird(sidecarAlias, r.Numero);
            /// <summary>
            /// A blank or whitespace-only sidecar leaves the history or fallback text in place, so
            /// only a sidecar with real content wins.
            /// </summary>
            if (!string.IsNullOrWhiteSpace(textoSidecar)) textoFinal = textoSidecar;
            DateTime consultaPeruana = CrmFechaPeru.Now();

            /// <summary>
            /// Any non-empty Agente counts as staff taking the ticket. That value sets StageTicket
            /// to "interveniendo", and with no agent the stage stays null.
            /// </summary>
            bool staffAsignado = !string.IsNullOrEmpty(r.Agente);
            string stageTicket = staffAsignado ? "interveniendo" : null;

            /// <summary>
            /// HaceHoras keeps two decimals by truncation, not by rounding. For example, 5.678
            /// hours becomes 567.8, is floored to 567 and is divided back to 5.67.
            /// </summary>
            return new TicketDetalleDTO
            {
                TicketNumero = r.Numero,
                TicketId = r.Numero,
                Titulo = SanitizarTextoFirebird(r.Titulo) ?? string.Empty,
                Descripcion = SanitizarTextoFirebird(r.Descripcion),
                Estado = r.Estado,
                Motivo = r.Motivo,
                CanalOrigen = r.Canal,
                AgenteIAArmo = CrmAgenteEtiqueta.Armar(r.AgenteIAArmo, r.Canal),
                AgenteTomo = r.Agente,
                VendedorCuenta = r.Vended,
                EmpresaCuenta = r.CuentaNombre,
                ContactoNombre = null,
                CuentaNombre = r.CuentaNombre,
                FechaApertura = r.Fechahora,
                TextoUltimoMensaje = textoFinal,
                HaceHoras = (int)Math.Floor((consultaPeruana - ObtenerTimestampUltimaActividad(r, historial)).TotalHours * 100) / 100.0,
                Actualizacion = 0,
                Historial = historial,
                StageTicket = stageTicket,
                StaffAsignado = staffAsignado,
                DevextremeTicketId = null,
            };

        /// <summary>
        /// Envía la contestación de un ticket por mail (plantilla forzada, "dejar mensaje a" o la
        /// respuesta automática estándar) y, si corresponde, encola el mail al contacto cuando el
        /// evento no se envió.
        /// </summary>
        private async Task<CrmEnvioMensajeResultado?> ContestarPorMailAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            int ticketNumero,
            int cuentaContacto,
            int agenteNumero,
            string texto,
            bool comoAgenteHumano)
        {
            // The timestamp is read once so that the dispatched event uses a single moment for
            // this reply.
            DateTime fechaHora = CrmFechaPeru.Now();
            // TRIM defensivo: el picker del front manda codigos del combo.
            string plantillaForzada = CrmEmailRespuestaAviso.LeerTrim(ModoAgenteMailAutomatico.CodigoPlantillaRespuestaClave);
            // Each of the three branches below assigns these three values, so the dispatch call
            // receives a destination code, a fixed address and a "dejar mensaje a" value in every
            // case.
            string codigoDestino;
            string direccionFija;
            string dejarMensajeA;

            // The tool mail address is read before branching but is used only in the branch that
            // has no forced template.
            string emailHerrAutomatico = CrmServerSetting.Leer(db, ModoAgenteMailAutomatico.ClaveDireccionesDestinoEmailHerramienta);

            if (!string.IsNullOrWhiteSpace(plantillaForzada))
            {
                // Matching here ignores case, so a combo code in any casing selects the "dejar
                // mensaje a" path.
                if (string.Equals(plantillaForzada, ModoAgenteMailAutomatico.CodigoDejarMensajeA, StringComparison.OrdinalIgnoreCase))
                {
                    // The stored answer data for this ticket supplies both the fixed destination
                    // address and the faculty that fills dejarMensajeA.
                    var dato = await CrmEmailRespuestaAviso.ObtenerDatoRespuestaAsync(db, ModoAgenteMailAutomatico.CodigoDejarMensajeA, ticketNumero);
                    codigoDestino = ModoAgenteMailAutomatico.CodigoDejarMensajeA;
                    direccionFija = dato.Email;
                    dejarMensajeA = dato.Facultad;
                }
                else
                {
                    // Proceso: respuesta HTML con estilo y link.
                    texto = AppNotificacionService.ArmarTextoProceso(db, plantillaForzada, ticketNumero, cuentaContacto, agenteNumero, texto);
                    // Any other forced code is passed through as the event code, with no fixed
                    // address, so the notification resolves the recipient itself.
                    codigoDestino = plantillaForzada;
                    direccionFija = "";
                    dejarMensajeA = null;
                }
            }
            else
            {
                // Respuesta del agente de mail: mensaje HTML con el estilo estándar (plantilla en BD).
                texto = await CrmEmailRespuestaAviso.ArmarCuerpoAutomaticoAsync(db, ticketNumero);
                // With no forced template, the event goes to the tool mailbox code, using the
                // configured tool address and a "dejar mensaje a" value built from the mail code
                // and the tool mailbox.
                codigoDestino = ModoAgenteMailAutomatico.CodigoDestinoMailHerramienta;
                direccionFija = emailHerrAutomatico;
                dejarMensajeA = CrmEmailRespuestaAviso.ConBuzonDesde(ModoAgenteMailAutomatico.CodigoDestinoMail, CrmEmailRespuestaAviso.MailHerramientaBuzon);
            }

            // The returned result drives every later step, including whether a fallback mail is
            // queued and whether the text is stored locally.
            var resultado = await NotificacionEventoService.DispararPorCodigoAsync(db, true, codigoDestino,
                ticketNumero, cuentaContacto, agenteNumero, texto, ModoAgenteMailAutomatico.DefaultCanal,
                fechaHora, true, direccionFija, dejarMensajeA);

            // Timbre de esta corrida.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE TICKETS_MAIL_ID SET ULTIMA_EJECUCION = 'NOW' WHERE TICKET = {ticketNumero}");

            // The contact fallback runs only when a human agent answers, the event was not sent,
            // and the router check passes.
            if (comoAgenteHumano && !resultado.EventoEnviado && NotificacionEventoService.EsRouterCrm(db, decimal.Zero))
            {
                // Passing false here is part of the call contract. Only an address reported as
                // both valid and routable lets the fallback mail be queued.
                CrmContactoEmailResultado resultadoContacto = await CrmContactoEmail.ResolverAsync(db, cuentaContacto, false);
                if (resultadoContacto.EmailValidoYRoutable)
                {
                    string nombreEmpresa = await db.Cuentas.AsNoTracking()
                        .Where(c => c.Numint == ticketNumero)
                        .Select(c => c.Nombre)
                        .FirstOrDefaultAsync() ?? string.Empty;
                    // The subject is derived from the reply text as it stands after any template
                    // or automatic body was applied.
                    string asunto = ModoAgenteMailAutomatico.ConstruirAsunto(texto);

                    // This log line is written before the mail is queued. It records the fallback
                    // reason with needsMail=false, which matches the flag cleared just below.
                    Console.WriteLine($"[mail-crm-inyectado] NO_ENVIADO | relacion={ticketNumero} | mov_origen=nuevo | plantilla=AVISO_RESPUESTA_EMAIL | motivo=mail_no_enviado_usa_humano | cuenta={cuentaContacto} | agente={agenteNumero} | needsMail=false");

                    // The queued mail carries the CRM headers for this ticket, and the copy fields
                    // are built from the company name looked up above.
                    await NotificacionEventoService.EncolarEmailCaptionadoAsync(db, new EmailCaptionadoOptions
                    {
                        To = resultadoContacto.Email,
                        Subject = asunto,
                        Body = texto,
                        Headers = ModoAgenteMailAutomatico.ConstruirHeadersCrm(ticketNumero, null, false, true),
                        TicketNumero = ticketNumero,
                        IdHistorial = 996,
                        Tipo = EmailGestionTipo.RespuestaCrm,
                        Prioridad = "normal",
                        MailCopiasJson = ModoAgenteMailAutomatico.AwaitJsonCopias("email: \"" + nombreEmpresa + "\"", false),
                        MailCopiasString = ModoAgenteMailAutomatico.CopiasString("email: \"" + nombreEmpresa + "\"", false, ""),
                    }).ConfigureAwait(false);

                    // El mail quedó encolado: ya no hace falta que lo mande un humano.
                    resultado = resultado with { NeedsMail = false };
                }
                else
                {
                    // The log tells apart an invalid contact address from a contact with no
                    // address at all. In both cases nothing is queued and NeedsMail keeps its
                    // value.
                    string motivo = resultadoContacto.EmailInvalido ? "mail_invalido" : "sin_email_contacto";
                    Console.WriteLine($"[mail-crm-inyectado] NO_ENVIADO | relacion={ticketNumero} | mov_origen=nuevo | plantilla=AVISO_RESPUESTA_EMAIL | motivo={motivo} | cuenta={cuentaContacto} | agente={agenteNumero} | needsMail=false");
                }
            }

            // A human reply that no longer needs a manual mail is logged once more, with a reason
            // that depends on the router check.
            if (comoAgenteHumano && !resultado.NeedsMail)
            {
                // The router check is repeated here instead of reused, so its answer decides the
                // logged reason even when the fallback block did not run.
                string razonPendienteHumana = NotificacionEventoService.EsRouterCrm(db, decimal.Zero)
                    ? "difirio_al_humano_mail_no_enviado"
                    : "barandilla_off_envio_manual_inyectado";
                Console.WriteLine($"[mail-crm-inyectado] NO_ENVIADO | relacion={ticketNumero} | mov_origen=nuevo | plantilla=AVISO_RESPUESTA_EMAIL | motivo={razonPendienteHumana} | cuenta={cuentaContacto} | agente={agenteNumero} | needsMail=false");
            }

            // Sin media asociada: el texto se guarda en el storage del detalle creado.
            if (string.IsNullOrEmpty(resultado.NombreArchivoDetalle)
                && string.IsNullOrEmpty(resultado.MediaOficial)
                && string.IsNullOrEmpty(resultado.UrlMedia)
                && string.IsNullOrEmpty(resultado.RutaArchivo))
            {
                // Only replies whose result carries no detail file name, official media, media URL
                // or file path have their text stored. The text goes to the detail that the
                // notification created.
                _mediaStorage.GuardarMedia(alias, resultado.DetalleCreado, resultado.TipomediaNombre, texto, resultado.EstadoDetalle, null);
            }

            // The result can differ from what the dispatch returned, because the fallback path may
            // have set NeedsMail to false.
            return resultado;
        }


}
}
