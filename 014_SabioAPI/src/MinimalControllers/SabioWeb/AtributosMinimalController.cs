/*
 * Maps a GET endpoint that returns an article's attributes. It passes the decoded article code and
 * the parsed excluir numbers to the attributes service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers.SabioWeb;

public class AtributosMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/atributos/{codart}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromRoute] string codart, [FromQuery] string? excluir, IAtributosService atributosService) =>
            {
                // Route values can keep some escapes such as %2F, so the code is decoded again
                // before the lookup.
                codart = Uri.UnescapeDataString(codart);
                IReadOnlyList<int> exclude = AtributosNumerosQueryParser.ParseExcluir(excluir);
                var atributos = await atributosService.ObtenerAtributosXArticuloWebAsync(codart, exclude);
                return Results.Ok(atributos);
            });
    }
}
