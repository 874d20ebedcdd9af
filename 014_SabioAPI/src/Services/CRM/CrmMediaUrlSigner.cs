/*
 * Signs relative media URLs by appending the alias `a`, an expiry `exp` and an HMAC-SHA256 `sig`.
 * It later accepts a request by checking those query values or, failing that, by the alias claim
 * of an authenticated internal user. Signing and validation both pass CalcularSig the canonical
 * URL built by CanonicoSinFirma. That form drops exp, sig and token and sorts the rest, so query
 * order does not change the signature.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SabioAPI.Extensions;

namespace SabioAPI.Services.CRM;

/// <summary>
/// HMAC con <c>Settings:Llave</c>; ventana de 30 min y TTL HTTP alineado (+1 h).
/// </summary>
public class CrmMediaUrlSigner : ICrmMediaUrlSigner
{
    private const long VentanaSegundos = 30 * 60;
    private static readonly TimeSpan Vigencia = TimeSpan.FromHours(1);

    private readonly byte[] _clave;

    public CrmMediaUrlSigner(IConfiguration configuration)
    {
        // The "crm-media|" prefix keeps this HMAC key distinct from other uses of the same
        // setting.
        var secreto = configuration["Settings:Llave"] ?? string.Empty;
        _clave = Encoding.UTF8.GetBytes("crm-media|" + secreto);
    }

    public string Firmar(string relativeUrl, string alias)
    {
        // Blank input is returned unchanged and unsigned.
        if (string.IsNullOrWhiteSpace(relativeUrl) || string.IsNullOrWhiteSpace(alias))
        {
            return relativeUrl;
        }

        var expirarEn = DateTimeOffset.UtcNow.Add(Vigencia).ToUnixTimeSeconds();
        // Rounds the expiry up to the next 1800-second boundary, so URLs signed within the same
        // window get the same exp and signature. For example, now+1h = 1000 gives
        // (1000+1799)/1800*1800 = 1800. The effective lifetime is therefore between one hour and
        // just under ninety minutes.
        var expTrunc = ((expirarEn + VentanaSegundos - 1) / VentanaSegundos) * VentanaSegundos;

        // The alias is added before canonicalizing so it is part of the signed content. exp and
        // sig are appended afterwards, and the canonical form ignores them anyway.
        var conAlias = AgregarQuery(relativeUrl, "a", alias.Trim());
        var canonico = CanonicoSinFirma(conAlias);
        var sig = CalcularSig(alias.Trim(), canonico, expTrunc);

        var conExp = AgregarQuery(conAlias, "exp", expTrunc.ToString());
        return AgregarQuery(conExp, "sig", sig);
    }

    public bool TryResolverAlias(HttpContext context, out string alias)
    {
        alias = string.Empty;
        // A valid signature wins. The token fallback is only tried when the signature check fails.
        if (TryValidarFirma(context.Request, out alias))
        {
            return true;
        }

        var user = context.User;
        if (user?.Identity?.IsAuthenticated != true)
        {
            return false;
        }

        var desdeToken = user.GetAlias();
        // A token alias is accepted only when the user type claim parses as the internal type.
        if (string.IsNullOrEmpty(desdeToken) || !EsInterno(user))
        {
            return false;
        }

        alias = desdeToken;
        return true;
    }

    public bool TryResolverFirma(HttpContext context, out string alias) =>
        TryValidarFirma(context.Request, out alias);

    private bool TryValidarFirma(HttpRequest request, out string alias)
    {
        alias = string.Empty;
        var aParam = request.Query["a"].ToString();
        var expParam = request.Query["exp"].ToString();
        var sigParam = request.Query["sig"].ToString();
        if (string.IsNullOrWhiteSpace(aParam) || string.IsNullOrWhiteSpace(expParam) || string.IsNullOrWhiteSpace(sigParam))
        {
            return false;
        }

        // exp is also inside the HMAC message, so altering it to extend the lifetime breaks the
        // signature.
        if (!long.TryParse(expParam, out var exp) || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return false;
        }

        // Canonicalizes the actual path and query, so any extra parameter other than exp, sig or
        // token changes the expected signature.
        var canonico = CanonicoSinFirma(request.Path + request.QueryString);
        var esperada = CalcularSig(aParam.Trim(), canonico, exp);
        var bRecibida = Encoding.UTF8.GetBytes(sigParam.Trim());
        var bEsperada = Encoding.UTF8.GetBytes(esperada);
        if (bRecibida.Length != bEsperada.Length ||
            !CryptographicOperations.FixedTimeEquals(bRecibida, bEsperada))
        {
            return false;
        }

        alias = aParam.Trim();
        return true;
    }

    private string CalcularSig(string alias, string canonico, long exp)
    {
        // Newline separators keep the alias, URL and expiry from running into each other.
        var mensaje = $"{alias}\n{canonico}\n{exp}";
        using var hmac = new HMACSHA256(_clave);
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(mensaje));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string CanonicoSinFirma(string relativeUrl)
    {
        var idx = relativeUrl.IndexOf('?', StringComparison.Ordinal);
        if (idx < 0)
        {
            return relativeUrl;
        }

        var path = relativeUrl[..idx];
        var query = relativeUrl[(idx + 1)..];
        // Each pair is split at the first '='. Names are unescaped and re-escaped so that encoding
        // differences in names cancel out. Values are kept exactly as received.
        var partes = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length > 0)
            .Select(p => (Nombre: Uri.UnescapeDataString(p[0]), Valor: p.Length > 1 ? p[1] : string.Empty))
            .Where(p => !p.Nombre.Equals("exp", StringComparison.OrdinalIgnoreCase))
            .Where(p => !p.Nombre.Equals("sig", StringComparison.OrdinalIgnoreCase))
            .Where(p => !p.Nombre.Equals("token", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Nombre, StringComparer.Ordinal)
            .Select(p => $"{Uri.EscapeDataString(p.Nombre)}={p.Valor}");
        var canon = string.Join("&", partes);
        // When only removed parameters were present, the bare path is returned without '?'.
        return string.IsNullOrEmpty(canon) ? path : path + "?" + canon;
    }

    private static bool EsInterno(System.Security.Claims.ClaimsPrincipal user)
    {
        var tipo = user.FindFirst("TipoUsuario")?.Value;
        return int.TryParse(tipo, out var n) && n == (int)TipoUsuario.Interno;
    }

    private static string AgregarQuery(string url, string key, string value)
    {
        var sep = url.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return $"{url}{sep}{Uri.EscapeDataString(key)}={Uri.EscapeDataString(value)}";
    }
}
