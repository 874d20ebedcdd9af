/*
 * Registers one GET route that returns price lists for a code, open to Bearer users in the
 * Interno, Cliente or Vendedor roles.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.Comprobantes;

namespace SabioAPI.MinimalControllers.Comprobantes;

public static class ListasPreciosComprobanteMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/comprobantes/listas-precios/{codigo}",
            [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromRoute] string codigo,
                   [FromQuery] int? cuenta,
                   [FromQuery] bool? contable,
                   [FromServices] IListasPreciosComprobanteService service) =>
            {
                // A missing cuenta becomes 0 and a missing contable becomes false.
                var r = await service.ObtenerAsync(codigo, cuenta ?? 0, contable ?? false);
                // Any failure returns status 400, whatever error the result carries.
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });
    }
}
