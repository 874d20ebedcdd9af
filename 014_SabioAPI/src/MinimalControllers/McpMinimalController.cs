/*
 * Maps the MCP endpoint at /mcp behind the SabioMcp scheme, plus JWT-protected token routes under
 * cuenta/mcp; every one of these routes requires the Interno role. Each token route hands the
 * request's base URL to IMcpTokenService and turns the result into 200 or 400.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers
{
    // Rutas MCP. Su nombre del método Map es obligatorio y no debe cambiarse.
    public static class McpMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapMcp("/mcp")
               .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "SabioMcp", Roles = "Interno" })
               .WithTags("MCP");

            // El modelo NUNCA ve estos tokens. Solo la interfaz grafica los pide y los muestra.
            var cuenta = app.MapGroup("cuenta/mcp")
                .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno" })
                .WithTags("MCP");

            cuenta.MapGet("token", async (HttpContext http, [FromServices] IMcpTokenService s)
                => Responder(await s.EstadoAsync(UrlApi(http))));

            cuenta.MapPost("token", async (HttpContext http, [FromServices] IMcpTokenService s)
                => Responder(await s.GenerarAsync(UrlApi(http))));

            cuenta.MapDelete("token", async (HttpContext http, [FromServices] IMcpTokenService s)
                => Responder(await s.RevocarAsync(UrlApi(http))));
        }

        /// <summary>
        /// The URL is the scheme, the host with its port, and PathBase, without the route path or
        /// query string. This gives the GET, POST and DELETE token routes the same base URL.
        /// </summary>
        private static string UrlApi(HttpContext http)
        {
            var req = http.Request;
            return $"{req.Scheme}://{req.Host}{req.PathBase}";
        }

        /// <summary>
        /// Success gives 200 and anything else 400, with the whole DTO as the body in both cases.
        /// Because the method is internal, it is visible across the assembly.
        /// </summary>
        internal static IResult Responder<T>(T r) where T : ResponseModelDTO
            => r.Success ? Results.Ok(r) : Results.BadRequest(r);
    }
}
