/*
 * Maps the commercial CRM HTTP endpoints for opportunities, stages, catalogs and account search,
 * each requiring the "RequireInterno" policy. Every handler hands its work to EjecutarAsync as a
 * lambda that receives the caller's alias, so resolving the alias and translating exceptions into
 * status codes happens in one place. Endpoints that change an opportunity call the comercial
 * service first and then write a note through ICrmPlannerService.AnotarAsync, building the text
 * from the before and after states. QueCambio produces that text for general edits.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>Módulo Comercial: oportunidades, etapas, catálogos y buscador de cuentas.</summary>
public static class CrmComercialMinimalController
{
    /// <summary>
    /// Route constraints such as {numero:int} mean a non-integer segment never reaches these
    /// handlers and ends in a routing 404.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Catálogos.
        app.MapGet("crm/comercial/catalogos", async (
                HttpContext http,
                ICrmComercialService servicio,
                CancellationToken ct) =>
            await EjecutarAsync(http, "leer los catálogos",
                alias => servicio.ObtenerCatalogosAsync(alias, ct)))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialCatalogos")
            .WithSummary("Tipos (con rótulos), estados, responsables habilitados y motivos")
            .Produces<CrmComercialCatalogosDTO>(200)
            .Produces(401);

        // Las etapas de los pasos: alta, renombre, color, momento y baja. Poder de supervisor o de dueño del planner.
        app.MapPut("crm/comercial/tipos/{tipo:int}/etapas", async (
                int tipo,
                [FromBody] CrmPlannerEtapasGuardarDTO pedido,
                HttpContext http,
                ICrmComercialService servicio,
                CancellationToken ct) =>
            await EjecutarAsync(http, "guardar las etapas",
                alias => servicio.GuardarEtapasAsync(alias, tipo, pedido, ct)))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialGuardarEtapas")
            .WithSummary("Etapas de un tipo: altas, nombres, orden, color, momento y bajas (supervisor o PLANDIRIGE)")
            .Produces<CrmComercialCatalogosDTO>(200)
            .Produces(401)
            .Produces(403);

        // Listado y resumen del embudo. Mismo criterio de filtros en los dos.
        app.MapGet("crm/comercial/oportunidades", async (
                [AsParameters] CrmOportunidadesFiltroDTO filtro,
                HttpContext http,
                ICrmComercialService servicio,
                ICrmPlannerService planner,
                CancellationToken ct) =>
            await EjecutarAsync(http, "listar las oportunidades", async alias =>
            {
                // Only after the list is loaded are its numbers sent to the planner, so that
                // service is called once per request and not once per opportunity.
                var lista = await servicio.ListarAsync(alias, filtro, ct);
                // De un viaje: el estado del planner de la lista.
                var planners = await planner.ResumenesAsync(alias, lista.Select(o => o.Numero).ToList(), ct);
                // Any opportunity whose number is missing from the planner result gets the default
                // value for Planner and is still returned.
                foreach (var o in lista) o.Planner = planners.GetValueOrDefault(o.Numero);
                return lista;
            }))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialListar")
            .WithSummary("Oportunidades con filtros (tipo, responsable, estado, cuenta, texto, sin actividad)")
            .Produces<System.Collections.Generic.List<CrmOportunidadDTO>>(200)
            .Produces(401);

        // Binds the same CrmOportunidadesFiltroDTO from the query string as the list endpoint, so
        // one set of parameters yields both the rows and their summary.
        app.MapGet("crm/comercial/resumen", async (
                [AsParameters] CrmOportunidadesFiltroDTO filtro,
                HttpContext http,
                ICrmComercialService servicio,
                CancellationToken ct) =>
            await EjecutarAsync(http, "armar el resumen del embudo",
                alias => servicio.ObtenerResumenAsync(alias, filtro, ct)))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialResumen")
            .WithSummary("Abiertas por estado y por responsable, y vencidas")
            .Produces<CrmComercialResumenDTO>(200)
            .Produces(401);

        // Cuentas para la oportunidad.
        app.MapGet("crm/comercial/cuentas", async (
                string? q,
                HttpContext http,
                ICrmComercialService servicio,
                CancellationToken ct) =>
            await EjecutarAsync(http, "buscar cuentas",
                alias => servicio.BuscarCuentasAsync(alias, q ?? string.Empty, ct)))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialBuscarCuentas")
            .WithSummary("Cuentas por nombre, CUIT o número para la oportunidad")
            .Produces<System.Collections.Generic.List<CuentaAgendaItemDTO>>(200)
            .Produces(401);

        // Detalle.
        app.MapGet("crm/comercial/oportunidades/{numero:int}", async (
                int numero,
                HttpContext http,
                ICrmComercialService servicio,
                CancellationToken ct) =>
            await EjecutarAsync(http, "leer la oportunidad", async alias =>
                await servicio.ObtenerAsync(alias, numero, ct)
                ?? throw new System.Collections.Generic.KeyNotFoundException($"No existe la oportunidad {numero}.")))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialDetalle")
            .WithSummary("Detalle de una oportunidad")
            .Produces<CrmOportunidadDTO>(200)
            .Produces(401)
            .Produces(404);

        // Alta.
        app.MapPost("crm/comercial/oportunidades", async (
                [FromBody] CrmOportunidadGuardarDTO pedido,
                HttpContext http,
                ICrmComercialService servicio,
                ICrmPlannerService planner,
                CancellationToken ct) =>
            await EjecutarAsync(http, "dar de alta la oportunidad", async alias =>
            {
                // The opportunity is created before the note is written, so if AnotarAsync throws,
                // the opportunity still exists but the exception is mapped by EjecutarAsync and
                // the client gets an error.
                var creada = await servicio.CrearAsync(alias, pedido, ct);
                await planner.AnotarAsync(alias, creada.Numero, "creó la tarea", ct);
                return creada;
            }))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialCrear")
            .WithSummary("Alta de una oportunidad (ALTAMOVREL)")
            .Produces<CrmOportunidadDTO>(200)
            .Produces(400)
            .Produces(401)
            .Produces(403);

        // Modificación.
        app.MapPut("crm/comercial/oportunidades/{numero:int}", async (
                int numero,
                [FromBody] CrmOportunidadGuardarDTO pedido,
                HttpContext http,
                ICrmComercialService servicio,
                ICrmPlannerService planner,
                CancellationToken ct) =>
            await EjecutarAsync(http, "modificar la oportunidad", async alias =>
            {
                // The previous state must be read before ModificarAsync runs, because QueCambio
                // compares it against the saved result. A null here only makes the note generic.
                var antes = await servicio.ObtenerAsync(alias, numero, ct);
                var despues = await servicio.ModificarAsync(alias, numero, pedido, ct);
                await planner.AnotarAsync(alias, numero, QueCambio(antes, despues), ct);
                return despues;
            }))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialModificar")
            .WithSummary("Modificación de una oportunidad (MODIMOVREL)")
            .Produces<CrmOportunidadDTO>(200)
            .Produces(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        // Cambio de estado.
        app.MapPut("crm/comercial/oportunidades/{numero:int}/estado", async (
                int numero,
                [FromBody] CrmOportunidadEstadoDTO pedido,
                HttpContext http,
                ICrmComercialService servicio,
                ICrmPlannerService planner,
                CancellationToken ct) =>
            await EjecutarAsync(http, "mover la oportunidad de estado", async alias =>
            {
                // Kept so the note can tell whether this move finished or reopened the task,
                // judged by the change in Realizada.
                var antes = await servicio.ObtenerAsync(alias, numero, ct);
                var movida = await servicio.CambiarEstadoAsync(alias, numero, pedido.Estado, ct);
                // This note uses the name returned by CrmEtapas.SinPrefijo, while QueCambio writes
                // EstadoNombre as it comes.
                var nombre = CrmEtapas.SinPrefijo(movida.EstadoNombre);
                // For example, if Realizada was null before and is set after, the note is "la pasó
                // a X y quedó completada". If it was set and is now null, the note ends in "y la
                // reabrió". If antes is null, antes?.Realizada counts as null, so only the first
                // two branches can apply.
                var detalle =
                    // Entrar en una de cierre la completa; salir la reabre.
                    antes?.Realizada is null && movida.Realizada is not null ? $"la pasó a {nombre} y quedó completada"
                    : antes?.Realizada is not null && movida.Realizada is null ? $"la pasó a {nombre} y la reabrió"
                    : $"la pasó a {nombre}";
                await planner.AnotarAsync(alias, numero, detalle, ct);
                return movida;
            }))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialCambiarEstado")
            .WithSummary("Mueve la tarea a otra etapa: una de cierre la completa y salir de una la reabre (MODIMOVREL)")
            .Produces<CrmOportunidadDTO>(200)
            .Produces(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        // Marcar como realizada.
        app.MapPut("crm/comercial/oportunidades/{numero:int}/realizada", async (
                int numero,
                [FromBody] CrmOportunidadRealizarDTO pedido,
                HttpContext http,
                ICrmComercialService servicio,
                ICrmPlannerService planner,
                CancellationToken ct) =>
            await EjecutarAsync(http, "marcar la oportunidad como realizada", async alias =>
            {
                // The note text is fixed and does not depend on the fields in pedido.
                var hecha = await servicio.MarcarRealizadaAsync(alias, numero, pedido, ct);
                await planner.AnotarAsync(alias, numero, "la completó", ct);
                return hecha;
            }))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Comercial")
            .WithName("CrmComercialRealizada")
            .WithSummary("Marca la oportunidad como realizada: fecha real, solución y estado (MODIMOVREL)")
            .Produces<CrmOportunidadDTO>(200)
            .Produces(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);
    }

    /// <summary>Lo que cambió entre cómo estaba y cómo quedó: un único movimiento casi siempre.</summary>
    private static string QueCambio(CrmOportunidadDTO? antes, CrmOportunidadDTO despues)
    {
        // With no previous state to compare against, the note falls back to the same generic text
        // used when nothing differs.
        if (antes is null) return "editó la tarea";

        // Each differing field adds one phrase, so several edits in one request become one
        // comma-separated note.
        var cambios = new System.Collections.Generic.List<string>();
        // For example, a change of stage and of assignee gives "la pasó a X, se la asignó a Y".
        if (antes.Estado != despues.Estado)
            cambios.Add($"la pasó a {despues.EstadoNombre}");
        if (antes.Responsable != despues.Responsable)
            cambios.Add($"se la asignó a {despues.ResponsableNombre}");
        // Dates are compared by .Date, so a change only in time of day is not reported. Clearing
        // the start date adds nothing, because the phrase is only added when the new value is not
        // null.
        if (antes.FechaAlta?.Date != despues.FechaAlta?.Date && despues.FechaAlta is not null)
            cambios.Add($"cambió el alta al {despues.FechaAlta:dd/MM}");
        // Unlike the start date, clearing the due date is reported, with its own phrase.
        if (antes.Vencimiento?.Date != despues.Vencimiento?.Date)
            cambios.Add(despues.Vencimiento is null ? "le sacó el vencimiento" : $"cambió el vencimiento al {despues.Vencimiento:dd/MM}");
        // Problem and solution share one phrase, so editing both still adds a single entry.
        if (antes.Problema != despues.Problema || antes.Solucion != despues.Solucion)
            cambios.Add("editó la descripción");

        // Reached with an empty list when only fields not checked above changed.
        return cambios.Count > 0 ? string.Join(", ", cambios) : "editó la tarea";
    }

    /// <summary>Traduce las fallas del servicio al status que conviene (regla del proyecto: no tirar 500 texteros).</summary>
    internal static async Task<IResult> EjecutarAsync<T>(HttpContext http, string accion, Func<string, Task<T>> operacion)
    {
        // The alias comes from the authenticated user's claims and is passed to every operation.
        // The services receive it as their first argument.
        var alias = http.User.GetAlias();
        // The authorization policy has already run by this point. This returns 401 to an
        // authenticated caller whose claims carry no alias, and the operation is never invoked.
        if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
        try
        {
            // Any non-null result, including an empty list, is returned as 200.
            var resultado = await operacion(alias);
            return Results.Ok(resultado);
        }
        catch (InvalidOperationException e)
        {
            // The service's InvalidOperationException message is sent to the client as is, so it
            // must be written for the end user.
            return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>(e.Message));
        }
        catch (UnauthorizedAccessException e)
        {
            // UnauthorizedAccessException means the user lacks permission for this action, so it
            // maps to 403 rather than 401. Results.Forbid is not used, so the body can carry the
            // service's message.
            return Results.Json(new MensajeRespuestaGenericoDTO<string>(e.Message), statusCode: StatusCodes.Status403Forbidden);
        }
        catch (System.Collections.Generic.KeyNotFoundException e)
        {
            // Covers both a service throwing KeyNotFoundException and the detail endpoint turning
            // a null lookup into one.
            return Results.NotFound(new MensajeRespuestaGenericoDTO<string>(e.Message));
        }
        catch (OperationCanceledException) when (http.RequestAborted.IsCancellationRequested)
        {
            // 499 is returned only when the client aborted the request. A cancellation from any
            // other source is not matched by this filter and falls to the generic handler below as
            // a logged 500.
            return Results.StatusCode(499);
        }
        catch (Exception e)
        {
            // Only this branch logs, with the action text and alias as structured values. The
            // client receives just the generic "No se pudo {accion}." text and no exception
            // details.
            MyLogger.logger.Error(e, "CRM comercial: no se pudo {Accion} ({Alias})", accion, alias);
            return Results.Json(new MensajeRespuestaGenericoDTO<string>($"No se pudo {accion}."),
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
