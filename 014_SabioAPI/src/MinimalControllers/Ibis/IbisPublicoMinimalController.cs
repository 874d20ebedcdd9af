/*
 * Exposes the public sign-up endpoints and the company administrator's account endpoints. Most
 * handlers relay to the central service through IbisCentralCliente and return its status and JSON
 * body unchanged via Pasar; local validation and errors are shaped by Falla. Sign-up runs in
 * order: register (captcha plus a per-IP limit), then confirm, which creates the company locally
 * and reports the outcome back to the central. The account area also issues a one-minute,
 * single-use entry code kept in IMemoryCache; the anonymous redemption endpoint consumes it to
 * build an internal JWT.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Comunes;
using Comunes.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Configuration;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.MinimalControllers.CRM;
using SabioAPI.Services.Ibis;
using QuataTia.DTOs.Ibis;
using QuataTia.DTOs.Login;

namespace SabioAPI.MinimalControllers.Ibis;

/// <summary>
/// Lo que la landing publica y Mi cuenta: los pedidos pasan a la central, y el alta crea la
/// empresa de la cuenta.
/// </summary>
public static class IbisPublicoMinimalController
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so Falla bodies come out as
    /// "mensaje" and "campo".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const string Frenado = "Demasiados intentos. Esperá un rato y probá de nuevo.";

    public static void Map(WebApplication app)
    {
        // The size limit is 64 * 1024 = 65,536 bytes per request body for every sign-up route.
        // SoloEnIbis answers 404 when the edition or the central client is not set up.
        var registro = app.MapGroup("ibis/registro")
            .AllowAnonymous()
            .DisableAntiforgery()
            .AddEndpointFilter(SoloEnIbis)
            .WithTags("Ibis")
            .WithMetadata(new RequestSizeLimitAttribute(64 * 1024));

        registro.MapPost("", RegistrarAsync)
            .WithDescription("El registro de la landing: valida el captcha y lo pasa a la central.");

        // A null ficha is sent as an empty value, and it is escaped so it stays one query
        // parameter.
        registro.MapGet("confirmacion", async (string ficha, HttpContext http, [FromServices] IbisCentralCliente central, CancellationToken ct) =>
        {
            var respuesta = await central.PedirAsync(HttpMethod.Get, $"registro/confirmacion?ficha={Uri.EscapeDataString(ficha ?? "")}", null, http, ct);
            return Pasar(respuesta);
        }).WithDescription("A quién le llegó un enlace de confirmación, y el alias que se le propone.");

        registro.MapGet("alias", async (string alias, string? ficha, HttpContext http,
            [FromServices] IbisCentralCliente central, [FromServices] IbisEmpresasService empresas, CancellationToken ct) =>
        {
            // Normalized the same way as in ConfirmarAsync, so " MiEmpresa " becomes "miempresa"
            // in both places and the local lookups agree.
            alias = (alias ?? "").Trim().ToLowerInvariant();
            var falla = IbisDatos.AliasInvalido(alias);
            if (falla != null) return Falla(422, falla, "alias");

            var respuesta = await central.PedirAsync(HttpMethod.Get,
                $"registro/alias?alias={alias}&ficha={Uri.EscapeDataString(ficha ?? "")}", null, http, ct);
            // The local check runs only when the central already answered 200. A local clash still
            // passes when EsLaSuyaAsync shows the alias is the one proposed for this ficha; that
            // costs a second call to the central.
            if (respuesta.Status == 200 && empresas.AliasEnUso(alias) && !await EsLaSuyaAsync(alias, ficha, http, central, ct))
                return Falla(409, "Ese alias ya lo usa otra empresa. Probá con otro.", "alias");
            return Pasar(respuesta);
        }).WithDescription("Si un alias sirve y está libre.");

        registro.MapPost("confirmar", ConfirmarAsync)
            .WithDescription("El titular elige su contraseña y su alias: crea la empresa y su usuario.");

        // Authentication admits both internal roles, but SoloElAdministrador then narrows access
        // to InternoRoot.
        var cuenta = app.MapGroup("ibis/mi-cuenta")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno", "InternoRoot"))
            .AddEndpointFilter(SoloElAdministrador)
            .WithTags("Ibis");

        cuenta.MapGet("", ResumenAsync)
            .WithDescription("El resumen de Mi cuenta de la empresa de la sesión.");

        cuenta.MapGet("uso", async (HttpContext http, [FromServices] IbisCentralCliente central, [FromServices] IbisEmpresasService empresas, CancellationToken ct) =>
        {
            var alias = http.User.GetAlias();
            // The alias comes from the session claims, so each call is scoped to the signed-in
            // company.
            var resumen = await central.PedirAsync<IbisResumenDTO>(HttpMethod.Get, "mi-cuenta", null, http, ct, alias);
            // If the central's summary does not deserialize, its status and body are passed
            // through unchanged.
            if (resumen.Datos == null) return Pasar((resumen.Status, resumen.Cuerpo));
            // The flag is true only for the states "en_prueba" and "solo_lectura"; any other state
            // sends false.
            var uso = await empresas.UsoAsync(alias, resumen.Datos.Estado is "en_prueba" or "solo_lectura", ct);
            return Results.Json(uso, Json);
        }).WithDescription("Lo que la empresa lleva cargado.");

        cuenta.MapGet("facturacion", async (HttpContext http, [FromServices] IbisCentralCliente central, CancellationToken ct)
            => Pasar(await central.PedirAsync(HttpMethod.Get, "mi-cuenta/facturacion", null, http, ct, http.User.GetAlias())))
            .WithDescription("El plan y las facturas.");

        cuenta.MapPost("plan", async (HttpContext http, [FromServices] IbisCentralCliente central, [FromServices] IbisEmpresasService empresas, CancellationToken ct) =>
        {
            var alias = http.User.GetAlias();
            var respuesta = await central.PedirAsync<IbisFacturacionDTO>(HttpMethod.Post, "mi-cuenta/plan", new { }, http, ct, alias);
            // Only a response whose data says Contratado is true ends the trial locally. The
            // central's status and body are returned either way.
            if (respuesta.Datos is { Contratado: true })
                await empresas.TerminarPruebaAsync(alias, ct);
            return Pasar((respuesta.Status, respuesta.Cuerpo));
        }).WithDescription("Contrata el plan.");

        cuenta.MapPost("empresa/arca", async (HttpContext http, [FromServices] IbisCentralCliente central, CancellationToken ct)
            => Pasar(await central.PedirAsync(HttpMethod.Post, "mi-cuenta/empresa/arca", new { }, http, ct, http.User.GetAlias())))
            .WithDescription("Trae de ARCA los datos fiscales.");

        cuenta.MapPost("baja", async ([FromBody] IbisBajaDTO pedido, HttpContext http, [FromServices] IbisCentralCliente central, CancellationToken ct)
            => Pasar(await central.PedirAsync(HttpMethod.Post, "mi-cuenta/baja", pedido, http, ct, http.User.GetAlias())))
            .WithDescription("Da de baja la cuenta.");

        cuenta.MapGet("tickets", async (HttpContext http, [FromServices] IbisCentralCliente central, CancellationToken ct)
            => Pasar(await central.PedirAsync(HttpMethod.Get, "mi-cuenta/tickets", null, http, ct, http.User.GetAlias())))
            .WithDescription("Las consultas de la empresa, con su charla.");

        // Opening a consultation and adding a message both use the key "ibis-consulta:" plus the
        // alias with limit 30. When Tomar refuses, the handler answers 429 without calling the
        // central.
        cuenta.MapPost("tickets", async ([FromBody] IbisTicketNuevoDTO pedido, HttpContext http, [FromServices] IbisCentralCliente central, CancellationToken ct)
            => LandingDiagnosticoMinimalController.Tomar("ibis-consulta:" + http.User.GetAlias(), 30)
                ? Pasar(await central.PedirAsync(HttpMethod.Post, "mi-cuenta/tickets", pedido, http, ct, http.User.GetAlias()))
                : Falla(429, Frenado)).WithDescription("Abre una consulta.");

        cuenta.MapPost("tickets/{numero:int}/mensajes", async (int numero, [FromBody] IbisTextoDTO pedido, HttpContext http, [FromServices] IbisCentralCliente central, CancellationToken ct)
            => LandingDiagnosticoMinimalController.Tomar("ibis-consulta:" + http.User.GetAlias(), 30)
                ? Pasar(await central.PedirAsync(HttpMethod.Post, $"mi-cuenta/tickets/{numero}/mensajes", pedido, http, ct, http.User.GetAlias()))
                : Falla(429, Frenado)).WithDescription("Suma un mensaje a una consulta.");

        cuenta.MapPost("entrada", (HttpContext http, [FromServices] IConfiguration configuracion, [FromServices] IMemoryCache memoria) =>
        {
            var portal = (configuracion["Settings:Ibis:UrlPortal"] ?? "").TrimEnd('/');
            // Returns 503 when no portal URL is configured or the UserId claim is missing or not
            // an integer.
            if (portal.Length == 0 || !int.TryParse(http.User.FindFirst("UserId")?.Value, out var userId))
                return Falla(503, "El sistema todavía no está disponible.");

            // 24 random bytes become a 48-character hex code.
            var codigo = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            // The cached value is the (alias, userId) pair that CanjearAsync later reads back.
            // Size = 1 is required if the cache has a size limit, because sized caches reject
            // entries without a size.
            memoria.Set(ClaveDeEntrada(codigo), (http.User.GetAlias(), userId), new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(60),
                Size = 1
            });
            // The portal receives the alias and the code. The session's token is not part of the
            // URL.
            return Results.Json(new { url = $"{portal}/?alias={http.User.GetAlias()}&entrada={codigo}" }, Json);
        }).WithDescription("Un pase de un solo uso, que dura un minuto, para entrar al sistema desde "
                          + "Mi cuenta.");

        // El portal lo canjea: un código que no existe o que venció devuelve la falla de login.
        app.MapPost("cuenta/entrada", CanjearAsync)
            .AllowAnonymous()
            .DisableAntiforgery()
            .AddEndpointFilter(SoloEnIbis)
            .WithTags("Ibis")
            .WithDescription("El portal canjea el pase de Mi cuenta por la sesión del sistema.");
    }

    /// <summary>
    /// El alta, tal cual la armó la landing: valida el captcha, frena los intentos por IP, y lo que
    /// sigue es de la central. El campo trampa para robots tiene que llegar en blanco.
    /// </summary>
    private static async Task<IResult> RegistrarAsync([FromBody] IbisRegistroDTO pedido,
        HttpContext http, [FromServices] IbisCentralCliente central, [FromServices] IConfiguration configuracion,
        [FromServices] IHttpClientFactory clientes, CancellationToken ct)
    {
        // A filled honeypot gets 202, so a bot sees success while nothing is forwarded.
        if (!string.IsNullOrEmpty(pedido.Sitio))
            return Results.Accepted();                              // lo escribió el robot, no la landing

        // The rate limit comes before the captcha check, so failed captchas also use up the IP's
        // allowance of 12.
        var ip = LandingDiagnosticoMinimalController.IpCliente(http);
        if (!LandingDiagnosticoMinimalController.Tomar($"ibis-registro:{ip}", 12))
            return Falla(429, Frenado);

        if (!await CaptchaValidoAsync(pedido.Captcha, ip, configuracion, clientes, ct))
            return Falla(422, "No pudimos comprobar que seas una persona. Recargá la página y probá de nuevo.",
                "captcha");

        // The captcha token is cleared before forwarding, so the central never receives it.
        pedido.Captcha = null;
        var respuesta = await central.PedirAsync(HttpMethod.Post, "registro", pedido, http, ct);
        return Pasar(respuesta);
    }

    /// <summary>
    /// El titular elige su contraseña: la central marca la ficha y entrega el alta, y acá se crea la
    /// empresa y su usuario; después se le avisa a la central cómo salió.
    /// </summary>
    private static async Task<IResult> ConfirmarAsync([FromBody] IbisConfirmarDTO pedido, HttpContext http,
        [FromServices] IbisCentralCliente central, [FromServices] IbisEmpresasService empresas, CancellationToken ct)
    {
        // Limited per IP with 20 before any validation, so rejected passwords and aliases also
        // count.
        var ip = LandingDiagnosticoMinimalController.IpCliente(http);
        if (!LandingDiagnosticoMinimalController.Tomar($"ibis-confirmar:{ip}", 20))
            return Falla(429, Frenado);

        // A non-null result names what the password lacks, and it is shown inside the 422 message.
        var clave = IbisDatos.LoQueLeFaltaALaClave(pedido.Clave);
        if (clave != null) return Falla(422, "A la contraseña le falta: " + clave + ".", "clave");

        var alias = (pedido.Alias ?? "").Trim().ToLowerInvariant();
        var mal = IbisDatos.AliasInvalido(alias);
        if (mal != null) return Falla(422, mal, "alias");

        // Si el alias ya lo usa otra cuenta, la central ni necesita enterarse.
        if (empresas.AliasEnUso(alias) && !await EsLaSuyaAsync(alias, pedido.Ficha, http, central, ct))
            return Falla(409, "Ese alias ya lo usa otra empresa. Probá con otro.", "alias");

        // Only the ficha and the normalized alias go to the central; the password stays here and
        // is used only by CrearAsync.
        var (estado, cuerpo, alta) = await central.PedirAsync<IbisAltaDTO>(HttpMethod.Post, "registro/confirmar",
            new IbisConfirmarDTO { Ficha = pedido.Ficha, Alias = alias }, http, ct);
        // A null alta means the central refused or failed; its answer is passed through.
        if (alta == null) return Pasar((estado, cuerpo));

        var (usuario, fallaDelAlta) = await empresas.CrearAsync(alta, pedido.Clave, ct);
        // The outcome is always reported to the central, including a creation failure, with an
        // empty user when none was created.
        var reporte = await central.PedirAsync(HttpMethod.Post, $"cuentas/{alta.Cuenta}/empresa",
            new IbisEmpresaCreadaDTO { Alias = alta.Alias, Usuario = usuario ?? "", Falla = fallaDelAlta }, http, ct);
        // Either a local creation failure or a non-200 report turns into a logged 503. The message
        // invites a retry with the same link.
        if (fallaDelAlta != null || reporte.Status != 200)
        {
            MyLogger.logger.Error("Ibis: la empresa {Alias} de la cuenta {Cuenta} no quedó creada: {Motivo}",
                alta.Alias, alta.Cuenta, fallaDelAlta ?? "la central contestó " + reporte.Status);
            return Falla(503, "No pudimos crear tu empresa en este momento. Probá de nuevo en unos minutos " +
                              "con el mismo enlace.");
        }

        // Usuario in the reply is the alta's mail, not the value CrearAsync returned.
        return Results.Json(new IbisCreadaDTO { Alias = alta.Alias, Usuario = alta.Mail }, Json);
    }

    /// <summary>
    /// Mi cuenta de la empresa de la sesión: lo que dice la central, el mapa para entrar al sistema
    /// y los primeros pasos según lo que la empresa ya cargó.
    /// </summary>
    private static async Task<IResult> ResumenAsync(HttpContext http, [FromServices] IbisCentralCliente central,
        [FromServices] IbisEmpresasService empresas, [FromServices] IConfiguration configuracion, CancellationToken ct)
    {
        var alias = http.User.GetAlias();
        var resumen = await central.PedirAsync<IbisResumenDTO>(HttpMethod.Get, "mi-cuenta", null, http, ct, alias);
        // Like the usage route, an undeserializable summary is relayed as is.
        if (resumen.Datos == null) return Pasar((resumen.Status, resumen.Cuerpo));

        var portal = (configuracion["Settings:Ibis:UrlPortal"] ?? "").TrimEnd('/');
        // With no portal configured, Erp and Acceso keep whatever the central sent.
        if (portal.Length > 0)
        {
            resumen.Datos.Erp = $"{portal}/?alias={alias}";
            resumen.Datos.Acceso = new()
            {
                Alias = alias,
                Usuario = resumen.Datos.Titular.Mail
            };
        }

        // Los "primeros pasos" se marcan solos según lo que la empresa ya tiene cargado.
        var cuenta = await empresas.ContarAsync(alias, ct);
        // Known keys are overwritten from local counts, even to false: a count of 3 clients marks
        // "cliente" done, and a missing count reads as 0. Unknown keys keep the central's value.
        foreach (var paso in resumen.Datos.PrimerosPasos)
            paso.Hecho = paso.Clave switch
            {
                "cliente" => cuenta.GetValueOrDefault("clientes") > 0,
                "articulo" => cuenta.GetValueOrDefault("articulos") > 0,
                "comprobante" => cuenta.GetValueOrDefault("comprobantes") > 0,
                _ => paso.Hecho
            };

        return Results.Json(resumen.Datos, Json);
    }

    /// <summary>
    /// El pase de entrada: un código de un solo uso, guardado apenas un minuto, que se canjea una vez.
    /// </summary>
    private static async Task<IResult> CanjearAsync([FromBody] IbisEntradaDTO pedido, HttpContext http,
        [FromServices] IMemoryCache memoria, [FromServices] ILoginService login)
    {
        // The limit is 60 per IP, and exceeding it gives a bare 429 with no body.
        var ip = LandingDiagnosticoMinimalController.IpCliente(http);
        if (!LandingDiagnosticoMinimalController.Tomar($"ibis-entrada:{ip}", 60))
            return Results.StatusCode(429);

        // A null code builds the key "ibis-entrada:", but the blank check below rejects it before
        // any lookup.
        var clave = ClaveDeEntrada(pedido.Codigo ?? "");
        // Unknown, expired or blank codes, and entries with an empty alias, all get 401.
        if (string.IsNullOrWhiteSpace(pedido.Codigo) || !memoria.TryGetValue(clave, out (string Alias, int UserId) datos)
            || string.IsNullOrEmpty(datos.Alias))
            return Results.Unauthorized();

        // Removing the entry before building the token is what makes the code single-use.
        memoria.Remove(clave);
        // The alias and user id come from the cache entry, never from the request body.
        var resultado = await login.BuildInternoJwtAfterMfaAsync(datos.Alias, datos.UserId);
        return resultado.Success ? Results.Ok(resultado) : Results.Unauthorized();
    }

    /// <summary>La clave con la que se guarda un código de entrada.</summary>
    private static string ClaveDeEntrada(string codigo) => "ibis-entrada:" + codigo;

    /// <summary>
    /// Si el alias que le piden es el que la central le propone a esta ficha, es el suyo y puede
    /// recuperarlo aunque ya esté en uso.
    /// </summary>
    private static async Task<bool> EsLaSuyaAsync(string alias, string ficha, HttpContext http,
        IbisCentralCliente central, CancellationToken ct)
    {
        // Asks the central which alias it proposes for this ficha.
        var mia = await central.PedirAsync<IbisConfirmacionDTO>(HttpMethod.Get,
            $"registro/confirmacion?ficha={Uri.EscapeDataString(ficha ?? "")}", null, http, ct);
        // A failed or empty answer gives null, which never equals the alias, so the caller treats
        // the alias as someone else's.
        return mia.Datos?.AliasSugerido == alias;
    }

    /// <summary>Le pregunta al servicio del captcha si la respuesta del que pasa es válida.</summary>
    private static async Task<bool> CaptchaValidoAsync(string captcha, string ip,
        IConfiguration configuracion, IHttpClientFactory clientes, CancellationToken ct)
    {
        var secreto = configuracion["Settings:Ibis:CaptchaSecreto"];
        // Falls back to the default URL in IbisConfig when the setting is missing or empty.
        var url = configuracion["Settings:Ibis:CaptchaUrl"] is { Length: > 0 } u ? u : new IbisConfig().CaptchaUrl;
        // A missing secret, a blank token or one longer than 2048 characters fails without any
        // network call.
        if (string.IsNullOrWhiteSpace(secreto) || string.IsNullOrWhiteSpace(captcha) || captcha.Length > 2048)
            return false;

        try
        {
            using var cliente = clientes.CreateClient();
            // A 10-second timeout shows up as TaskCanceledException and is handled below as a
            // failed check.
            cliente.Timeout = TimeSpan.FromSeconds(10);
            using var alServicio = await cliente.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["secret"] = secreto,
                ["response"] = captcha,
                ["remoteip"] = ip
            }), ct);
            using var cuerpo = JsonDocument.Parse(await alServicio.Content.ReadAsStringAsync(ct));
            // Only a JSON true in "success" counts; a missing property, false or the string "true"
            // all fail.
            return cuerpo.RootElement.TryGetProperty("success", out var bien)
                   && bien.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            MyLogger.logger.Error(ex, "Ibis: no se pudo validar el captcha");
            return false;
        }
    }

    /// <summary>
    /// Answering 404 rather than 403 makes the routes look absent outside this edition or without a
    /// configured central.
    /// </summary>
    private static async ValueTask<object?> SoloEnIbis(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next) =>
        Edicion.EsIbis && ctx.HttpContext.RequestServices.GetRequiredService<IbisCentralCliente>().Configurado
            ? await next(ctx)
            : Results.NotFound();

    /// <summary>Quien puede mandar y cobrar en nombre de la empresa.</summary>
    private static async ValueTask<object?> SoloElAdministrador(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        // Repeats the edition and configuration check because the account group does not use
        // SoloEnIbis.
        if (!Edicion.EsIbis || !http.RequestServices.GetRequiredService<IbisCentralCliente>().Configurado)
            return Results.NotFound();
        // Interno users pass authentication but get 403 here; only InternoRoot reaches the
        // handlers.
        return http.User.IsInRole("InternoRoot")
            ? await next(ctx)
            : Falla(403, "Mi cuenta es del administrador de la empresa.");
    }

    /// <summary>
    /// Example: (200, "{...}") is returned as JSON with that status, while (404, "") becomes a bare
    /// 404.
    /// </summary>
    private static IResult Pasar((int Estado, string Cuerpo) respuesta) =>
        !string.IsNullOrEmpty(respuesta.Cuerpo)
            ? Results.Content(respuesta.Cuerpo, "application/json", Encoding.UTF8, respuesta.Estado)
            : Results.StatusCode(respuesta.Estado);

    /// <summary>
    /// The campo argument names the form field at fault and is null for errors that have no field.
    /// </summary>
    private static IResult Falla(int estado, string mensaje, string? campo = null) =>
        Results.Json(new IbisFallaDTO { Mensaje = mensaje, Campo = campo }, Json, statusCode: estado);
}
