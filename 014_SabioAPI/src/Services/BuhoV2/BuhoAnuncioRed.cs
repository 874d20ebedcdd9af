using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Anuncia la API en la red local para que la app Búho la encuentre sola: cada <see cref="Cada"/> manda un
/// datagrama UDP de difusión con el puerto HTTP de la API, mientras alguna empresa tenga Búho Picking. La
/// app lo confirma después con <c>GET buho/descubrir</c>, que sólo contesta a la red local.
/// </summary>
public sealed class BuhoAnuncioRed : BackgroundService
{
    /// <summary>Puerto UDP del anuncio si no se configura Settings:BuhoPicking:PuertoAnuncio.</summary>
    public const int PuertoPorDefecto = 45454;

    private static readonly TimeSpan Cada = TimeSpan.FromSeconds(5);

    private readonly IConfiguration _configuracion;
    private readonly IServer _servidor;

    public BuhoAnuncioRed(IConfiguration configuracion, IServer servidor)
    {
        _configuracion = configuracion;
        _servidor = servidor;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        int puerto = _configuracion.GetValue<int?>("Settings:BuhoPicking:PuertoAnuncio") ?? PuertoPorDefecto;
        bool avisoFalla = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                int? puertoHttp = PuertoHttp();
                if (puertoHttp != null && BuhoDescubrimiento.Empresas(_configuracion).Count > 0)
                {
                    byte[] datos = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                    {
                        servicio = "buho",
                        puerto = puertoHttp,
                        ruta = "buho/descubrir",
                    }));
                    using var udp = new UdpClient { EnableBroadcast = true };
                    await udp.SendAsync(datos, datos.Length, new IPEndPoint(IPAddress.Broadcast, puerto));
                }
            }
            catch (Exception ex) when (ex is SocketException or InvalidOperationException)
            {
                // Sin red o sin permiso de difusión: se avisa una vez y se sigue intentando.
                if (!avisoFalla) MyLogger.logger.Warning(ex, "Búho: no se pudo anunciar la API en la red local");
                avisoFalla = true;
            }

            try { await Task.Delay(Cada, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>El puerto HTTP en que escucha la API (el primero de sus direcciones), o null si aún no arrancó.</summary>
    private int? PuertoHttp()
    {
        var direcciones = _servidor.Features.Get<IServerAddressesFeature>()?.Addresses;
        string? direccion = direcciones?.FirstOrDefault(d => d.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                            ?? direcciones?.FirstOrDefault();
        if (direccion == null) return null;
        // Kestrel puede dar comodines (http://+:80, http://[::]:5000) que Uri no entiende.
        int dosPuntos = direccion.LastIndexOf(':');
        return dosPuntos > 0 && int.TryParse(direccion[(dosPuntos + 1)..].TrimEnd('/'), out int p) ? p : null;
    }
}
