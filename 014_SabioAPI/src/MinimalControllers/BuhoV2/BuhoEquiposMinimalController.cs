/*
 * Maps the equipment screen's routes under one group, so every route first passes Bearer
 * authentication with the Interno role, then the company feature check, then the use-case
 * permission check in ConPermiso. Each route hands its inputs to an injected service and converts
 * the returned response model through Responder into a 200 or an error status. The live-view route
 * also sets the AdministraPermisos flag from a second permission code, and that same code gates
 * both permission-editing routes. The stream route subscribes to a live feed and writes
 * newline-delimited JSON messages, with heartbeats in between, until the client leaves; it
 * unsubscribes in a finally block.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services;
using SabioAPI.Services.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.BuhoV2;

/// <summary>
/// Búho V2 — Pantalla de Equipos.
/// La foto de los equipos de la empresa, lo que hacen ahora y su productividad.
///
/// Solo para personal interno, en empresas que tengan habilitada la función "BuhoPicking",
/// y con permiso del caso de uso <see cref="CasoUso"/> (el root pasa siempre).
/// </summary>
public static class BuhoEquiposMinimalController
{
    /// <summary>
    /// Non-root callers need this use-case code to reach any route in the group.
    /// </summary>
    public const string CasoUso = "BUHOEQUIPO";
    private const string MsgSinFuncion = "Búho Picking no está habilitado para esta empresa.";
    /// <summary>
    /// This code gates the two permisos routes and decides AdministraPermisos on the live response.
    /// </summary>
    private const string PermisoSeguridad = "ABMSEGURI";

    public static void Map(WebApplication app)
    {
        // Endpoint filters run in the order they are added, so the feature check runs before
        // ConPermiso and only callers with the feature enabled reach the permission lookup.
        var g = app.MapGroup("buho/equipos")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"))
            .AddEndpointFilter(SabioAPI.Services.FuncionesEmpresaHelper.Filtro("BuhoPicking", MsgSinFuncion))
            .AddEndpointFilter(ConPermiso)
            .WithTags("Equipos Búho");

        g.MapGet("vivo", async (HttpContext ctx, IBuhoEquiposService s, ISistemaConfigService sistemaConfig) =>
        {
            var r = await s.VivoAsync();
            // AdministraPermisos is computed only on success; if the caller has no alias, the
            // value the service returned is left unchanged.
            if (r.Success && r.Error == null)
            {
                var alias = ctx.User.GetAlias();
                if (!string.IsNullOrEmpty(alias))
                    r.AdministraPermisos = await sistemaConfig.TienePermisoAsync(alias, PermisoSeguridad);
            }

            return Responder(r);
        }).WithDescription("Los equipos ahora (tarea, operario, batería, señal) y lo hecho hoy por cada uno y en total.");

        // Missing dates or por are passed to the service as null, so any defaulting is done there.
        g.MapGet("productividad", async ([FromQuery] DateTime? desde, [FromQuery] DateTime? hasta,
                                         [FromQuery] string? por, IBuhoEquiposService s)
            => Responder(await s.ProductividadAsync(desde, hasta, por)))
         .WithDescription("Productividad entre dos fechas por equipo u operario (por=operario): pedidos, líneas, ritmo, uso, sin stock y más.");

        g.MapGet("{id}/dia", async ([FromRoute] string id, [FromQuery] DateTime? fecha, IBuhoEquiposService s)
            => Responder(await s.DiaAsync(id, fecha)))
         .WithDescription("El día de un equipo: quién lo usó, cada pedido y tarea de stock en el tiempo, faltantes y los últimos 7 días.");

        g.MapPost("{id}/quitar", async ([FromRoute] string id, IBuhoEquiposService s)
            => Responder(await s.QuitarAsync(id)))
         .WithDescription("Quita del panel un equipo que no se usa más (queda en LOGS); si vuelve a usar Búho, aparece de nuevo. No con el equipo conectado.");

        // A non-null result from the permission helper is returned as is, and the service runs
        // only when the helper yields null.
        g.MapGet("permisos", async (HttpContext ctx, ISistemaConfigService sistemaConfig, IBuhoEquiposPermisosService s)
            => await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(ctx, sistemaConfig, PermisoSeguridad, "Administrar Seguridad")
               ?? Responder(await s.ListarAsync()))
         .WithDescription("Los operarios con lo que puede cada uno en Búho (apagado, ver o completo por módulo). Root o Administrar Seguridad.");

        // The int route constraint rejects non-numeric ids before this runs; the value is then
        // narrowed to short for the service.
        g.MapPut("permisos/{usuario:int}", async (HttpContext ctx, int usuario, [FromBody] GrabarPermisosBuhoRequest pedido, ISistemaConfigService sistemaConfig, IBuhoEquiposPermisosService s)
            => await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(ctx, sistemaConfig, PermisoSeguridad, "Administrar Seguridad")
               ?? Responder(await s.GrabarAsync((short)usuario, pedido)))
         .WithDescription("Cambia los permisos de Búho de un operario (queda auditado como Seguridad) y le avisa a su teléfono. Root o Administrar Seguridad.");

        // Stream writes to the response itself instead of returning an IResult.
        g.MapGet("stream", Stream)
         .WithDescription("Canal en vivo de la pantalla (application/x-ndjson): cambios de cada equipo, eventos y cuándo volver a pedir el resumen.");
    }

    /// <summary>
    /// Ver los equipos va por caso de uso (<see cref="CasoUso"/>). El root pasa siempre; el resto
    /// necesita alias y permiso, si no recibe 403 SIN_PERMISO.
    /// </summary>
    private static async ValueTask<object?> ConPermiso(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        // InternoRoot skips both the alias lookup and the permission lookup.
        if (http.User.IsInRole("InternoRoot")) return await next(ctx);
        var alias = http.User.GetAlias();
        var sistemaConfig = http.RequestServices.GetRequiredService<ISistemaConfigService>();
        // An empty or missing alias is denied without querying the permission service.
        if (!string.IsNullOrEmpty(alias) && await sistemaConfig.TienePermisoAsync(alias, CasoUso))
            return await next(ctx);
        // Returning a result here short-circuits the pipeline, so the endpoint never runs.
        return Results.Json(new ErrorModelDTO
        {
            ErrorTitle = "SIN_PERMISO",
            Detail = "Tu usuario no tiene permiso para ver los equipos de Búho. Pedíselo a quien maneja la Seguridad.",
            StatusCode = 403
        }, statusCode: 403);
    }

    /// <summary>
    /// A failure is either Success false or a non-null Error, and it takes the error's status when
    /// that status is 400 or more, otherwise 400. For example, Error.StatusCode 404 gives 404,
    /// while 200 or a null Error gives 400.
    /// </summary>
    private static IResult Responder(ResponseModelDTO r)
        => !r.Success || r.Error != null
            ? Results.Json(r, statusCode: r.Error?.StatusCode >= 400 ? r.Error!.StatusCode : 400)
            : Results.Ok(r);

    // ----- En vivo -----
    // Cada mensaje es una línea JSON; si no llega nada en un rato, se manda un latido.
    private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Web defaults give camelCase property names in every streamed line.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static async Task Stream(HttpContext http, [FromServices] IBuhoEquiposEnVivo equipos)
    {
        // The alias is trimmed and lower-cased, or empty when absent, and this same key is used
        // for both Suscribir and Desuscribir.
        var alias = http.User.GetAlias()?.Trim().ToLowerInvariant() ?? string.Empty;
        var ct = http.RequestAborted;
        http.Response.ContentType = "application/x-ndjson";
        // No caching and no proxy buffering, so each line reaches the client as soon as it is
        // flushed.
        http.Response.Headers.CacheControl = "no-cache, no-store";
        http.Response.Headers["X-Accel-Buffering"] = "no";
        http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        async Task Enviar(EquiposStreamBuhoDTO mensaje)
        {
            // Each message is one serialized line plus a newline, flushed at once so it is not
            // held back until more data accumulates.
            await http.Response.WriteAsync(JsonSerializer.Serialize(mensaje, Json) + "\n", ct);
            await http.Response.Body.FlushAsync(ct);
        }

        // The returned id, together with the alias, lets the finally block remove exactly this
        // subscription.
        var (id, lector) = equipos.Suscribir(alias);
        try
        {
            await Enviar(new EquiposStreamBuhoDTO { Tipo = "listo", Ahora = BuhoEquiposTextos.Ahora });
            // One pending read carries over across loop iterations and is replaced only after its
            // message is sent, so a heartbeat timeout never discards a read in progress.
            var leer = lector.ReadAsync(ct).AsTask();
            while (!ct.IsCancellationRequested)
            {
                // A linked source lets each iteration's delay be cancelled on its own while still
                // ending when the request aborts.
                using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var despertar = Task.Delay(Latido, espera.Token);
                var primero = await Task.WhenAny(leer, despertar);
                // If the read finished first, whether it completed or faulted, awaiting it below
                // either yields the message or rethrows into the catch blocks.
                var llego = !ReferenceEquals(primero, despertar);
                // Cancelling releases the pending 25-second delay so timers do not accumulate
                // across iterations.
                await espera.CancelAsync();
                if (llego)
                {
                    await Enviar(await leer);
                    leer = lector.ReadAsync(ct).AsTask();
                }
                else
                {
                    // After 25 seconds without a message, a heartbeat is sent.
                    await Enviar(new EquiposStreamBuhoDTO { Tipo = "latido", Ahora = BuhoEquiposTextos.Ahora });
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ChannelClosedException or System.IO.IOException)
        {
            // la pestaña se cerró o el canal del servidor se cortó: la conexión termina limpia
        }
        catch (Exception e)
        {
            // Any other failure is logged with the alias, and the connection then ends.
            MyLogger.logger.Error(e, "Equipos Búho: se cortó el canal en vivo de la pantalla ({Alias})", alias);
        }
        finally
        {
            // The subscription is removed whether the loop ended normally, by cancellation or by
            // error.
            equipos.Desuscribir(alias, id);
        }
    }
}
