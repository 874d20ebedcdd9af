using SabioAPI.Services.Despliegue;
using SabioAPI.Services.WhatsAppIA;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.RalbeTia.WhatsAppIA;

namespace SabioAPI.Extensions;

/// <summary>
/// Registers WhatsApp AI: the Zernio client, the shared infrastructure and the per-turn tools.
/// </summary>
public static class WhatsAppIAServiceCollectionExtensions
{
    /// <summary>
    /// Registra las piezas de WhatsApp IA.
    /// </summary>
    public static IServiceCollection AddWhatsAppIA(this IServiceCollection services)
    {
        // ── Cliente HTTP de Zernio ──
        services.AddHttpClient("whatsapp-ia-zernio", http =>
        {
            // Calls to the named client give up after a minute.
            http.Timeout = TimeSpan.FromSeconds(60);
        });

        // ── Servicio infra: Zernio + archivos ──
        services.AddSingleton<WiaZernio>();
        // The infrastructure and agent pieces are singletons, shared by every conversation;
        // whatever state they hold must be usable from concurrent turns.
        services.AddSingleton<IWiaConfig, WiaConfig>();

        services.AddSingleton<WiaContactos>();

        // ── Servicio infra: charlas ──
        services.AddSingleton<WiaCharlas>();

        // ── Servicio infra: eventos del canal (webhook) ──
        services.AddSingleton<WiaEventos>();

        // ── Servicios aplicación: cerebro + inbox ──
        services.AddSingleton<WiaAgente>();
        services.AddSingleton<WiaInbox>();

        // ── Equipo humano ──
        services.AddScoped<WiaEquipo>();

        // ── Pendientes del canal ──
        services.AddProcesoDeFondo<WiaPendientes>(DondeCorre.Web);

        // ── Tools del Chatbot WhatsApp IA ──
        // Scoped: el turno y sus herramientas viven lo que dura cada pedido.
        services.AddScoped<WiaTurno>();
        // Every tool is registered against the same interface, so consumers get all of them as a
        // list; one added here becomes available to the bot.
        services.AddScoped<IWiaHerramienta, WiaBuscarArticulos>();
        services.AddScoped<IWiaHerramienta, WiaVerArticulo>();
        services.AddScoped<IWiaHerramienta, WiaMandarFotos>();
        services.AddScoped<IWiaHerramienta, WiaOfertas>();
        services.AddScoped<IWiaHerramienta, WiaCarrito>();
        services.AddScoped<IWiaHerramienta, WiaConfirmarPedido>();
        services.AddScoped<IWiaHerramienta, WiaMandarComprobante>();
        services.AddScoped<IWiaHerramienta, WiaMandarCatalogo>();

        // Lo que puede consultar de la cuenta del cliente son sus propios datos y nada más.
        services.AddScoped<IWiaHerramienta>(sp => new WiaDeLaCuenta(
            sp.GetRequiredService<WiaTurno>(), sp, "mi_cuenta_corriente",
            typeof(MiCuentaCorrienteTool),
            "Saldo y movimientos de la cuenta corriente del cliente que escribe (siempre la suya). No muestres bloques de pantalla: resumilo en texto."));
        services.AddScoped<IWiaHerramienta>(sp => new WiaDeLaCuenta(
            sp.GetRequiredService<WiaTurno>(), sp, "mis_pedidos",
            typeof(MisPedidosTool),
            "Los pedidos del cliente que escribe y en qué estado está cada uno (para «¿cómo va mi pedido?»). No muestres bloques de pantalla: resumilo en texto."));

        return services;
    }
}
