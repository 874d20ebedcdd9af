using Comunes.Models;
using Microsoft.Extensions.Hosting;

namespace SabioAPI.Services.ScheduledJobs
{
    /// <summary>
    /// El proceso de fondo del cron: cada medio minuto mira la hora de Argentina y corre, de a uno por vez, los
    /// jobs habilitados en Settings:ScheduledJobs:Jobs cuyo día y horario (HH:mm) llegaron. La configuración se
    /// lee en cada vuelta, así un cambio vale sin reiniciar. Cada horario corre una sola vez por día.
    /// </summary>
    public sealed class ScheduledJobsWorker : BackgroundService
    {
        private static readonly TimeSpan Vuelta = TimeSpan.FromSeconds(30);

        private readonly IServiceScopeFactory _scopes;
        private readonly IConfiguration _configuration;

        /// <summary>Los horarios ya corridos: job|fecha hora.</summary>
        private readonly HashSet<string> _corridos = new(StringComparer.OrdinalIgnoreCase);

        public ScheduledJobsWorker(IServiceScopeFactory scopes, IConfiguration configuration)
        {
            _scopes = scopes;
            _configuration = configuration;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var reloj = new PeriodicTimer(Vuelta);
            do
            {
                DateTime ahora = AhoraArgentina(DateTime.UtcNow);
                ScheduledJobsConfig config = _configuration.GetSection("Settings:ScheduledJobs").Get<ScheduledJobsConfig>() ?? new ScheduledJobsConfig();
                if (config.Enabled)
                {
                    foreach ((string nombre, ScheduledJobItemConfig item) in config.Jobs)
                    {
                        if (stoppingToken.IsCancellationRequested) break;
                        if (!Toca(item, ahora)) continue;
                        // A time is run once per day, even when it falls in two turns of the timer.
                        if (!_corridos.Add($"{nombre}|{ahora:yyyy-MM-dd HH:mm}")) continue;
                        await CorrerAsync(nombre, item, stoppingToken);
                    }
                    _corridos.RemoveWhere(c => !c.Contains($"|{ahora:yyyy-MM-dd} ", StringComparison.Ordinal));
                }
            }
            while (await EsperarAsync(reloj, stoppingToken));
        }

        /// <summary>Habilitado, en uno de sus días (lista vacía: todos) y en uno de sus horarios.</summary>
        private static bool Toca(ScheduledJobItemConfig item, DateTime ahora)
        {
            if (item is null || !item.Enabled) return false;
            if (item.DaysOfWeek is { Count: > 0 } dias && !dias.Contains((int)ahora.DayOfWeek)) return false;
            return (item.Times ?? []).Any(t => TimeSpan.TryParse(t, out TimeSpan h) && h.Hours == ahora.Hour && h.Minutes == ahora.Minute);
        }

        private async Task CorrerAsync(string nombre, ScheduledJobItemConfig item, CancellationToken ct)
        {
            using IServiceScope scope = _scopes.CreateScope();
            IScheduledJob? job = scope.ServiceProvider.GetServices<IScheduledJob>()
                .FirstOrDefault(j => string.Equals(j.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
            if (job is null)
            {
                MyLogger.logger.Warning("ScheduledJobs: no hay un job {Job} registrado para su configuración", nombre);
                return;
            }

            MyLogger.logger.Information("ScheduledJobs: corre {Job}", nombre);
            try
            {
                await job.EjecutarAsync(item, ct);
                MyLogger.logger.Information("ScheduledJobs: {Job} terminó", nombre);
            }
            catch (OperationCanceledException)
            {
                MyLogger.logger.Information("ScheduledJobs: {Job} saltado (cancelado)", nombre);
            }
            catch (Exception ex)
            {
                // A failing job does not stop the cron: the other jobs and the next times still run.
                MyLogger.logger.Error(ex, "ScheduledJobs: {Job} falló", nombre);
            }
        }

        private static async Task<bool> EsperarAsync(PeriodicTimer reloj, CancellationToken ct)
        {
            try { return await reloj.WaitForNextTickAsync(ct); }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>La hora de Argentina: el huso por su código IANA o el de Windows; si no está ninguno, UTC-3 fijo.</summary>
        internal static DateTime AhoraArgentina(DateTime utc)
        {
            foreach (string id in new[] { "America/Argentina/Buenos_Aires", "Argentina Standard Time" })
            {
                try { return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(id)); }
                catch (TimeZoneNotFoundException) { }
            }
            return utc.AddHours(-3);
        }
    }
}
