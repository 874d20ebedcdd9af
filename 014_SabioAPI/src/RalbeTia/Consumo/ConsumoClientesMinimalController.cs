/*
 * Exposes a group of minimal API routes for reading and editing clients' AI spending per
 * workspace, all under one route prefix. Each route passes through the same authorization policy
 * and the SoloSabio filter before its handler runs. Most handlers first parse the optional
 * desde/hasta dates into a period and answer 400 if that fails. Otherwise they hand the work to
 * ConsumoClientesService and turn its ResponseModelDTO into an HTTP result through Resultado.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using SabioAPI.Extensions;                        // helpers locales (GetAlias)
using QuataTia.DTOs.DTOModels;              // ResponseModelDTO / ErrorModelDTO
using QuataTia.DTOs.RalbeTia;
using System.Security.Claims;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// Lo que gastan los clientes en IA: el dinero (API de Anthropic) que cada uno de sus espacios se comió.
/// Lo ve sólo el Admin del área Interno de la empresa seldetia: la cuenta entera.
/// </summary>
public static class ConsumoClientesMinimalController
{
    /// <summary>
    /// Must be called once while the app is being set up, because every route of this feature is
    /// registered here.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // The policy is checked before any endpoint filter runs, so SoloSabio only sees users the
        // policy already accepted and adds the narrower role-and-alias check on top of it.
        var grupo = app.MapGroup("ralbetia/consumo-clientes")
                        .RequireAuthorization("RequireInterno")
                        .AddEndpointFilter(SoloSabio)
                        .WithTags("RalbeTia - Consumo de clientes (seldetia)");

        // Only an explicit fresco=true forces a fresh read; a missing value or false both reach
        // the service as false.
        grupo.MapGet("resumen", async ([FromQuery] string? desde, [FromQuery] string? hasta, [FromQuery] bool? fresco,
                                       [FromServices] ConsumoClientesService svc, CancellationToken ct) =>
        {
            // Leer returns null for dates it rejects, and that null short-circuits to
            // PeriodoInvalido without calling the service.
            var periodo = PeriodoConsumo.Leer(desde, hasta);
            return periodo == null ? PeriodoInvalido() : Resultado(await svc.ResumenAsync(periodo.Value, ct, fresco == true));
        })
        .WithName("ConsumoClientes_Resumen")
        .WithDescription("Costo por espacio de trabajo, consumo y avisos del período (desde y hasta, yyyy-MM-dd; sin fechas, los últimos 30 días). Con fresco=true lee de nuevo de Anthropic.");

        // Same period handling as resumen, with no fresco switch, so the service decides on its
        // own whether to reuse earlier data.
        grupo.MapGet("servidor", async ([FromQuery] string? desde, [FromQuery] string? hasta,
                                        [FromServices] ConsumoClientesService svc, CancellationToken ct) =>
        {
            var periodo = PeriodoConsumo.Leer(desde, hasta);
            return periodo == null ? PeriodoInvalido() : Resultado(await svc.ServidorAsync(periodo.Value, ct));
        })
        .WithName("ConsumoClientes_Servidor")
        .WithDescription("La clave de Anthropic del servidor (la de las empresas sin clave propia): su espacio y costo, y el reparto por empresa y por función.");

        // The id comes from the route as plain text, with no check here; the service decides what
        // an unknown id returns, and Resultado carries its error code.
        grupo.MapGet("espacios/{id}", async (string id, [FromQuery] string? desde, [FromQuery] string? hasta,
                                             [FromServices] ConsumoClientesService svc, CancellationToken ct) =>
        {
            var periodo = PeriodoConsumo.Leer(desde, hasta);
            return periodo == null ? PeriodoInvalido() : Resultado(await svc.EspacioAsync(id, periodo.Value, ct));
        })
        .WithName("ConsumoClientes_Espacio")
        .WithDescription("Un espacio en detalle: su costo por día, sus claves y, si la empresa está en este servidor, lo que gastó cada usuario.");

        // Also takes the period so the service can return the updated space with figures for those
        // dates.
        grupo.MapPut("espacios/{id}", async (string id, [FromQuery] string? desde, [FromQuery] string? hasta,
                                             [FromBody] ConsumoEspacioCambioDTO cambio,
                                             [FromServices] ConsumoClientesService svc, CancellationToken ct) =>
        {
            var periodo = PeriodoConsumo.Leer(desde, hasta);
            return periodo == null ? PeriodoInvalido() : Resultado(await svc.CambiarAsync(id, cambio, periodo.Value, ct));
        })
        .WithName("ConsumoClientes_Cambiar")
        .WithDescription("Graba el espacio en Anthropic: nombre, color, empresa y modalidad, y su cupo como límite de gasto mensual (libre, se le quita).");

        // The new space's data comes in the same DTO shape that the PUT route uses for changes.
        grupo.MapPost("espacios", async ([FromQuery] string? desde, [FromQuery] string? hasta,
                                         [FromBody] ConsumoEspacioCambioDTO alta,
                                         [FromServices] ConsumoClientesService svc, CancellationToken ct) =>
        {
            var periodo = PeriodoConsumo.Leer(desde, hasta);
            return periodo == null ? PeriodoInvalido() : Resultado(await svc.CrearAsync(alta, periodo.Value, ct));
        })
        .WithName("ConsumoClientes_Crear")
        .WithDescription("Crea un espacio de trabajo en Anthropic con su nombre, color, empresa, modalidad y cupo.");

        // Only the Usd field of the body goes to the service; the period is validated first, so a
        // bad date blocks the top-up even though the amount is fine.
        grupo.MapPost("espacios/{id}/recargar", async (string id, [FromQuery] string? desde, [FromQuery] string? hasta,
                                                       [FromBody] ConsumoRecargaDTO recarga,
                                                       [FromServices] ConsumoClientesService svc, CancellationToken ct) =>
        {
            var periodo = PeriodoConsumo.Leer(desde, hasta);
            return periodo == null ? PeriodoInvalido() : Resultado(await svc.RecargarAsync(id, recarga.Usd, periodo.Value, ct));
        })
        .WithName("ConsumoClientes_Recargar")
        .WithDescription("Le sube el cupo a un espacio: suma esos dólares a su límite de gasto mensual en Anthropic.");

        // This is the only route that takes no dates, so it can never answer with the period
        // error.
        grupo.MapPost("espacios/{id}/archivar", async (string id, [FromServices] ConsumoClientesService svc,
                                                       CancellationToken ct)
            => Resultado(await svc.ArchivarAsync(id, ct)))
            .WithName("ConsumoClientes_Archivar")
            .WithDescription("Archiva un espacio de trabajo de Anthropic (sus claves dejan de andar; no se deshace).");

        // The espacio query value is optional and goes to the service as is, null included.
        grupo.MapPut("claves/{id}", async (string id, [FromQuery] string? espacio, [FromQuery] string? desde, [FromQuery] string? hasta,
                                           [FromBody] ConsumoClaveCambioDTO cambio,
                                           [FromServices] ConsumoClientesService svc, CancellationToken ct) =>
        {
            var periodo = PeriodoConsumo.Leer(desde, hasta);
            return periodo == null ? PeriodoInvalido() : Resultado(await svc.CambiarClaveAsync(id, cambio, espacio, periodo.Value, ct));
        })
        .WithName("ConsumoClientes_CambiarClave")
        .WithDescription("Cambia el nombre o el estado (active, inactive, archived) de una clave y devuelve el detalle de su espacio.");
    }

    /// <summary>Lo puede ver el Admin del área Interno de seldetia. Ningún otro.</summary>
    private static async ValueTask<object?> SoloSabio(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // An allowed user goes on to the handler; anyone else is stopped here and never reaches
        // the service.
        if (Puede(ctx.HttpContext.User)) return await next(ctx);

        // The rejection uses the same ResponseModelDTO envelope as the other errors, so clients
        // read every failure the same way.
        return Results.Json(new ResponseModelDTO
        {
            Success = false,
            Error = new ErrorModelDTO
            {
                Detail     = "El consumo de IA de los clientes lo ven sólo los supervisores de la empresa de Sabio.",
                StatusCode = StatusCodes.Status403Forbidden
            }
        }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>Rol InternoRoot y empresa con alias seldetia.</summary>
    internal static bool Puede(ClaimsPrincipal usuario)
        => usuario.IsInRole("InternoRoot")
           && string.Equals(usuario.GetAlias()?.Trim(), "seldetia", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The message is built on each call, so the earliest allowed date it shows is whatever
    /// PeriodoConsumo.Primero() returns at that moment.
    /// </summary>
    private static IResult PeriodoInvalido() =>
        Results.Json(new ResponseModelDTO
        {
            Success = false,
            Error = new ErrorModelDTO
            {
                Detail     = $"Las fechas van como yyyy-MM-dd, «desde» antes de «hasta» y desde el {PeriodoConsumo.Primero():dd/MM/yyyy}.",
                StatusCode = StatusCodes.Status400BadRequest
            }
        }, statusCode: StatusCodes.Status400BadRequest);

    /// <summary>Lleva el 200 o, si falló, el código que quedó guardado en el error (404, 409…).</summary>
    private static IResult Resultado<T>(T r) where T : ResponseModelDTO
    {
        // A successful result goes back as 200 with the whole DTO as its body.
        if (r.Success) return Results.Ok(r);

        // If Error is null, or StatusCode is 0 or negative, the answer falls back to 400. For
        // example, StatusCode 404 gives 404, while a missing Error gives 400.
        var codigo = r.Error?.StatusCode ?? 0;
        return Results.Json(r, statusCode: codigo > 0 ? codigo : StatusCodes.Status400BadRequest);
    }
}
