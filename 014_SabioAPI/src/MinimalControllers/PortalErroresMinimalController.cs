/*
 * Exposes one POST route that accepts a client-reported error in the body. Any
 * Bearer-authenticated caller can use it, whatever their role. The route passes the report to
 * IPortalErroresService.Registrar and answers 200 with an empty body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers
{
    public static class PortalErroresMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("portal/error",
                [Authorize(AuthenticationSchemes = "Bearer")]
                (
                    [FromBody] PortalErrorClienteDTO request,
                    [FromServices] IPortalErroresService service) =>
                {
                    // The call is synchronous and nothing it returns is inspected. A normal return
                    // always yields 200, while an exception leaves the handler without a response.
                    service.Registrar(request);
                    return Results.Ok();
                });
        }
    }
}
