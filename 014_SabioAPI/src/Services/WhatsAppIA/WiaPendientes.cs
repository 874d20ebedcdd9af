using System.Text.Json;
using Comunes;
using QuataTia.DTOs.WhatsApp;

namespace SabioAPI.Services.WhatsAppIA;

/// <summary>
/// Rescata lo que quedó guardado y no llegó a procesarse — el mensaje que llegó
/// mientras Sabio-IA reiniciaba o ya no respondía: cada <c>Intervalo</c> revisa
/// los eventos recibidos y reintenta los pendientes. Además purga los viejos.
/// </summary>
public sealed class WiaPendientes : BackgroundService
{
    /// <summary>Cada cuánto se revisan los eventos pendientes.</summary>
    private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(2);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly WiaEventos _eventos;
    private readonly WiaInbox _inbox;

    public WiaPendientes(WiaEventos eventos, WiaInbox inbox)
    {
        _eventos = eventos;
        _inbox = inbox;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check runs one interval after start, not at startup.
        using var reloj = new PeriodicTimer(Intervalo);
        while (await reloj.WaitForNextTickAsync(stoppingToken))
        {
            // Only events older than one minute, so ones the endpoint is still handling are not
            // taken twice.
            foreach (var pendiente in _eventos.Pendientes(antiguedad: TimeSpan.FromMinutes(1)))
            {
                try
                {
                    var evento = JsonSerializer.Deserialize<ZernioWebhookEventoDTO>(pendiente.Cuerpo, Json);
                    if (evento is null) // se guardó un body que no era un evento: no vuelve a salir
                    {
                        // Unparseable bodies are closed so they do not come back every two
                        // minutes.
                        _eventos.MarcarProcesado(pendiente.Alias, pendiente.Id);
                        continue;
                    }

                    // Resuelto se da por procesado; si no, queda fallido para otro intento.
                    if (await _inbox.ProcesarAsync(pendiente.Alias, evento, stoppingToken))
                    {
                        _eventos.MarcarProcesado(pendiente.Alias, pendiente.Id);
                    }
                    else
                    {
                        // False only means config or key missing; it is retried on each tick until
                        // configured.
                        _eventos.MarcarFallido(pendiente.Alias, pendiente.Id);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Warning(ex,
                        "WhatsApp IA: no se pudo reprocesar el evento {Id} de {Alias}", pendiente.Id, pendiente.Alias);
                    // An exception from ProcesarAsync outside its own catch also leaves the event
                    // for another pass.
                    _eventos.MarcarFallido(pendiente.Alias, pendiente.Id);
                }
            }

            // Purging runs once per tick after the whole batch.
            _eventos.Purgar();
        }
    }
}
