/*
 * Serves the desktop client's HTTP endpoints, each binding its request, resolving services and
 * delegating to an injected service. Every route except the alias lookup requires a Bearer token
 * with the Interno role, then routes its service call through ConPermisoAsync. ConPermisoAsync
 * decides whether the use-case permission check applies, runs the service call and turns the
 * returned ResponseModelDTO into a 200 or a JSON error. Only the log route is marked
 * non-read-only, so it is always checked; the others skip the check when no use-case context
 * header is sent. The alias route is anonymous and reads configuration directly.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Escritorio;
using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.MinimalControllers.SabioWeb;

// Endpoints del escritorio: cada accion lleva su propio [Authorize]
// (Bearer, rol Interno) y pasa por ConPermisoAsync para el permiso del
// caso de uso.
public static class EscritorioMinimalController
{
    /// <summary>
    /// Registers every route on the given app; the lambdas run per request, with services resolved
    /// from the request's scope.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Catalogos del escritorio (pantalla Parametros), solo lectura.
        app.MapGet("escritorio/parametros", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] IEscritorioDatosService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.ParametrosAsync(), lectura: true)
        );

        // Filas ya calculadas de las pantallas del escritorio.
        app.MapPost("escritorio/filas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] EscritorioFilasRequest request, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] IEscritorioDatosService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.FilasAsync(request), lectura: true)
        );

        // Datos de un documento listo para imprimir: {tabla}/{id} con
        // estilo y tipo opcionales.
        app.MapGet("escritorio/datos-impresion/{tabla}/{id:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (string tabla, int id, short? estilo, short? tipo, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] IEscritorioDatosService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.DatosImpresionAsync(tabla, id, estilo ?? 0, tipo ?? 0), lectura: true)
        );

        // Registro enviado por el cliente; no es de solo lectura.
        app.MapPost("escritorio/log", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] EscritorioLogRequest request, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] IEscritorioDatosService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.LogAsync(request), lectura: false)
        );

        // Logo de la empresa.
        app.MapGet("escritorio/logo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] IReportesSistemaService reportes) =>
            await ConPermisoAsync(http, sistemaConfig, async () => new EscritorioLogoResponse
            {
                Logo = await reportes.ObtenerLogoAsync()
            }, lectura: true)
        );

        // Fecha is synchronous, so Task.FromResult wraps its value to fit the Func<Task<T>> that
        // ConPermisoAsync takes, which also requires Fecha's return type to derive from
        // ResponseModelDTO.
        app.MapGet("escritorio/fecha", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] IEscritorioDatosService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => Task.FromResult(service.Fecha()), lectura: true)
        );

        // Although this is a POST, it passes lectura: true, so without a context header it is
        // exempt from the permission check just like the GET reads.
        app.MapPost("escritorio/descuentos-venta", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] EscritorioDescuentosVentaRequest request, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] IEscritorioDatosService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.DescuentosVentaAsync(request), lectura: true)
        );

        app.MapGet("escritorio/sesion", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] IEscritorioDatosService service) =>
            await ConPermisoAsync(http, sistemaConfig, () => service.SesionAsync(), lectura: true)
        );

        // Empresa de la API por alias (Settings:Empresas) para el selector
        // de empresa del login: dice con cual empresa configurada esta hablando.
        app.MapGet("escritorio/empresa/{alias}", [AllowAnonymous] (string alias, [FromServices] IConfiguration config) =>
        {
            // A null alias becomes empty and surrounding spaces are trimmed, so " norte " matches
            // a configured key "Norte" through the OrdinalIgnoreCase comparison below.
            var clave = (alias ?? "").Trim();
            // An empty key short-circuits to null without reading configuration, which leads to
            // the 404 below.
            var seccion = clave.Length == 0
                ? null
                : config.GetSection("Settings:Empresas").GetChildren().FirstOrDefault(s => string.Equals(s.Key, clave, StringComparison.OrdinalIgnoreCase));

            if (seccion == null)
            {
                // This error body is a plain anonymous object, not the ResponseModelDTO shape the
                // other endpoints return.
                return Results.Json(new { mensaje = "No hay una empresa con ese alias en esta API." }, statusCode: 404);
            }

            // Alias echoes the configured key's spelling rather than the caller's.
            return Results.Ok(new EscritorioEmpresaAliasResponse
            {
                Alias = seccion.Key,
                Nombre = string.IsNullOrWhiteSpace(seccion["nombre"]) ? seccion.Key : seccion["nombre"]!,
                ApiVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? ""
            });
        });
    }

    /// <summary>
    /// Chequeo del permiso del caso de uso. Las consultas de solo lectura
    /// (lectura=true) sin cabecera de contexto de caso de uso quedan exentas;
    /// en los demas casos se exige el permiso.
    /// </summary>
    private static async Task<IResult> ConPermisoAsync<T>(HttpContext http, ISistemaConfigService sistemaConfig, Func<Task<T>> accion, bool lectura = true) where T : ResponseModelDTO
    {
        // Read-only without a header gives exempt; read-only with a header, or lectura false,
        // means the check runs.
        var exentoDeCabeceraNueva = lectura && string.IsNullOrWhiteSpace(UseCaseHeaderReader.GetUseCaseContextCode(http));

        // A non-null IResult from the check means denial and is captured by the pattern; null
        // means allowed. The && skips the call entirely for exempt requests.
        if (!exentoDeCabeceraNueva && await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(http, sistemaConfig) is { } negada)
        {
            return negada;
        }

        // The service action runs only after the check passes, so a denied request never reaches
        // the service.
        var respuesta = await accion();
        // Both branches send the same response object; on failure, Error.StatusCode 409 yields
        // 409, while a null Error or StatusCode yields 400.
        return respuesta.Success
            ? Results.Ok(respuesta)
            : Results.Json(respuesta, statusCode: respuesta.Error?.StatusCode ?? 400);
    }
}
