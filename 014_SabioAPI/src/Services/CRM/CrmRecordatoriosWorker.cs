/*
 * A hosted background loop that waits 30 seconds after start, then repeatedly goes through every
 * company alias that has a CRM. For each one it sends web push notices for overdue reminders that
 * have not been notified yet, then checks that company's CRM mailbox. Each pass opens a fresh
 * dependency-injection scope and resolves its services from it. Errors are logged per reminder,
 * per company and per pass, so one failure does not stop the rest. Host shutdown ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using Comunes;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Avisa a los agentes de los recordatorios que ya vencieron y revisa el buzón del CRM.
/// </summary>
public class CrmRecordatoriosWorker : BackgroundService
{
    /// <summary>
    /// The wait is counted from the end of one pass, not from its start, so a pass that takes 20
    /// seconds gives a cycle of about 80 seconds.
    /// </summary>
    private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Demora = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Scoped services are resolved from a new scope on each pass instead of being held for the
    /// worker's whole lifetime.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public CrmRecordatoriosWorker(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Se deja arrancar el resto del sistema antes de empezar a revisar.
        try { await Task.Delay(Demora, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RevisarAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { MyLogger.logger.Error(ex, "[CRM-Recordatorios] Falló la revisión de tickets pospuestos"); }

            try { await Task.Delay(Intervalo, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RevisarAsync(CancellationToken ct)
    {
        // Disposing the scope at the end of the pass also releases every service resolved inside
        // it.
        using var scope = _scopeFactory.CreateScope();
        var servicios = scope.ServiceProvider;

        // Cada empresa revisa su propio CRM.
        var canales = servicios.GetRequiredService<ICrmCanales>();
        foreach (var alias in canales.EmpresasConCrm())
        {
            // Cancellation passes through to ExecuteAsync. Any other error for one alias is
            // logged, and the mailbox check and the remaining aliases still run.
            try { await RevisarEmpresaAsync(servicios, alias, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MyLogger.logger.Error(ex, "[CRM-Recordatorios] No se pudieron revisar los recordatorios de {Alias}", alias);
            }

            // El buzón del CRM se revisa en cada vuelta, sin depender de que entre un correo.
            try { await servicios.GetRequiredService<ICrmMailCanal>().RevisarAsync(alias, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MyLogger.logger.Warning(ex, "[CRM-Recordatorios] No se pudo revisar el buzón del CRM de {Alias}", alias);
            }
        }
    }

    private static async Task RevisarEmpresaAsync(IServiceProvider servicios, string alias, CancellationToken ct)
    {
        var recordatorios = servicios.GetRequiredService<ICrmRecordatoriosService>();
        var vencidos = await recordatorios.ObtenerVencidosSinNotificarAsync(alias, ct);
        if (vencidos.Count == 0) return;

        var push = servicios.GetRequiredService<ICrmWebPushService>();
        foreach (var recordatorio in vencidos)
        {
            // This check sits outside the try, so a shutdown request stops the batch between
            // reminders instead of being logged and skipped.
            ct.ThrowIfCancellationRequested();
            try
            {
                var motivo = string.IsNullOrWhiteSpace(recordatorio.Motivo) ? "Lo habías pospuesto para ahora." : recordatorio.Motivo;
                var asunto = recordatorio.Asunto ?? $"Ticket #{recordatorio.TicketNumero}";
                // A reminder tied to a ticket opens the CRM chat. Any other reminder opens the
                // agenda item by its own number.
                var enlace = recordatorio.EsDeTicket
                    ? $"/crm/chat?ticket={recordatorio.TicketNumero}"
                    : $"/agenda?item={recordatorio.Numero}";
                // Distinta etiqueta para que cada aviso aparezca aparte en la bandeja del celular.
                var etiqueta = recordatorio.EsDeTicket
                    ? $"crm-snooze-{recordatorio.TicketNumero}"
                    : $"crm-alerta-{recordatorio.Numero}";

                await push.NotificarAgenteAsync(alias, recordatorio.AgenteDestino, asunto, motivo, enlace, etiqueta, ct);
                // The reminder is marked only after the push succeeds. If the push throws, the
                // reminder stays unnotified and is fetched again on the next pass. If the marking
                // itself fails, the agent may get the same notice again.
                await recordatorios.MarcarNotificadoAsync(alias, recordatorio.Numero, ct);
            }
            catch (Exception ex)
            {
                // Se intenta otra vez en la próxima vuelta.
                MyLogger.logger.Error(ex, "[CRM-Recordatorios] No se pudo avisar el ticket {Ticket}", recordatorio.TicketNumero);
            }
        }
    }
}
