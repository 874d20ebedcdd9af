/*
 * Maps the endpoints that manage a product's images: upload, delete, list, change name and type,
 * reduce, enhance and bulk import. Every endpoint requires Bearer authentication with role
 * Interno. All except listing first call SinPermisoAsync, which returns a 403 unless the product
 * ABM configuration grants image permission. Most endpoints run their work through EjecutarAsync,
 * which maps ArgumentException to 400, InvalidOperationException to 404 and anything else to a
 * logged 500 with a generic message. Upload and delete keep their own try/catch, which returns the
 * raw exception message on 500. Upload has no 404 branch.
 */
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;

namespace SabioAPI.MinimalControllers.Articulos;

public static class ImagenesMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost("imagenes/articulo/{codart}",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (string codart, [FromQuery] short tipo, HttpContext context, [FromServices] IImagenesService imagenesService, [FromServices] IArticulosAbmService abm) =>
                {
                    // The permission check runs before the form is read or any service call is
                    // made. A non-null result is the 403 response to return as is.
                    var denegado = await SinPermisoAsync(abm);
                    if (denegado is not null) return denegado;

                    try
                    {
                        // Route values can keep percent-encoded characters, so the code is
                        // unescaped before use. For example, "A%2F1" becomes "A/1".
                        codart = Uri.UnescapeDataString(codart);
                        // Every file in the multipart form is uploaded. The tipo query value is
                        // passed through unchanged.
                        var files = context.Request.Form.Files.ToList();
                        // An empty upload is rejected with 400 before the service is called.
                        if (files.Count == 0) return Results.BadRequest(new { message = "No se recibieron archivos." });
                        var resultados = await imagenesService.SubirImagenesArticuloAsync(codart, tipo, files);
                        return Results.Ok(new { subidas = resultados });
                    }
                    catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "Error al subir imágenes para artículo {Codart}", codart);
                        return Results.Problem(ex.Message);
                    }
                })
            .DisableAntiforgery();

        app.MapDelete("imagenes/articulo/{codart}/{nroImagen:int}",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (string codart, int nroImagen, [FromServices] IImagenesService imagenesService, [FromServices] IArticulosAbmService abm) =>
                {
                    var denegado = await SinPermisoAsync(abm);
                    if (denegado is not null) return denegado;

                    try
                    {
                        codart = Uri.UnescapeDataString(codart);
                        await imagenesService.EliminarImagenArticuloAsync(codart, nroImagen);
                        return Results.Ok();
                    }
                    catch (InvalidOperationException ex) { return Results.NotFound(new { message = ex.Message }); }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "Error al eliminar imagen {NroImagen} del artículo {Codart}", nroImagen, codart);
                        return Results.Problem(ex.Message);
                    }
                });

        // Listing has no SinPermisoAsync check, so any Interno user can read the image list.
        app.MapGet("imagenes/articulo/{codart}",
            [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            (string codart, [FromServices] IImagenesService imagenesService) =>
                EjecutarAsync("listar las imágenes", async () =>
                {
                    var resultado = await imagenesService.ListarImagenesArticuloAsync(Uri.UnescapeDataString(codart));
                    return Results.Ok(resultado);
                }));

        app.MapPut("imagenes/articulo/{codart}/{nroImagen:int}",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (string codart, int nroImagen, [FromBody] ImagenArticuloModificarDTO cambio, [FromServices] IImagenesService imagenesService, [FromServices] IArticulosAbmService abm) =>
                {
                    var denegado = await SinPermisoAsync(abm);
                    if (denegado is not null) return denegado;
                    // The body supplies only Nombre and Tipo. The code and image number come from
                    // the route.
                    return await EjecutarAsync("modificar la imagen", async () =>
                    {
                        await imagenesService.ModificarImagenArticuloAsync(Uri.UnescapeDataString(codart), nroImagen, cambio.Nombre, cambio.Tipo);
                        return Results.Ok();
                    });
                });

        app.MapPost("imagenes/articulo/{codart}/reducir",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (string codart, [FromServices] IImagenesService imagenesService, [FromServices] IArticulosAbmService abm) =>
                {
                    var denegado = await SinPermisoAsync(abm);
                    if (denegado is not null) return denegado;
                    return await EjecutarAsync("reducir las imágenes", async () =>
                    {
                        var resultado = await imagenesService.ReducirImagenesArticuloAsync(Uri.UnescapeDataString(codart));
                        return Results.Ok(resultado);
                    });
                });

        // The aplicar query parameter is optional, and a missing value is passed to the service as
        // false.
        app.MapPost("imagenes/articulo/{codart}/{nroImagen:int}/mejorar",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (string codart, int nroImagen, [FromQuery] bool? aplicar, [FromServices] IImagenesService imagenesService, [FromServices] IArticulosAbmService abm) =>
                {
                    var denegado = await SinPermisoAsync(abm);
                    if (denegado is not null) return denegado;
                    return await EjecutarAsync("mejorar la imagen", async () =>
                    {
                        var resultado = await imagenesService.MejorarImagenArticuloAsync(Uri.UnescapeDataString(codart), nroImagen, aplicar ?? false);
                        return Results.Ok(resultado);
                    });
                });

        // Bulk import takes files without a product code in the route, so deciding which product
        // each file belongs to is left to the service.
        app.MapPost("imagenes/importar-masivo",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (HttpContext context, [FromServices] IImagenesService imagenesService, [FromServices] IArticulosAbmService abm) =>
                {
                    var denegado = await SinPermisoAsync(abm);
                    if (denegado is not null) return denegado;
                    return await EjecutarAsync("importar las imágenes", async () =>
                    {
                        var files = context.Request.Form.Files.ToList();
                        if (files.Count == 0) return Results.BadRequest(new { message = "No se recibieron archivos." });
                        var resultado = await imagenesService.ImportarImagenesMasivoAsync(files);
                        return Results.Ok(resultado);
                    });
                })
            .DisableAntiforgery();
    }

    /// <summary>
    /// Shared error mapping for the image endpoints. Catch order matters: ArgumentException
    /// subclasses such as ArgumentNullException become 400 before the general catch.
    /// InvalidOperationException is read as "not found". Any other exception is logged with the
    /// action name and hidden behind a generic message.
    /// </summary>
    private static async Task<IResult> EjecutarAsync(string accion, Func<Task<IResult>> operacion)
    {
        try
        {
            return await operacion();
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Imágenes de artículos: error al {Accion}", accion);
            // The action name fills the message. For example, "reducir las imágenes" gives "No se
            // pudo reducir las imágenes.".
            return Results.Problem($"No se pudo {accion}.");
        }
    }

    /// <summary>
    /// Returns null when the user may change images, and otherwise a ready 403 result. Callers must
    /// check for null and return early.
    /// </summary>
    private static async Task<IResult?> SinPermisoAsync(IArticulosAbmService abm)
    {
        var config = await abm.ObtenerConfigAsync(null);
        // Both flags are required, so a failed configuration lookup also ends in 403 rather than
        // an error status.
        if (config.Success && config.PuedeImagenes) return null;
        // The 403 is built with Results.Json so the body carries the message. Results.Forbid would
        // instead hand the response to the authentication handler.
        return Results.Json(
            new { message = "Su usuario no tiene permiso para cambiar las imágenes de los artículos (PONEIMAGEN, ALTAARTICU o MODIARTICU)." },
            statusCode: StatusCodes.Status403Forbidden);
    }
}
