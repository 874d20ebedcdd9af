/*
 * Maps two read-only tipoproductos endpoints that pass the work to ITipoProductoService, for
 * Bearer-authenticated callers in the Interno, Cliente or Vendedor roles.
 */
using SabioAPI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SabioAPI.MinimalControllers.SabioWeb;

public class TipoProductosMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("tipoproductos/get", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async (ITipoProductoService tipoProductoService) =>
        {

            var tiposProductos = await tipoProductoService.ObtenerTiposProductosAsync();

            // An empty list is answered with 404 rather than with 200 and no items.
            return tiposProductos.Count != 0 ? Results.Ok(tiposProductos) : Results.NotFound();


        });

        app.MapGet("tipoproductos/get/{numero}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async ([FromRoute] int numero, ITipoProductoService tipoProductoService) =>
        {

            var producto = await tipoProductoService.ObtenerTipoProductoAsync(numero);
            // A null result means no type matched the number, so the answer is 404.
            return producto is not null ? Results.Ok(producto) : Results.NotFound();


        });

    }

}
