using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia;

/// <summary>
/// La identidad con la que Selrovik entra por adentro del proceso: la de la cuenta que maneja el encargo, armada con las mismas claims que lleva el token de la puerta para que cada acceso la lea igual.
/// </summary>
public static class SelrovikIdentidad
{
    private static readonly TimeSpan DuracionSesion = TimeSpan.FromHours(3);

    /// <summary>
    /// La identidad para que Selrovik trabaje como esa cuenta. <paramref name="esRoot"/> agrega el rol de interno de arriba del todo; un agente de trabajo entra sin él y esos caminos se le cierran como a cualquier cuenta sin el permiso.
    /// <paramref name="llave"/> arma además el token de la sesión, para que las llamadas que lo lean hablen en nombre de esa cuenta.</summary>
    public static DefaultHttpContext Contexto(string alias, string login, int numero, bool esRoot, string origen, string llave = null)
    {
        // Same claim names and integer types as the gateway token, so code reading claims sees
        // this identity the same way.
        var claims = new List<Claim>
        {
            new("Alias", alias),
            new("User", login),
            new("TipoUsuario", ((int)TipoUsuario.Interno).ToString(), "http://www.w3.org/2001/XMLSchema#integer32"),
            new("UserId", numero.ToString(), "http://www.w3.org/2001/XMLSchema#integer32"),
            new("role", "Interno")
        };
        // Without this extra role, every check for "InternoRoot" fails for the agent, as it would
        // for any account without it.
        if (esRoot)
        {
            claims.Add(new Claim("role", "InternoRoot"));
        }
        var contexto = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(
                claims, origen, "User", "role"))
        };
        // With no key there is no Authorization header; only the in-process principal exists.
        if (!string.IsNullOrWhiteSpace(llave))
        {
            // El token lleva lo mismo que el de la puerta, pero de 3 horas: se genera al vuelo y no se guarda.
            contexto.Request.Headers.Authorization = new StringValues("Bearer " + Token(claims, llave));
        }
        return contexto;
    }

    /// <summary>
    /// Signed with HMAC-SHA256 over the UTF-8 bytes of the key; no issuer or audience is set.
    /// </summary>
    private static string Token(IEnumerable<Claim> claims, string llave)
    {
        var credenciales = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(llave)), SecurityAlgorithms.HmacSha256);
        var token = new JwtSecurityToken(
            claims: claims,
            expires: DateTime.Now.Add(DuracionSesion),
            signingCredentials: credenciales);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
