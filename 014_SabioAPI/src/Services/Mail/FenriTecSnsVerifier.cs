using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Mail
{
    /// <summary>
    /// Verifica la firma de los avisos SNS. Todo lo que se verifica se toma del cuerpo recibido, y la firma se
    /// valida contra el certificado público que el aviso indica, bajado solo desde el host oficial de SNS.
    /// Si la firma no da, no hay aviso.
    /// </summary>
    internal sealed class FenriTecSnsVerifier
    {
        // Host oficial de SNS: sns.<región>.amazonaws.com. Solo de ahí se aceptan certificados.
        private static readonly Regex HostSns = new Regex(@"^sns\.[a-z0-9\-]+\.amazonaws\.com$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Cada certificado se baja una sola vez por arranque y queda en memoria.
        private static readonly ConcurrentDictionary<string, X509Certificate2> Certs = new();

        private readonly IHttpClientFactory _httpClientFactory;

        public FenriTecSnsVerifier(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public static bool EsUrlSnsAmazon(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && HostSns.IsMatch(uri.Host);
        }

        /// <summary>True si el aviso viene firmado por Amazon. Cualquier cosa fuera de lo previsto = false.</summary>
        public async Task<bool> FirmaValidaAsync(string cuerpo, CancellationToken cancellationToken)
        {
            try
            {
                using var doc = JsonDocument.Parse(cuerpo);
                var root = doc.RootElement;
                if (!TryGet(root, "Type", out var type) || !TryGet(root, "Signature", out var signatureB64)
                    || !TryGet(root, "SigningCertURL", out var certUrl) || !TryGet(root, "SignatureVersion", out var version))
                {
                    return false;
                }
                // The certificate URL comes from the message body itself, so its scheme and host
                // are checked before anything is downloaded; otherwise any server could supply the
                // key that validates its own signature.
                if (!Uri.TryCreate(certUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !HostSns.IsMatch(uri.Host))
                {
                    return false;
                }
                var canonico = ArmarCanonico(root, type);
                // An unknown Type yields an empty string, and so does a missing required field, so
                // both end up rejected here.
                if (canonico is null || canonico.Length == 0)
                {
                    return false;
                }
                var cert = await ObtenerCertificadoAsync(uri, cancellationToken).ConfigureAwait(false);
                if (cert is null)
                {
                    return false;
                }
                // SignatureVersion "2" means SHA256; any other value, including "1", is verified
                // with SHA1.
                var hash = version == "2" ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
                using var rsa = cert.GetRSAPublicKey();
                if (rsa is null)
                {
                    return false;
                }
                // Convert.FromBase64String throws on malformed input, and the catch below turns
                // that into false.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(canonico), Convert.FromBase64String(signatureB64), hash, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                // Lo que no se deja verificar no se confía.
                return false;
            }
        }

        /// <summary>La cadena que se firma: cada campo y su valor en orden alfabético, cada uno con su salto.</summary>
        private static string ArmarCanonico(JsonElement root, string type)
        {
            string[] campos = type switch
            {
                "Notification" => ["Message", "MessageId", "Subject", "Timestamp", "TopicArn", "Type"],
                "SubscriptionConfirmation" or "UnsubscribeConfirmation" => ["Message", "MessageId", "SubscribeURL", "Timestamp", "Token", "TopicArn", "Type"],
                _ => Array.Empty<string>()
            };
            var sb = new StringBuilder();
            foreach (var campo in campos)
            {
                // Subject solo va si Amazon lo mandó.
                if (campo == "Subject" && !root.TryGetProperty("Subject", out _))
                {
                    continue;
                }
                // A required field that is missing or not a JSON string makes the whole canonical
                // string empty.
                if (!TryGet(root, campo, out var valor))
                {
                    return "";
                }
                // Format is "name\nvalue\n" per field, e.g. "Type\nNotification\n"; the order of
                // the arrays above must stay alphabetical or the signature will not match.
                sb.Append(campo).Append('\n').Append(valor).Append('\n');
            }
            return sb.ToString();
        }

        private async Task<X509Certificate2> ObtenerCertificadoAsync(Uri uri, CancellationToken cancellationToken)
        {
            // The cache key is the full absolute URL, so each distinct URL is downloaded once per
            // process and never evicted.
            if (Certs.TryGetValue(uri.AbsoluteUri, out var enCache))
            {
                return enCache;
            }
            var client = _httpClientFactory.CreateClient();
            using var respuesta = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!respuesta.IsSuccessStatusCode)
            {
                // A failed download is not cached, so the next message retries it.
                return null;
            }
            var bytes = await respuesta.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var texto = Encoding.UTF8.GetString(bytes);
            // SNS lo manda en PEM; el formato DER solo por las dudas.
            var cert = texto.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromPem(texto.AsSpan())
                : X509CertificateLoader.LoadCertificate(bytes);
            // If two requests download at once, GetOrAdd keeps the first stored certificate and
            // both return that one.
            return Certs.GetOrAdd(uri.AbsoluteUri, cert);
        }

        private static bool TryGet(JsonElement root, string name, out string valor)
        {
            valor = "";
            if (!root.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            // valor is "" whenever this returns false, so callers never see null.
            valor = prop.GetString() ?? "";
            return true;
        }
    }
}
