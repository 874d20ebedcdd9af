/*
 * Builds a per-alias in-memory index of CRM data and caches it until it expires. The index holds
 * linked contacts, account names, a phone-to-account map, agent names and one open ticket per
 * account. A cached index is reused unless `forzar` is set or it has expired. If any query fails,
 * the error is logged, and the partly filled index is still cached and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.WhatsApp
{
    internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
    {
        private async Task<IndiceCrm> ObtenerIndiceAsync(string alias, bool forzar = false, CancellationToken ct = default)
        {
            // A cached index is reused only when the caller doesn't force a rebuild and its
            // `Vence` is still in the future.
            if (!forzar && _indices.TryGetValue(alias, out var existente) && DateTime.UtcNow < existente.Vence)
            {
                return existente;
            }

            // Expiry is set before any query runs, so it counts from the start of the rebuild, and
            // an index whose build failed also lives for `VigenciaIndice`.
            IndiceCrm indice = new IndiceCrm
            {
                Vence = DateTime.UtcNow.Add(VigenciaIndice)
            };

            try
            {
                using var db = _dbContextFactory.CreateDbContext(alias);

                // Keeps only contacts linked to some account other than themselves and other than
                // `EmpresaIndefinidaId`.
                var contactos = await db.Crm_Contactos.AsNoTracking()
                    .Where(c => c.Cuenta != c.Contacto && c.Cuenta != EmpresaIndefinidaId)
                    .Select(c => c.Contacto)
                    .Distinct()
                    .ToListAsync(ct);
                foreach (int contacto in contactos)
                {
                    indice.ContactosAgendados.Add(contacto);
                }

                var cuentas = await db.Cuentas.AsNoTracking()
                    .Where(c => c.Movil != null || c.Telefo != null)
                    .Select(c => new { c.Numint, c.Nombre, c.Movil, c.Telefo })
                    .ToListAsync(ct);
                foreach (var cuenta in cuentas)
                {
                    indice.NombresPorCuenta[cuenta.Numint] = cuenta.Nombre ?? string.Empty;
                    foreach (string tel in new string[] { cuenta.Movil, cuenta.Telefo })
                    {
                        string telefono = TelefonoWhatsApp.Canonizar(tel);
                        // Canonical numbers shorter than 8 characters are not indexed.
                        if (telefono.Length >= 8)
                        {
                            // Linked accounts overwrite an existing entry for the phone, while
                            // other accounts only fill an empty slot. If accounts 5 (unlinked) and
                            // 9 (linked) share a number, 9 ends up mapped whatever their order.
                            if (indice.ContactosAgendados.Contains(cuenta.Numint))
                            {
                                indice.CuentasPorTelefono[telefono] = (cuenta.Numint, cuenta.Nombre ?? string.Empty);
                                indice.TelefonosAgendados.Add(telefono);
                            }
                            else
                            {
                                indice.CuentasPorTelefono.TryAdd(telefono, (cuenta.Numint, cuenta.Nombre ?? string.Empty));
                            }
                        }
                    }
                }

                var estados = await db.Crm_Estados.AsNoTracking()
                    .Select(e => new { e.Numero, e.Nombre })
                    .ToListAsync(ct);
                Dictionary<int, string> nombresEstado = estados.ToDictionary(e => e.Numero, e => (e.Nombre ?? string.Empty).Trim());
                // Closed states are chosen by this alias's CRM config (number or name); relations in
                // those states are left out of the open tickets.
                List<int> cerrado = estados.Where(e => SabioAPI.Services.CRM.CrmServicioConfig.EsCierre(alias, e.Numero, e.Nombre))
                    .Select(e => e.Numero)
                    .ToHashSet()
                    .ToList();

                // Ascending `Numero` order matters: the loop that fills `TicketsAbiertos`
                // overwrites per account, so the highest-numbered open relation is kept.
                var relaciones = await db.Crm_Relaciones.AsNoTracking()
                    .Where(r => !cerrado.Contains(r.Estado))
                    .Select(r => new { r.Numero, r.Cuenta, r.Estado, r.Agente })
                    .OrderBy(r => r.Numero)
                    .ToListAsync(ct);

                // Falls back to 1111 when the setting is missing or not an integer.
                indice.AgenteCanalId = int.TryParse(_configuration["Settings:SabioIA:WhatsApp:AgenteIAId"], out int agenteIA) ? agenteIA : 1111;

                // Agent ids of zero or below are not looked up, and the agent query is skipped
                // entirely when none remain.
                List<int> agentesIds = relaciones.Select(r => r.Agente).Where(a => a > 0).Distinct().ToList();
                if (agentesIds.Count > 0)
                {
                    var agentes = await db.Crm_Agentes.AsNoTracking()
                        .Where(a => agentesIds.Contains(a.Numero))
                        .Select(a => new { a.Numero, a.Nombre })
                        .ToListAsync(ct);
                    foreach (var agente in agentes)
                    {
                        indice.NombresAgentes[agente.Numero] = agente.Nombre ?? string.Empty;
                    }
                }

                foreach (var relacion in relaciones)
                {
                    // A state number not found in `nombresEstado` yields an empty state name.
                    indice.TicketsAbiertos[relacion.Cuenta] = (relacion.Numero, nombresEstado.GetValueOrDefault(relacion.Estado, string.Empty), relacion.Agente);
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[CRM-Bandeja] No se pudo armar el índice del CRM para el alias {Alias}", alias);
            }

            // Replaces any earlier entry for the alias, even when the build above failed partway.
            _indices[alias] = indice;
            return indice;
        }
    }
}
