/*
 * Registers three Bearer-protected endpoints that insert, delete and annul accounting movements by
 * passing the request body straight to IContablesService. Every handler follows the same path: it
 * calls the service, answers 400 with only the Error part when Success is false, and otherwise
 * answers 200 with the whole ResponseModelDTO.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces.Transacciones;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Transacciones;

namespace SabioAPI.MinimalControllers.Transacciones
{
    public class ContablesMinimalController
    {
        public static void Map(WebApplication app)
        {
            // Comma-separated roles let any caller holding one of Interno, Cliente or Vendedor
            // through; insert binds the JSON body to a full TransacContableDTO.
            app.MapPost("/contable/insert", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] (
                [FromBody] TransacContableDTO dto,
                [FromServices] IContablesService contablesService) =>
            {
                ResponseModelDTO responseModelDTO = contablesService.InsertarMovimientoContable(dto);
                if (!responseModelDTO.Success)
                {
                    return Results.BadRequest(responseModelDTO.Error);
                }
                return Results.Ok(responseModelDTO);
            });
            // Delete and annul bind the body as a bare JSON string, so clients must send a quoted
            // string rather than an object.
            app.MapDelete("/contable/eliminar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] (
                [FromBody] string dto,
                [FromServices] IContablesService contablesService) =>
                {
                    ResponseModelDTO responseModelDTO = contablesService.EliminarMovimientoContable(dto);
                    if (!responseModelDTO.Success)
                    {
                        return Results.BadRequest(responseModelDTO.Error);
                    }
                    return Results.Ok(responseModelDTO);
                });
            app.MapPut("/contable/anular", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] (
                [FromBody] string dto,
                [FromServices] IContablesService contablesService) =>
                {
                    ResponseModelDTO responseModelDTO = contablesService.AnularMovimientoContable(dto);
                    if (!responseModelDTO.Success)
                    {
                        return Results.BadRequest(responseModelDTO.Error);
                    }
                    return Results.Ok(responseModelDTO);
                });
        }
    }
}
