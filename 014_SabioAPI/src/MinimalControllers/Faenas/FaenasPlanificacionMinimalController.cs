/*
 * Registers a GET and a POST for each of four routes under /faenas/planificacion: pedido,
 * consolidado, hacienda and stock, plus a POST that closes the week under consolidado. Every
 * handler has the same shape. It awaits a permission check, and when that check returns a non-null
 * result, `??` returns it as the response and the service is skipped. When the check returns null,
 * the service result is wrapped by FaenasComunesMinimalController.Responder. Only closing the week
 * and the hacienda POST pass a declared use-case code; the other writes and every read use the
 * context check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;

namespace SabioAPI.MinimalControllers.Faenas;

/// <summary>
/// Endpoints del módulo de planificación de faenas: Mi pedido, Consolidado, Hacienda y Stock. El cálculo y la
/// validación viven en los servicios.
/// </summary>
public static class FaenasPlanificacionMinimalController
{
    /// <summary>
    /// Called once at startup on the built WebApplication; it only adds routes and keeps no state
    /// between requests.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // --- Mi pedido -----------------------------------------------------
        app.MapGet("/faenas/planificacion/pedido", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasPedidosService service,
                   int semana, short deposito) =>
            await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig)
            ?? FaenasComunesMinimalController.Responder(await service.ObtenerAsync(new MiPedidoFiltrosDTO { Semana = semana, Deposito = deposito })));

        // This save uses the context check with no declared code, the same check as the read
        // above, so no separate use-case permission is named for writing the order.
        app.MapPost("/faenas/planificacion/pedido", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasPedidosService service,
                   [FromBody] MiPedidoGuardarRequestDTO request) =>
            await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig)
            ?? FaenasComunesMinimalController.Responder<FaenaAccionResponseDTO>(await service.GuardarAsync(request)));

        // --- Consolidado ---------------------------------------------------
        app.MapGet("/faenas/planificacion/consolidado", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasConsolidadoService service, int semana) =>
            await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig)
            ?? FaenasComunesMinimalController.Responder(await service.ObtenerAsync(semana)));

        // Closing the week is gated by its own code, FAECIESEM, and the deserialized body goes
        // straight to CerrarSemanaAsync; the result is wrapped as a FaenaAccionResponseDTO.
        app.MapPost("/faenas/planificacion/consolidado/cerrar-semana", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasConsolidadoService service,
                   [FromBody] ConsolidadoCerrarSemanaRequestDTO request) =>
            await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(httpContext, sistemaConfig, "FAECIESEM", "Faenas: cerrar la semana operativa")
            ?? FaenasComunesMinimalController.Responder<FaenaAccionResponseDTO>(await service.CerrarSemanaAsync(request)));

        // --- Hacienda ------------------------------------------------------
        app.MapGet("/faenas/planificacion/hacienda", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasHaciendaService service, int semana) =>
            await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig)
            ?? FaenasComunesMinimalController.Responder(await service.ObtenerAsync(semana)));

        // The hacienda save requires code FAECOMPRA. Its GET above needs only the context check,
        // so reading does not imply being able to save.
        app.MapPost("/faenas/planificacion/hacienda", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasHaciendaService service,
                   [FromBody] HaciendaGuardarRequestDTO request) =>
            await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(httpContext, sistemaConfig, "FAECOMPRA", "Faenas: confirmar la compra de hacienda")
            ?? FaenasComunesMinimalController.Responder<FaenaAccionResponseDTO>(await service.GuardarAsync(request)));

        // --- Stock ---------------------------------------------------------
        app.MapGet("/faenas/planificacion/stock", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasStockService service, int semana) =>
            await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig)
            ?? FaenasComunesMinimalController.Responder(await service.ObtenerAsync(semana)));

        // Like the pedido save, the stock save uses only the context check and passes no declared
        // code.
        app.MapPost("/faenas/planificacion/stock", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasStockService service,
                   [FromBody] StockSemanalGuardarRequestDTO request) =>
            await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig)
            ?? FaenasComunesMinimalController.Responder<FaenaAccionResponseDTO>(await service.GuardarAsync(request)));
    }
}
