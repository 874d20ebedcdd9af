using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Services.BuhoV2;

public static class BuhoDescubrimiento
{
    /// <summary>Las empresas con picking Buhó habilitado, ordenadas por nombre.</summary>
    public static List<EmpresaBuhoDTO> Empresas(Microsoft.Extensions.Configuration.IConfiguration configuracion) =>
        configuracion.GetSection("Settings:Empresas").GetChildren()
            .Where(e => FuncionesEmpresaHelper.Habilitada(configuracion, "BuhoPicking", e.Key))
            .Where(e => !(bool.TryParse(e["SoloConsola"], out bool sc) && sc))
            .Select(e => new EmpresaBuhoDTO
            {
                Alias = e.Key,
                Nombre = string.IsNullOrWhiteSpace(e["Nombre"]) ? e.Key : e["Nombre"]!.Trim()
            })
            .OrderBy(e => e.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// ¿El que pregunta está en la red local, sin proxy de en medio? IPs
    /// privadas (loopback, 10/8, 172.16/12, 192.168/16, 169.254/16) y sin
    /// la marca de un reverse proxy (X-Forwarded-*): por detrás siempre
    /// viene de afuera. Desde afuera no habilitamos la autodetección.
    /// </summary>
    public static bool EsDeLaRedLocal(Microsoft.AspNetCore.Http.HttpContext ctx)
    {
        var headers = ctx.Request.Headers;
        // Any of these headers means a proxy relayed the request, so the socket address is the
        // proxy's and the caller is treated as external.
        if (headers.ContainsKey("X-Forwarded-For") || headers.ContainsKey("X-Original-For") ||
            headers.ContainsKey("Forwarded"))
            return false;
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip is null) return false;
        // Dual-stack sockets report IPv4 clients as ::ffff:a.b.c.d; mapping back lets the byte
        // checks below see four bytes.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (System.Net.IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal;
        var b = ip.GetAddressBytes();
        // 172.16/12 covers second bytes 16 through 31, for example 172.31.x.x is local and
        // 172.32.x.x is not.
        return b[0] == 10
               || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
               || (b[0] == 192 && b[1] == 168)
               || (b[0] == 169 && b[1] == 254);
    }
}
