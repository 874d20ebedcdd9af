using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SabioAPI.Services
{
    /// <summary>
    /// Reconsultas por CRON. Este worker recorre cada empresa habilitada y, para cada exportación con
    /// reconsulta CRON, al vencer su intervalo en segundos ejecuta la reconsulta y sube el resultado al
    /// servidor.
    /// </summary>
    public class ExportacionesCronWorker : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Próxima corrida por empresa y exportación. En memoria: al reiniciar el servidor toca una vez
        /// aunque la espera hubiera aún estado vigente.
        /// </summary>
        private readonly Dictionary<(string Empresa, int Numero), DateTime> _proximo;
        /// <summary>
        /// Esquemas con reconsulta CRON vigente, por empresa (1 llamada a la base por minuto, no 1 por tic).
        /// </summary>
        private readonly Dictionary<string, (DateTime Leido, List<(int Numero, int Segundos)> Esquemas)> _esquemas;
        /// <summary>
        /// Último error por exportación, para loguearlo repetido solo cuando cambia.
        /// </summary>
        private readonly Dictionary<(string Empresa, int Numero), string> _ultimoError;
        private static readonly TimeSpan Tic = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan Relectura = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan Demora = TimeSpan.FromSeconds(30);
        public ExportacionesCronWorker(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _configuration = configuration;
            _proximo = new Dictionary<(string, int), DateTime>();
            // Company keys come in lower case from EmpresasHabilitadas; the cache also ignores
            // case.
            _esquemas = new Dictionary<string, (DateTime, List<(int, int)>)>(StringComparer.OrdinalIgnoreCase);
            _ultimoError = new Dictionary<(string, int), string>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Dejar arrancar la aplicación y sus servicios por completo antes del primer intento.
                await Task.Delay(Demora, stoppingToken);
            }
            catch (OperationCanceledException) { return; }

            // Each tick lasts one second plus the time RevisarAsync takes, since the wait starts
            // after the check ends.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RevisarAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // También falla la lectura de la configuración (Settings:Empresas): va al log.
                    MyLogger.logger.Error(ex, "[Exportaciones-CRON] Falló la revisión de las reconsultas");
                }
                try
                {
                    await Task.Delay(Tic, stoppingToken);
                }
                catch (OperationCanceledException) { break; }
            }
        }
        /// <summary>
        /// Empresas con el CRON interno activo en <c>appsettings</c> (Settings:Empresas:*:ExportacionesCron).
        /// </summary>
        private List<string> EmpresasHabilitadas()
        {
            // A company with no ExportacionesCron value, or one that cannot be read as true,
            // counts as disabled.
            return _configuration.GetSection("Settings:Empresas").GetChildren()
                .Where(e => e.GetValue<bool>("ExportacionesCron"))
                .Select(e => e.Key.ToLowerInvariant())
                .ToList();
        }
        private async Task RevisarAsync(CancellationToken ct)
        {
            var habilitadas = EmpresasHabilitadas();
            // Drop the schedules of companies no longer enabled, so that a company enabled again
            // runs on the next check instead of waiting out an old interval.
            foreach (var clave in _proximo.Keys.Where(k => !habilitadas.Contains(k.Empresa)).ToList())
            {
                _proximo.Remove(clave);
            }
            // With no company enabled no scope is created and no database call is made.
            if (habilitadas.Count == 0)
            {
                return;
            }
            // One scope per check: the service and its dependencies live only for this pass over
            // every company.
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IExportacionesAdminService>();
            foreach (var empresa in habilitadas)
            {
                ct.ThrowIfCancellationRequested();
                List<(int Numero, int Segundos)> esquemas;
                try
                {
                    esquemas = await EsquemasAsync(svc, empresa);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Number 0 keys the schema-read error per company, so a repeated failure is
                    // logged only once.
                    InformarError(empresa, 0, "No se pudieron leer los esquemas con CRON: " + ex.Message, ex);
                    continue;
                }
                foreach (var (numero, segundos) in esquemas)
                {
                    var clave = (empresa, numero);
                    // Only a pending next run in the future skips the export; a missing key (first
                    // pass or after a restart) runs at once.
                    if (_proximo.TryGetValue(clave, out var proximo) && proximo > DateTime.UtcNow)
                    {
                        continue;
                    }
                    try
                    {
                        var r = await svc.ReconsultarYSubirAsync(empresa, numero);
                        if (!string.IsNullOrEmpty(r.ErrorMessage))
                        {
                            InformarError(empresa, numero, r.ErrorMessage, null);
                        }
                        else if (r.Resultado.StartsWith("Subido con exito", StringComparison.OrdinalIgnoreCase))
                        {
                            _ultimoError.Remove(clave);
                        }
                        else
                        {
                            // Any other result is treated as an error and cut to 250 characters so
                            // that the log, and the comparison of repeated messages, stay bounded.
                            InformarError(empresa, numero, r.Resultado.Length > 250 ? r.Resultado.Substring(0, 250) : r.Resultado, null);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        InformarError(empresa, numero, ex.Message, ex);
                    }
                    // Ante falla reintenta al próximo intervalo.
                    _proximo[clave] = DateTime.UtcNow.AddSeconds(segundos);
                }
            }
        }
        /// <summary>
        /// Esquemas con el CRON activo, con cache corto: se releen de la base una vez por minuto.
        /// </summary>
        private async Task<List<(int Numero, int Segundos)>> EsquemasAsync(IExportacionesAdminService svc, string empresa)
        {
            // Relectura is one minute, so a schema added or with its interval changed is noticed
            // after at most about a minute.
            if (_esquemas.TryGetValue(empresa, out var cache) && DateTime.UtcNow - cache.Leido < Relectura)
            {
                return cache.Esquemas;
            }
            var esquemas = await svc.EsquemasConReconsultaAsync(empresa);
            // The read time is saved only when the read succeeds; after a failure the old cache
            // stays and is tried again on the next tick.
            _esquemas[empresa] = (DateTime.UtcNow, esquemas);
            return esquemas;
        }
        /// <summary>
        /// Deja en el log qué exportaciones necesitan atención. El mismo error no se repite mientras no cambie.
        /// </summary>
        private void InformarError(string empresa, int numero, string mensaje, Exception ex)
        {
            var clave = (empresa, numero);
            // Messages are compared exactly, so a text that changes on each attempt, such as one
            // with a time in it, is logged every time.
            if (_ultimoError.TryGetValue(clave, out var anterior) && anterior == mensaje)
            {
                return;
            }
            _ultimoError[clave] = mensaje;
            if (ex != null)
            {
                MyLogger.logger.Error(ex, "[Exportaciones-CRON] {Alias} exportación {Numero}: {Mensaje}", empresa, numero, mensaje);
            }
            else
            {
                MyLogger.logger.Warning("[Exportaciones-CRON] {Alias} exportación {Numero}: {Mensaje}", empresa, numero, mensaje);
            }
        }
    }
}
