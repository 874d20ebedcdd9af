/*
 * Registers the vendedores HTTP endpoints on the app: two reads open to the Interno, Cliente and
 * Vendedor roles under the Bearer scheme, and create, update and delete open only to Interno.
 * Every write handler first calls SinPermisoAsync and returns its result unchanged when it is
 * non-null, so the service is reached only after the guard allows the operation. Create and update
 * catch service exceptions, log them and answer 400 with ErrorBaseDatos.Describir text. Delete
 * does not catch exceptions. No route exists until Map is called on the WebApplication.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using QuataTia.DTOs;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    /// <summary>
    /// Minimal API: CRUD de Vendedores (consulta para Interno, Cliente y Vendedor; alta/edición/baja interno).
    /// </summary>
    public class VendedoresMinimalController
    {
        /// <summary>
        /// Use-case code shared by all three write checks. The checks differ only in the prefix
        /// argument: ALTA, MODI or ELIM.
        /// </summary>
        private const string UseCaseVendedores = "ABMVENDED";

        public static void Map(WebApplication app)
        {
            app.MapGet("vendedores", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (IVendedoresService vendedoresService) =>
            {
                var vendedores = await vendedoresService.ObtenerTodosAsync();
                return vendedores.Count > 0
                    ? Results.Ok(vendedores)
                    : Results.Ok(new List<VendedorDto>());
            })
            .Produces<List<VendedorDto>>()
            .WithTags("Vendedores")
            .WithName("ObtenerVendedores");

            app.MapGet("vendedores/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async ([FromRoute] short numero, IVendedoresService vendedoresService) =>
            {
                // The service returns null when no vendedor has this number, and the handler
                // answers 404.
                var vendedor = await vendedoresService.ObtenerPorIdAsync(numero);
                return vendedor is not null ? Results.Ok(vendedor) : Results.NotFound();
            })
            .Produces<VendedorDto>()
            .Produces(404)
            .WithTags("Vendedores")
            .WithName("ObtenerVendedorPorId");

            app.MapPost("vendedores", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] CrearVendedorDto dto, IVendedoresService vendedoresService, IAbmPermisoGuard guard, HttpContext context) =>
            {
                // The guard runs before the service. A refused caller gets the guard's response
                // even when the body is valid.
                var rechazo = await SinPermisoAsync(context, guard, "ALTA", "dar de alta vendedores");
                if (rechazo is not null)
                    return rechazo;

                try
                {
                    var creado = await vendedoresService.CrearAsync(dto);
                    // The Location header is built from the Numero the service returned. For
                    // example, a created vendedor numbered 12 yields /vendedores/12.
                    return Results.Created($"/vendedores/{creado.Numero}", creado);
                }
                catch (Exception ex)
                {
                    // Any exception, whatever its cause, is logged and reported as 400 rather than
                    // 500.
                    MyLogger.logger.Error(ex, "Error al crear vendedor");
                    return Results.BadRequest(new
                    {
                        error = ErrorBaseDatos.Describir(ex)
                    });
                }
            })
            .Produces<VendedorDto>(201)
            .Produces(400)
            .WithTags("Vendedores")
            .WithName("CrearVendedor");

            app.MapPut("vendedores/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromRoute] short numero, [FromBody] ActualizarVendedorDto dto, IVendedoresService vendedoresService, IAbmPermisoGuard guard, HttpContext context) =>
            {
                var rechazo = await SinPermisoAsync(context, guard, "MODI", "modificar vendedores");
                if (rechazo is not null)
                    return rechazo;

                // The route value is used only for this check and for logging, because the service
                // receives just the dto. For example, PUT vendedores/5 with body Numero 7 gets 400
                // and the service is never called.
                if (numero != dto.Numero)
                    return Results.BadRequest(new { error = "El número en la ruta no coincide con el número en el cuerpo" });

                try
                {
                    var actualizado = await vendedoresService.ActualizarAsync(dto);
                    // Null from the service means nothing matched the dto's Numero, so the handler
                    // answers 404.
                    return actualizado is not null ? Results.Ok(actualizado) : Results.NotFound();
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Error al actualizar vendedor {Numero}", numero);
                    return Results.BadRequest(new
                    {
                        error = ErrorBaseDatos.Describir(ex)
                    });
                }
            })
            .Produces<VendedorDto>()
            .Produces(400)
            .Produces(404)
            .WithTags("Vendedores")
            .WithName("ActualizarVendedor");

            app.MapDelete("vendedores/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromRoute] short numero, IVendedoresService vendedoresService, IAbmPermisoGuard guard, HttpContext context) =>
            {
                var rechazo = await SinPermisoAsync(context, guard, "ELIM", "eliminar vendedores");
                if (rechazo is not null)
                    return rechazo;

                // The service's bool drives the status: true gives 204 and false gives 404.
                // Without a try/catch, a service exception leaves this handler.
                return await vendedoresService.EliminarAsync(numero) ? Results.NoContent() : Results.NotFound();
            })
            .Produces(204)
            .Produces(404)
            .WithTags("Vendedores")
            .WithName("EliminarVendedor");
        }

        /// <summary>
        /// Returns null when the write may proceed, or the IResult to send back. An empty or
        /// missing alias returns SinEmpresa without consulting the guard. Otherwise, a non-null
        /// reason from the guard is wrapped in a Prohibido response.
        /// </summary>
        private static async Task<IResult?> SinPermisoAsync(HttpContext context, IAbmPermisoGuard guard, string prefijo, string accion)
        {
            var alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
            if (string.IsNullOrEmpty(alias))
                return AbmPermisoRespuestas.SinEmpresa();

            var motivo = await guard.MotivoSinEscrituraAsync(alias, UseCaseVendedores, prefijo, accion);
            return motivo is null ? null : AbmPermisoRespuestas.Prohibido(motivo);
        }
    }
}
