/*
 * Registers five bearer-token routes, each limited to roles Interno or Vendedor, that hand all
 * work to IProvisoriosService and only turn its results into HTTP responses. Saving is the one
 * route that does not call the service directly: it wraps GrabarAsync in
 * IGrabacionIdempotenteService, keyed by the request's IdempotencyKey. The other routes list
 * pending items, summarise them, fetch one by id, or annul one with a required reason.
 */
using Microsoft.AspNetCore.Mvc;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Interfaces;
using SabioAPI.Services.Comprobantes;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    // Comprobantes provisorios. Endpoints detrás de Authorize Interno/Vendedor.
    // Cada uno usa el servicio vía [FromServices] IProvisoriosService.
    public static class ProvisoriosMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/provisorios/grabar",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
                async (
                [FromBody] GrabarProvisorioRequestDTO dto, [FromServices] IProvisoriosService service,
                [FromServices] IGrabacionIdempotenteService idempotencia) =>
            {
                // Red móvil lenta / doble toque: la misma clave no duplica.
                var r = await idempotencia.EjecutarAsync(
                    dto.IdempotencyKey,
                    () => service.GrabarAsync(dto),
                    r => r.Success,
                    () => new GrabarProvisorioResponseDTO
                    {
                        Success = false,
                        Error = new ErrorModelDTO
                        {
                            Detail = "Este provisorio ya se está grabando. Esperá unos segundos y fijate en los pendientes antes de volver a intentar.",
                            StatusCode = 409
                        }
                    });

                // Every failure, including that 409-coded reply, goes out as HTTP 400 with only
                // the Error object as its body. Success returns the whole response DTO.
                return r.Success ? Results.Ok(r) : Results.BadRequest(r.Error);
            });

            app.MapGet("/provisorios/pendientes",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
                async (
                int numint, string? codigos, [FromServices] IProvisoriosService service) =>
            {
                // numint is a required query value, but codigos is passed on as given, so the
                // service may receive null.
                var lista = await service.ListarPendientesAsync(numint, codigos);
                return Results.Ok(lista);
            });

            app.MapGet("/provisorios/resumen",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
                async (
                string? codigos, int? vendedor, [FromServices] IProvisoriosService service) =>
            {
                // Unlike pendientes, missing query values are replaced with an empty string and 0
                // before they reach the service.
                var lista = await service.ListarPendientesResumenAsync(codigos ?? string.Empty, vendedor ?? 0);
                return Results.Ok(lista);
            });

            // The int constraint means a non-numeric id never matches this route.
            app.MapGet("/provisorios/{id:int}",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
                async (int id, [FromServices] IProvisoriosService service) =>
            {
                var detalle = await service.ObtenerAsync(id);
                return detalle == null ? Results.NotFound() : Results.Ok(detalle);
            });

            app.MapDelete("/provisorios/{id:int}",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
                async (
                int id, [FromBody] AnularProvisorioRequestDTO body, [FromServices] IProvisoriosService service) =>
            {
                // The null-conditional also rejects a missing body, so the service is only called
                // with a non-blank reason.
                if (string.IsNullOrWhiteSpace(body?.Motivo))
                {
                    return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("Debe indicar un motivo para anular el provisorio."));
                }

                var anulado = await service.AnularAsync(id, body.Motivo);
                // The service's false result becomes 404. True becomes 204 with no body.
                return anulado ? Results.NoContent() : Results.NotFound();
            });
        }
    }
}
