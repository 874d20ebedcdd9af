using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>
/// La sesión sintética de WhatsApp IA. Es la pieza que faltaba para que este canal
/// sea uno solo con el resto: el agente, el CRUD=IA y el manejador de errores siempre
/// llevaron la misma forma de sesión que el portal manda en sus encabezados, y WhatsApp
/// no tiene encabezados — el número ya quedó ligado a un operador o a un cliente
/// cuando se registró.
///
/// Por eso se arma aquí igual que un JWT, con los mismos nombres de claim
/// (role, User, UserId, TipoUsuario, Alias) y los mismos valores de tipo de usuario
/// que <see cref="AgenteIaUsuario.DesdeClaims"/> espera. Así el alcance de empresa
/// y el filtrado del CRUD funcionan sin ninguna rama nueva para
/// este canal: para el resto de la plataforma esto ES una sesión.
/// </summary>
public static class WiaSesion
{
    /// <summary>Sesión de un CLIENTE del canal.</summary>
    public static DefaultHttpContext DeCliente(string alias, WiaCliente cliente)
    {
        // The claim names and the integer32 value type mirror the portal's JWT, so code that reads
        // claims by name treats this like any session; the user falls back to the name when the
        // mail is blank.
        List<Claim> claims = new()
        {
            new Claim("Alias", alias),
            new Claim("User", string.IsNullOrWhiteSpace(cliente.Mail) ? cliente.Nombre : cliente.Mail.Trim()),
            new Claim("TipoUsuario", ((int)SabioAPI.Services.TipoUsuario.Cliente).ToString(),
                "http://www.w3.org/2001/XMLSchema#integer32"),
            new Claim("UserId", cliente.Numint.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "http://www.w3.org/2001/XMLSchema#integer32"),
            new Claim("role", "Cliente")
        };
        // The alias is passed through so every claim set is wrapped the same way.
        return Sesion(alias, claims);
    }

    /// <summary>Sesión de un OPERADOR: queda como interno del agente.</summary>
    public static DefaultHttpContext DeOperador(string alias, string login, int numero)
    {
        // Same claim set as a customer, but typed as Interno, so the agent treats the operator as
        // an internal user.
        List<Claim> claims = new()
        {
            new Claim("Alias", alias),
            new Claim("User", login),
            new Claim("TipoUsuario", ((int)SabioAPI.Services.TipoUsuario.Interno).ToString(),
                "http://www.w3.org/2001/XMLSchema#integer32"),
            new Claim("UserId", numero.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "http://www.w3.org/2001/XMLSchema#integer32"),
            new Claim("role", "Interno")
        };
        return Sesion(alias, claims);
    }

    /// <summary>
    /// Builds the principal that the rest of the pipeline reads from HttpContext.User.
    /// </summary>
    private static DefaultHttpContext Sesion(string alias, List<Claim> claims)
    {
        // Naming "User" and "role" as the name and role claim types makes Identity.Name and
        // IsInRole read those claims; a non-null authentication type marks the identity as
        // authenticated.
        ClaimsIdentity identidad = new(claims, "WhatsAppIA", "User", "role");
        return new DefaultHttpContext
        {
            User = new ClaimsPrincipal(identidad)
        };
    }
}
