/*
 * Exposes the company's tax routes under "impuestos" as one route group. Each handler only
 * forwards its query, route or body values to IImpuestosService and hands the returned
 * ResponseModelDTO to Responder, which maps it to 200 or 400. Every request first passes Bearer
 * authentication and the Interno role check, then the ConPermiso filter. Only after both succeed
 * does the handler run. The filter lets InternoRoot through directly and otherwise asks
 * ISistemaConfigService whether the caller's alias holds the IMPUESTOS use case, answering 403
 * when it does not.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.Impuestos;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Impuestos;

namespace SabioAPI.MinimalControllers;

/// <summary>impuestos/*: las presentaciones de la empresa ante los organismos (ARCA, ARBA).
/// Incluye el panel del período, las obligaciones y los archivos a presentar. También las
/// retenciones, las percepciones, lo sufrido, los proveedores, los padrones, las comunicaciones
/// y las conexiones.
///
/// <para>Todas las rutas requieren el rol Interno y el permiso del caso de uso Impuestos. El
/// InternoRoot pasa sin tenerlo asignado.</para></summary>
public static class ImpuestosMinimalController
{
    /// <summary>
    /// Use-case key passed to TienePermisoAsync; every route in the group is gated by this single
    /// key.
    /// </summary>
    private const string CasoUso = "IMPUESTOS";

    /// <summary>
    /// Registers all routes on the given app. Handlers resolve IImpuestosService from the request's
    /// services, so that service must be registered in the container.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Group-level settings apply to every route below. The authorization policy is evaluated
        // before endpoint filters, so ConPermiso only sees users that already hold the Interno
        // role.
        var grupo = app.MapGroup("impuestos")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"))
            .AddEndpointFilter(ConPermiso)
            .WithTags("Impuestos");

        // desde and hasta are non-nullable query values, so a request missing either is rejected
        // by binding with 400 before the service is called.
        grupo.MapGet("panel", async (DateTime desde, DateTime hasta, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.PanelAsync(desde, hasta, ct)))
            .WithDescription("El Panel de un período: totales, obligaciones y lo que hay para hacer.");
        // An absent arca query value becomes false, so the constancia is only queried when the
        // caller sends arca=true explicitly.
        grupo.MapGet("obligaciones", async (bool? arca, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ObligacionesAsync(arca ?? false, ct)))
            .WithDescription("Las obligaciones de la empresa: lo detectado y lo confirmado. Con arca=true también pregunta la constancia.");
        // The body is declared nullable, which makes it optional. An empty body reaches
        // GuardarObligacionesAsync as null instead of failing binding.
        grupo.MapPost("obligaciones", async ([FromBody] List<ImpuestosObligacionDTO>? filas, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.GuardarObligacionesAsync(filas, ct)))
            .WithDescription("Guarda lo que la persona confirmó o cambió de las obligaciones.");
        // Without a meses value the service is asked for 6 months; for example, GET
        // impuestos/presentaciones calls PresentacionesAsync(6, ct).
        grupo.MapGet("presentaciones", async (int? meses, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.PresentacionesAsync(meses ?? 6, ct)))
            .WithDescription("Las obligaciones por período, de los últimos meses cerrados.");
        // The generate, mark and rejection routes all take nullable bodies. Any null handling is
        // left to the service, and its result is mapped by Responder.
        grupo.MapPost("presentaciones/generar", async ([FromBody] ImpuestosPeriodoRequestDTO? pedido, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.GenerarAsync(pedido, ct)))
            .WithDescription("Genera el archivo de una obligación y lo controla contra los movimientos.");
        grupo.MapPost("presentaciones/marcar", async ([FromBody] ImpuestosMarcarRequestDTO? pedido, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.MarcarAsync(pedido, ct)))
            .WithDescription("Marca una presentación como hecha, con su constancia, o la vuelve atrás.");
        grupo.MapPost("presentaciones/rechazo", async ([FromBody] ImpuestosRechazoRequestDTO? pedido, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.AnalizarRechazoAsync(pedido, ct)))
            .WithDescription("Lee el mensaje de rechazo del organismo y muestra el renglón del archivo que nombra.");

        // The date-range reads below (retenciones, percepciones, sufridas, proveedores,
        // comunicaciones) share the same required desde/hasta binding as panel.
        grupo.MapGet("retenciones", async (DateTime desde, DateTime hasta, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.RetencionesAsync(desde, hasta, ct)))
            .WithDescription("Las retenciones hechas a proveedores en el rango.");
        // The :int constraint means a non-numeric segment such as retenciones/abc/certificado
        // matches no route and gets 404, not 400.
        grupo.MapPost("retenciones/{numint:int}/certificado", async (int numint, [FromBody] ImpuestosCertificadoPedidoDTO? pedido, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.EmitirCertificadoAsync(numint, pedido, ct)))
            .WithDescription("Pide a ARCA el certificado F.2005 de una retención cuya vía es SIRE.");
        grupo.MapGet("percepciones", async (DateTime desde, DateTime hasta, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.PercepcionesAsync(desde, hasta, ct)))
            .WithDescription("Las percepciones hechas a clientes, con de dónde salió cada alícuota.");
        grupo.MapGet("sufridas", async (DateTime desde, DateTime hasta, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.SufridasAsync(desde, hasta, ct)))
            .WithDescription("Lo que le retuvieron a la empresa en el rango.");
        grupo.MapPost("sufridas/conciliar", async ([FromBody] ImpuestosConciliarRequestDTO? pedido, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ConciliarAsync(pedido, ct)))
            .WithDescription("Cruza el archivo que bajó la persona del organismo con lo sufrido en el ERP.");
        grupo.MapGet("proveedores", async (DateTime desde, DateTime hasta, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ProveedoresAsync(desde, hasta, ct)))
            .WithDescription("Los proveedores a los que se les compró en el rango.");
        // ctaCte comes only from the route and there is no body; the same :int constraint applies.
        grupo.MapPost("proveedores/{ctaCte:int}/controlar", async (int ctaCte, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ControlarProveedorAsync(ctaCte, ct)))
            .WithDescription("Compara lo que dice ARCA de un proveedor con su ficha y lo busca en la base de apócrifos.");
        grupo.MapPost("proveedores/constatar", async ([FromBody] ImpuestosConstatarRequestDTO? pedido, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ConstatarAsync(pedido, ct)))
            .WithDescription("Constata una factura de compra en ARCA.");
        grupo.MapGet("padrones", async ([FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.PadronesAsync(ct)))
            .WithDescription("Los padrones cargados en la empresa.");
        // cuit is an optional query value, so a missing one arrives at ConsultarPadronAsync as
        // null.
        grupo.MapGet("padrones/consulta", async (string? cuit, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ConsultarPadronAsync(cuit, ct)))
            .WithDescription("Un CUIT en los padrones: lo cargado y, si hay CIT, ARBA en línea.");
        grupo.MapGet("comunicaciones", async (DateTime desde, DateTime hasta, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ComunicacionesAsync(desde, hasta, ct)))
            .WithDescription("Las comunicaciones de ARCA del rango. Sólo las lista: no las abre.");
        grupo.MapGet("conexiones", async ([FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ConexionesAsync(ct)))
            .WithDescription("Las conexiones oficiales de la empresa y cómo respondieron la última vez.");
        // servicio is an unconstrained route segment passed as-is; deciding whether it names a
        // known connection is up to the service.
        grupo.MapPost("conexiones/{servicio}/probar", async (string servicio, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.ProbarConexionAsync(servicio, ct)))
            .WithDescription("Prueba una conexión y deja anotado el resultado.");
        grupo.MapPost("conexiones/arba", async ([FromBody] ImpuestosArbaCredencialesDTO? credenciales, [FromServices] IImpuestosService s, CancellationToken ct) =>
            Responder(await s.GuardarArbaAsync(credenciales, ct)))
            .WithDescription("Guarda cifradas las credenciales de ARBA.");
    }

    // SIN_PERMISO se devuelve como ErrorModelDTO serializado, con 403.
    private static async ValueTask<object?> ConPermiso(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // Runs for every route in the group, after authorization and before the handler.
        var http = ctx.HttpContext;
        // The root role skips the permission lookup entirely, even if the user has no alias.
        if (http.User.IsInRole("InternoRoot")) return await next(ctx);
        // The alias read from the user's claims is the key the permission store is queried with.
        var alias = http.User.GetAlias();
        // Resolved from the request's own service provider, so a scoped implementation gets the
        // current request's scope.
        var svc = http.RequestServices.GetRequiredService<ISistemaConfigService>();
        // The && short-circuits, so a null or empty alias is denied without calling
        // TienePermisoAsync.
        var permitido = !string.IsNullOrEmpty(alias)
                        && await svc.TienePermisoAsync(alias, CasoUso);
        // On denial the filter returns its own result and next is never called, so the handler and
        // the service never run. The 403 is set both as the HTTP status and inside the body's
        // StatusCode.
        return permitido
            ? await next(ctx)
            : Microsoft.AspNetCore.Http.Results.Json(
                new ErrorModelDTO
                {
                    ErrorTitle = "SIN_PERMISO",
                    Detail = "Tu usuario no tiene permiso para Impuestos. Pedíselo a quien maneja la Seguridad.",
                    StatusCode = StatusCodes.Status403Forbidden
                },
                statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Whole DTO is serialized in both branches, so clients read the same shape and tell success
    /// from failure by 200 versus 400. Exceptions thrown by the service are not mapped here.
    /// </summary>
    private static IResult Responder<T>(T respuesta) where T : ResponseModelDTO =>
        respuesta.Success
            ? Microsoft.AspNetCore.Http.Results.Ok(respuesta)
            : Microsoft.AspNetCore.Http.Results.BadRequest(respuesta);
}
