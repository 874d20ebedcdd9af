using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Playground
{
    // El reloj no sabe nada más de las demos: le pregunta al servicio cuáles
    // vencieron y se las pide de vuelta. Así no se mira la misma fecha dos veces
    // y siempre gana lo que dijo la página que las creó.
    public sealed class PlaygroundVencimientos : BackgroundService
    {
        private IServiceScopeFactory _scopes;
        private IConfiguration _configuracion;

        public PlaygroundVencimientos(IServiceScopeFactory scopes, IConfiguration configuracion)
        {
            _scopes = scopes;
            _configuracion = configuracion;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Las demos de antes de arrancar no se murieron con nosotros: tienen
                // que volver a verse color de empresa sin esperar a que venza una.
                DarColor();

                // The five-minute wait keeps startup from also paying for a cleanup; cancelling
                // during it ends in the catch below like any shutdown.
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                using PeriodicTimer reloj = new PeriodicTimer(TimeSpan.FromDays(1));

                // do-while runs the first check right after the wait, then every day; a tick
                // missed while a check is still running is not queued twice.
                do await RevisarAsync(stoppingToken);
                while (await reloj.WaitForNextTickAsync(stoppingToken));
            }
            catch (OperationCanceledException) { } //Salió la aplicación: no es un error.
        }

        // El color viene de la empresa y no se puede guardar; calcularlo de nuevo
        // no cuesta nada.
        private void DarColor()
        {
            // The setting is read on every call, so turning the area off takes effect without a
            // restart.
            if (!PlaygroundAcceso.Habilitado(_configuracion, PlaygroundAcceso.AliasHabilitado))
                return;

            // A failure here only logs a warning: the daily cleanup still starts.
            try
            {
                using IServiceScope scope = _scopes.CreateScope();
                scope.ServiceProvider.GetRequiredService<IPlaygroundService>().DarColorALasDemos();
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Warning(ex, "Playground: no se pudo dar color a las demos");
            }
        }

        private async Task RevisarAsync(CancellationToken ct)
        {
            if (!PlaygroundAcceso.Habilitado(_configuracion, PlaygroundAcceso.AliasHabilitado))
                return;

            try
            {
                using IServiceScope scope = _scopes.CreateScope();

                //Archivos que quedaron de subidas abandonadas, y demos vencidas.
                string? carpeta = PlaygroundRutas.Carpeta(_configuracion, scope.ServiceProvider.GetRequiredService<IConfiguracionEmpresasService>(), out _);
                // With no folder configured, the leftover uploads are skipped but expired demos
                // are still deleted.
                if (carpeta != null)
                    PlaygroundSubidas.Podar(carpeta);

                IPlaygroundService service = scope.ServiceProvider.GetRequiredService<IPlaygroundService>();
                var borradas = await service.BorrarVencidasAsync(ct);
                if (borradas.Count > 0)
                    Comunes.MyLogger.logger.Warning("Playground: se borraron las demos vencidas {Demos}", string.Join(", ", borradas));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Comunes.MyLogger.logger.Error(ex, "Playground: falló la revisión de demos vencidas");
            }
        }
    }
}
