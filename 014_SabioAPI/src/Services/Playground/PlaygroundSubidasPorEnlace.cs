using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SabioAPI.Services.Playground;

/// <summary>Enlaces de bajada de una subida, cada uno con un token al azar, un tope de tamaño y un vencimiento.</summary>
public sealed class PlaygroundSubidasPorEnlace
{
    /// <summary>Cuánto vive un enlace desde que se registra.</summary>
    public static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(30);
    private readonly ConcurrentDictionary<string, Enlace> _porToken = new(StringComparer.Ordinal);
    // Cuánto puede pesar lo que baja un enlace registrado sin tamaño; con tamaño, el tope es ese más un veinteavo y un mega.
    private const long TopeSinTamano = 4L * 1024 * 1024 * 1024;

    public sealed record Enlace(string Subida, string Ruta, long Tope, DateTime Vence);

    public string Registrar(string subida, string ruta, long tamano)
    {
        Purgar();
        // 24 random bytes make a 48-character lowercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // A 100 MB upload gets a cap of 100 + 5 + 1 = 106 MB; a size of zero or less falls back to
        // 4 GB.
        var tope = tamano > 0 ? tamano + tamano / 20 + 1024 * 1024 : TopeSinTamano;
        _porToken[token] = new Enlace(subida, ruta, tope, DateTime.UtcNow + Vigencia);
        return token;
    }

    public Enlace? Buscar(string token)
    {
        Purgar();
        // A link whose file has since been deleted is treated as missing but is not removed here.
        return _porToken.TryGetValue(token ?? string.Empty, out var enlace) && System.IO.File.Exists(enlace.Ruta) ? enlace : null;
    }

    /// <summary>Saca el enlace para que no se pueda volver a usar.</summary>
    public void Gastar(string token) => _porToken.TryRemove(token ?? string.Empty, out _);

    private void Purgar()
    {
        // Removing entries while enumerating is allowed on a ConcurrentDictionary; expiry is
        // compared in UTC, as it was set.
        foreach (var vencido in _porToken)
            if (vencido.Value.Vence < DateTime.UtcNow) _porToken.TryRemove(vencido.Key, out _);
    }
}
