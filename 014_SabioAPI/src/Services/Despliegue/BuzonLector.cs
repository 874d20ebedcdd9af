using System.Text.Json;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SabioAPI.RalbeTia;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.CRM;

namespace SabioAPI.Services.Despliegue;

/// <summary>
/// Lee el buzón de adentro del rol de este proceso y atiende lo que le mandó el otro contenedor:
/// al de procesos, los avisos de la agenda, las automatizaciones y las grabaciones; a la web, los
/// encargos y las vigías de Selrovik, que sólo la web puede correr.
/// </summary>
public sealed class BuzonLector : BackgroundService
{
    private static readonly TimeSpan Vuelta = TimeSpan.FromSeconds(1);

    // Una respuesta que nadie buscó en este tiempo ya no la espera nadie.
    private static readonly TimeSpan VejezRespuestas = TimeSpan.FromMinutes(10);

    private readonly IServiceScopeFactory _scopes;

    public BuzonLector(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        RolApi rol = RolDelProceso.Actual.Rol;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                foreach (MensajeDelBuzon mensaje in BuzonEntreContenedores.Tomar(rol))
                    await AtenderAsync(mensaje, stoppingToken);
                BuzonEntreContenedores.Limpiar(VejezRespuestas);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Buzón: falló la lectura del buzón del rol {Rol}", rol);
            }

            try { await Task.Delay(Vuelta, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task AtenderAsync(MensajeDelBuzon mensaje, CancellationToken ct)
    {
        try
        {
            switch (mensaje.Tipo)
            {
                case "agenda":
                    AgendaWorker.Despertar(mensaje.Alias);
                    break;
                case "automatizaciones":
                    AgendaWorker.DespertarAutomatizaciones(mensaje.Alias);
                    break;
                case "grabaciones":
                    // La marca ya está en disco: cada cola levanta las suyas.
                    using (var scope = _scopes.CreateScope())
                    {
                        scope.ServiceProvider.GetRequiredService<CrmGrabacionesCompresor>().Retomar();
                        scope.ServiceProvider.GetRequiredService<CrmGrabacionesTranscriptor>().Retomar();
                        scope.ServiceProvider.GetRequiredService<CrmGrabacionesAnalista>().Retomar();
                    }
                    break;
                case "selrovik-encargo":
                {
                    var pedido = JsonSerializer.Deserialize<PedidoEncargoSelrovik>(mensaje.Cuerpo);
                    // Vencido: el que pedía ya dejó de esperar y lo vuelve a intentar.
                    if (pedido == null || pedido.VenceUtc < DateTime.UtcNow) break;
                    using var scope = _scopes.CreateScope();
                    var inicio = await scope.ServiceProvider.GetRequiredService<IAutomatizacionEncargos>()
                        .IniciarAsync(mensaje.Alias, pedido.Corrida, ct);
                    BuzonEntreContenedores.Responder(mensaje.Id, JsonSerializer.Serialize(inicio));
                    break;
                }
                case "selrovik-vigia":
                {
                    var pedido = JsonSerializer.Deserialize<PedidoVigiaSelrovik>(mensaje.Cuerpo);
                    if (pedido == null) break;
                    using var scope = _scopes.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<IAutomatizacionSelrovik>()
                        .DespertarAsync(mensaje.Alias, pedido.Usuario, pedido.Selrovik, pedido.Titulo, pedido.Hallazgo);
                    break;
                }
                default:
                    MyLogger.logger.Warning("Buzón: mensaje de tipo desconocido {Tipo} (empresa {Alias})", mensaje.Tipo, mensaje.Alias);
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Buzón: no se pudo atender {Tipo} de {Alias}", mensaje.Tipo, mensaje.Alias);
        }
    }
}
