/*
 * Validates a subscription posted as raw JSON and adds two read routes for commercial and session
 * state. The POST reads the body itself and runs a chain of checks: empty body, malformed JSON, a
 * null result, and the DTO's own Verificar. Each failure answers 400 with a
 * ValidarSuscripcionResponseDto whose state text names the problem; otherwise ISuscripcionService
 * does the validation, and any other exception gets the same shape with a 500. Every error reply
 * sets EstadoComercial to "Sin estado" and Testing to false, so callers always parse one type.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Suscripcion;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>
/// Its only member is the static Map, so the class is used without an instance.
/// </summary>
public class SuscripcionMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost(
                "suscripcion",
                async (HttpRequest request, ISuscripcionService suscripcionService) =>
                {
                    try
                    {
                        string bodyRaw;
                        
                        // The body is read by hand and decoded as UTF-8 unless a byte order mark
                        // says otherwise. leaveOpen keeps the request stream open after the reader
                        // is disposed.
                        using (var reader = new StreamReader(request.Body, Encoding.UTF8, true, leaveOpen: true))
                        {
                            bodyRaw = await reader.ReadToEndAsync();
                        }

                        // A body of only whitespace counts as empty and is refused before any
                        // parsing.
                        if (string.IsNullOrWhiteSpace(bodyRaw))
                        {
                            MyLogger.logger.Warning("Suscripcion endpoint: Body vacío");
                            
                            var errorEmpty = new ValidarSuscripcionResponseDto
                            {
                                EstadoSuscripcion = "Datos inválidos: Body vacío",
                                EstadoComercial = "Sin estado",
                                Testing = false
                            };
                            return Results.BadRequest(errorEmpty);
                        }

                        SuscripcionDto? suscripcion;
                        
                        try
                        {
                            // Property names match regardless of case, so "cuit" and "CUIT" bind
                            // to the same property.
                            var options = new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            };
                            
                            suscripcion = JsonSerializer.Deserialize<SuscripcionDto>(bodyRaw, options);
                        }
                        catch (JsonException jsonEx)
                        {
                            // The log records the body's length rather than its text.
                            MyLogger.logger.Warning(
                                jsonEx, 
                                "Suscripcion endpoint: JSON inválido ({Largo} caracteres)", 
                                bodyRaw.Length);
                            
                            var errorJson = new ValidarSuscripcionResponseDto
                            {
                                EstadoSuscripcion = "Datos inválidos: JSON mal formado",
                                EstadoComercial = "Sin estado",
                                Testing = false
                            };
                            return Results.BadRequest(errorJson);
                        }
                        
                        // Deserialize returns null for a body that is the JSON literal null, which
                        // parses without error, so this case needs its own check.
                        if (suscripcion == null)
                        {
                            MyLogger.logger.Warning(
                                "Suscripcion endpoint: No se pudo deserializar ({Largo} caracteres)", 
                                bodyRaw.Length);
                            
                            var error = new ValidarSuscripcionResponseDto
                            {
                                EstadoSuscripcion = "Datos inválidos: No se pudo deserializar",
                                EstadoComercial = "Sin estado",
                                Testing = false
                            };
                            return Results.BadRequest(error);
                        }

                        // Verificar is the DTO's own completeness check. A failure is logged with
                        // the CUIT and Modo and answered as "Datos Incompletos".
                        if (!suscripcion.Verificar())
                        {
                            MyLogger.logger.Warning(
                                "Suscripcion endpoint: Datos incompletos. CUIT: {CUIT}, Modo: {Modo}",
                                suscripcion.CUIT,
                                suscripcion.Modo);
                            
                            var error = new ValidarSuscripcionResponseDto
                            {
                                EstadoSuscripcion = "Datos Incompletos",
                                EstadoComercial = "Sin estado",
                                Testing = false
                            };
                            return Results.BadRequest(error);
                        }

                        // Only a body that passes all four checks reaches the service, whose
                        // answer is returned unchanged with a 200.
                        var responseDto = await suscripcionService.ValidarSuscripcionAsync(suscripcion);
                        return Results.Ok(responseDto);
                    }
                    catch (Exception e)
                    {
                        // This catches errors from reading the body or from the service call; JSON
                        // errors are caught earlier and never reach it.
                        MyLogger.logger.Error(e, "Error inesperado en suscripcion endpoint");
                        
                        var responseDto = new ValidarSuscripcionResponseDto
                        {
                            EstadoSuscripcion = "Error al verificar Suscripción",
                            EstadoComercial = "Sin estado",
                            Testing = false
                        };
                        return Results.Json(responseDto, statusCode: 500);
                    }
                })
            .WithName("ValidarSuscripcion")
            .WithTags("Suscripcion")
            .Produces<ValidarSuscripcionResponseDto>(200)
            .Produces(400)
            .Produces(500);

        // The cuit query value is required, so the framework refuses a request without it before
        // the handler runs. No authorization is attached to this route.
        app.MapGet(
                "suscripcion/comercial",
                async (string cuit, ISuscripcionService suscripcionService) =>
                {
                    var result = await suscripcionService.ObtenerEstadoComercialPorCuitAsync(cuit);
                    return Results.Ok(result);
                })
            .WithName("ObtenerEstadoComercialPorCuit")
            .WithTags("Suscripcion")
            .Produces<ValidarSuscripcionResponseDto>(200);

        // The Authorize attribute on the handler limits this route to Bearer-authenticated callers
        // in the Interno role. The handler takes no input from the request.
        app.MapGet(
                "suscripcion/estado",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (ISuscripcionService suscripcionService) =>
                {
                    var result = await suscripcionService.ObtenerEstadoSesionAsync();
                    return Results.Ok(result);
                })
            .WithName("ObtenerEstadoSuscripcionSesion")
            .WithTags("Suscripcion")
            .Produces<ValidarSuscripcionResponseDto>(200)
            .Produces(401);
    }
}
