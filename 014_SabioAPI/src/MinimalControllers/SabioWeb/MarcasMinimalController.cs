using Comunes.Models.Stock;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    // Controller para endpoints de marcas
    public class MarcasMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("marcas/get", ObtenerMarcas);
            app.MapGet("marcas/get-all", ObtenerTodasMarcas);
            // Any role outside Interno, Cliente and Vendedor is refused even with a valid Bearer
            // token.
            app.MapGet("marcas/get/{where}", ObtenerMarca);
            // This route has no Authorize attribute, so storefronts can call it without a token.
            app.MapGet("public/marcas", ObtenerMarcasPublicas);
        }

        // GET: marcas/get
        // Auth: Bearer
        // Retorna: 200 OK con la lista de marcas
        //          401 Unauthorized, 403 Forbidden, 404 Not Found
        [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> ObtenerMarcas(IMarcasService marcasService)
        {
            List<Marca> lstResult = await marcasService.ObtenerMarcasAsync();

            // An empty list is reported as 404, not as 200 with an empty array.
            return lstResult.Count == 0 ? Results.NotFound() : Results.Ok(lstResult);
        }

        // GET: marcas/get-all
        // Auth: Bearer
        // Retorna todas las marcas de la tabla sin importar stock ni cantidad de artículos.
        [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> ObtenerTodasMarcas(IMarcasService marcasService)
        {
            List<Marca> lstResult = await marcasService.ObtenerTodasMarcasAsync();
            // Unlike marcas/get, an empty result here still returns 200 with an empty list.
            return Results.Ok(lstResult);
        }

        // GET: marcas/get/{where}
        // Auth: Bearer
        // Retorna: 200 OK con la marca
        //          401 Unauthorized, 403 Forbidden, 404 Not Found
        [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        private static async Task<IResult> ObtenerMarca(
            [FromRoute] string where,
            IMarcasService marcasService)
        {
            Marca? marca = await marcasService.ObtenerMarcaAsync(where);
            // A null result from the service becomes 404.
            return marca != null ? Results.Ok(marca) : Results.NotFound();
        }

        // GET: public/marcas?alias={tenantAlias}
        // Auth: Ninguna (endpoint público para tiendas)
        // Query param: alias = tenant alias (requerido)
        // Retorna marcas disponibles ordenadas por prioridad con datos de logo.
        private static async Task<IResult> ObtenerMarcasPublicas(
            [FromQuery] string? alias,
            IMarcasService marcasService,
            IArticulosService articulosService)
        {
            // A null, empty or whitespace-only alias gets 400 before any service call.
            if (string.IsNullOrWhiteSpace(alias))
                return Results.BadRequest("El parámetro 'alias' es requerido.");

            // The alias is trimmed and lower-cased before lookup, so " Tienda " and "tienda"
            // resolve to the same tenant; lookups depend on stored aliases matching this
            // normalized form.
            List<MarcaPublicaDTO> lstResult = await marcasService.ObtenerMarcasPublicasAsync(
                alias.Trim().ToLowerInvariant(), articulosService);

            // As in marcas/get, no matching brands for the alias gives 404.
            return lstResult.Count == 0 ? Results.NotFound() : Results.Ok(lstResult);
        }
    }
}
