using System.Collections.Concurrent;
using Comunes;

namespace SabioAPI.Services.Playground;

/// <summary>Los archivos que el Playground preparó para descargar. La Consola pide un token (recibe la
/// dirección) y se lo lleva; el recurso se va solo, para que el pedido no dependa de que haya alguien
/// logueado.</summary>
public sealed class PlaygroundDescargas
{
    /// <summary>Cuánto queda vigente una descarga antes de que el próximo pedido la barra.</summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Tokens are 32-character hex GUIDs, so ordinal comparison is enough and avoids any
    /// culture-dependent matching.
    /// </summary>
    private readonly ConcurrentDictionary<string, Descarga> _porToken = new(StringComparer.Ordinal);

    /// <summary>Toma lo descargado y lo borra: el token se usa una vez.</summary>
    public (string Archivo, string Nombre)? Tomar(string token)
    {
        Purgar();

        // TryRemove runs first, so a second request with the same token gets null even if the file
        // is still on disk; a file deleted meanwhile also yields null.
        return _porToken.TryRemove(token, out var descarga) && File.Exists(descarga.Archivo)
            ? (descarga.Archivo, descarga.Nombre)
            : null;
    }

    /// <summary>Deja el archivo a la espera y devuelve el token que lo trae.</summary>
    public string Registrar(string archivo, string nombre)
    {
        Purgar();

        var token = Guid.NewGuid().ToString("N");
        // Expiry is stored as an absolute UTC instant, for example registered at 10:00 it expires
        // at 10:15 and is purged by the first request after that.
        _porToken[token] = new Descarga(archivo, nombre, DateTime.UtcNow + Vigencia);
        return token;
    }

    /// <summary>Se lleva las descargas que nadie vino a buscar. El archivo vive en el disco del servidor,
    /// así que dejarlo es seguir ocupándolo para siempre.</summary>
    private void Purgar()
    {
        // The snapshot via ToList keeps the scan stable while entries are removed; only the caller
        // that wins TryRemove deletes the file, so concurrent purges never delete twice.
        foreach (var (token, descarga) in _porToken.Where(p => p.Value.Vence < DateTime.UtcNow).ToList())
            if (_porToken.TryRemove(token, out _))
                try
                {
                    if (File.Exists(descarga.Archivo)) File.Delete(descarga.Archivo);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "Playground: no se pudo borrar la descarga vencida {Archivo}",
                        descarga.Archivo);
                }
    }

    private sealed record Descarga(string Archivo, string Nombre, DateTime Vence);
}
