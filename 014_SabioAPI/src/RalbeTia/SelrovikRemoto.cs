using SabioAPI.Services;
using SabioAPI.Services.Configuration;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.RalbeTia;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace SabioAPI.RalbeTia;

/// <summary>
/// El pase de Selrovik: deja a un servidor mirar la charla y manejar el encargo que viven en otro.
/// </summary>
public sealed record ModeloCentral(string UrlBase, string Pase);

public sealed class PasesDeSelrovik
{
    private sealed record Pase(string ServidorId, string Alias, DateTime Vence)
    {
        /// <summary>Marcado cuando el servidor que lo pidió lo comprobó para su alias.</summary>
        public bool Comprobado { get; set; }
    }

    /// <summary>
    /// A pass lasts two hours from issue, for example issued at 10:00 UTC and expiring at 12:00
    /// UTC.
    /// </summary>
    private static readonly TimeSpan Vida = TimeSpan.FromHours(2);
    private readonly ConcurrentDictionary<string, Pase> _pases = new(StringComparer.Ordinal);

    /// <summary>
    /// Pase nuevo para <paramref name="alias"/> a nombre del servidor que lo pidió. Los vencidos se barren en la misma
    /// pasada, así no crece solo.
    /// </summary>
    public AgentPaseRemotoDTO Emitir(string servidorId, string alias)
    {
        var ahora = DateTime.UtcNow;
        // Expired passes are swept only when a new one is issued, so the dictionary holds at most
        // the passes issued within the last two hours plus the new one.
        foreach (var (clave, pase) in _pases)
        {
            if (pase.Vence <= ahora) _pases.TryRemove(clave, out _);
        }

        // 32 random bytes give a 64-character lowercase hex string; the string is the pass itself
        // and its dictionary key.
        var numero = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var vence = ahora + Vida;
        // The alias is stored trimmed; the check trims the caller's alias too and compares
        // case-insensitively.
        _pases[numero] = new Pase(servidorId, alias.Trim(), vence);
        return new AgentPaseRemotoDTO { Pase = numero, Vence = vence };
    }

    /// <summary>Vale mientras exista y no haya vencido.</summary>
    public bool Vale(string pase) =>
        !string.IsNullOrEmpty(pase) && _pases.TryGetValue(pase, out var p) && p.Vence > DateTime.UtcNow;

    /// <summary>
    /// Comprueba un pase contra quien lo emitió: si lo emitió <paramref name="servidorId"/> y el alias
    /// de la llamada es el del pase, queda marcado como comprobado (<see cref="FueComprobado"/>) y se
    /// devuelve su vencimiento.
    /// </summary>
    public DateTime? ComprobarEn(string pase, string servidorId, string alias)
    {
        // Any miss returns null without saying which: unknown, expired, other server, or other
        // alias.
        if (string.IsNullOrEmpty(pase)
            || !_pases.TryGetValue(pase, out var p)
            || p.Vence <= DateTime.UtcNow
            || !string.Equals(p.ServidorId, servidorId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(p.Alias, alias?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // This flag is only ever set; checking again later keeps it true and returns the same
        // expiry.
        p.Comprobado = true;
        return p.Vence;
    }

    /// <summary>Un pase que se emitió acá y ya fue comprobado alguna vez.</summary>
    public bool FueComprobado(string pase) =>
        !string.IsNullOrEmpty(pase) && _pases.TryGetValue(pase, out var p) && p.Comprobado;
}

/// <summary>
/// Lado conectado: lee el pase del encabezado, le pregunta a la central si vale y hasta cuándo, y recuerda
/// los validados hasta que vencen.
/// </summary>
public sealed class PaseDeLaCentral(ConfiguracionRemotaCentral central, IHttpClientFactory httpClients)
{
    /// <summary>Encabezado que lleva el pase de la charla.</summary>
    public const string Encabezado = "X-Selrovik-Pase";

    private readonly ConcurrentDictionary<string, DateTime> _validos = new(StringComparer.Ordinal);

    private static string Clave(string pase, string alias) => pase + "\n" + alias;

    private static string PaseDe(HttpContext contexto)
    {
        var pase = contexto?.Request.Headers[Encabezado].ToString();
        return pase is { Length: > 0 } ? pase.Trim() : null;
    }

    /// <summary>Hay un pase en la llamada, bueno o malo.</summary>
    public static bool TraePase(HttpContext contexto) => PaseDe(contexto) is not null;

    /// <summary>Prueba el pase de la llamada en la central: vale si es de un interno de arriba del todo y la central lo conoce y lo da por vivo.</summary>
    public async Task<bool> ValidarDelPedidoAsync(HttpContext contexto)
    {
        var pase = PaseDe(contexto);
        // A pass counts only on a root internal call; any other call is refused before the cache
        // or the central server is used.
        if (pase is null || !contexto.User.IsInRole("InternoRoot")) return false;
        // A pass already validated and not yet expired skips the network call.
        if (VigenteEn(contexto)) return true;

        if (ConfiguracionRemotaCanal.IdentidadDeEsteServidor() is not (var id, var llave))
            return false; // sin identidad registrada no se puede preguntar.

        var alias = ApiUseCaseAuthorization.GetAliasFromClaims(contexto);
        // Without an alias the central server has nothing to match the pass against, so the call
        // is refused here.
        if (string.IsNullOrWhiteSpace(alias)) return false;

        try
        {
            using var respuesta = await httpClients.CreateClient("configuracion-remota")
                .PostAsJsonAsync(central.UrlCentral + "/ralbetia/remoto/validar",
                    new AgentPaseValidarRequestDTO { Id = id, Llave = llave, Pase = pase, Alias = alias },
                    contexto.RequestAborted);
            if (!respuesta.IsSuccessStatusCode) return false;

            var resultado = await respuesta.Content.ReadFromJsonAsync<AgentPaseValidadoDTO>(contexto.RequestAborted);
            if (resultado is not { Ok: true }) return false;

            // Expired entries are pruned only when a new pass is validated, which limits the cache
            // to passes that are still alive or recently expired.
            foreach (var (clave, vence) in _validos)
            {
                if (vence <= DateTime.UtcNow) _validos.TryRemove(clave, out _);
            }
            // The cache keeps the expiry the central server returned, so this side never keeps a
            // pass beyond what the central server allows.
            _validos[Clave(pase, alias)] = resultado.Vence;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Comunes.MyLogger.logger.Warning(ex, "Selrovik remoto: no se pudo comprobar un pase con la central");
            return false;
        }
    }

    /// <summary>Vigente solo si lo validó <em>este</em> controlador para una llamada de interno de arriba del todo que lo haya traído.</summary>
    public bool VigenteEn(HttpContext contexto)
    {
        // Repeats the root check so a cached pass cannot be reused by a call without that role.
        if (contexto?.User.IsInRole("InternoRoot") is not true) return false;
        var pase = PaseDe(contexto);
        var alias = ApiUseCaseAuthorization.GetAliasFromClaims(contexto);
        return pase is not null && !string.IsNullOrWhiteSpace(alias)
            && _validos.TryGetValue(Clave(pase, alias), out var vence) && vence > DateTime.UtcNow;
    }

    /// <summary>Sin pase vigente, nada sobre qué abrir.</summary>
    public ModeloCentral ModeloDe(HttpContext contexto)
    {
        if (!VigenteEn(contexto)) return null;
        var pase = PaseDe(contexto);
        return pase is null ? null : new ModeloCentral(central.UrlCentral + "/ralbetia/remoto/modelo", pase);
    }
}
