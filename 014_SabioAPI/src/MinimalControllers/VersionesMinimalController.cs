/*
 * Maps the /versiones endpoints onto IVersionesService. Each handler binds route, query or body
 * values and forwards them with the request's cancellation token. It then turns the result into an
 * HTTP response. Reads give 200, or 404 when the service finds nothing. Revert and restore give
 * 200, or a 400 with the service's message, depending on the result's Ok flag. The two preview
 * calls return whatever the service builds, so any check on their input lives in the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Versiones;

namespace SabioAPI.MinimalControllers
{
    // Minimal API de versiones: lista, detalle, descarga de archivos adjuntos, vista previa
    // y revertir, historial de un registro, y vista previa y restauración de registros.
    // Todos los endpoints van detrás de un login, así que llevan [Authorize].
    //
    // El archivo se devuelve COMO bytes (`Results.File`).
    public static class VersionesMinimalController
    {
        /// <summary>
        /// Literal routes such as /versiones/historial and /versiones/restaurar never clash with
        /// /versiones/{numero:int}, because the int constraint rejects non-numeric segments
        /// whatever the mapping order.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // ───────── Lectura: lista + detalle + descarga ─────────

            app.MapGet("/versiones", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async ([AsParameters] VersionesFiltroDTO filtro, [FromServices] IVersionesService svc, CancellationToken ct) =>
                {
                    // The filter's fields are bound from the query string through AsParameters,
                    // and the listing is returned unchanged.
                    VersionesListadoDTO listado = await svc.ListarAsync(filtro, ct);
                    return Results.Ok(listado);
                });

            app.MapGet("/versiones/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (int numero, [FromServices] IVersionesService svc, CancellationToken ct) =>
                {
                    // 404 si no hay nada: nunca un 500.
                    var detalle = await svc.ObtenerAsync(numero, ct);
                    return detalle is not null
                        ? Results.Ok(detalle)
                        : Results.NotFound(new { error = "Esa versión no está o no la podés ver." });
                });

            app.MapGet("/versiones/{numero:int}/archivos/{orden:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (int numero, int orden, [FromServices] IVersionesService svc, CancellationToken ct) =>
                {
                    // orden arrives as int to satisfy the route constraint and is narrowed to
                    // short, the type the service takes for a file's position.
                    var archivo = await svc.DescargarAsync(numero, (short)orden, ct);
                    // The pattern binds a only when the service returns non-null. Its bytes, MIME
                    // type and name become the body, the Content-Type and the download file name.
                    return archivo is { } a
                        ? Results.File(a.Bytes, a.Mime, a.Nombre)
                        : Results.NotFound();
                });

            // ---- Vista previa de volver a una versión ----

            app.MapPost("/versiones/{numero:int}/vista-previa", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (int numero, [FromBody] VersionRevertirRequestDTO? pedido,
                       [FromServices] IVersionesService svc, CancellationToken ct) =>
                {
                    // A missing body is replaced by a default request, so the service always gets
                    // a non-null pedido.
                    VersionVistaPreviaDTO r = await svc.VistaPreviaAsync(numero, pedido ?? new VersionRevertirRequestDTO(), ct);
                    return Results.Ok(r);
                });

            // ---- El volver a una versión dada ----

            app.MapPost("/versiones/{numero:int}/revertir", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (int numero, [FromBody] VersionRevertirRequestDTO? pedido,
                       [FromServices] IVersionesService svc, CancellationToken ct) =>
                {
                    // An empty body gets the same default as the preview, so preview and revert
                    // see identical input. Failure is reported through the result's Ok flag, and
                    // only its message reaches the client.
                    var r = await svc.RevertirAsync(numero, pedido ?? new VersionRevertirRequestDTO(), ct);
                    return r.Ok ? Results.Ok(r) : Results.BadRequest(new { error = r.Mensaje });
                });

            // ---- El historial de un registro ----

            app.MapGet("/versiones/historial", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (string tabla, string clave,
                       [FromServices] IVersionesService svc, CancellationToken ct) =>
                {
                    // tabla and clave are required query-string values. A request missing either
                    // is rejected during binding, before this line runs.
                    HistorialRegistroDTO h = await svc.HistorialAsync(tabla, clave, ct);
                    return Results.Ok(h);
                });

            // ---- Vista previa de restaurar un registro ----

            app.MapPost("/versiones/restaurar/vista-previa", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async ([FromBody] RestaurarRequestDTO pedido, [FromServices] IVersionesService svc, CancellationToken ct) =>
                {
                    // The preview is always returned with 200, whatever it contains.
                    var v = await svc.VistaPreviaRestaurarAsync(pedido, ct);
                    return Results.Ok(v);
                });

            // ---- Restaurar un registro ----

            app.MapPost("/versiones/restaurar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async ([FromBody] RestaurarRequestDTO pedido, [FromServices] IVersionesService svc, CancellationToken ct) =>
                {
                    // This takes the same body type as the restore preview, so the previewed
                    // request can be sent unchanged. A failed restore becomes a 400 that carries
                    // only the message.
                    var r = await svc.RestaurarAsync(pedido, ct);
                    return r.Ok ? Results.Ok(r) : Results.BadRequest(new { error = r.Mensaje });
                });
        }
    }
}
