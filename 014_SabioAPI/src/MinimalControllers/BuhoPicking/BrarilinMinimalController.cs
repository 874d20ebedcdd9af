/*
 * Exposes four read-only GET endpoints, each of which forwards to one IBrarilinService call and
 * turns its result into an HTTP response. Map attaches the routes to the app at startup. Every
 * handler requires a Bearer token in one of the roles Interno, Cliente or Vendedor. On Success it
 * returns 200 with the whole result object; otherwise it returns 400 with only result.Error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Brarilin;

namespace SabioAPI.MinimalControllers.BuhoPicking
{
    public class BrarilinMinimalController
    {

        public static void Map(WebApplication app)
        {

            // The int constraint means a non-numeric idcliente does not match this route, so the
            // request gets 404 and never reaches the handler.
            app.MapGet("/selectsql/{idcliente:int}", GetSelectSql);
            app.MapGet("/selectsql1", GetSelectSql1);
            app.MapGet("/selectsql2", GetSelectSql2);
            app.MapGet("/selectsql3", GetSelectSql3);


        }


        /// <summary>
        /// Minimal APIs read this attribute from the handler method, so authorization applies to
        /// each endpoint even though Map adds no RequireAuthorization call.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        internal static async Task<IResult> GetSelectSql([FromServices] IBrarilinService brarilinService, [FromRoute] int idcliente)
        {
            var result = await brarilinService.GetSelectSql(idcliente);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        internal static async Task<IResult> GetSelectSql1([FromServices] IBrarilinService brarilinService)
        {
            var result = await brarilinService.GetSelectSql1();

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        internal static async Task<IResult> GetSelectSql2([FromServices] IBrarilinService brarilinService)
        {
            var result = await brarilinService.GetSelectSql2();

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        internal static async Task<IResult> GetSelectSql3([FromServices] IBrarilinService brarilinService, HttpContext context)
        {
            var result = await brarilinService.GetSelectSql3();

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }
       
    }
}
