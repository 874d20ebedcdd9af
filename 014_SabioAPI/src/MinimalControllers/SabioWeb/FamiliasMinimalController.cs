/*
 * Maps three bearer-authenticated lookup endpoints for the Interno, Cliente and Vendedor roles
 * that read family types, article applications and families through IFamiliasService. Each one
 * validates its route values, calls the service, and returns 200 with the list only when the list
 * has at least one element, so an empty list is reported as 404. The names, summaries and
 * descriptions chained after each mapping become endpoint metadata, such as what OpenAPI
 * documentation shows.
 */
using Comunes.Models.Stock;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;

namespace SabioAPI.MinimalControllers.SabioWeb;

public class FamiliasMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("familias/tipos/get", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async (IFamiliasService familiasService) =>
        {
            var tiposFamilias = await familiasService.ConsultarTipoFamiliasAsync();
            if (tiposFamilias.Count > 0)
                return Results.Ok(tiposFamilias);
            return Results.NotFound();
        })
            .WithName("ObtenerTiposFamilias")
            .WithSummary("Obtiene los tipos de familias disponibles")
            .WithDescription("Retorna la lista de todos los tipos de familias configurados en el sistema");

        app.MapGet("familias/aplicaciones/{codArt}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async ([FromRoute] string codArt, IFamiliasService familiasService) =>
        {
            // Decodificar el parámetro URL (%20 se convierte a espacios, %28 a paréntesis, etc.)
            codArt = Uri.UnescapeDataString(codArt);

            // Decoding runs before this blank check, so a value made only of encoded spaces, such
            // as %20%20, is rejected with 400.
            if (string.IsNullOrWhiteSpace(codArt))
            {
                return Results.BadRequest("El código de artículo es requerido");
            }

            var aplicaciones = await familiasService.ConsultarAplicacionesXArticuloAsync(codArt);

            if (aplicaciones.Count > 0)
                return Results.Ok(aplicaciones);

            return Results.NotFound();
        })
            .WithName("ObtenerAplicacionesXArticulo")
            .WithSummary("Obtiene las aplicaciones de un artículo")
            .WithDescription("Retorna la lista de aplicaciones (modelos y marcas) asociadas a un artículo específico");

        // Obtener familias por tipo y artículo
        app.MapGet("familias/tipo/{tipoFamilia}/articulo/{codArt}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async ([FromRoute] string codArt, [FromRoute] string tipoFamilia, [FromQuery] string? depo, IFamiliasService familiasService) =>
        {
            // The decoding matches the applications endpoint; codArt is checked before
            // tipoFamilia, so when both are blank only the article message is returned.
            codArt = Uri.UnescapeDataString(codArt);

            if (string.IsNullOrWhiteSpace(codArt))
            {
                return Results.BadRequest("El código de artículo es requerido");
            }

            if (string.IsNullOrWhiteSpace(tipoFamilia))
            {
                return Results.BadRequest("El tipo de familia es requerido");
            }

            // Valor por defecto para depo si no viene en la query
            var depoValue = string.IsNullOrWhiteSpace(depo) ? "1" : depo;

            var familias = await familiasService.ConsultarFamiliasXTipoXArticuloAsync(codArt, tipoFamilia, depoValue);

            if (familias.Count > 0)
                return Results.Ok(familias);

            return Results.NotFound();
        })
            .WithName("ObtenerFamiliasXTipoXArticulo")
            .WithSummary("Obtiene familias por tipo y artículo")
            .WithDescription("Retorna la lista de familias filtradas por tipo de familia y artículo específico");
    }

}
