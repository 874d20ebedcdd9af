using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SabioAPI.Services.Despliegue;

/// <summary>
/// Registra un proceso de fondo (IHostedService) sólo si corre en el rol de este proceso.
/// </summary>
public static class ProcesoDeFondoExtensions
{
    public static IServiceCollection AddProcesoDeFondo<T>(this IServiceCollection services, DondeCorre donde)
        where T : class, IHostedService
    {
        if (RolDelProceso.Actual.Corre(donde))
            services.AddHostedService<T>();
        return services;
    }

    public static IServiceCollection AddProcesoDeFondo<T>(this IServiceCollection services, DondeCorre donde,
                                                         Func<IServiceProvider, T> crear)
        where T : class, IHostedService
    {
        if (RolDelProceso.Actual.Corre(donde))
            services.AddHostedService(crear);
        return services;
    }
}
