/*
 * Exposes the scale ("balanza") HTTP API as minimal-API routes that hand each request to
 * IBalanzaService. Every route first requires a Bearer token carrying the "Interno" role, and then
 * passes through ConPermisoAsync, which runs a per-use-case permission check before calling the
 * service. The service's response DTO is then turned into an HTTP result: 200 on success,
 * otherwise the error's own status code. Route handlers keep no state; each one only binds its
 * inputs and forwards them.
 */
using Microsoft.AspNetCore.Http;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Balanza;
using QuataTia.DTOs.DTOModels;
using System.Text.Json;

namespace SabioAPI.MinimalControllers.SabioWeb;

public static class BalanzaMinimalController
{
    /// <summary>
    /// Must be called once at startup on the built WebApplication, because registering the same
    /// route templates twice would leave ambiguous endpoints.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // The authorization policy rejects a request without a valid Bearer token, or without the
        // "Interno" role, before the handler runs, so ConPermisoAsync only ever sees authenticated
        // internal users.
        app.MapGet("balanza/config", async (HttpContext http, [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig, [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.ObtenerConfigAsync()))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        // Missing "padre" or "id" query values reach the service as 0, so the service cannot tell
        // an absent filter from an explicit 0. A missing "texto" reaches the service as null,
        // which searches by id alone or by empty text.
        app.MapGet("balanza/buscar/{entidad}", async (string entidad, [Microsoft.AspNetCore.Mvc.FromQuery] string? texto, [Microsoft.AspNetCore.Mvc.FromQuery] int? padre,
            [Microsoft.AspNetCore.Mvc.FromQuery] int? id, HttpContext http, [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig,
            [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.BuscarAsync(entidad, texto, padre ?? 0, id ?? 0)))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        // The ":int" constraint means a non-numeric account segment does not match this route at
        // all, rather than reaching the handler as a bad value.
        app.MapGet("balanza/obras/{cuenta:int}", async (int cuenta, HttpContext http, [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig,
            [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.ObtenerObrasAsync(cuenta)))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        // Here "cuenta" is a non-nullable query int, so a request that omits it or sends a
        // non-number fails binding with 400 before any permission check runs.
        app.MapGet("balanza/obras/{obra:int}/entrega", async (int obra, [Microsoft.AspNetCore.Mvc.FromQuery] int cuenta, HttpContext http,
            [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig, [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.ObtenerEntregaObraAsync(obra, cuenta)))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        app.MapGet("balanza/pendientes", async (HttpContext http, [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig, [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.ObtenerPendientesAsync()))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        // "numint" identifies the weighing record that the bruto and remito routes below also
        // address by path.
        app.MapGet("balanza/pesajes/{numint:int}", async (int numint, HttpContext http, [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig,
            [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.ObtenerPesajeAsync(numint)))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        // A tara request creates its record from the body alone, with no id in the path, unlike
        // the PUT routes that update an existing weighing.
        app.MapPost("balanza/tara", async ([Microsoft.AspNetCore.Mvc.FromBody] GrabarTaraRequest request, HttpContext http, [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig,
            [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.GrabarTaraAsync(request)))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        // The path id and the body are passed separately, so the service receives the target
        // weighing even if the body carries no id.
        app.MapPut("balanza/pesajes/{numint:int}/bruto", async (int numint, [Microsoft.AspNetCore.Mvc.FromBody] GrabarBrutoRequest request, HttpContext http,
            [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig, [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.GrabarBrutoAsync(numint, request)))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        app.MapPut("balanza/pesajes/{numint:int}/remito", async (int numint, [Microsoft.AspNetCore.Mvc.FromBody] VincularRemitoRequest request, HttpContext http,
            [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig, [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.VincularRemitoAsync(numint, request)))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

        // Manual-entry audits follow the same permission and result mapping as the other routes.
        app.MapPost("balanza/auditoria-manual", async ([Microsoft.AspNetCore.Mvc.FromBody] AuditoriaPesajeManualRequest request, HttpContext http,
            [Microsoft.AspNetCore.Mvc.FromServices] ISistemaConfigService sistemaConfig, [Microsoft.AspNetCore.Mvc.FromServices] IBalanzaService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.AuditarCargaManualAsync(request)))
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));
    }

    /// <summary>
    /// Constraining T to ResponseModelDTO lets a single helper read Success and Error from every
    /// service result.
    /// </summary>
    private static async Task<IResult> ConPermisoAsync<T>(HttpContext http, ISistemaConfigService sistemaConfig, Func<Task<T>> accion)
        where T : ResponseModelDTO
    {
        // A non-null result means the caller lacks permission for the current use case, and that
        // result is returned unchanged.
        var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(http, sistemaConfig);
        if (authResult is not null)
        {
            return authResult;
        }

        // The service delegate runs only after the permission check passes, so denied requests
        // trigger no reads or writes.
        var response = await accion();
        // A failed response keeps its body either way; for example, Error.StatusCode 404 yields a
        // 404, while Success false with a null Error falls back to 400.
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
    }
}
