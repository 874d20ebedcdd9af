/*
 * Exposes the cube (Pivot) feature over HTTP: each route is a thin handler that checks
 * permissions, passes the request to ICubosService and turns its response into a status code.
 * Every route needs a Bearer token with the Interno role, and inside each handler
 * ApiUseCaseAuthorization runs a second check before the service is touched. The POST, DELETE and
 * probar routes under cubos/envios use PermisoEnviosAsync, and every cubos/admin route uses
 * PermisoConfiguracionAsync; both layer a declared-permission check on top of the base check. Any
 * non-null IResult from a check is returned as is, and otherwise the service response goes back as
 * 200 or 400 depending on its Success flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.MinimalControllers;

/// <summary>Cubos · motor Pivot.</summary>
public static class CubosMinimalController
{
    /// <summary>
    /// Registers every cube route on the given application. Calling it more than once registers
    /// each route again, and ASP.NET Core routing then reports an ambiguous match when a request
    /// for that route arrives.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Catalog read: this route has no body, and it passes no request token, so the service
        // call is not tied to the client's connection.
        app.MapGet("cubos/catalogo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            // Base permission check for the request's use-case context. A non-null result is an
            // error response that is returned unchanged, so the service is never reached.
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ObtenerCatalogoAsync();
            // The same response object is the body in both branches, so a client receives the
            // service's messages on failure as well. Any unsuccessful service result becomes 400,
            // whatever its cause.
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Pivot query. The CancellationToken parameter is bound by the framework to the request's
        // abort token, so a client disconnect can cancel the query in the service.
        app.MapPost("cubos/pivot", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] PivotConsultaRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service, CancellationToken ct) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ConsultarAsync(request, ct);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Cube member lookup from the JSON body; it is cancellable through the request token in
        // the same way as the pivot query.
        app.MapPost("cubos/miembros", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboMiembrosRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service, CancellationToken ct) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ObtenerMiembrosAsync(request, ct);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Cancellation takes the same PivotConsultaRequestDTO as cubos/pivot, so the client sends
        // the query it wants stopped. No request token is passed here.
        app.MapPost("cubos/cancelar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] PivotConsultaRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.CancelarAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Asks the service to send a notice when a query finishes; the request shape is
        // CuboAvisoRequestDTO.
        app.MapPost("cubos/avisar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboAvisoRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.AvisarAlTerminarAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Excel export still goes through Results.Ok, so the result is serialized as JSON. Any
        // file content travels inside the response DTO, not as a raw file stream.
        app.MapPost("cubos/excel", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboExcelRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service, CancellationToken ct) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ExcelAsync(request, ct);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Detail (drill-down) request, cancellable through the request token.
        app.MapPost("cubos/detalle", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboDetalleRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service, CancellationToken ct) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.DetalleAsync(request, ct);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Saves a design from the body; only the base permission check applies.
        app.MapPost("cubos/disenos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboGuardarDisenoRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.GuardarDisenoAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // The :int constraint keeps non-numeric segments out of this handler: DELETE
        // cubos/disenos/7 binds numero = 7, while cubos/disenos/abc matches no route and ends as
        // 404.
        app.MapDelete("cubos/disenos/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, int numero, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.EliminarDisenoAsync(numero);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Imports a design; it is a literal path segment, so it is not confused with the
        // {numero:int} route above.
        app.MapPost("cubos/disenos/importar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboImportarDisenoRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ImportarDisenoAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Listing the send schedule needs only the base check. Writing to the same path (POST,
        // DELETE, probar) requires PermisoEnviosAsync, so read access is wider than write access.
        app.MapGet("cubos/envios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ListarEnviosAsync();
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Reads the send entry of one design; a non-integer segment does not match this route.
        app.MapGet("cubos/envios/{diseno:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, int diseno, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ObtenerEnvioAsync(diseno);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // POST on the same path as the GET listing; the verb decides which handler runs.
        app.MapPost("cubos/envios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboEnvioRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            // PermisoEnviosAsync already runs the base check first, so the handler does not repeat
            // it.
            IResult? authError = await PermisoEnviosAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.GuardarEnvioAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Removes the send entry for the design number in the route, under the send-schedule
        // permission.
        app.MapDelete("cubos/envios/{diseno:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, int diseno, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoEnviosAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.QuitarEnvioAsync(diseno);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Test send, built from the same CuboEnvioRequestDTO as a save. It receives the request
        // token, so a disconnect can stop the test.
        app.MapPost("cubos/envios/probar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboEnvioRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service, CancellationToken ct) =>
        {
            IResult? authError = await PermisoEnviosAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ProbarEnvioAsync(request, ct);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // From here on every route is cube administration and is gated by
        // PermisoConfiguracionAsync.
        app.MapGet("cubos/admin", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ListarCubosAdminAsync();
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // codigo has no route constraint, so any non-empty segment is passed to the service as is.
        // The cubo/ segment separates this route from the literal admin paths such as guardar or
        // probar.
        app.MapGet("cubos/admin/cubo/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, string codigo, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ObtenerCuboAdminAsync(codigo);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Saves a cube definition from the body under the configuration permission.
        app.MapPost("cubos/admin/guardar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboGuardarRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.GuardarCuboAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Same path as the GET above; the HTTP verb picks delete over read.
        app.MapDelete("cubos/admin/cubo/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, string codigo, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.EliminarCuboAsync(codigo);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Tests a cube definition, cancellable through the request token.
        app.MapPost("cubos/admin/probar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboProbarRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service, CancellationToken ct) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ProbarCuboAsync(request, ct);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Correction request for a cube, applied by the service from CuboCorregirRequestDTO.
        app.MapPost("cubos/admin/corregir", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboCorregirRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.CorregirCuboAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Export is a GET that returns the exported data inside the JSON response body.
        app.MapGet("cubos/admin/exportar/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, string codigo, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ExportarCuboAsync(codigo);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // Import of a cube from the request body, the counterpart of the export route.
        app.MapPost("cubos/admin/importar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, [FromBody] CuboImportarRequestDTO request, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.ImportarCuboAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // accion is a free route string that the handler does not check. POST cubos/admin/diseno/x
        // reaches the service with accion = "x", and the service decides whether the action
        // exists.
        app.MapPost("cubos/admin/diseno/{accion}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, string accion, [FromBody] CuboDisenoAccionRequestDTO request,
            [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ICubosService service) =>
        {
            IResult? authError = await PermisoConfiguracionAsync(httpContext, sistemaConfig);
            if (authError != null) return authError;
            var response = await service.AccionDisenoAsync(accion, request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });
    }

    /// <summary>Administración de cubos: requiere el permiso de configuración declarado por CubosService (usecase o perfil).</summary>
    private static async Task<IResult?> PermisoConfiguracionAsync(HttpContext httpContext, ISistemaConfigService sistemaConfig)
    {
        // The base check runs first, so a request that fails it is rejected before the declared
        // permission is looked up.
        IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
        if (authError != null) return authError;
        // The tuple from CubosService supplies both codes, so the permission required here is
        // changed in CubosService, not in this class.
        var (codigoPerfil, codigoUsecase) = CubosService.PermisoDeConfiguracion;
        // A null result means access is granted; the callers pass any non-null result straight
        // back as the HTTP response.
        return await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(httpContext, sistemaConfig, codigoPerfil, codigoUsecase);
    }

    /// <summary>Gestión de la agenda de envíos: requiere el permiso de envíos declarado por CubosService (usecase o perfil).</summary>
    private static async Task<IResult?> PermisoEnviosAsync(HttpContext httpContext, ISistemaConfigService sistemaConfig)
    {
        // Same two-step order as PermisoConfiguracionAsync, differing only in the tuple read next.
        IResult? authError = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
        if (authError != null) return authError;
        // Send-schedule codes, kept separate from the configuration codes so that the two
        // permissions can be granted independently.
        var (codigoPerfil, codigoUsecase) = CubosService.PermisoDeEnvios;
        // A null result lets the send-schedule handler continue to the service.
        return await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(httpContext, sistemaConfig, codigoPerfil, codigoUsecase);
    }
}
