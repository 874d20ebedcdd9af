/*
 * Builds the WhatsApp inbox response for one company alias through a chain of checks. It rejects
 * aliases outside the CRM channel, then takes the Zernio client from a fresh DI scope and stops if
 * that client is disabled. Next it resolves the account and lets the health tracker's disconnect
 * notice override the state. Hydration runs before the response is completed, and is skipped
 * entirely when there is neither an account nor another network.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>Bandeja y respuesta de WhatsApp de UNA empresa.</summary>
    internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
    {
        /// <summary>
        /// The two early returns leave EstadoConexion as "deshabilitado". Otherwise it ends as
        /// "sin_cuenta", "conectado" or "desconectado".
        /// </summary>
        public async Task<BandejaRespuestaDTO> ObtenerAsync(string alias, bool forzarRefresco = false, CancellationToken ct = default, bool refrescarIndice = false)
        {
            BandejaRespuestaDTO respuesta = new();

            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias))
            {
                respuesta.EstadoConexion = "deshabilitado";
                respuesta.Error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.";
                return respuesta;
            }

            // The scope lives until the method returns, so the awaited hydration and completion
            // calls still run inside it.
            using var scope = _scopeFactory.CreateScope();
            var zernio = Zernio(scope.ServiceProvider);
            if (!zernio.Habilitado)
            {
                respuesta.EstadoConexion = "deshabilitado";
                respuesta.Error = "El canal de WhatsApp está deshabilitado en la configuración.";
                return respuesta;
            }

            var accountId = await zernio.ResolverCuentaAsync(ct);
            respuesta.EstadoConexion = string.IsNullOrWhiteSpace(accountId) ? "sin_cuenta" : "conectado";

            // Zernio avisa cuando se corta el enganche del número.
            if (!string.IsNullOrWhiteSpace(accountId)
                && _salud.DesconectadaDesdeUtc(alias) is DateTime desconectadaDesde)
            {
                respuesta.EstadoConexion = "desconectado";
                respuesta.Error =
                    $"Zernio avisó que el número de WhatsApp se desconectó el {desconectadaDesde.ToLocalTime():dd/MM HH:mm}. "
                    + "No entran ni salen mensajes hasta reconectarlo en el panel de Zernio.";
            }

            var canalCrm = CrmWhatsAppCanal.Canales?.Obtener(alias);
            // A null Canales or a missing channel yields false. A channel whose only network is
            // "threads" (any casing) also yields false.
            var hayCanalExtraCrm = canalCrm?.CuentasRedes.Any(r => !string.Equals(r.Key, "threads", StringComparison.OrdinalIgnoreCase)) == true;

            // Sin enganche con WhatsApp y sin otras redes (fuera de Threads): nada que pedirle a Zernio.
            if (string.IsNullOrWhiteSpace(accountId) && !hayCanalExtraCrm)
            {
                respuesta.Error = "WhatsApp todavía no está conectado en Zernio. Comprar el número no alcanza: hay que terminar la conexión con Meta (OTP) en el panel. El AccountId aparece solo cuando la cuenta ya está vinculada.";
                // Completes without refreshing, and AsegurarHidratadoAsync is never called on this
                // path.
                await CompletarRespuestaAsync(respuesta, alias, false, ct);
                return respuesta;
            }

            await AsegurarHidratadoAsync(zernio, forzarRefresco, ct);

            // Either flag refreshes here. For example, refrescarIndice true with forzarRefresco
            // false refreshes completion but not hydration.
            await CompletarRespuestaAsync(respuesta, alias, forzarRefresco || refrescarIndice, ct);
            return respuesta;
        }
    }
}
