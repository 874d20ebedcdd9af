/*
 * Provides the VAPID key pair and subject used for Web Push, kept in a JSON file under the public
 * path. The constructor only loads the file. A missing pair is generated lazily the first time any
 * key or the subject is requested, and is then saved. EstaConfigurado only checks and never
 * generates, so when no file exists it reports false until one of the getters has run.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Comunes;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Claves VAPID persistidas en archivo JSON (<c>crm-webpush-vapid.json</c>) bajo <see cref="FuncionesComunes.PUBLIC_PATH"/>.
/// Si el archivo no existe al primer uso, se genera un par P-256 y se guarda.
/// </summary>
public class WebPushVapidStore : IWebPushVapidStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    private readonly object _lock = new();
    /// <summary>
    /// Mutable, because AsegurarPar fills in the keys and subject in place under _lock.
    /// </summary>
    private VapidFile _datos;

    public WebPushVapidStore()
    {
        _filePath = Path.Combine(FuncionesComunes.PUBLIC_PATH, "crm-webpush-vapid.json");
        _datos = Cargar(_filePath) ?? new VapidFile();
    }

    public string ObtenerClavePublica()
    {
        AsegurarPar();
        return _datos.PublicKey;
    }

    public string ObtenerClavePrivada()
    {
        AsegurarPar();
        return _datos.PrivateKey;
    }

    public string ObtenerSubject()
    {
        AsegurarPar();
        // Falls back to the default subject when the file held an empty one.
        return string.IsNullOrWhiteSpace(_datos.Subject) ? "mailto:soporte@seldetia.example" : _datos.Subject!;
    }

    public bool EstaConfigurado()
    {
        lock (_lock)
        {
            return !string.IsNullOrWhiteSpace(_datos.PublicKey) && !string.IsNullOrWhiteSpace(_datos.PrivateKey);
        }
    }

    private void AsegurarPar()
    {
        lock (_lock)
        {
            // Once both keys exist nothing is regenerated, so keys loaded from the file survive
            // restarts.
            if (!string.IsNullOrWhiteSpace(_datos.PublicKey) && !string.IsNullOrWhiteSpace(_datos.PrivateKey))
            {
                return;
            }

            (string pub, string priv) par = GenerarParVapid();
            _datos.PublicKey = par.pub;
            _datos.PrivateKey = par.priv;
            if (string.IsNullOrWhiteSpace(_datos.Subject))
            {
                _datos.Subject = "mailto:soporte@seldetia.example";
            }

            // If this save fails, the pair lives only in memory, and the next process start
            // generates a different one.
            Guardar();
        }
    }

    private static (string publicKey, string privateKey) GenerarParVapid()
    {
        using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // includePrivateParameters exposes D, the 32-byte private scalar, alongside the public
        // point Q.
        ECParameters parametros = ecdsa.ExportParameters(includePrivateParameters: true);

        // Clave pública sin comprimir (65 bytes): 0x04 + X(32) + Y(32)
        byte[] publica = new byte[65];
        publica[0] = 0x04;
        Buffer.BlockCopy(parametros.Q.X!, 0, publica, 1, 32);
        Buffer.BlockCopy(parametros.Q.Y!, 0, publica, 33, 32);

        // Both parts are returned as base64url without padding: the 65-byte public key gives 87
        // characters and the 32-byte private key gives 43.
        return (Base64UrlEncode(publica), Base64UrlEncode(parametros.D!));
    }

    private static string Base64UrlEncode(byte[] data)
    {
        // Uses the URL-safe alphabet: '+' becomes '-', '/' becomes '_', and trailing '=' padding
        // is removed.
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static VapidFile? Cargar(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                // A null result makes the constructor start from an empty VapidFile, and a read or
                // parse error ends the same way after being logged.
                return null;
            }

            string json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<VapidFile>(json);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[WebPush] No se pudo leer {Archivo}", filePath);
            return null;
        }
    }

    private void Guardar()
    {
        try
        {
            string? dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(_filePath, JsonSerializer.Serialize(_datos, JsonOptions));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[WebPush] No se pudo guardar {Archivo}", _filePath);
        }
    }

    private sealed class VapidFile
    {
        public string PublicKey { get; set; } = string.Empty;
        public string PrivateKey { get; set; } = string.Empty;
        public string Subject { get; set; } = "mailto:soporte@seldetia.example";
    }
}
