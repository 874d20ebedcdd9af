using System.Text.Json;
using System.Text.Json.Serialization;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.WhatsApp;
using Comunes;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>
    /// Mantiene al día el canal del CRM que usa Zernio. Cada pasada: confirma que el webhook sigue
    /// registrado en su cuenta (lo recrea si alguien lo borra) y refresca la bandeja con los chats
    /// nuevos, para que un mensaje entrante aparezca aunque nadie tenga la pantalla abierta.
    /// </summary>
    public class ZernioMantenimientoService : BackgroundService
    {
        private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan Demora = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Events newer than this grace period are left alone, so the live webhook handles them
        /// first.
        /// </summary>
        private static readonly TimeSpan GraciaPendiente = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan VidaMediaPendiente = TimeSpan.FromDays(30);
        private static readonly TimeSpan VidaIndices = TimeSpan.FromDays(60);
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IZernioEventosStore _eventos;
        /// <summary>
        /// The first pass forces a full inbox refresh. Later passes let the inbox decide.
        /// </summary>
        private bool _primeraPasada = true;
        private DateTime _ultimaPurga = DateTime.MinValue;

        public ZernioMantenimientoService(IServiceScopeFactory scopeFactory, IZernioEventosStore eventos)
        {
            _scopeFactory = scopeFactory;
            _eventos = eventos;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // The first pass is delayed at startup. A shutdown during the wait exits quietly.
                await Task.Delay(Demora, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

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
                    MyLogger.logger.Error(ex, "[Zernio-Mantenimiento] Falló la revisión del canal de WhatsApp");
                }

                try
                {
                    await Task.Delay(Intervalo, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task RevisarAsync(CancellationToken ct)
        {
            using var scope = _scopeFactory.CreateScope();
            var canales = scope.ServiceProvider.GetRequiredService<ICrmCanales>().Todos();
            var forzar = _primeraPasada;
            _primeraPasada = false;

            foreach (var canal in canales)
            {
                var cliente = scope.ServiceProvider.GetRequiredService<IZernioApiClient>().ParaAlias(canal.Alias);
                // An unregistered webhook with no error is not logged.
                var (registrado, error) = await cliente.AsegurarWebhookAsync(ct);
                if (!registrado && error is not null)
                {
                    MyLogger.logger.Warning(
                        "[Zernio-Mantenimiento] {Alias}: el webhook no está registrado y no se pudo registrar: {Error}",
                        canal.Alias, error);
                }

                // Each alias is refreshed in its own try, so one failing inbox does not stop the
                // others.
                try
                {
                    // Hidrata y deja la fecha del último mensaje ya visible para el polling del CRM.
                    await scope.ServiceProvider.GetRequiredService<IBandejaWhatsAppService>()
                        .ObtenerAsync(canal.Alias, forzar, ct, false);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[Zernio-Mantenimiento] No se pudo hidratar la bandeja de {Alias}", canal.Alias);
                }
            }

            await ReprocesarPendientesAsync(scope.ServiceProvider, ct);

            // Purging runs at most once an hour. MinValue makes the first pass purge.
            if (DateTime.UtcNow - _ultimaPurga > TimeSpan.FromHours(1))
            {
                // The timestamp is set before purging, so a failing purge is not retried every two
                // minutes.
                _ultimaPurga = DateTime.UtcNow;
                Purgar(scope.ServiceProvider, canales);
            }
        }

        /// <summary>
        /// Vuelve a pasar por el flujo habitual los eventos recibidos: primero se guardó el cuerpo y ahora se repite su proceso de negocio.
        /// Si la media todavía no puede descargarse, se conserva; en cualquier otro caso la cola no debe bloquear futuros cuerpos válidos.
        /// </summary>
        private async Task ReprocesarPendientesAsync(System.IServiceProvider services, CancellationToken ct)
        {
            var pendientes = _eventos.Pendientes(GraciaPendiente);
            if (pendientes.Count == 0) return;

            var inbox = services.GetRequiredService<IZernioInboxService>();
            var resueltos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pendiente in pendientes)
            {
                ZernioWebhookEventoDTO? evento;
                try
                {
                    evento = JsonSerializer.Deserialize<ZernioWebhookEventoDTO>(pendiente.Cuerpo, JsonOptions);
                }
                catch (JsonException ex)
                {
                    MyLogger.logger.Error(ex,
                        "[Zernio-Mantenimiento] El evento {Evento} de la cola no es JSON válido",
                        pendiente.Id);
                    // An invalid body is marked failed so it does not block the queue on every
                    // pass.
                    _eventos.MarcarFallido(pendiente.Alias, pendiente.Id);
                    continue;
                }

                if (evento is null)
                {
                    // A body that deserializes to null holds nothing to process, so it is settled.
                    _eventos.MarcarProcesado(pendiente.Alias, pendiente.Id);
                    continue;
                }

                try
                {
                    var procesado = await inbox.ProcesarEventoAsync(pendiente.Alias, evento, ct);
                    // A false result leaves the event pending, so it is tried again on the next
                    // pass.
                    if (procesado)
                    {
                        // Ya quedó representado dentro del ticket o fue un repetido de algo
                        // que ya estaba procesado. Ya no necesita seguir en espera.
                        _eventos.MarcarProcesado(pendiente.Alias, pendiente.Id);
                        resueltos.Add(pendiente.Alias);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _eventos.MarcarFallido(pendiente.Alias, pendiente.Id);
                    MyLogger.logger.Error(ex,
                        "[Zernio-Mantenimiento] No se pudo reprocesar el mensaje {MensajeId}",
                        evento.Message?.Id);
                }
            }

            // Si la caché ya se había revalidado en esta misma pasada, la siguiente la vuelve a rehacer.
            foreach (var alias in resueltos)
            {
                // Each alias is invalidated once, after all its events are handled, not once per
                // event.
                services.GetRequiredService<IBandejaWhatsAppService>().InvalidarHidratacion(alias);
            }
        }

        private void Purgar(System.IServiceProvider services, IReadOnlyList<CanalCrm> canales)
        {
            try
            {
                _eventos.Purgar();
                var media = services.GetRequiredService<ICrmMediaStorageService>();
                foreach (var canal in canales)
                {
                    // Pending media older than 30 days and indices older than 60 days are removed
                    // for each configured alias.
                    media.PurgarMediaPendiente(canal.Alias, VidaMediaPendiente);
                    media.PurgarIndices(canal.Alias, VidaIndices);
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "[Zernio-Mantenimiento] No se pudo limpiar la cola de eventos");
            }
        }
    }
}
