using Microsoft.AspNetCore.Mvc; // FromRoute / FromServices
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers;

/// <summary>
/// Minimal API que sirve los archivos temporales por un endpoint con token temporal en la ruta.
/// No exige JWT: valida que el token sea válido antes de devolver el archivo.
/// </summary>
public static class ArchivosTemporalesMinimalController
{
    public static void Map(WebApplication app)
    {
        // The route carries no JWT, so the token in the path is the only access check. Anyone
        // holding the URL can fetch the file until the token stops validating.
        app.MapGet("/archivos/temporal/{id}/token/{token}", async (HttpContext http,
            [FromRoute] string id,
            [FromRoute] string token,
            [FromServices] IImpresionService impresionService,
            [FromServices] IArchivoTemporalService archivos) =>
        {
            // Validation comes first, so the alias is read only from a token that has passed the
            // check.
            if (!impresionService.ValidarToken(token))
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            // El alias viaja dentro del token de la ruta:
            string alias = impresionService.ExtraerAlias(token);

            // A null result means the file has expired or was removed. The message asks the user
            // to generate it again.
            var item = await archivos.LeerAsync(alias, id);
            if (item is null)
            {
                http.Response.StatusCode = StatusCodes.Status404NotFound;
                await http.Response.WriteAsync("El archivo ya no está disponible. Volvé a generarlo.");
                return;
            }

            // Only the presence of the "descargar" key matters; its value is ignored. For example,
            // "?descargar" and "?descargar=0" both force a download.
            var descargar = http.Request.Query.ContainsKey("descargar");
            var disposition = descargar ? "attachment" : "inline";

            http.Response.ContentType = item.ContentType;
            http.Response.Headers.ContentDisposition = $"{disposition}; filename=\"{System.Text.RegularExpressions.Regex.Replace(item.NombreArchivo, @"[^\x20-\x7E]", "_")}\"; filename*=UTF-8''{Uri.EscapeDataString(item.NombreArchivo)}";
            await http.Response.Body.WriteAsync(item.Contenido);
        });

    }
}
