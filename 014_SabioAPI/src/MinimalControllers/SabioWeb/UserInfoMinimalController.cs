/*
 * Registers HTTP endpoints for reading and updating user and seller data, changing the price mode,
 * and changing passwords. Each handler binds its JSON body, gets an IUsuarioInfoService from
 * dependency injection, makes one service call and maps the result to a status: false gives 400,
 * null gives 404. Map must run on the WebApplication at startup for these routes to exist.
 */
using System.Security.Claims;
using Comunes;
using Comunes.Models.Cuentas;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    public class UserInfoMinimalController
    {
        /// <summary>
        /// Every route except the expired-password one needs a Bearer token with any one of the
        /// roles Interno, Cliente or Vendedor.
        /// </summary>
        public static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
        {
            app.MapPost("userinfo/update", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] UsuarioInfoModel usuario, IUsuarioInfoService usuarioInfoService) =>
            {
                var response = await usuarioInfoService.ActualizarInfoUsuario(usuario);
                return response ? Results.Ok() : Results.BadRequest();
            });

            app.MapPost("userinfo/modo-precio", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] ActualizarModoPrecioRequest request, IUsuarioInfoService usuarioInfoService) => {
                var response = await usuarioInfoService.ActualizarModoPrecioAsync(request.ModoPrecio);
                return response ? Results.Ok() : Results.BadRequest();
            });

            app.MapGet("userinfo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (IUsuarioInfoService usuarioInfoService) => {
                // No user identifier is passed, so the service itself decides whose data to
                // return.
                var response = await usuarioInfoService.GetUserInfoAsync();
                return response != null ? Results.Ok(response) : Results.NotFound();
            });

            app.MapGet("vendedorinfo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (IUsuarioInfoService usuarioInfoService) => {
                var response = await usuarioInfoService.GetVendedorInfoAsync();
                return response != null ? Results.Ok(response) : Results.NotFound();
            });

            app.MapPost("vendedorinfo/update", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] VendedorInfoModel vendedor, IUsuarioInfoService usuarioInfoService) =>
            {
                var response = await usuarioInfoService.ActualizarInfoVendedor(vendedor);
                return response ? Results.Ok() : Results.BadRequest();
            });

            // Without an Authorize attribute this route takes callers without a token; the body's
            // alias, name or mail, user type and current password identify the account instead.
            app.MapPost("/userinfo/cambiar-clave-vencida",
            async ([FromBody] CambioClaveModel cambioClave, IUsuarioInfoService usuarioInfoService) => {
                var (exito, mensaje) = await usuarioInfoService.CambiarContraseñaVencidaAsync(cambioClave.Alias, cambioClave.NombreOMail, cambioClave.TipoUsuario, cambioClave.ClaveActual, cambioClave.ClaveNueva);
                // The service message is returned in both outcomes, paired with true or false.
                return exito ? Results.Ok(new RespuestaConMensaje<bool, string>(true, mensaje)) : Results.BadRequest(new RespuestaConMensaje<bool, string>(false, mensaje));
            });

            app.MapPost("/userinfo/cambiar-clave", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] CambioClaveModel cambioClave, IUsuarioInfoService usuarioInfoService) => {
                var exito = await usuarioInfoService.CambiarContraseñaAsync(cambioClave.ClaveActual, cambioClave.ClaveNueva);
                // Success carries no message, while every failure returns the same fixed text
                // whatever the cause.
                return exito ? Results.Ok(new Respuesta<bool>(true)) : Results.BadRequest(new RespuestaConMensaje<bool, string>(false, "No se pudo cambiar la contraseña"));
            });
        }
    }
}
