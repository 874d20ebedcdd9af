using Comunes;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.MinimalControllers.CRM;
using SabioAPI.Services.Vitrina;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Vitrina;

namespace SabioAPI.MinimalControllers.Vitrina
{
    /// <summary>
    /// Vitrina de sitios web conversacionales SABIO: el rubro se convierte en un sitio
    /// vivo y de marca propia por sesión. Catálogo de rubros y apertura de la demo.
    /// </summary>
    public static class VitrinaMinimalController
    {
        /// <summary>
        /// Catalog requests allowed per client address per hour, counted apart from the demo
        /// openings.
        /// </summary>
        private const int MaxCatalogosPorHora = 120;
        /// <summary>
        /// Body limit of 4096 bytes, applied to every route in the group through the metadata
        /// below.
        /// </summary>
        private const long MaxCuerpo = 4096;

        public static void Map(WebApplication app)
        {
            // Cara pública acotada: sólo los orígenes del opt-in y sólo métodos
            // de lectura/apertura.
            RouteGroupBuilder grupo = app.MapGroup("vitrina")
                .WithTags("Vitrina")
                .AllowAnonymous()
                .AddEndpointFilter(async (ctx, next) =>
                {
                    // A missing Origin header yields an empty string, so OrigenPermitido alone
                    // decides whether requests without an origin pass.
                    string origen = ctx.HttpContext.Request.Headers.Origin.ToString();
                    return LandingDiagnosticoMinimalController
                        .OrigenPermitido(origen)
                        ? await next(ctx)
                        : Results.Json(Fallo("Origen no permitido."),
                            statusCode: StatusCodes.Status403Forbidden);
                })
                .WithMetadata(new RequestSizeLimitAttribute(MaxCuerpo));

            grupo.MapGet("/catalogo", async (HttpContext http,
                    [FromServices] VitrinaService vitrina, CancellationToken ct) =>
                {
                    // The "vitrina-cat:" key prefix gives catalog browsing its own counter, so it
                    // never uses up the hourly quota for opening the demo.
                    if (!LandingDiagnosticoMinimalController.Tomar(
                            "vitrina-cat:" + LandingDiagnosticoMinimalController.IpCliente(http),
                            MaxCatalogosPorHora))
                    {
                        return Results.Json(Fallo(
                                "Llegaron muchos pedidos seguidos: probá en un rato."),
                            statusCode: StatusCodes.Status429TooManyRequests);
                    }

                    VitrinaCatalogoDTO catalogo = await vitrina.CatalogoAsync(ct);
                    return Results.Ok(catalogo);
                })
                .WithName("VitrinaCatalogo");

            grupo.MapPost("/entrar", async (HttpContext http,
                    [FromBody] VitrinaEntrarDTO pedido,
                    [FromServices] VitrinaService vitrina,
                    CancellationToken ct) =>
                {
                    // Honeypot: un humano nunca lo llena. Responder OK a los
                    // robots les enseña a evadirlo (mismo criterio que el
                    // diagnóstico): no se arma nada y devolvemos lo mínimo.
                    if (!string.IsNullOrWhiteSpace(pedido.Sitio))
                    {
                        // This returns before the rate limit is charged, so requests that fill the
                        // trap never count against the address.
                        return Results.Ok(new VitrinaEntradaDTO { Success = true });
                    }

                    // La generación cuesta: tope duro por IP y hora cobrado ANTES
                    // de armar nada (mismo criterio que el diagnóstico).
                    if (!LandingDiagnosticoMinimalController.Tomar(
                            "vitrina:" + LandingDiagnosticoMinimalController.IpCliente(http),
                            vitrina.EntradasPorHora))
                    {
                        return Results.Json(Fallo(
                                "Abriste la demo muchas veces seguidas: probá en un rato."),
                            statusCode: StatusCodes.Status429TooManyRequests);
                    }

                    // Cancellation is let through so a client that aborts is not logged as a
                    // failure or answered with 503.
                    try
                    {
                        VitrinaEntradaDTO resultado = await vitrina.EntrarAsync(
                            pedido.Rubro, pedido.Vista, ct);
                        return resultado.Success
                            ? Results.Ok(resultado)
                            : Results.Json(resultado, statusCode: Codigo(resultado.Error));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Only the sector is logged with the exception, not the view or the client
                        // address.
                        MyLogger.logger.Error(ex,
                            "[Vitrina] No se pudo abrir la vitrina de {Rubro}", pedido.Rubro);
                        return Results.Json(Fallo(
                                "La demo en vivo no está disponible ahora."),
                            statusCode: StatusCodes.Status503ServiceUnavailable);
                    }
                })
                .WithName("VitrinaEntrar");
        }

        /// <summary>
        /// Maps a service error to an HTTP status code. A missing error falls back to 400, as does
        /// a code outside 400–599. For example, 404 is kept, while 0 or 200 becomes 400.
        /// </summary>
        private static int Codigo(ErrorModelDTO? error)
        {
            int? code = error?.StatusCode;
            // The null-forgiving operator holds because a null error gives a null code, which
            // fails the range test.
            return code is >= 400 and < 600 ? error!.StatusCode : StatusCodes.Status400BadRequest;
        }

        private static ResponseModelDTO Fallo(string mensaje) => new()
        {
            Success = false,
            Error = new ErrorModelDTO { Detail = mensaje }
        };
    }
}
