/*
 * Sends a CRM ticket reply by mail and creates new accounts copied from a template account. The
 * mail path first checks an optional mail channel. If the contact's account has a conversation, it
 * finds the newest mail id already quoted on the ticket. It checks the channel again with that id
 * and then delivers the text, signed with the agent's name when it is sent as a human agent.
 * Account creation makes sure the template account and a contact type exist, picks a free number
 * and saves a copy of the template's fields.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        public async Task<CrmEnvioMensajeResultado?> EnviarMensajeMailAsync(
            SabioDbContext.SabioDbContext db, string alias, int ticketNumero, int cuentaContacto,
            int agenteNumero, bool comoAgenteHumano, string texto)
        {
            // The channel is optional. A null return means the reply does not go by mail, which
            // differs from NoEntregado, meaning delivery was tried and failed.
            ICrmMailCanal? canal = _serviceProvider.GetService<ICrmMailCanal>();
            string? citaId = null;
            // This first check passes no quoted id, so an unsuitable ticket returns before any
            // database query.
            if (canal == null || !canal.SeContestaPorMail(alias, ticketNumero, null))
            {
                return null;
            }

            // encadenamiento por referencias: si la cuenta tiene conversacion, se busca
            // el id de mail de la cita mas reciente que ya salio por este canal.
            // si no aparece ninguno, no se responde por mail.
            IBandejaWhatsAppService? bandeja = _serviceProvider.GetService<IBandejaWhatsAppService>();
            string? conversacion = bandeja?.ObtenerConversacionDeCuenta(alias, cuentaContacto);
            if (!string.IsNullOrWhiteSpace(conversacion))
            {
                // Only non-internal movements (Interno null or 0) recorded by the AI agent on this
                // ticket count. Their detail numbers are taken newest first and capped at 30.
                int agenteCanal = ObtenerAgenteIAId();
                List<int> movRelaciones = await db.Crm_Mov_Relaciones
                    .AsNoTracking()
                    .Where(m => m.Relacion == ticketNumero
                        && m.Agente == agenteCanal
                        && (m.Interno ?? 0) == 0)
                    .Join(
                        db.Crm_Det_Mov_Relaciones.AsNoTracking(),
                        m => m.Numero,
                        d => d.Movrelacion,
                        (m, d) => d.Numero)
                    .OrderByDescending(n => n)
                    .Take(30)
                    .ToListAsync();
                IDictionary<int, CrmWhatsAppSidecar> sidecars =
                    _mediaStorage.LeerCitasWhatsApp(alias, movRelaciones);
                // The list is already in descending order, so the first non-blank trimmed Wamid is
                // the most recent one. Ids with no sidecar entry are skipped.
                citaId = movRelaciones.Select(id => sidecars.TryGetValue(id, out CrmWhatsAppSidecar c)
                    ? c.Wamid?.Trim() : null)
                    .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                if (citaId == null)
                {
                    return null;
                }
            }

            // citaId stays null when the account has no conversation, so the channel decides
            // without a quoted id.
            if (!canal.SeContestaPorMail(alias, ticketNumero, citaId))
            {
                return null;
            }

            // si el responsable del thread es un agente humano, la respuesta
            // por mail sale firmada con el.
            string? agenteNombre = null;
            if (comoAgenteHumano)
            {
                // If the agent number is not found, agenteNombre stays null and is passed on as
                // null.
                agenteNombre = await db.Crm_Agentes
                    .AsNoTracking()
                    .Where(a => a.Numero == agenteNumero)
                    .Select(a => a.Nombre)
                    .FirstOrDefaultAsync();
            }

            (bool entregado, string? error) = await canal.ResponderAsync(alias, ticketNumero, texto.Trim(), agenteNombre?.Trim());
            // On failure the error is logged as a warning and also returned inside the result.
            if (!entregado)
            {
                MyLogger.logger.Warning(
                    "CRM: el mensaje del ticket #{Ticket} se guardó pero el mail no salió: {Error}",
                    ticketNumero, error);
                return CrmEnvioMensajeResultado.NoEntregado(error);
            }

            return CrmEnvioMensajeResultado.Ok;
        }

        private static async Task<int> EnsureCuentaTemplateNumeroAsync(SabioDbContext.SabioDbContext db, string nombre)
        {
            // The name is sanitized and then cut to TopeBusqueda. A name that is blank after this
            // is rejected.
            string nombreNormalizado = SanitizarTextoFirebird(nombre.Trim());
            nombreNormalizado = Recortar(nombreNormalizado, TopeBusqueda);

            if (string.IsNullOrWhiteSpace(nombreNormalizado))
            {
                throw new InvalidOperationException("Indicá el nombre de la cuenta a crear.");
            }

            CuentasModel? cuentaTemplate = await db.Cuentas
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Numint == EmpresaIndefinidaId);

            // The template account may not exist yet, so the fallback account is created and the
            // lookup is run again.
            if (cuentaTemplate == null)
            {
                await AsegurarCuentaFallbackAsync(db);
                cuentaTemplate = await db.Cuentas
                    .AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Numint == EmpresaIndefinidaId);
            }

            if (cuentaTemplate == null)
            {
                throw new InvalidOperationException("No se pudo crear la cuenta template 9999.");
            }

            short tipoVigente = await AsegurarTipoContactoExisteAsync(db);
            short tipoCuenta = cuentaTemplate.Tipo;

            // A template type of 0, or one equal to the contact type, is replaced with the type
            // named "Clientes" or "Cliente" (any case, trimmed). If neither exists, type 1 is
            // used.
            if (cuentaTemplate.Tipo == 0 || cuentaTemplate.Tipo == tipoVigente)
            {
                var tipos = await db.Tipocuenta
                    .AsNoTracking()
                    .Select(t => new { t.Numero, t.Nombre })
                    .ToListAsync();

                var tipoCliente = tipos.FirstOrDefault(t =>
                    string.Equals((t.Nombre ?? "").Trim(), "Clientes", StringComparison.OrdinalIgnoreCase)
                    || string.Equals((t.Nombre ?? "").Trim(), "Cliente", StringComparison.OrdinalIgnoreCase));

                tipoCuenta = tipoCliente?.Numero ?? (short)1;
            }

            // An empty table gives 0, so the new number is 10000. With a max of 9999 it is also
            // 10000, and with a max of 12000 it is 12001.
            int maxActual = await db.Cuentas.MaxAsync(c => (int?)c.Numint) ?? 0;
            int nuevoNumero = Math.Max(maxActual + 1, 10000);

            // Numint and Numero get the same value. Every other field except Tipo and Nombre comes
            // from the template.
            db.Cuentas.Add(new CuentasModel
            {
                Numint = nuevoNumero,
                Tipo = tipoCuenta,
                Numero = nuevoNumero,
                Nombre = nombreNormalizado,

                Cuenta = cuentaTemplate.Cuenta,
                Locali = cuentaTemplate.Locali,
                Zona = cuentaTemplate.Zona,
                Activi = cuentaTemplate.Activi,
                Identi = cuentaTemplate.Identi,
                Regiva = cuentaTemplate.Regiva,
                Regibr = cuentaTemplate.Regibr,
                Reggan = cuentaTemplate.Reggan,
                Congan = cuentaTemplate.Congan,
                Vended = cuentaTemplate.Vended,
                Catego = cuentaTemplate.Catego,
                Aliibr = cuentaTemplate.Aliibr,
                Moneda = cuentaTemplate.Moneda,
                Permiso = cuentaTemplate.Permiso
            });

            // The new row is written here, and its number is what callers receive.
            await db.SaveChangesAsync();
            return nuevoNumero;
        }
    }
}
