/*
 * Exposes create, read, update and delete HTTP endpoints for two kinds of per-account benefit
 * records, one keyed by marca and one by rubro, using ASP.NET Core minimal APIs. Every route
 * requires a Bearer token carrying at least one of the roles Interno, Cliente or Vendedor. Each
 * handler takes route or JSON body values plus IBeneficiosService from dependency injection,
 * awaits one service call, and turns the list or boolean result into an HTTP status. The handlers
 * share no state.
 */
using Comunes.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers.SabioWeb;

public class BeneficiosMinimalController
{
    /// <summary>
    /// Call this once on the built WebApplication before it starts listening, because every route
    /// below is registered in this single call and a second call would map each path and verb
    /// twice.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // GET TODOS LOS BENEFICIOS X MARCA POR ID CUENTA
        app.MapGet("/beneficiosxmarca/{idCuenta}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromRoute] int idCuenta, IBeneficiosService beneficiosService) =>
            {
                // An empty list is returned as 404 rather than as 200 with an empty array, so a
                // caller cannot tell an account with no benefits from an unknown account.
                List<BeneficioXMarcaModel> beneficios = await beneficiosService.ObtenerBeneficiosXMarcaAsync(idCuenta);
                return beneficios.Count > 0 ? Results.Ok(beneficios) : Results.NotFound();
            });

        // ELIMINAR BENEFICIO X MARCA POR ID MARCA E ID CUENTA
        app.MapDelete("/beneficiosxmarca/{idMarca}/{idCuenta}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromRoute] int idMarca, [FromRoute] int idCuenta, IBeneficiosService beneficiosService) =>
            {
                bool result = await beneficiosService.EliminarBeneficioXMarcaAsync(idMarca, idCuenta);
                // The service's boolean is the only outcome signal, and false becomes 404 with no
                // body.
                return result ? Results.Ok() : Results.NotFound();
            });

        // MODIFICAR BENEFICIO X MARCA 
        app.MapPut("/beneficiosxmarca",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] BeneficioXMarcaModel beneficio, IBeneficiosService beneficiosService) =>
            {
                // The model is bound from the JSON body before the handler runs, and a false from
                // the service becomes 400 with no detail on why the change was refused.
                bool result = await beneficiosService.ModificarBeneficioXMarcaAsync(beneficio);
                return result ? Results.Ok() : Results.BadRequest();
            });

        // AGREGAR BENEFICIO X MARCA 
        app.MapPost("/beneficiosxmarca",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] BeneficioXMarcaModel beneficio, IBeneficiosService beneficiosService) =>
            {
                // Creation follows the same rule as modification: false from the service becomes
                // 400 with an empty body.
                bool result = await beneficiosService.AgregarBeneficioXMarcaAsync(beneficio);
                return result ? Results.Ok() : Results.BadRequest();
            });

        // GET TODOS LOS BENEFICIOS X RUBRO POR ID CUENTA
        app.MapGet("/beneficiosxrubro/{idCuenta}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromRoute] int idCuenta, IBeneficiosService beneficiosService) =>
            {
                // This follows the same empty-list-to-404 rule as the marca listing.
                List<BeneficioXRubroModel> beneficios = await beneficiosService.ObtenerBeneficiosXRubroAsync(idCuenta);
                return beneficios.Count > 0 ? Results.Ok(beneficios) : Results.NotFound();
            });

        // ELIMINAR BENEFICIO X RUBRO POR ID RUBRO E ID CUENTA
        app.MapDelete("/beneficiosxrubro/{idRubro}/{idCuenta}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromRoute] int idRubro, [FromRoute] int idCuenta, IBeneficiosService beneficiosService) =>
            {
                bool result = await beneficiosService.EliminarBeneficioXRubroAsync(idCuenta, idRubro);
                // False from the service becomes 404 with no body, matching the marca delete.
                return result ? Results.Ok() : Results.NotFound();
            });

        // MODIFICAR BENEFICIO X RUBRO 
        app.MapPut("/beneficiosxrubro",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] BeneficioXRubroModel beneficio, IBeneficiosService beneficiosService) =>
            {
                bool result = await beneficiosService.ModificarBeneficioXRubroAsync(beneficio);
                return result ? Results.Ok() : Results.BadRequest();
            });

        // AGREGAR BENEFICIO X RUBRO 
        app.MapPost("/beneficiosxrubro",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] BeneficioXRubroModel beneficio, IBeneficiosService beneficiosService) =>
            {
                bool result = await beneficiosService.AgregarBeneficioXRubroAsync(beneficio);
                // Unlike the delete routes, a false from the add and modify routes becomes 400
                // rather than 404.
                return result ? Results.Ok() : Results.BadRequest();
            });
    }
}
