/*
 * Decides who attends a CRM ticket (a human agent, the channel/unassigned slot or an AI agent),
 * changes a ticket's state and priority, and finds or creates contact accounts by mail. Each
 * public method opens its own database context for the given alias from the factory. Every change
 * to a ticket's agent is saved first and then pushed to the inbox through AvisarBandejaCuenta. A
 * state change checks the closing and reopening rules, writes the state and a movement row in one
 * transaction under a per-alias lock, and then runs side effects such as templates, reminders,
 * chat silencing, surveys and conversions.
 */
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.CRM.AgentesIA;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        /// <summary>
        /// Makes agenteNumero the ticket's owner. It throws with the blocking message when another
        /// human holds the ticket, does nothing when the caller already owns it, and otherwise
        /// saves the new owner and notifies the inbox. "AgenteTomaTicket" templates fire only when
        /// the new owner is a real agent.
        /// </summary>
        private async Task AsegurarAtencionAsync(SabioDbContext.SabioDbContext db, int ticketNumero, int agenteActual,
            int agenteNumero, string? alias)
        {
            // The check runs before any write, so a blocked take leaves the ticket unchanged.
            var bloqueo = await MensajeSiAtendidoPorOtroAsync(db, agenteActual, agenteNumero, alias);
            if (bloqueo is not null)
                throw new InvalidOperationException(bloqueo);
            if (agenteActual == agenteNumero)
                return;

            // FirstAsync throws if the ticket row does not exist.
            var cabecera = await db.Crm_Relaciones.FirstAsync(r => r.Numero == ticketNumero);
            cabecera.Agente = agenteNumero;
            await db.SaveChangesAsync();
            AvisarBandejaCuenta(alias, cabecera.Cuenta, ticketNumero);

            if (!EsAgenteCanal(agenteNumero))
                await DispararPlantillasAsync(alias, "AgenteTomaTicket", ticketNumero, agenteNumero);
        }

        /// <summary>
        /// Returns null when the request may proceed: same agent, or the ticket is held by the
        /// channel or an AI agent. Otherwise it returns a message naming the holder, for example
        /// agent 7 with a blank name yields "otro agente".
        /// </summary>
        private async Task<string?> MensajeSiAtendidoPorOtroAsync(SabioDbContext.SabioDbContext db, int agenteActual,
            int agenteQueQuiere, string? alias)
        {
            if (agenteActual == agenteQueQuiere || EsAgenteCanal(agenteActual) || EsAgenteDeIA(alias, agenteActual))
                return null;

            var nombre = (await db.Crm_Agentes.AsNoTracking()
                .Where(a => a.Numero == agenteActual).Select(a => a.Nombre).FirstOrDefaultAsync())?.Trim();
            var quien = string.IsNullOrWhiteSpace(nombre) ? "otro agente" : nombre;
            return $"Este ticket lo está atendiendo {quien}. Asignátelo para responder.";
        }

        /// <summary>
        /// Numbers at or below zero mean no owner, and the general AI id also counts as the
        /// channel.
        /// </summary>
        private bool EsAgenteCanal(int agenteNumero)
            => agenteNumero <= 0 || agenteNumero == ObtenerAgenteIAId();

        /// <summary>
        /// Is false when no AI configuration service is registered.
        /// </summary>
        private bool EsAgenteDeIA(string? alias, int agenteNumero)
            => _serviceProvider.GetService<ICrmAgentesIAConfig>()?.EsAgenteIA(alias, agenteNumero) ?? false;

        /// <summary>
        /// Lets an AI agent claim a ticket. It returns true if that agent already owns it. It
        /// returns false if the ticket is missing, is held by a human, or any human has already
        /// answered.
        /// </summary>
        public async Task<bool> TomarComoAgenteIAAsync(string? alias, int ticketNumero, int agenteCrm)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);
            var relacion = await db.Crm_Relaciones.FirstOrDefaultAsync(r => r.Numero == ticketNumero);
            if (relacion is null)
                return false;
            if (relacion.Agente == agenteCrm)
                return true;
            if (!EsAgenteCanal(relacion.Agente))
                return false;

            // Ids that do not count as human: the general AI id, the requesting agent and every
            // configured AI agent.
            var agentesConocidos = new HashSet<int> { ObtenerAgenteIAId(), agenteCrm };
            var configIA = _serviceProvider.GetService<ICrmAgentesIAConfig>();
            foreach (var id in configIA?.Leer(alias).Agentes.Select(a => a.AgenteCrm) ?? Array.Empty<int>())
                agentesConocidos.Add(id);
            // A concrete list lets the provider translate Contains into an IN clause.
            var ids = agentesConocidos.ToList();

            // A non-internal movement (Interno null or 0) by an agent outside the known set means
            // a human already replied. For example, a reply by agent 12 with no AI agents
            // configured blocks the claim.
            var yaAtendidoPorHumano = await db.Crm_Mov_Relaciones.AsNoTracking()
                .AnyAsync(m => m.Relacion == ticketNumero && (m.Interno == null || m.Interno == 0)
                    && !ids.Contains(m.Agente));
            if (yaAtendidoPorHumano)
                return false;

            relacion.Agente = agenteCrm;
            await db.SaveChangesAsync();
            AvisarBandejaCuenta(alias, relacion.Cuenta, ticketNumero);
            return true;
        }

        /// <summary>
        /// Releases the ticket only if agenteCrm still holds it. The ticket goes back to the
        /// general AI id.
        /// </summary>
        public async Task SoltarAgenteIAAsync(string? alias, int ticketNumero, int agenteCrm)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);
            var relacion = await db.Crm_Relaciones.FirstOrDefaultAsync(r => r.Numero == ticketNumero);
            if (relacion is null || relacion.Agente != agenteCrm)
                return;

            relacion.Agente = ObtenerAgenteIAId();
            // Caps the priority at 2: a null, 3 or 4 becomes 2, while 1 stays.
            if (relacion.Prioridad is null or > 2)
                relacion.Prioridad = 2;
            await db.SaveChangesAsync();
            AvisarBandejaCuenta(alias, relacion.Cuenta, ticketNumero);
        }

        /// <summary>
        /// Picks the opening trigger by business hours and sends only suggested templates. Errors
        /// are logged and not rethrown, so the caller never sees a failed greeting.
        /// </summary>
        private async Task DispararAperturaDeChatAsync(string? alias, int ticketNumero, int agenteNumero)
        {
            try
            {
                var plantillas = _serviceProvider.GetService<ICrmPlantillasService>();
                if (plantillas is null)
                    return;
                var config = await plantillas.ObtenerConfigAsync(alias);
                var disparador = plantillas.EstaFueraDeHorario(config, DateTime.Now)
                    ? "FueraDeHorario"
                    : "MensajeEntranteSinTicket";
                await DispararPlantillasAsync(alias, disparador, ticketNumero, agenteNumero, soloSugeridas: true);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CRM: falló el saludo de apertura del ticket {Ticket}", ticketNumero);
            }
        }

        /// <summary>
        /// Both notifications are optional: a missing inbox service is skipped, and AvisarTicket
        /// filters out a blank alias.
        /// </summary>
        private void AvisarBandejaCuenta(string? alias, int cuentaId, int ticketNumero)
        {
            _serviceProvider.GetService<IBandejaWhatsAppService>()?.AvisarCambioDeCuenta(alias, cuentaId);
            AvisarTicket(alias, ticketNumero);
        }

        /// <summary>
        /// Returns the account number of the contact-type account whose mail matches
        /// case-insensitively, creating one if none exists.
        /// </summary>
        public async Task<int> BuscarOCrearCuentaContactoPorMailAsync(string? alias, string mail,
            string? nombreContacto)
        {
            var direccion = mail.Trim().ToLowerInvariant();
            using var db = _dbContextFactory.CreateDbContext(alias);

            var tipoContacto = await AsegurarTipoContactoExisteAsync(db);
            var existente = await db.Cuentas.AsNoTracking()
                .Where(c => c.Tipo == tipoContacto && c.Mail != null && c.Mail.ToLower() == direccion)
                .Select(c => c.Numint).FirstOrDefaultAsync();
            // FirstOrDefaultAsync over an int gives 0 when nothing matches, so 0 means "not
            // found".
            if (existente != 0)
                return existente;

            // The contact name falls back to the address. The mail is stored only if it fits in
            // 250 characters; a longer one leaves the new account without mail.
            var nueva = await CrearCuentaPersonaContactoAsync(db, null, nombreContacto ?? direccion, tipoContacto, true);
            var cuenta = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == nueva);
            if (cuenta is not null && direccion.Length <= 250)
            {
                cuenta.Mail = direccion;
                await db.SaveChangesAsync();
            }
            return nueva;
        }

        /// <summary>
        /// Closes the ticket's pending reminders. It saves and notifies the agenda only when some
        /// user was affected. Failures are logged as warnings and not thrown.
        /// </summary>
        private async Task RetomarPospuestoAsync(string? alias, int ticketNumero)
        {
            try
            {
                using var db = _dbContextFactory.CreateDbContext(alias);
                var usuarios = await CrmPospuestos.CerrarDelTicketAsync(db, ticketNumero);
                if (usuarios.Count > 0)
                {
                    await db.SaveChangesAsync();
                    AgendaService.AvisarCambioExterno(alias, usuarios);
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "CRM: no se pudo cancelar el recordatorio del ticket #{Ticket}", ticketNumero);
            }
        }

        private void AvisarTicket(string? alias, int ticketNumero)
        {
            // Skips the notification for a blank alias or a non-positive ticket number.
            if (string.IsNullOrWhiteSpace(alias) || ticketNumero <= 0)
                return;
            _serviceProvider.GetService<IBandejaWhatsAppService>()?.AvisarCambioDeTicket(alias, ticketNumero);
        }

        /// <summary>
        /// Uses the alias of the current request's user and throws when there is none.
        /// </summary>
        public async Task CambiarEstadoTicketAsync(int ticketNumero, int nuevoEstado, string? motivo = null)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            using var db = _dbContextFactory.CreateDbContext(alias);

            var relacion = await db.Crm_Relaciones.FirstOrDefaultAsync(r => r.Numero == ticketNumero)
                           ?? throw new InvalidOperationException($"Ticket #{ticketNumero} no encontrado");
            var agenteNumero = await ResolverAgenteActualAsync(db);
            var contactoInfo = await ResolverContactoAsync(db, relacion.Cuenta);
            var config = _serviceProvider.GetService<ICrmServicioConfig>()?.Leer(alias) ?? new CrmServicioConfigDTO();

            // Both the old and the new state are classified, so transitions in either direction
            // can be detected.
            var estabaCerrado = await EsEstadoCierreAsync(db, relacion.Estado, alias);
            var quedaCerrado = await EsEstadoCierreAsync(db, nuevoEstado, alias);

            // Guards only a fresh close when the config requires it, the caller is not the owner
            // and the owner is a real agent. The supervisor lookup runs last, only when every
            // other condition holds.
            if (quedaCerrado && !estabaCerrado
                             && config.SoloDuenoCierra
                             && relacion.Agente != agenteNumero
                             && !EsAgenteCanal(relacion.Agente)
                             && !await EsSupervisorAsync(alias))
                throw new InvalidOperationException("Sólo el dueño del ticket o un supervisor lo puede cerrar.");

            var motivoReapertura = motivo?.Trim();
            // With ReabrirConMotivo on, reopening needs a non-blank reason.
            if (estabaCerrado && !quedaCerrado && config.ReabrirConMotivo
                                               && string.IsNullOrWhiteSpace(motivoReapertura))
                throw new InvalidOperationException("Para reabrir un ticket cerrado contá por qué.");

            // The whole transaction runs inside the execution strategy so a retry repeats it
            // entirely. The per-alias lock serializes movement numbering, which is computed as max
            // + 1.
            var strategy = db.Database.CreateExecutionStrategy();
            using (await CrmNumeracionCandado.TomarAsync(alias))
            {
                await strategy.ExecuteAsync(async () =>
                {
                    await using var transaction = await db.Database.BeginTransactionAsync();
                    try
                    {
                        // The state is saved before the movement inside the same transaction, so a
                        // rollback undoes both.
                        relacion.Estado = nuevoEstado;
                        await db.SaveChangesAsync();

                        // Example: a highest number of 41 gives 42, while an empty table gives
                        // null + 1 = null, so the result falls back to 1.
                        var nextMov = (await db.Crm_Mov_Relaciones.MaxAsync(m => (int?)m.Numero)) + 1 ?? 1;
                        db.Crm_Mov_Relaciones.Add(new Crm_Mov_RelacionesModel
                        {
                            Numero = nextMov,
                            Relacion = ticketNumero,
                            Fechahora = DateTime.Now,
                            Estado = nuevoEstado,
                            Cuenta = contactoInfo.Cuenta,
                            Contacto = contactoInfo.Contacto,
                            Agente = agenteNumero,
                            Origen = nextMov
                        });
                        await db.SaveChangesAsync();
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                });
            }

            // The reopening reason is posted to the ticket as an automatic message.
            if (estabaCerrado && !quedaCerrado && !string.IsNullOrWhiteSpace(motivoReapertura))
                await EnviarMensajeAutomaticoAsync(alias, ticketNumero, "Reabierto: " + motivoReapertura, true);

            await DispararPlantillasAsync(alias, "CambioEstado", ticketNumero, agenteNumero);

            // Reminders and chat silencing run on every save into a closing state, even closed to
            // closed. A silencing failure is only logged.
            if (quedaCerrado)
            {
                await RetomarPospuestoAsync(alias, ticketNumero);

                try
                {
                    var bandeja = _serviceProvider.GetService<IBandejaWhatsAppService>();
                    if (bandeja is not null)
                        await bandeja.SilenciarPorCierreTicketAsync(alias, relacion.Cuenta);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "CRM: ticket #{Ticket} cerrado pero no se pudo silenciar el chat", ticketNumero);
                }

                // AlCerrar fires only on an actual open-to-closed transition.
                if (!estabaCerrado)
                    _serviceProvider.GetService<ICrmCierre>()?.AlCerrar(alias, ticketNumero);
            }
            else if (estabaCerrado)
            {
                // Reopening a closed ticket discards its pending survey.
                _serviceProvider.GetService<ICrmCierre>()?.DescartarEncuesta(alias, ticketNumero);
            }

            _serviceProvider.GetService<ICrmMetaConversiones>()?.AlCambiarEtapa(alias, ticketNumero);
            AvisarTicket(alias, ticketNumero);
        }

        public async Task CambiarPrioridadAsync(int ticketNumero, int? prioridad)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            // Accepts 1 to 4, where 1 is urgent; null passes and clears the priority.
            if (prioridad is < 1 or > 4)
                throw new InvalidOperationException("La prioridad va de 1 (urgente) a 4 (baja).");

            using var db = _dbContextFactory.CreateDbContext(alias);

            var relacion = await db.Crm_Relaciones.FirstOrDefaultAsync(r => r.Numero == ticketNumero)
                           ?? throw new InvalidOperationException($"Ticket #{ticketNumero} no encontrado");

            await ResolverAgenteActualAsync(db);

            relacion.Prioridad = prioridad is null ? null : (short?)prioridad.Value;
            await db.SaveChangesAsync();
            AvisarTicket(alias, ticketNumero);
        }

        /// <summary>
        /// The cast to int? makes a missing ticket return null instead of 0.
        /// </summary>
        public async Task<int?> ObtenerCuentaDelTicketAsync(string? alias, int ticketNumero)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);
            return await db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Numero == ticketNumero)
                .Select(r => (int?)r.Cuenta)
                .FirstOrDefaultAsync();
        }
        /// <summary>
        /// Is false when no system configuration service is registered.
        /// </summary>
        private async Task<bool> EsSupervisorAsync(string? alias)
        {
            var sistemaConfig = _serviceProvider.GetService<ISistemaConfigService>();
            return sistemaConfig is not null && await sistemaConfig.EsUsuarioSupervisorAsync(alias);
        }

        /// <summary>
        /// Whether a state closes a ticket is decided from its number and name by
        /// CrmServicioConfig. The alias falls back to the request user's alias.
        /// </summary>
        private async Task<bool> EsEstadoCierreAsync(SabioDbContext.SabioDbContext db, int estadoNumero,
            string? alias = null)
        {
            var estadoNombre = await db.Crm_Estados.AsNoTracking()
                .Where(e => e.Numero == estadoNumero).Select(e => e.Nombre).FirstOrDefaultAsync();
            return CrmServicioConfig.EsCierre(alias ?? _httpContextAccessor.HttpContext?.User.GetAlias(),
                estadoNumero, estadoNombre);
        }

        /// <summary>
        /// Is false for a blank alias, a non-positive or missing ticket, a state at or below zero,
        /// or a closing state.
        /// </summary>
        public async Task<bool> TieneTicketAbiertoAsync(string? alias, int ticketNumero)
        {
            if (string.IsNullOrWhiteSpace(alias) || ticketNumero <= 0)
                return false;
            using var db = _dbContextFactory.CreateDbContext(alias);
            var estado = await db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Numero == ticketNumero).Select(r => (int?)r.Estado).FirstOrDefaultAsync();
            if (estado is null or <= 0)
                return false;
            return !await EsEstadoCierreAsync(db, estado.Value, alias);
        }
    }
}
