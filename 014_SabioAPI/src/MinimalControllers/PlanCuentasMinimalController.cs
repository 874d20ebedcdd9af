/*
 * Registers the chart-of-accounts HTTP endpoints under /contabilidad/plancuentas on the given app.
 * Each handler binds query, route or body values, hands them to one IPlanCuentasService method and
 * turns the returned result into an HTTP response. Every route requires a Bearer token carrying
 * the Interno role. Most handlers answer 200 with the result on success, and on failure send the
 * same body as JSON with the status taken from result.Error or 400. The permisos, lookups and
 * cuentas-reemplazo routes skip that check and always answer 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Services.Domain;

namespace SabioAPI.MinimalControllers
{
    public static class PlanCuentasMinimalController
    {
        public static void Map(WebApplication app)
        {
            // GET /contabilidad/plancuentas/consultar?filtro=...&pagina=1&registrosPorPagina=50&soloImputables=false
            app.MapGet("/contabilidad/plancuentas/consultar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (
                    [FromQuery] string? filtro,
                    [FromQuery] int? pagina,
                    [FromQuery] int? registrosPorPagina,
                    [FromQuery] bool? soloImputables,
                    [FromServices] IPlanCuentasService service) =>
                {
                    // Missing query values fall back to page 1, 0 records per page and
                    // soloImputables false, so a bare request calls ConsultarAsync(null, 1, 0,
                    // false).
                    var result = await service.ConsultarAsync(
                        filtro,
                        pagina ?? 1,
                        registrosPorPagina ?? 0,
                        soloImputables ?? false);

                    // The failure body is the same result object, and its status comes from
                    // Error.StatusCode. For example, a StatusCode of 404 gives a 404, and a null
                    // Error gives 400.
                    return result.Success
                        ? Results.Ok(result)
                        : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
                });

            // GET /contabilidad/plancuentas/permisos
            app.MapGet("/contabilidad/plancuentas/permisos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async ([FromServices] IPlanCuentasService service) =>
                {
                    // No Success check is made here, so whatever the service returns goes out with
                    // status 200.
                    var result = await service.ObtenerPermisosAsync();
                    return Results.Ok(result);
                });

            // GET /contabilidad/plancuentas/lookups
            app.MapGet("/contabilidad/plancuentas/lookups",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async ([FromServices] IPlanCuentasService service) =>
                {
                    var result = await service.ObtenerLookupsAsync();
                    return Results.Ok(result);
                });

            // GET /contabilidad/plancuentas/proximo-codigo?cuentaBase=...
            app.MapGet("/contabilidad/plancuentas/proximo-codigo",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (
                    [FromQuery] string? cuentaBase,
                    [FromServices] IPlanCuentasService service) =>
                {
                    // Unlike the other checked routes, this one ignores any status carried by the
                    // result and sends every failure as 400.
                    var result = await service.ObtenerProximoCodigoAsync(cuentaBase);
                    return result.Success
                        ? Results.Ok(result)
                        : Results.Json(result, statusCode: StatusCodes.Status400BadRequest);
                });

            // POST /contabilidad/plancuentas/grabar
            app.MapPost("/contabilidad/plancuentas/grabar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (
                    [FromBody] PlanCuentaGrabarRequestDTO request,
                    [FromServices] IPlanCuentasService service) =>
                {
                    // Create and update share PlanCuentaGrabarRequestDTO, and only the verb and
                    // the service method differ.
                    var result = await service.GrabarAsync(request);
                    return result.Success
                        ? Results.Ok(result)
                        : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
                });

            // PUT /contabilidad/plancuentas/modificar
            app.MapPut("/contabilidad/plancuentas/modificar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (
                    [FromBody] PlanCuentaGrabarRequestDTO request,
                    [FromServices] IPlanCuentasService service) =>
                {
                    var result = await service.ModificarAsync(request);
                    return result.Success
                        ? Results.Ok(result)
                        : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
                });

            // GET /contabilidad/plancuentas/uso/{cuenta}
            app.MapGet("/contabilidad/plancuentas/uso/{cuenta}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (
                    [FromRoute] string cuenta,
                    [FromServices] IPlanCuentasService service) =>
                {
                    // The account code comes from the path segment and is bound as a non-nullable
                    // string.
                    var result = await service.ObtenerUsoAsync(cuenta);
                    return result.Success
                        ? Results.Ok(result)
                        : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
                });

            // DELETE /contabilidad/plancuentas/{cuenta}?cuentaReemplazo=opcional
            app.MapDelete("/contabilidad/plancuentas/{cuenta}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (
                    [FromRoute] string cuenta,
                    [FromQuery] string? cuentaReemplazo,
                    [FromServices] IPlanCuentasService service) =>
                {
                    // cuentaReemplazo is null when the query parameter is omitted.
                    var result = await service.EliminarAsync(cuenta, cuentaReemplazo);
                    // A failed delete that carries Uso data is answered with 200, so the client
                    // still reads Success false together with the usage details. This test must
                    // come before the ternary below, which would otherwise give it an error
                    // status.
                    if (!result.Success && result.Uso != null)
                    {
                        return Results.Ok(result);
                    }
                    return result.Success
                        ? Results.Ok(result)
                        : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
                });

            // GET /contabilidad/plancuentas/cuentas-reemplazo?filtro=...
            app.MapGet("/contabilidad/plancuentas/cuentas-reemplazo",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (
                    [FromQuery] string? filtro,
                    [FromServices] IPlanCuentasService service) =>
                {
                    // Always 200, and filtro may be null when absent from the query.
                    var result = await service.BuscarCuentasReemplazoAsync(filtro);
                    return Results.Ok(result);
                });
        }
    }
}
