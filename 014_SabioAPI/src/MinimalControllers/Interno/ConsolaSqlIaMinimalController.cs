/*
 * Registers a POST endpoint at consola/sql/ia that passes the request body and the caller's
 * principal to IConsolaSqlIaService and returns its response. The route group first applies a
 * per-company feature filter keyed "ConsolaSql", and the endpoint also requires Bearer
 * authentication with the InternoRoot role. Failures come back as HTTP 200 with Success false
 * instead of an error status.
 */
namespace SabioAPI.MinimalControllers.Interno;

using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.DTOModels;
using IResult = Microsoft.AspNetCore.Http.IResult;

/// <summary>
/// Traducción a SQL por IA para la Consola SQL (el usuario pide en palabras → le damos SQL).
/// Interno, sólo El Root.
/// </summary>
public static class ConsolaSqlIaMinimalController
{
    public static void Map(WebApplication app)
    {
        // The filter applies to every endpoint in this group, so the company feature check runs
        // before the handler.
        var g = app.MapGroup("consola/sql")
            .AddEndpointFilter(FuncionesEmpresaHelper.Filtro("ConsolaSql",
                "La Consola SQL no está habilitada para esta empresa. Pedile al administrador que la prenda para la empresa en la configuración de la API (Empresas → Funciones → Consola SQL)."));
        g.MapPost("ia",
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
        async (HttpContext http, [FromBody] SqlIaRequestDTO body, [FromServices] IConsolaSqlIaService svc, CancellationToken ct) =>
        {
            try
            {
                var r = await svc.ConsultarAsync(body, http.User, ct);
                return Results.Ok(r);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The when clause routes only cancellations of this request's token here; other
                // cancellations reach the generic handler and get logged.
                return Results.Ok(new SqlIaResponseDTO { Success = false, Error = new ErrorModelDTO { ErrorTitle = "Cancelado", Detail = "Se canceló el pedido a la IA." } });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "consola/sql/ia");
                // Errors still return 200, so clients must check Success rather than the status
                // code.
                return Results.Ok(new SqlIaResponseDTO { Success = false, Error = new ErrorModelDTO { ErrorTitle = "Error de IA", Detail = ex.Message } });
            }
        }).WithTags("ConsolaSql");
    }
}
