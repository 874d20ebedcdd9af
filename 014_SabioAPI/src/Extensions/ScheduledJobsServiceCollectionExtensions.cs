using SabioAPI.Services.Despliegue;
using SabioAPI.Services.ScheduledJobs;
using SabioAPI.Services.VentasFenvilin;

namespace SabioAPI.Extensions;

/// <summary>
/// Extensiones de DI para el subsistema de jobs programados.
/// </summary>
public static class ScheduledJobsServiceCollectionExtensions
{
    /// <summary>
    /// Registra los jobs IScheduledJob y, si Settings:ScheduledJobs:Enabled
    /// es true, el proceso de fondo que dispara los crons.
    /// Si Enabled es false, los jobs siguen registrados (útil para disparos manuales) pero
    /// no hay runner automático.
    /// </summary>
    public static IServiceCollection AddScheduledJobs(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Services del job de Ventas Fenvilin
        services.AddScoped<IVentasFenvilinImportService, VentasFenvilinImportService>();
        services.AddScoped<IVentasFenvilinConfigService, VentasFenvilinConfigService>();

        // Jobs IScheduledJob (typed services list)
        services.AddScoped<IScheduledJob, VentasFenvilinScheduledJob>();
        services.AddScoped<IScheduledJob, BackupNocturnoJob>();

        // A missing setting counts as false, so the background runner stays off unless it is
        // turned on explicitly.
        bool habilitado = configuration.GetValue<bool>("Settings:ScheduledJobs:Enabled", false);
        if (!habilitado)
        {
            // Los jobs quedan registrados para dispararse manualmente.
            return services;
        }
        // Runs only where DondeCorre.Procesos applies, so the crons are not fired from the web
        // side.
        services.AddProcesoDeFondo<ScheduledJobsWorker>(DondeCorre.Procesos);

        return services;
    }
}
