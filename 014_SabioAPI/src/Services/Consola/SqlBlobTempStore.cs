using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Options;
using SabioAPI.Configuration;

namespace SabioAPI.Services.Consola;

/// <summary>
/// Registro en memoria: token opaco → ruta de un archivo temporal con el contenido de un
/// BLOB, para que el visor lo sirva. Los tokens vencen tras BlobTokenTtlMinutes y un
/// barrido periódico borra sus archivos.
/// </summary>
public sealed class SqlBlobTempStore : IDisposable
{
    private sealed record BlobEntry(string Path, DateTimeOffset CreatedUtc);

    /// <summary>
    /// Prefijo común de los archivos temporales del visor.
    /// </summary>
    public const string PrefijoArchivo = "sabio-consola-blob-";

    private readonly ConcurrentDictionary<string, BlobEntry> _entries =
        new(StringComparer.Ordinal);
    private readonly TimeSpan _ttl;
    private readonly Timer _sweepTimer;
    private bool _disposed;

    public SqlBlobTempStore(IOptions<ConsolaSqlOptions> options)
    {
        // At least one minute; the same TTL applies to tokens and to the age of orphaned files on
        // disk.
        var minutos = Math.Max(1, options.Value.BlobTokenTtlMinutes);
        _ttl = TimeSpan.FromMinutes(minutos);
        _sweepTimer = new Timer(_ => Sweep(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

        // Archivos huérfanos de una corrida anterior del proceso (SIGKILL/corte de luz): el
        // registro en memoria nació vacío y nadie los apunta, pero sin este barrido nada
        // limpiaría el %TEMP%.
        BorrarHuerfanos();
    }

    /// <summary>Registra el archivo y devuelve el token opaco que lo identifica.</summary>
    public string RegisterFile(string absolutePath)
    {
        // 32 hex characters with no dashes, unguessable in practice and stable as a URL segment.
        var token = Guid.NewGuid().ToString("N");
        _entries[token] = new BlobEntry(absolutePath, DateTimeOffset.UtcNow);
        return token;
    }

    public string? TryGetPath(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }
        if (!_entries.TryGetValue(token, out var entrada))
        {
            return null;
        }
        // An expired token is rejected and its file deleted right away, without waiting for the
        // next sweep.
        if (DateTimeOffset.UtcNow - entrada.CreatedUtc > _ttl)
        {
            TryRemove(token);
            return null;
        }
        return entrada.Path;
    }

    /// <summary>
    /// Detección por magic bytes: lee SOLO los primeros 16 bytes del archivo sin cargarlo
    /// entero; <c>application/octet-stream</c>+<c>.bin</c> si no hay match.
    /// </summary>
    public static (string MediaType, string Extension) DetectarTipo(string path)
    {
        // Reads at most 16 bytes; with a shorter file, e.g. 5 bytes, header holds only those 5 and
        // the longer signatures do not match.
        Span<byte> buffer = stackalloc byte[16];
        int leidos;
        using (var fs = File.OpenRead(path))
        {
            leidos = fs.Read(buffer);
        }
        var header = buffer[..leidos];

        if (StartsWithFirma(header, 0x25, 0x50, 0x44, 0x46))                                  // %PDF
        {
            return ("application/pdf", ".pdf");
        }
        if (StartsWithFirma(header, 0x89, 0x50, 0x4E, 0x47))                                  // ‰PNG
        {
            return ("image/png", ".png");
        }
        if (StartsWithFirma(header, 0xFF, 0xD8, 0xFF))                                        // JPEG
        {
            return ("image/jpeg", ".jpg");
        }
        if (StartsWithFirma(header, 0x47, 0x49, 0x46, 0x38))                                  // GIF8
        {
            return ("image/gif", ".gif");
        }
        if (StartsWithFirma(header, 0x42, 0x4D))                                              // BM
        {
            return ("image/bmp", ".bmp");
        }
        if (StartsWithFirma(header, 0x50, 0x4B, 0x03, 0x04))                                  // PK ZIP (docx/xlsx/odt…)
        {
            return ("application/zip", ".zip");
        }
        // RIFF also covers WAV and AVI, so bytes 8 and 9 are also checked, which requires at least
        // 12 bytes read.
        if (leidos >= 12 &&
            StartsWithFirma(header, 0x52, 0x49, 0x46, 0x46) &&                                // RIFF
            header[8] == 0x57 && header[9] == 0x45)                                           // WE (WEBP)
        {
            return ("image/webp", ".webp");
        }

        // Texto: se salta el BOM UTF-8 y los espacios iniciales.
        var texto = StartsWithFirma(header, 0xEF, 0xBB, 0xBF) ? header[3..] : header;
        // Latin1 maps each byte to one character and never fails on invalid sequences; only the
        // first character matters.
        var primera = Encoding.Latin1.GetString(texto).TrimStart(' ', '\r', '\n', '\t');
        if (primera.StartsWith('<'))
        {
            return ("application/xml", ".xml");
        }
        if (primera.StartsWith('{') || primera.StartsWith('['))
        {
            return ("application/json", ".json");
        }
        return ("application/octet-stream", ".bin");
    }

    public void TryRemove(string token)
    {
        if (!_entries.TryRemove(token, out var entrada))
        {
            return;
        }
        TryDeleteFile(entrada.Path);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    private void Sweep()
    {
        if (_disposed)
        {
            return;
        }
        var limite = DateTimeOffset.UtcNow - _ttl;
        foreach (var kv in _entries.ToArray())
        {
            // Only the thread that wins TryRemove deletes the file, so TryRemove and the sweep
            // never delete it twice.
            if (kv.Value.CreatedUtc < limite && _entries.TryRemove(kv.Key, out var viejo))
            {
                TryDeleteFile(viejo.Path);
            }
        }
        BorrarHuerfanos();
    }

    /// <summary>
    /// Borra del directorio temporal los archivos del visor cuya última escritura es más
    /// vieja que el TTL de los tokens.
    /// </summary>
    private void BorrarHuerfanos()
    {
        try
        {
            var vencido = DateTime.UtcNow - _ttl;
            // Only matches files with the prefix and the .bin extension; temporary files with
            // another extension are not cleaned up here.
            var pictogramas = Directory.EnumerateFiles(Path.GetTempPath(), $"{PrefijoArchivo}*.bin");
            foreach (var viejo in pictogramas)
            {
                // Uses the last write time, not the token's creation time, so a file still being
                // written is not deleted.
                if (File.GetLastWriteTimeUtc(viejo) < vencido)
                {
                    TryDeleteFile(viejo);
                }
            }
        }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        try
        {
            _sweepTimer.Dispose();
        }
        catch { }

        foreach (var kv in _entries.ToArray())
        {
            if (_entries.TryRemove(kv.Key, out var entrada))
            {
                TryDeleteFile(entrada.Path);
            }
        }
    }

    internal static bool StartsWithFirma(ReadOnlySpan<byte> span, params byte[] firma)
    {
        // A header shorter than the signature never matches, even if it shares a prefix with it.
        return span.Length >= firma.Length && span[..firma.Length].SequenceEqual(firma);
    }
}
