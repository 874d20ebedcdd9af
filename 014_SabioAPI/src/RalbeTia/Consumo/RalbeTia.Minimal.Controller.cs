/*
 * Exposes the admin endpoints under ralbetia/ia-empresa for a company's AI: each internal user's
 * monthly usage and the quota split, the permission matrix, and the store templates with their
 * caps. Every route needs the RequireInterno policy, and the SoloQuienAdministra filter calls
 * PuedeAsync before any handler runs. Each handler reads the alias from the claims, hands it to a
 * service, and turns the service's ResponseModelDTO into an HTTP result through Resultado.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Comunes;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.Net.Http.Headers;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.SabioIA.Services;
using SabioAPI.SabioIA.Services.Empresas;
using SabioAPI.Services;
using System.Data.Common;
using Microsoft.Extensions.Caching.Memory;
using ModelContextProtocol.Server;
using Npgsql;

namespace SabioAPI.RalbeTia.Consumo;

public static class IaEmpresaMinimalController
{
  public static void Map(WebApplication app)
  {
    // Both the policy and the filter sit on the group, so they apply to every endpoint mapped
    // below and no route can skip the administrator check.
    var grupo = app.MapGroup("ralbetia/ia-empresa").RequireAuthorization("RequireInterno")
      .AddEndpointFilter(SoloQuienAdministra).WithTags("RalbeTia - IA de la empresa");

    grupo.MapGet("", async (
      [Microsoft.AspNetCore.Mvc.FromQuery] string? mes, HttpContext ctx,
      [Microsoft.AspNetCore.Mvc.FromServices] IaEmpresaService svc, CancellationToken ct) =>
    {
      // Mes returns null when the month text is not accepted, and that gives a 400 before the
      // service is called; otherwise the parsed period goes to LeerAsync.
      var periodo = ConsumoIaMinimalController.Mes(mes);
      return periodo is { } p
        ? Resultado(await svc.LeerAsync(Alias(ctx), p, ct))
        : Results.Json(Error("El mes va como yyyy-MM, de los últimos 12."), statusCode: 400);
    }).WithName("IaEmpresa_Leer")
      .WithDescription("El uso de IA del mes (yyyy-MM; vacío = el actual) de cada usuario interno y el reparto del cupo, en porcentaje.");

    // The body is bound to the DTO before the handler runs; whether the change is accepted is left
    // to GrabarAsync, whose Success flag Resultado turns into 200 or an error status.
    grupo.MapPut("reparto", async ([Microsoft.AspNetCore.Mvc.FromBody] IaEmpresaRepartoDTO cambio,
      HttpContext ctx, [Microsoft.AspNetCore.Mvc.FromServices] IaEmpresaService svc, CancellationToken ct) =>
    {
      var r = await svc.GrabarAsync(Alias(ctx), cambio, ct);
      return Resultado(r);
    }).WithName("IaEmpresa_Reparto")
      .WithDescription("Graba el tope para todos y el de cada usuario (porcentaje del cupo, sin tope o el de todos).");

    grupo.MapGet("permisos", async (HttpContext ctx,
      [Microsoft.AspNetCore.Mvc.FromServices] IaEmpresaPermisosService svc, CancellationToken ct) =>
      Resultado(await svc.LeerAsync(Alias(ctx), ct)))
      .WithName("IaEmpresa_Permisos")
      .WithDescription("La matriz de permisos de IA: qué le puede pedir a Selrovik cada usuario y cada grupo (los casos de uso IA* de Seguridad).");

    grupo.MapPut("permisos", async ([Microsoft.AspNetCore.Mvc.FromBody] IaPermisosCambioDTO cambio,
      HttpContext ctx, [Microsoft.AspNetCore.Mvc.FromServices] IaEmpresaPermisosService svc, CancellationToken ct) =>
      Resultado(await svc.GrabarAsync(Alias(ctx), cambio, ct)))
      .WithName("IaEmpresa_GrabarPermisos")
      .WithDescription("Graba permisos de IA de usuarios y grupos por el mismo camino que Seguridad (sólo los IA* de la matriz).");

    // The month is handled the same way as on the root GET, so a bad mes gets the same 400 and
    // message.
    grupo.MapGet("tienda", async ([Microsoft.AspNetCore.Mvc.FromQuery] string? mes, HttpContext ctx,
      [Microsoft.AspNetCore.Mvc.FromServices] IaEmpresaTiendaService svc, CancellationToken ct) =>
    {
      var periodo = ConsumoIaMinimalController.Mes(mes);
      return periodo is { } p
        ? Resultado(await svc.LeerAsync(Alias(ctx), p, ct))
        : Results.Json(Error("El mes va como yyyy-MM, de los últimos 12."), statusCode: 400);
    }).WithName("IaEmpresa_Tienda")
      .WithDescription("La IA de la tienda en el mes: las plantillas de permisos de clientes y vendedores, sus topes y quiénes la usaron.");

    grupo.MapPut("tienda", async ([Microsoft.AspNetCore.Mvc.FromBody] IaTiendaTopesDTO cambio,
      HttpContext ctx, [Microsoft.AspNetCore.Mvc.FromServices] IaEmpresaTiendaService svc, CancellationToken ct) =>
    {
      var r = await svc.GrabarAsync(Alias(ctx), cambio, ct);
      return Resultado(r);
    }).WithName("IaEmpresa_TopesTienda")
      .WithDescription("Graba los topes de las plantillas de la tienda: el de cada uno y el de todos juntos (porcentaje del cupo).");
  }

  // Puede quien tiene Selrovik habilitado y la IA de la empresa, y además la administra.
  public static async Task<bool> PuedeAsync(HttpContext ctx, Microsoft.Extensions.Configuration.IConfiguration configuracion,
    SabioAPI.Services.ISistemaConfigService sistema, IaEmpresaConfig ia)
  {
    var alias = ApiUseCaseAuthorization.GetAliasFromClaims(ctx);
    // A missing alias, Selrovik disabled for the alias, or a company without AI all give false; only
    // then is the supervisor check done.
    if (string.IsNullOrWhiteSpace(alias)
        || !FuncionesEmpresaHelper.Habilitada(configuracion, "Selrovik", alias)
        || !ia.TieneIa(alias))
    {
      return false;
    }
    // This point is reached only with a non-blank alias, Selrovik enabled and AI present; the
    // final answer then depends on AdministraAsync.
    return await ConsumoIaMinimalController.AdministraAsync(sistema, ctx, alias);
  }

  /// <summary>
  /// The services are resolved from the request's own scope. When the answer is false, next is
  /// never called, so the endpoint handler and its service do no work and the caller gets a 403
  /// with a JSON error body.
  /// </summary>
  private static async ValueTask<object?> SoloQuienAdministra(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
  {
    var servicios = ctx.HttpContext.RequestServices;
    var puede = await PuedeAsync(ctx.HttpContext, servicios.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
      servicios.GetRequiredService<SabioAPI.Services.ISistemaConfigService>(), servicios.GetRequiredService<IaEmpresaConfig>());
    return puede
      ? await next(ctx)
      : Results.Json(Error("La IA de la empresa la administra el supervisor o quien tiene Seguridad, con Selrovik prendido."), statusCode: StatusCodes.Status403Forbidden);
  }

  /// <summary>
  /// Falls back to an empty string instead of null. The filter has already turned away requests
  /// with a blank alias, so handlers normally get a real one.
  /// </summary>
  private static string Alias(HttpContext ctx) => ApiUseCaseAuthorization.GetAliasFromClaims(ctx) ?? string.Empty;

  /// <summary>
  /// Leaves Error.StatusCode unset, so the HTTP status comes from whoever returns this DTO.
  /// </summary>
  private static ResponseModelDTO Error(string detalle) => new() { Success = false, Error = new ErrorModelDTO { Detail = detalle } };

  /// <summary>
  /// A successful DTO gives 200 with the DTO as body. On failure a positive Error.StatusCode is
  /// used as the status: 404 stays 404. A status of 0, or a null Error, falls back to 400.
  /// </summary>
  private static IResult Resultado<T>(T r) where T : ResponseModelDTO
    => r.Success ? Results.Ok(r) : Results.Json(r, statusCode: r.Error is { StatusCode: > 0 } e ? e.StatusCode : StatusCodes.Status400BadRequest);
}
