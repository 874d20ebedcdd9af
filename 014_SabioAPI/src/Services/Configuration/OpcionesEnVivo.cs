using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace SabioAPI.Services.Configuration;

/// <summary>
/// IOptions que devuelve siempre el valor actual del monitor: quien lo recibe ve los cambios de la
/// configuración sin reiniciar.
/// </summary>
public sealed class OpcionesEnVivo<T> : IOptions<T> where T : class
{
    private IOptionsMonitor<T> monitor;

    public OpcionesEnVivo(IOptionsMonitor<T> monitor)
    {
        this.monitor = monitor;
    }

    /// <summary>
    /// It is read on every access, so a caller that keeps this object still sees the reloaded
    /// value, while one that keeps Value does not.
    /// </summary>
    public T Value => monitor.CurrentValue;
}

public static class OpcionesEnVivoExtensions
{
    /// <summary>
    /// Reemplaza el IOptions de T por uno vivo y registra la fuente de cambios de la configuración
    /// para que el monitor vuelva a leerla.
    /// </summary>
    public static IServiceCollection AddOpcionesEnVivo<T>(this IServiceCollection services,
                                                           IConfiguration configuracion) where T : class
    {
        // Without this change-token source, the monitor would never be told that configuration
        // changed and would keep the first value.
        services.AddSingleton<IOptionsChangeTokenSource<T>>(new ConfigurationChangeTokenSource<T>(configuracion));
        // Replace swaps out the previously registered IOptions<T>, so every consumer of
        // IOptions<T> gets the live wrapper.
        services.Replace(ServiceDescriptor.Singleton<IOptions<T>, OpcionesEnVivo<T>>());
        return services;
    }
}
