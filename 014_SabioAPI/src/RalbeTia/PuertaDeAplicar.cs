using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.RalbeTia
{
    /// <summary>
    /// La puerta para aplicar tarjetas: un cerrojo por oficio, base y usuario para que dos
    /// aplicaciones no se pisen, y la comprobación de que el plan no tenga decisiones sin responder.
    /// </summary>
    internal static class PuertaDeAplicar
    {
        /// <summary>
        /// One semaphore per key, kept for the life of the process; keys match ignoring case, so
        /// "Ana" and "ana" share a lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Cerrojos = new(StringComparer.OrdinalIgnoreCase);

        internal const string MensajeDecisiones = "El plan tiene decisiones sin responder. Contestalas en la tarjeta antes de grabar.";

        /// <summary>Toma el cerrojo de oficio, base y usuario; se suelta al descartar lo devuelto.
        /// Espera sin límite, salvo que se cancele.</summary>
        internal static async Task<IDisposable> EntrarAsync(string oficio, string aliasDatos, string usuario, CancellationToken ct)
        {
            // The key joins trade, data alias and user with ':'; each semaphore lets a single
            // holder in at a time.
            SemaphoreSlim cerrojo = Cerrojos.GetOrAdd($"{oficio}:{aliasDatos}:{usuario}", _ => new SemaphoreSlim(1, 1));
            // Cancellation throws before the lock is held, so no Salida is returned and nothing
            // needs releasing.
            await cerrojo.WaitAsync(ct).ConfigureAwait(false);
            return new Salida(cerrojo);
        }

        /// <summary>
        /// Si algún plan con esta tarjeta tiene una decisión sin responder: una que no nombra
        /// ningún renglón, o una que nombra un renglón todavía pendiente de la tarjeta.
        /// </summary>
        internal static bool TieneDecisionesSinResponder(PlanIAStore planes, string aliasClaims, string usuario, string propuestaId)
        {
            if (string.IsNullOrWhiteSpace(propuestaId)) return false;
            // Only plans with at least one decision are checked; none means nothing is unanswered.
            List<PlanIARegistro> conTarjeta = planes.ConTarjeta(aliasClaims, usuario, propuestaId).Where(r => r.Plan?.Decisiones is { Count: > 0 }).ToList();
            if (conTarjeta.Count == 0) return false;

            // Los pendientes se buscan una sola vez por base
            Dictionary<string, List<PlanIARenglon>> pendientesPorPlan = new(StringComparer.OrdinalIgnoreCase);
            foreach (PlanIARegistro r in conTarjeta)
            {
                // The cache is keyed by data alias, ignoring case, so plans sharing a base query
                // pending rows once.
                if (!pendientesPorPlan.TryGetValue(r.AliasDatos, out List<PlanIARenglon>? pendientes))
                    pendientesPorPlan[r.AliasDatos] = pendientes = planes.PendientesDeLaTarjeta(r.AliasDatos, usuario, propuestaId);

                // A decision with no `Sobre` always counts as unanswered; otherwise only if it
                // names a row still pending.
                if (r.Plan!.Decisiones.Any(d => string.IsNullOrWhiteSpace(d.Sobre) || PlanIAComposer.NombraRenglon(pendientes, d.Sobre)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Lo que se está por aplicar: los destinos y los títulos de los renglones PENDIENTES de la tarjeta.
        /// </summary>
        internal static List<string> LoPropuesto(PlanIAComposer composer, string aliasDatos, string usuario, string tarjeta)
            => composer.Renglones(aliasDatos, usuario)
                .Where(r => !r.Hecho && string.Equals(r.Tarjeta, tarjeta, StringComparison.Ordinal))
                .SelectMany(r => new[] { r.Destino, r.Titulo })
                .ToList();

        private sealed class Salida(SemaphoreSlim cerrojo) : IDisposable
        {
            private int _soltado;

            public void Dispose()
            {
                // Exchange makes repeated Dispose calls release only once, so a second call cannot
                // free a lock held by another caller.
                if (Interlocked.Exchange(ref _soltado, 1) == 0) cerrojo.Release();
            }
        }
    }
}
