using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.Agenda.Mail;
using SabioAPI.Services.Despliegue;
using System.Collections.Concurrent;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.Services.Agenda
{
    /// <summary>
    ///     Un empleado por empresa, cuyo trabajo no pasa de tres cosas:
    ///       1. los recordatorios de las citas vencidas;
    ///       2. revisar las automatizaciones;
    ///       3. revisar el mail de la empresa.
    /// </summary>
    /// <remarks>
    ///     Cada empresa tiene su cola: una empresa lenta no detiene a las
    ///     demás. De cada cola trabaja una sola revisión por vez
    ///     (mientras revisa una, la siguiente vuelta la saltea), y a lo sumo
    ///     <see cref="EmpresasALaVez" /> empresas se revisan al mismo tiempo.
    /// </remarks>
    public sealed class AgendaWorker : BackgroundService
    {
        public AgendaWorker(
            IServiceScopeFactory scopeFactory,
            IConfiguracionEmpresasService empresas,
            IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _empresas     = empresas;
            _configuration = configuration;
        }

        //   Espera entre vueltas.
        private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);

        //   Espera del primer vistazo, con el backend todavía levantándose.
        private static readonly TimeSpan Demora = TimeSpan.FromSeconds(20);

        //   Ninguna revisión se aplaza más que esto, aunque la empresa lo pida.
        private static readonly TimeSpan RevisionMaxima = TimeSpan.FromMinutes(5);

        //   Si una empresa explota, se la reintenta más tarde: sin esto, una
        //   empresa rota (connection string mal, etc.) se reintentaría en cada
        //   vuelta.
        private static readonly TimeSpan EsperaTrasError = TimeSpan.FromMinutes(15);

        //   Cuándo es la próxima revisión de cada empresa: los vistazos se hacen
        //   cuando vencen.
        private static readonly ConcurrentDictionary<string, DateTime> ProximaRecordatorios = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These are static so that the static Despertar methods can reach them. They are shared by
        /// every instance of the worker.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> ProximaAutomatizaciones = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, DateTime> ProximaMail = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        //   Cada cuánto se revisa el mail de cada empresa.
        private static readonly TimeSpan CadaMail = TimeSpan.FromMinutes(30);

        //   Cuándo se revisó por última vez el mail de cada empresa.
        private static readonly ConcurrentDictionary<string, DateTime> UltimoMail = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private readonly IServiceScopeFactory      _scopeFactory;
        private          IConfiguracionEmpresasService _empresas;

        // Para mirar el interruptor de los envíos programados.
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Each VueltaAsync creates its own semaphore, so this limit applies per kind of revision.
        /// With the three loops running, up to 12 revisions can run at once in total.
        /// </summary>
        private const int EmpresasALaVez = 4;

        /// <summary>
        /// This counter only grows. Each wake-up turns it into a distinct tick above
        /// DateTime.MinValue.
        /// </summary>
        private static long _despertares;

        /// <summary>
        ///     Lo llama un cambio de datos del sistema (un recordatorio, un
        ///     mensaje...): avisa al worker para que vaya a ver ya.
        /// </summary>
        public static void Despertar(string alias)
        {
            //   Lo obliga a revisar en la próxima vuelta.
            ProximaRecordatorios[alias] = Pasado();

            //   En Web el aviso viaja por el buzón y lo levanta el proceso
            //   que sí corre las revisiones (Procesos).
            if (RolDelProceso.Actual.Rol == RolApi.Web)
            {
                // The local next time is still set, but only the Procesos process runs the
                // revisions, so the notice is also forwarded through the mailbox.
                BuzonEntreContenedores.Avisar(RolApi.Procesos, "agenda", alias);
            }
        }

        /// <summary>
        ///     Despertar del módulo de automatizaciones: revisa las de la empresa
        ///     sin esperar al vencimiento de su próxima revisión.
        /// </summary>
        public static void DespertarAutomatizaciones(string alias)
        {
            // This works the same as Despertar, but for the automations dictionary.
            ProximaAutomatizaciones[alias] = Pasado();

            if (RolDelProceso.Actual.Rol == RolApi.Web)
            {
                BuzonEntreContenedores.Avisar(RolApi.Procesos, "automatizaciones", alias);
            }
        }

        // DateTime.MinValue + un tick de más: siempre es "ya vencida", y cada
        // despertar da un valor distinto.
        private static DateTime Pasado() => DateTime.MinValue.AddTicks(Interlocked.Increment(ref _despertares));

        //   Cada cosa tiene su vuelta; ExecuteAsync solo es el disparador.
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Cancellation during the startup delay ends the worker quietly without starting
                // any loop.
                await Task.Delay(Demora, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Processes that do not run Procesos only keep the automation listeners up to date,
            // and they return here without reminders or mail.
            if (!RolDelProceso.Actual.Corre(DondeCorre.Procesos))
            {
                //   Fuera de Procesos solo se mantienen al día las escuchas de
                //   las automatizaciones.
                if (_configuration.GetValue<bool>("Settings:EnviosProgramados:Enabled", true))
                {
                    await VueltaAsync(ProximaAutomatizaciones, ActualizarEscuchasAsync, stoppingToken);
                }

                return;
            }

            List<Task> corridas = new List<Task>();

            corridas.Add(VueltaAsync(ProximaRecordatorios, RevisarRecordatoriosAsync, stoppingToken));

            //   Los envíos programados, prendidos por default.
            if (_configuration.GetValue<bool>("Settings:EnviosProgramados:Enabled", true))
            {
                corridas.Add(VueltaAsync(ProximaAutomatizaciones, RevisarAutomatizacionesAsync, stoppingToken));
            }
            else
            {
                MyLogger.logger.Warning(
                    "Agenda · los envíos programados están apagados (Settings:EnviosProgramados:Enabled = false)");
            }

            corridas.Add(VueltaAsync(ProximaMail, RevisarMailAsync, stoppingToken));

            // The worker only finishes when every loop it started has finished.
            await Task.WhenAll(corridas);
        }

        #region Bucle

        /// <summary>
        ///     Una vuelta: mientras corre el backend, en cada <see cref="Tick" /> mira
        ///     qué empresas tienen vencida su revisión en <paramref name="proxima" />
        ///     y las revisa, a lo sumo <see cref="EmpresasALaVez" /> a la vez.
        /// </summary>
        /// <param name="revisar">El vistazo propio de esa cosa: devuelve cuándo necesita la próxima revisión (null = cada cinco minutos).</param>
        private async Task VueltaAsync(
            ConcurrentDictionary<string, DateTime> proxima,
            Func<IServiceProvider, string, DateTime, CancellationToken, Task<DateTime?>> revisar,
            CancellationToken ct)
        {
            using SemaphoreSlim cupo = new SemaphoreSlim(EmpresasALaVez);

            //   Revisión en curso de cada empresa. Una empresa creada después
            //   entra sola en la próxima vuelta.
            Dictionary<string, Task> enCurso = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

            while (!ct.IsCancellationRequested)
            {
                // The company list is read again on every tick, so new companies are picked up
                // without a restart.
                foreach (string alias in _empresas.ListarAliasesLogin())
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    if (enCurso.TryGetValue(alias, out Task corriendo) && !corriendo.IsCompleted)
                    {
                        continue; // todavía sigue la revisión anterior: se saltea
                    }

                    if (proxima.TryGetValue(alias, out DateTime t) && t > DateTime.UtcNow)
                    {
                        continue;
                    }

                    // Only one task is kept per company, and it is replaced only after the
                    // previous one has completed. Entries for companies that disappear from the
                    // list stay in the dictionary.
                    enCurso[alias] = ConCupoAsync(cupo, () => RevisarEmpresaAsync(proxima, revisar, alias, ct), ct);
                }

                try
                {
                    await Task.Delay(Tick, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // On shutdown, this waits for the revisions already started before the loop ends.
            await Task.WhenAll(enCurso.Values);
        }

        /// <summary>
        ///     Corre la revisión cuando hay cupo en el semáforo.
        /// </summary>
        private static async Task ConCupoAsync(
            SemaphoreSlim cupo,
            Func<Task> revision,
            CancellationToken ct)
        {
            try
            {
                // If cancellation arrives while waiting for a slot, the slot was never taken, so
                // the method returns without calling Release.
                await cupo.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                await revision();
            }
            finally
            {
                // The slot is released even when the revision throws, so a failing company cannot
                // shrink the pool.
                cupo.Release();
            }
        }

        #endregion

        #region Vistazos de una empresa

        /// <summary>
        ///     Manda los recordatorios de la empresa que ya les toca.
        /// </summary>
        /// <returns> Cuándo le conviene la próxima revisión.
        /// </returns>
        private static Task<DateTime?> RevisarRecordatoriosAsync(IServiceProvider sp, string alias, DateTime ahora, CancellationToken ct)
        {
            if (!AgendaService.Habilitada(sp.GetRequiredService<IConfiguration>(), alias))
            {
                // When the agenda is disabled, returning null means the company is looked at again
                // after RevisionMaxima.
                return Task.FromResult<DateTime?>(null);
            }

            return sp.GetRequiredService<IAgendaService>().RevisarAsync(alias, ahora, ct);
        }

        private static Task<DateTime?> RevisarAutomatizacionesAsync(IServiceProvider sp, string alias, DateTime ahora, CancellationToken ct)
        {
            return sp.GetRequiredService<IAutomatizacionesService>().RevisarAsync(alias, ahora, ct);
        }

        private static async Task<DateTime?> ActualizarEscuchasAsync(IServiceProvider sp, string alias, DateTime ahora, CancellationToken ct)
        {
            await sp.GetRequiredService<IAutomatizacionesService>().ActualizarEscuchasAsync(alias, ct);

            // Returning null means the listeners are refreshed every RevisionMaxima.
            return null;
        }

        /// <summary>
        ///     Revisa el mail de la empresa, a lo sumo una vez cada <see cref="CadaMail" />.
        /// </summary>
        private static async Task<DateTime?> RevisarMailAsync(IServiceProvider sp, string alias, DateTime ahora, CancellationToken ct)
        {
            IConfiguration configuration = sp.GetRequiredService<IConfiguration>();

            if (!AgendaService.Habilitada(configuration, alias) ||
                !FuncionesEmpresaHelper.Habilitada(configuration, "AgendaMail", alias))
            {
                return null;
            }

            // This limits mail checks to once per CadaMail. For example, if the last check was at
            // 10:00 and it is now 10:10, this returns 10:30. The cap then brings the next look
            // forward to 10:15, which just skips again.
            if (UltimoMail.TryGetValue(alias, out DateTime ultimo) && ahora - ultimo < CadaMail)
            {
                return ultimo + CadaMail;
            }

            // The timestamp is recorded before the call, so a check that throws still counts as
            // the latest one. The error handler separately pushes the next look back 15 minutes.
            UltimoMail[alias] = ahora;

            await sp.GetRequiredService<IAgendaMailAutoOrden>().RevisarEmpresaAsync(alias, ct);

            return ahora + CadaMail;
        }

        internal Task RevisarEmpresaAsync(string alias, CancellationToken ct)
        {
            return RevisarEmpresaAsync(ProximaRecordatorios, RevisarRecordatoriosAsync, alias, ct);
        }

        internal Task RevisarAutomatizacionesEmpresaAsync(string alias, CancellationToken ct)
        {
            return RevisarEmpresaAsync(ProximaAutomatizaciones, RevisarAutomatizacionesAsync, alias, ct);
        }

        /// <summary>
        ///     Un vistazo de una empresa: corre <paramref name="revisar" /> en un scope
        ///     propio de la empresa y anota cuándo le toca la próxima revisión.
        /// </summary>
        private async Task RevisarEmpresaAsync(
            ConcurrentDictionary<string, DateTime> proxima,
            Func<IServiceProvider, string, DateTime, CancellationToken, Task<DateTime?>> revisar,
            string alias,
            CancellationToken ct)
        {
            DateTime ahora = DateTime.UtcNow;

            // This repeats the due check made by the loop, because the internal entry points reach
            // this method directly without going through the loop. The value read here is what the
            // compare-and-swap below compares against.
            bool leida = proxima.TryGetValue(alias, out DateTime programada);
            if (leida && programada > ahora)
            {
                return;
            }

            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                // The scope is bound to the company before the revision resolves any service from
                // it.
                scope.ServiceProvider.UsarEmpresaIA(alias);

                DateTime? pedida = await revisar(scope.ServiceProvider, alias, ahora, ct);

                DateTime tope = DateTime.UtcNow + RevisionMaxima;
                // The requested time is used only if it comes before now + RevisionMaxima; null or
                // anything later becomes the cap. For example, at 10:00 a request for 10:12
                // becomes 10:05, and a request for 10:02 stays 10:02.
                DateTime siguiente = pedida is DateTime p && p < tope ? p : tope;

                //   Si mientras tanto la despertaron, el despertar gana.
                if (leida)
                {
                    // TryUpdate writes only if the entry still holds the value read at the start.
                    // A Despertar during the revision stores a new Pasado() value, so the update
                    // fails and the wake-up stays due for the next tick. Pasado() returns a
                    // different value on every call, which is why this works.
                    proxima.TryUpdate(alias, siguiente, programada);
                    return;
                }

                // If there was no entry at the start but a wake-up added one in the meantime,
                // TryAdd fails and the wake-up wins.
                proxima.TryAdd(alias, siguiente);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // After an error the next time is overwritten unconditionally, even if a wake-up
                // arrived during the failed revision. The 15 minutes are not capped by
                // RevisionMaxima.
                proxima[alias] = DateTime.UtcNow + EsperaTrasError;

                // The label is chosen by which dictionary was passed. ActualizarEscuchasAsync
                // shares ProximaAutomatizaciones, so its failures are also logged as "las
                // automatizaciones".
                string que = ReferenceEquals(proxima, ProximaRecordatorios)
                    ? "los recordatorios"
                    : ReferenceEquals(proxima, ProximaMail)
                        ? "el orden del mail"
                        : "las automatizaciones";

                MyLogger.logger.Warning(ex,
                    "Agenda · no se pudieron revisar {Que} de la empresa {Alias}; se reintenta en {Minutos} min", que, alias, (int)EsperaTrasError.TotalMinutes);
            }
        }

        #endregion
    }
}
