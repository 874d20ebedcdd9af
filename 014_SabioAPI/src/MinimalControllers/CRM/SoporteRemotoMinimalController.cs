/*
 * Maps the remote-support directory routes onto ISoporteRemotoService. Two routes have no
 * authorization requirement of their own; the installer uses them to look up a client by CUIT and
 * to announce a PC. Three sit behind the RequireInterno policy; an operator uses them to list the
 * directory, fetch a client's branch and equipment options, and relink, rename or retire a PC. The
 * handlers do nothing beyond passing the caller's address and turning the service's answer into a
 * status code.
 */
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>
/// El directorio de soporte remoto del CRM para Brimetro: el instalador
/// anuncia su PC (anónimo), un operador lo consulta y lo empareja o da
/// de baja.
/// </summary>
public static class SoporteRemotoMinimalController
{
    /// <summary>
    /// Each route resolves the service from dependency injection on every request; Map only
    /// registers the routes.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // El instalador, antes de pedirle sus datos al cliente: el CUÍT.
        app.MapGet(
                "soporte/cliente",
                async (string cuit, HttpContext http, [FromServices] ISoporteRemotoService soporte) =>
                {
                    // The caller's address is passed as text, or as null when the connection
                    // reports no remote address.
                    var resultado = await soporte.ConsultarClienteAsync(
                        cuit,
                        http.Connection.RemoteIpAddress?.ToString());
                    // The answer is always 200 with the service's result in the body; this handler
                    // maps no outcome to any other status.
                    return Results.Ok(resultado);
                })
            .WithName("ClienteSoporteRemoto")
            .WithTags("CRM - Soporte remoto")
            .WithSummary("Cliente de un CUIT, para confirmar en el instalador (anónimo)")
            .Produces<SoporteAvisoRespuestaDTO>();

        // El aviso del instalador: PC + cliente + sucursal, todo con el CUÍT.
        app.MapPost(
                "soporte/aviso",
                async (
                    [FromBody] SoporteAvisoDTO datos,
                    HttpContext http,
                    [FromServices] ISoporteRemotoService soporte) =>
                {
                    // The address is handled as in the lookup and passed along with the announced
                    // data.
                    var resultado = await soporte.AvisarAsync(
                        datos,
                        http.Connection.RemoteIpAddress?.ToString());
                    return Results.Ok(resultado);
                })
            .WithName("AvisoSoporteRemoto")
            .WithTags("CRM - Soporte remoto")
            .WithSummary("Aviso del instalador de Brimetro Go Soporte (anónimo)")
            .Produces<SoporteAvisoRespuestaDTO>();

        // El operador: el directorio, buscable por cuenta / texto / bajas.
        app.MapGet(
                "soporte",
                async (
                    int? cuenta,
                    string? buscar,
                    bool? bajas,
                    [FromServices] ISoporteRemotoService soporte) =>
                {
                    // A missing bajas is read as false, while cuenta and buscar pass through as
                    // null when absent, which leaves all filtering to the service.
                    List<SoporteEquipoDTO> equipos = await soporte.ListarAsync(
                        cuenta,
                        buscar,
                        bajas.GetValueOrDefault());
                    return Results.Ok(equipos);
                })
            .RequireAuthorization("RequireInterno")
            .WithName("ListarSoporteRemoto")
            .WithTags("CRM - Soporte remoto")
            .WithSummary("PCs del directorio de soporte remoto")
            .Produces<List<SoporteEquipoDTO>>()
            .Produces(StatusCodes.Status401Unauthorized);

        // Las sucursales y los equipos de Brimetro del cliente, para el formulario.
        app.MapGet(
                "soporte/opciones",
                async (string cuit, [FromServices] ISoporteRemotoService soporte) =>
                {
                    // Unlike the installer's lookup, this route needs the RequireInterno policy
                    // and passes no caller address.
                    SoporteOpcionesDTO opciones = await soporte.OpcionesAsync(cuit);
                    return Results.Ok(opciones);
                })
            .RequireAuthorization("RequireInterno")
            .WithName("OpcionesSoporteRemoto")
            .WithTags("CRM - Soporte remoto")
            .WithSummary("Sucursales y equipos de Brimetro del cliente de un CUIT")
            .Produces<SoporteOpcionesDTO>()
            .Produces(StatusCodes.Status401Unauthorized);

        // Revincular, renombrar o dar de baja.
        app.MapPut(
                "soporte/{rustId}",
                async (
                    string rustId,
                    [FromBody] SoporteModificarRequestDTO pedido,
                    [FromServices] ISoporteRemotoService soporte) =>
                {
                    // A null error means the change was applied, and the reply is an empty 200.
                    ErrorModelDTO? error = await soporte.ModificarAsync(rustId, pedido);
                    if (error is not null)
                    {
                        // Only a 404 in the error's StatusCode becomes NotFound; any other code is
                        // answered as 400, with the error in the body.
                        return error.StatusCode == (int)HttpStatusCode.NotFound
                            ? Results.NotFound(error)
                            : Results.BadRequest(error);
                    }

                    return Results.Ok();
                })
            .RequireAuthorization("RequireInterno")
            .WithName("ModificarSoporteRemoto")
            .WithTags("CRM - Soporte remoto")
            .WithSummary(
                "Revincula una PC (cliente, sucursal, equipo de Brimetro), le cambia el nombre o la da de baja")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status401Unauthorized)
            .Produces(StatusCodes.Status404NotFound);
    }
}
