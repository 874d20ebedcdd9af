/*
 * Maps a single endpoint that lists discount types through ITiposDescuentosService, filtered by
 * the enGrupo query value.
 */
using SabioAPI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SabioAPI.MinimalControllers.SabioWeb;

public class TiposDescuentosMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("tipos-descuento/get", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async (ITiposDescuentosService tiposDescuentosService, [FromQuery] int enGrupo = 0) =>
        {
            // When the query string leaves out enGrupo, it defaults to 0.
            var tipos = await tiposDescuentosService.ObtenerTiposDescuentoAsync(enGrupo);
            // Both branches answer with 200, and an empty result is replaced by a new empty list.
            return tipos.Count != 0 ? Results.Ok(tipos) : Results.Ok(new List<Comunes.Models.ZENRIVEX.TipoDescuentoDTO>());
        });
    }
}
