/*
 * Exposes the Ibis bridge on the central server, in two groups of routes. The ibis/central routes
 * serve the other Ibis servers. A filter lets a call through only when this server is the central
 * one and the caller sends the shared key in a header. Otherwise it answers 404. Each handler
 * reads its identifying headers with Encabezado, hands the work to IbisCuentasService, and turns
 * the resulting IbisRespuesta into HTTP with Responder. The ibis/panel route lists accounts for
 * internal staff. It needs a Bearer token with an internal role and also passes a second, finer
 * check.
 */
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.Configuration;
using SabioAPI.Services.Ibis;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Ibis;
using System.Security.Cryptography;
using System.Text;

namespace SabioAPI.MinimalControllers.Ibis;

/// <summary>
/// Las relaciones de Ibis con el servidor de cada cliente. Estar registrado en el
/// CENTRAL es lo que habilita el puente: en un servidor cliente esto responde 404
/// como todas las rutas que no existen ahí.
/// </summary>
public static class IbisCentralMinimalController
{
    /// <summary>
    /// The key filter is attached to the whole ibis/central group, so every route mapped on
    /// parteLoAhijado runs SoloServidoresDeIbis before its handler. A new route added to that group
    /// gets the same protection without extra code.
    /// </summary>
    public static void Map(WebApplication app)
    {
        //  Los de los servidores: van con la clave de Ibis, no con un JWT.
        var parteLoAhijado = app.MapGroup("ibis/central")
            .AllowAnonymous()
            .DisableAntiforgery()
            .AddEndpointFilter(SoloServidoresDeIbis)
            .WithTags("Ibis");

        // The X-Ibis-Ip header carries the registrant's address as the calling server reports it.
        // If that header is missing or empty, Encabezado passes null to the service.
        parteLoAhijado.MapPost("registro", async (
                [FromBody] IbisRegistroDTO pedido, HttpContext http,
                [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.RegistrarAsync(
                pedido, Encabezado(http, "X-Ibis-Ip"), ct)))
            .WithDescription("Alguien se registró en la landing: queda como cliente " +
                "y prospecto, y se le manda el mail de confirmación.");

        parteLoAhijado.MapGet("registro/confirmacion", async (
                string ficha,
                [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.ConfirmacionAsync(ficha, ct)))
            .WithDescription("A quién le llegó un enlace de confirmación, y el alias " +
                "que se le propone.");

        // The ficha query parameter is optional, so an alias can be checked with or without a
        // confirmation token. The alias parameter is required, and a request without it is
        // rejected by binding before the handler runs.
        parteLoAhijado.MapGet("registro/alias", async (
                string @alias, string? ficha,
                [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.AliasAsync(alias, ficha, ct)))
            .WithDescription("Si un alias sirve y está libre.");

        // X-Ibis-Servidor identifies which Ibis server is confirming. The service receives it as
        // null when the header is absent or empty.
        parteLoAhijado.MapPost("registro/confirmar", async (
                [FromBody] IbisConfirmarDTO pedido, HttpContext http,
                [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.ConfirmarAsync(
                pedido, Encabezado(http, "X-Ibis-Servidor"), ct)))
            .WithDescription("El titular confirmó su mail y eligió su alias: " +
                "devuelve lo que hace falta para crear la empresa.");

        // The {numero:int} constraint makes a non-numeric segment fail to match any route. That
        // case gets a 404, the same answer as a nonexistent path.
        parteLoAhijado.MapPost("cuentas/{numero:int}/empresa", async (
                int numero, [FromBody] IbisEmpresaCreadaDTO pedido,
                [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.EmpresaCreadaAsync(numero, pedido, ct)))
            .WithDescription("El servidor de Ibis avisa que creó la empresa de una " +
                "cuenta (o que no pudo).");

        //  Los del cliente: le hablan al de Ibis con su propia sesión, y el puente
        //  va con la clave.
        parteLoAhijado.MapGet("mi-cuenta", async (
                HttpContext http, [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.ResumenAsync(Encabezado(http, "X-Ibis-Alias"), ct)))
            .WithDescription("El resumen de Mi cuenta de una empresa.");

        // This route and the POST to mi-cuenta/plan call the same service method. Here the flag is
        // false, so it only reads the plan and invoices. The POST passes true, which contracts the
        // plan.
        parteLoAhijado.MapGet("mi-cuenta/facturacion", async (
                HttpContext http, [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.FacturacionAsync(
                Encabezado(http, "X-Ibis-Alias"), false, ct)))
            .WithDescription("El plan y las facturas de una empresa.");

        parteLoAhijado.MapPost("mi-cuenta/plan", async (
                HttpContext http, [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.FacturacionAsync(
                Encabezado(http, "X-Ibis-Alias"), true, ct)))
            .WithDescription("Contrata el plan: activa el renglón del cliente en el plan de facturación.");

        parteLoAhijado.MapPost("mi-cuenta/empresa/arca", async (
                HttpContext http, [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.ActualizarEmpresaAsync(
                Encabezado(http, "X-Ibis-Alias"), ct)))
            .WithDescription("Trae de ARCA los datos fiscales de la empresa.");

        parteLoAhijado.MapPost("mi-cuenta/baja", async (
                [FromBody] IbisBajaDTO pedido, HttpContext http,
                [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.BajaAsync(
                Encabezado(http, "X-Ibis-Alias"), pedido, ct)))
            .WithDescription("Da de baja la cuenta de una empresa.");

        parteLoAhijado.MapGet("mi-cuenta/tickets", async (
                HttpContext http, [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.ConsultasAsync(Encabezado(http, "X-Ibis-Alias"), ct)))
            .WithDescription("Las consultas de una empresa, con su charla.");

        parteLoAhijado.MapPost("mi-cuenta/tickets", async (
                [FromBody] IbisTicketNuevoDTO pedido, HttpContext http,
                [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.AbrirConsultaAsync(
                Encabezado(http, "X-Ibis-Alias"), pedido, ct)))
            .WithDescription("Abre una consulta: un ticket del CRM con el canal IbisGo.");

        parteLoAhijado.MapPost("mi-cuenta/tickets/{numero:int}/mensajes", async (
                int numero, [FromBody] IbisTextoDTO pedido, HttpContext http,
                [FromServices] IbisCuentasService s, CancellationToken ct) =>
            Responder(await s.ResponderConsultaAsync(
                Encabezado(http, "X-Ibis-Alias"), numero, pedido, ct)))
            .WithDescription("El titular escribe en una consulta suya.");

        //  Las cuentas de Ibis en el modal del Control de tickets.
        app.MapGroup("ibis/panel")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer")
                .RequireRole("Interno", "InternoRoot"))
            .AddEndpointFilter(SoloElEquipoDeSabio)
            .WithTags("Ibis")
            .MapGet("cuentas", async ([FromServices] IbisCuentasService s, CancellationToken ct) =>
            {
                // This route does not go through Responder. It maps Success directly, giving 200
                // with the result or 400 with the same object as the body.
                var r = await s.ListarAsync(ct);
                return r.Success ? Results.Ok(r) : Results.BadRequest(r);
            })
            .WithDescription("Las cuentas de Ibis, de la más nueva a la más vieja.");
    }

    /// <summary>El equipo de Sabio — pantalla 'Cuentas de Ibis', la corona o IBISCUENTA.</summary>
    public static async Task<bool> PuedeVerElPanelAsync(HttpContext http)
    {
        // Both conditions must hold. The trimmed alias must equal one fixed alias, compared
        // without regard to case. After that, the caller needs either the InternoRoot role or the
        // IBISCUENTA permission. Any other alias is refused before the permission service is ever
        // queried.
        var alias = http.User.GetAlias();
        if (!string.Equals(alias?.Trim(), "seldetia", StringComparison.OrdinalIgnoreCase))
            return false;
        // The || short-circuits, so for InternoRoot the permission lookup is skipped. The alias!
        // is non-null here because a null alias already failed the comparison above.
        return http.User.IsInRole("InternoRoot")
            || await http.RequestServices.GetRequiredService<ISistemaConfigService>().TienePermisoAsync(alias!, "IBISCUENTA");
    }

    /// <summary>El servidor que recibe es el CENTRAL y el llamador trae su clave.</summary>
    private static async ValueTask<object?> SoloServidoresDeIbis(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // The conditions are evaluated in this order: central server, configured key not blank,
        // header present, then hash comparison. Failing any one of them gives Results.NotFound().
        var http = ctx.HttpContext;
        var cfg = http.RequestServices.GetRequiredService<IConfiguration>();
        var esperada = cfg["Settings:Ibis:ClaveCentral"];
        var recibida = Encabezado(http, "X-Ibis-Clave");
        // Both keys are hashed to 32-byte SHA-256 arrays before FixedTimeEquals. This makes the
        // compared lengths always equal, so the comparison time depends on neither the key's
        // length nor its content. For example, a 5-character header against a 40-character key
        // still compares 32 bytes with 32 bytes.
        var coincide = ConfiguracionRemotaCentral.EsCentral(cfg)
            && !string.IsNullOrWhiteSpace(esperada) && recibida is not null
            && CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(esperada!)),
                SHA256.HashData(Encoding.UTF8.GetBytes(recibida)));
        // A refused caller gets the same 404 as an unknown route, so a non-central server or a
        // wrong key looks like no bridge at all.
        return coincide ? await next(ctx) : Results.NotFound();
    }

    private static async ValueTask<object?> SoloElEquipoDeSabio(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        // This runs after RequireAuthorization has already accepted the role. Failing it returns a
        // 403 with an ErrorModelDTO body, unlike the plain 404 from the server filter.
        if (!await PuedeVerElPanelAsync(http))
            return Results.Json(new ErrorModelDTO
            {
                ErrorTitle = "SIN_PERMISO",
                Detail = "Las cuentas de Ibis las ve el equipo de Sabio con el " +
                         "permiso de esa pantalla.",
                StatusCode = StatusCodes.Status403Forbidden
            }, statusCode: StatusCodes.Status403Forbidden);
        return await next(ctx);
    }

    /// <summary>
    /// An empty header value counts as absent and yields null. If a header is sent more than once,
    /// StringValues.ToString joins the values with commas into one string.
    /// </summary>
    private static string? Encabezado(HttpContext http, string nombre) =>
        http.Request.Headers.TryGetValue(nombre, out var v) && v.ToString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// A response with no Cuerpo becomes a bare status code with no body. Otherwise the body is
    /// serialized as JSON using the status from Estado.
    /// </summary>
    private static IResult Responder(IbisRespuesta r) => r.Cuerpo is null
        ? Results.StatusCode(r.Estado)
        : Results.Json(r.Cuerpo, statusCode: r.Estado);
}
