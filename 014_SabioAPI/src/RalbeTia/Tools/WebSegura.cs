using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El cliente HTTP con que el agente lee la web desde el servidor: sigue redirecciones, descomprime
/// y sólo se conecta a direcciones públicas (nunca a la red interna del servidor, aunque un nombre
/// o una redirección apunten ahí).
/// </summary>
internal static class WebSegura
{
    public static readonly HttpClient Cliente = Crear();

    private static HttpClient Crear()
    {
        var manejador = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 8,
            AutomaticDecompression = DecompressionMethods.All,
            UseCookies = false,
            ConnectCallback = ConectarAsync,
        };
        var cliente = new HttpClient(manejador) { Timeout = Timeout.InfiniteTimeSpan };
        cliente.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; SabioAgente/1.0)");
        cliente.DefaultRequestHeaders.AcceptLanguage.ParseAdd("es-AR,es;q=0.9,en;q=0.5");
        return cliente;
    }

    private static async ValueTask<Stream> ConectarAsync(SocketsHttpConnectionContext contexto, CancellationToken ct)
    {
        var direcciones = await Dns.GetHostAddressesAsync(contexto.DnsEndPoint.Host, ct).ConfigureAwait(false);
        var publica = direcciones.FirstOrDefault(EsPublica)
            ?? throw new HttpRequestException($"«{contexto.DnsEndPoint.Host}» no es una dirección pública.");
        var socket = new Socket(publica.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(new IPEndPoint(publica, contexto.DnsEndPoint.Port), ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Ni loopback, ni privada, ni enlace local, ni sin especificar.</summary>
    private static bool EsPublica(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return false;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return !(ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6Multicast);
        var b = ip.GetAddressBytes();
        return !(b[0] == 10 || b[0] == 127 || b[0] == 0
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254)
            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
            || b[0] >= 224);
    }
}
