/*
 * Registers the HTTP endpoints under "sistemaconfig/" on the web application: cache clearing, the
 * menu tree and nodes, a side search, receipt style settings, per-alias catalogs, permissions per
 * receipt, the workflow, and reading and saving the company logo. Most handlers read the "Alias"
 * claim from the signed-in user, lower-case it, and answer 401 when it is missing. Otherwise they
 * pass the alias to a service that minimal-API binding injects per request. Results are turned
 * into 200, 204, 400, 401, 403 or 404 by each handler, and the two logo endpoints share
 * ResponderLogo. Map is called during startup so the routes exist before requests arrive.
 */
using Comunes.Models.Menu;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.SistemaConfig;
using SabioAPI.Services;
using SabioAPI.Services.Search;
using SabioDbContext;
using System.Linq;
using System.Security.Claims;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    /// <summary>
    /// Has no instance state: everything is static, and the only shared value is the two-second
    /// limit that applies to every side search.
    /// </summary>
    public class SistemaConfigMinimalController
    {
        // Plazo máximo de la búsqueda lateral; al excederse se cancela la consulta.
        private static readonly TimeSpan PlazoSpotlight = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Registra los endpoints mínimos de SistemaConfig.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // Only the InternoRoot role may clear caches. The reply echoes the alias and whatever
            // LimpiarAsync returned as marcas, so the caller can see which entries were affected.
            app.MapPost("sistemaconfig/cache/limpiar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async (HttpContext context, CachesDeEmpresa caches) =>
            {
                var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
                // The alias here comes from a shared helper and is checked with
                // IsNullOrWhiteSpace, so an alias made only of spaces also gets 401.
                if (string.IsNullOrWhiteSpace(alias))
                    return Results.Unauthorized();
                var marcas = await caches.LimpiarAsync(alias);
                return Results.Ok(new { ok = true, alias, marcas });
            });
            // Takes no alias, so the tree comes entirely from the injected service.
            app.MapGet("sistemaconfig/getarbol", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (ISistemaConfigService sistemaConfigService) =>
            {
                var response = await sistemaConfigService.GetArbolAsync();

                // A null result and an empty list both give 404, so the client cannot tell them
                // apart.
                return response != null && response.Count > 0
                    ? Results.Ok(response)
                    : Results.NotFound();
            });

            app.MapGet("sistemaconfig/getnodos", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (bool? escritorio, ISistemaConfigService sistemaConfigService) =>
            {
                // When the "escritorio" query value is absent it binds as null and is treated as
                // false.
                var response = await sistemaConfigService.LoadNodosAsync(escritorio ?? false);

                return response != null && response.Count > 0
                    ? Results.Ok(response)
                    : Results.NotFound();
            });

            // Búsqueda lateral: devuelve los códigos de los usecases que son nodo, sin bloque y no internos.
            app.MapPost("sistemaconfig/spotlight/search", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno")]
                async (SpotlightSearchRequestDTO body, ICoreSearchService coreSearch,
                       IHttpContextAccessor httpContextAccessor, CancellationToken requestAborted) =>
            {
                // Lower-cased with the invariant culture, so the alias sent to the search does not
                // depend on the server's culture.
                var alias = httpContextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();

                // A null query becomes empty. A blank or all-space query returns 200 with an empty
                // response DTO and never calls the search service.
                var query = (body.Query ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(query))
                    return Results.Ok(new SpotlightSearchResponseDTO());

                // Clamps the requested size: TopK 0 or -3 becomes 25, 10 stays 10, and 80 is
                // capped at 50.
                var topK = body.TopK <= 0 ? 25 : Math.Min(body.TopK, 50);

                // The linked source is cancelled either when the client aborts the request or when
                // the two-second limit runs out, whichever comes first.
                var plazo = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
                try
                {
                    // The timer starts here, just before the search, so only the search itself is
                    // timed.
                    plazo.CancelAfter(PlazoSpotlight);
                    // Searches the "usecase" collection scoped to the alias, and the filter keeps
                    // only entries with esnodo 1, bloque 0 and interno 0.
                    var codigos = await coreSearch.BuscarAsync(alias, "usecase", query, topK,
                        "esnodo:=1 && bloque:=0 && interno:=0", plazo.Token);
                    return Results.Ok(new SpotlightSearchResponseDTO { Codigos = codigos });
                }
                finally { plazo.Dispose(); }
            });

            // Configuración de estilo del comprobante de stock.
            app.MapGet("sistemaconfig/comprobante/stock/{codigo}", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno")]
                async (string codigo, ISistemaConfigService sistemaConfigService, IHttpContextAccessor httpContextAccessor) =>
            {
                // Same alias extraction as the following catalog endpoints, using
                // culture-sensitive ToLower.
                var alias = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                try
                {
                    // Only InvalidOperationException is mapped. Any other exception from the
                    // service leaves the handler unchanged.
                    var render = await sistemaConfigService.GetConfigComprobanteStockAsync(alias, codigo);
                    return Results.Ok(render);
                }
                catch (InvalidOperationException ex)
                {
                    // For stock receipts a missing configuration becomes 404, and the exception
                    // message is the response body.
                    return Results.NotFound(ex.Message);
                }
            });

            // Configuración de estilo del comprobante no contable; sin configuración se responde 204 No Content.
            app.MapGet("sistemaconfig/comprobante/nocontable/{codigo}", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (string codigo, ISistemaConfigService sistemaConfigService, IHttpContextAccessor httpContextAccessor) =>
            {
                var alias = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                try
                {
                    // Uses the same service pattern as the stock endpoint, but with a wider set of
                    // roles.
                    var render = await sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, codigo);
                    return Results.Ok(render);
                }
                catch (InvalidOperationException)
                {
                    // Here the same exception becomes 204 with no body, so a missing style is
                    // treated as "nothing to apply" and not as an error.
                    return Results.NoContent();
                }
            });

            // Catálogo de comprobantes reutilizables como aspecto.
            app.MapGet("sistemaconfig/comprobantes/aspecto", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (ISistemaConfigService sistemaConfigService, IHttpContextAccessor httpContextAccessor) =>
            {
                var alias = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                // Whatever the service returns is sent with 200; an empty catalog is not turned
                // into 404.
                var response = await sistemaConfigService.GetComprobantesAspectoAsync(alias);
                return Results.Ok(response);
            });

            // Monedas del alias.
            app.MapGet("sistemaconfig/monedas", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (ISistemaConfigService sistemaConfigService, IHttpContextAccessor httpContextAccessor) =>
            {
                var alias = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                var response = await sistemaConfigService.GetMonedasAsync(alias);
                return Results.Ok(response);
            });

            // Depósitos del alias.
            app.MapGet("sistemaconfig/depositos", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (ISistemaConfigService sistemaConfigService, IHttpContextAccessor httpContextAccessor) =>
            {
                var alias = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                var response = await sistemaConfigService.GetDepositosAsync(alias);
                return Results.Ok(response);
            });

            // Vendedores del alias.
            app.MapGet("sistemaconfig/vendedores", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (ISistemaConfigService sistemaConfigService, IHttpContextAccessor httpContextAccessor) =>
            {
                var alias = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                var response = await sistemaConfigService.GetVendedoresAsync(alias);
                return Results.Ok(response);
            });

            // Listas de precios del alias.
            app.MapGet("sistemaconfig/listas-precios", [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (ISistemaConfigService sistemaConfigService, IHttpContextAccessor httpContextAccessor) =>
            {
                var alias = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                var response = await sistemaConfigService.GetListasPreciosAsync(alias);
                return Results.Ok(response);
            });

            // Permisos por comprobante; los códigos llegan separados por coma en la query «?codigos=».
            app.MapGet("sistemaconfig/permisos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfigService, string? codigos) =>
            {
                // Reads the claims straight from the bound HttpContext instead of going through
                // IHttpContextAccessor.
                var alias = httpContext.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                // Splits on commas, trimming entries and dropping empty ones: " A, ,B,," gives
                // ["A","B"]. A missing or blank query still calls the service, with an empty
                // array.
                var codigosArray = string.IsNullOrWhiteSpace(codigos)
                    ? Array.Empty<string>()
                    : codigos.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var resultado = await sistemaConfigService.CheckPermisosAsync(alias, codigosArray);
                return Results.Ok(resultado);
            });

            // Flujo de trabajo de la empresa.
            app.MapGet("sistemaconfig/flujo-trabajo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (IFlujoTrabajoService flujo) =>
            {
                var response = await flujo.ObtenerFlujoAsync();
                // On failure, an error code of 401 becomes Unauthorized. Anything else, including
                // a null Error, becomes 400 with the error as the body. On success the whole
                // response object is returned.
                if (!response.Success)
                    return response.Error?.StatusCode == 401
                        ? Results.Unauthorized()
                        : Results.BadRequest(response.Error);
                return Results.Ok(response);
            });

            // Logo de la empresa: lectura y guardado.
            app.MapGet("sistemaconfig/logo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async (ILogoEmpresaService logos, CancellationToken ct) =>
            {
                // The cancellation token is the request-abort token bound by minimal APIs, so a
                // client disconnect can stop the read.
                var response = await logos.ObtenerAsync(ct);
                return ResponderLogo(response);
            });

            app.MapPut("sistemaconfig/logo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                async ([FromBody] LogoEmpresaGuardarDTO? pedido, ILogoEmpresaService logos, CancellationToken ct) =>
            {
                // Saving goes through the same ResponderLogo translation as reading, so both
                // endpoints answer with identical status codes.
                var response = await logos.GuardarAsync(pedido!, ct);
                return ResponderLogo(response);
            });
        }

        /// <summary>
        /// Traduce la respuesta del servicio de logos: 200 si fue satisfactoria, 401 o 403 según el código del error,
        /// y 400 en cualquier otro caso.
        /// </summary>
        private static IResult ResponderLogo(LogoEmpresaDTO respuesta)
        {
            // Checks happen in order. Success wins even if Error is set. Then 401, then 403, and
            // any other case, including a null Error, falls through to 400. For example, an error
            // with code 404 is returned as 400.
            if (respuesta.Success)
                return Results.Ok(respuesta);
            if (respuesta.Error?.StatusCode == 401)
                return Results.Unauthorized();
            // Results.Json is used so the 403 keeps the error body. Results.Forbid would hand the
            // request to the authentication handler and send no body.
            if (respuesta.Error?.StatusCode == 403)
                return Results.Json(respuesta.Error, statusCode: 403);
            return Results.BadRequest(respuesta.Error);
        }
    }
}
