/*
 * Two endpoints support importing an order. The first reads a multipart form of attached files
 * plus an optional "mensaje" field and asks the service to extract order items from them. The
 * second processes a single item sent as JSON, so a client calls extraction first and then the
 * second endpoint once per item. Both endpoints accept the Interno, Cliente and Vendedor roles.
 */
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using QuataTia.DTOs.Catalogo;

namespace SabioAPI.MinimalControllers.Articulos;

/// <summary>
/// Extrae los items de un pedido desde los archivos adjuntos y luego procesa cada item en el servidor.
/// </summary>
public class ImportacionPedidoMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost(
            "/catalogo/importar-pedido-extraer",
            [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async (HttpContext context, [FromServices] IImportacionPedidoService service) =>
            {
                // ReadFormAsync reads the body asynchronously. A missing "mensaje" field leaves
                // mensaje null, and that null is passed on to the service.
                var form = await context.Request.ReadFormAsync();
                var files = form.Files.ToList();
                var mensaje = form["mensaje"].FirstOrDefault();
                // The error is returned in the same DTO type as a successful extraction, so
                // clients can read one response shape.
                if (files.Count == 0)
                    return Results.BadRequest(new ExtraccionPedidoResponseDTO { Mensaje = "Adjuntá al menos un archivo." });
                var resultado = await service.ExtraerItemsDeArchivosAsync(files, mensaje);
                return Results.Ok(resultado);
            }).DisableAntiforgery();

        app.MapPost(
            "/catalogo/importar-pedido-procesar-item",
            [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] ProcesarItemRequestDTO request, [FromServices] IImportacionPedidoService service) =>
            {
                // Item fields are passed positionally and unchanged, including both the single
                // Deposito and the Depositos collection. Validation is left to the service.
                var resultado = await service.ProcesarItemAsync(
                    request.Codigo, request.Cantidad, request.NroCuenta, request.Deposito, request.Depositos);
                return Results.Ok(resultado);
            });
    }
}
