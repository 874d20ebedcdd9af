/*
 * Maps one catalog-filter endpoint whose query-string flags choose which filter groups
 * IFiltrosCatalogoService builds; it always answers 200 with whatever the service returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers.SabioWeb;

public class FiltrosCatalogoMinimalController
{
    public static void Map(WebApplication app)
    {
        // Omitted flags default to rubros, subrubros and marcas on and the other three off, with
        // enGrupo and numAtributo at 0.
        app.MapGet("filtros-catalogo/get", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async (IFiltrosCatalogoService filtrosCatalogoService, bool rubros = true, bool subrubros = true, bool marcas = true,
        bool modelos = false, bool tiposProducto = false, bool tiposDescuento = false, int enGrupo = 0, int numAtributo = 0) =>
        {
            var resultado = await filtrosCatalogoService.ObtenerFiltrosCatalogoAsync(rubros, subrubros,
                marcas, modelos, tiposProducto, tiposDescuento, enGrupo, numAtributo);
            return Results.Ok(resultado);
        });
    }
}
