/*
 * Registers the HTTP endpoints for own-cheque treasury operations, each open only to
 * Bearer-authenticated callers in the "Interno" role. Every handler binds its input from the JSON
 * body or the route, resolves IChequesPropiosService from dependency injection, awaits a single
 * service call and turns the outcome into an HTTP response. Most results carry a Success flag that
 * chooses between 200 and 400, the catalog and permission lookups always answer 200, and printing
 * returns a PDF file.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using QuataTia.DTOs.Tesoreria;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    public static class TesoreriaChequesPropiosMinimalController
    {
        /// <summary>
        /// Adds every route to app, so it is called once during startup, before the application
        /// starts serving requests.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapPost("/tesoreria/cheques-propios/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async ([FromBody] ChequesPropiosFiltrosDTO filtros, [FromServices] IChequesPropiosService service) =>
            {
                var resultado = await service.ConsultarAsync(filtros);
                // On success the whole result object is serialized, but on failure only its Error
                // value goes back with the 400.
                return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado.Error);
            });

            // The int constraints make a request with non-numeric cheque or numero segments miss
            // this route, so the handler never sees such values.
            app.MapGet("/tesoreria/cheques-propios/{cheque:int}/{numero:int}/movimientos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async (int cheque, int numero, [FromServices] IChequesPropiosService service) =>
            {
                // In the default unchecked context the cast to short wraps values outside
                // -32768..32767, for example cheque 40000 reaches the service as -25536.
                var resultado = await service.ObtenerMovimientosAsync((short)cheque, numero);
                return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado.Error);
            });

            app.MapGet("/tesoreria/cheques-propios/catalogos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async ([FromServices] IChequesPropiosService service) =>
            {
                var resultado = await service.ObtenerCatalogosAsync();
                // No Success check is made here; whatever the service returns is sent with status
                // 200.
                return Results.Ok(resultado);
            });

            app.MapGet("/tesoreria/cheques-propios/permisos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async ([FromServices] IChequesPropiosService service) =>
            {
                var resultado = await service.ObtenerPermisosAsync();
                // Like the catalogs, the permissions result is returned with 200 regardless of its
                // content.
                return Results.Ok(resultado);
            });

            app.MapPost("/tesoreria/cheques-propios/modificar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async ([FromBody] ModificarChequePropioRequestDTO dto, [FromServices] IChequesPropiosService service) =>
            {
                var resultado = await service.ModificarAsync(dto);
                return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado.Error);
            });

            app.MapPost("/tesoreria/cheques-propios/anular", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async ([FromBody] AnularChequePropioRequestDTO dto, [FromServices] IChequesPropiosService service) =>
            {
                var resultado = await service.AnularAsync(dto);
                return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado.Error);
            });

            app.MapPost("/tesoreria/cheques-propios/recuperar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async ([FromBody] RecuperarChequePropioRequestDTO dto, [FromServices] IChequesPropiosService service) =>
            {
                var resultado = await service.RecuperarAsync(dto);
                return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado.Error);
            });

            app.MapPost("/tesoreria/cheques-propios/rechazar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async ([FromBody] RechazarChequePropioRequestDTO dto, [FromServices] IChequesPropiosService service) =>
            {
                var resultado = await service.RechazarAsync(dto);
                return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado.Error);
            });

            app.MapPost("/tesoreria/cheques-propios/imprimir-cheques", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            static async ([FromBody] ImprimirChequesPropiosRequestDTO dto, [FromServices] IChequesPropiosService service) =>
            {
                var pdfBytes = await service.ImprimirChequesAsync(dto);
                // An empty byte array is the only failure signal and yields a 400 with a generic
                // message; any other bytes are served as an application/pdf download named
                // cheques-propios.pdf.
                return pdfBytes.Length == 0 ? Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("No se pudo generar el PDF del cheque.")) : Results.File(pdfBytes, "application/pdf", "cheques-propios.pdf");
            });
        }
    }
}
