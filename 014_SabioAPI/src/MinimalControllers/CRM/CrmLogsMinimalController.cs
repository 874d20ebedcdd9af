/*
 * Maps two Graylog-backed GET routes behind RequireInterno: a severity summary and a paged message
 * list. Both copy the same query filters into a CrmLogFiltroDTO. Failures never change the status
 * code: cancellation and any other exception come back as 200 with the Error field of the response
 * DTO set, so clients must check Error. Only non-cancellation exceptions are logged.
 */
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM
{
    public static class CrmLogsMinimalController
    {
        public static void Map(WebApplication app)
        {
            // La foto del grafo: Graylog por severidad
            app.MapGet("crm/logs/grafo", async (
                IGraylogSearchService graylog,
                string? producto, string? cliente, string? usuario,
                CrmLogNivel? nivel, bool? problemas, string? texto, int? rango,
                CancellationToken ct) =>
            {
                try
                {
                    // problemas == true turns both an absent and a false value into SoloProblemas
                    // = false. rango goes unchanged into RangeSeconds and is null when absent.
                    // Offset and Limit are not set for the summary.
                    CrmLogsGrafoDTO grafo = await graylog.ObtenerGrafoAsync(new CrmLogFiltroDTO
                    {
                        Producto = producto, Cliente = cliente, Usuario = usuario,
                        Nivel = nivel, SoloProblemas = problemas == true,
                        Texto = texto, RangeSeconds = rango
                    }, ct);
                    return Results.Ok(grafo);
                }
                catch (OperationCanceledException)
                {
                    // This catch must come before the general one; otherwise a cancellation would
                    // fall into it and be logged and reported as a Graylog failure.
                    return Results.Ok(new CrmLogsGrafoDTO { Error = "La consulta se canceló." });
                }
                catch (Exception e)
                {
                    MyLogger.logger.Error(e, "[CRM-API] GET /crm/logs/grafo");
                    return Results.Ok(new CrmLogsGrafoDTO { Error = "No se pudo consultar Graylog." });
                }
            }).RequireAuthorization("RequireInterno").WithName("ObtenerGrafoLogs")
              .WithTags("CRM - Logs")
              .WithSummary("Foto de Graylog de API, Buho, escritorio y Otros por severidad")
              .Produces<CrmLogsGrafoDTO>(StatusCodes.Status200OK);

            // El listado, mensaje por mensaje, del recorte que se abre
            app.MapGet("crm/logs", async (
                IGraylogSearchService graylog,
                string? producto, string? cliente, string? usuario,
                CrmLogNivel? nivel, bool? problemas, string? texto, int? rango,
                int? offset, int? limit,
                CancellationToken ct) =>
            {
                try
                {
                    // Paging defaults to offset 0 and limit 100. For example, ?offset=200 alone
                    // sends Offset 200 and Limit 100 to BuscarAsync, and no upper bound on limit
                    // is applied here.
                    var f = new CrmLogFiltroDTO
                    {
                        Producto = producto, Cliente = cliente, Usuario = usuario,
                        Nivel = nivel, SoloProblemas = problemas == true,
                        Texto = texto, RangeSeconds = rango,
                        Offset = offset ?? 0, Limit = limit ?? 100
                    };
                    CrmLogsPaginadoDTO pagina = await graylog.BuscarAsync(f, ct);
                    return Results.Ok(pagina);
                }
                catch (OperationCanceledException)
                {
                    // This follows the summary route's convention: a canceled search is reported
                    // in Error with status 200 and is not logged.
                    return Results.Ok(new CrmLogsPaginadoDTO { Error = "La consulta se canceló." });
                }
                catch (Exception e)
                {
                    MyLogger.logger.Error(e, "[CRM-API] GET /crm/logs");
                    return Results.Ok(new CrmLogsPaginadoDTO { Error = "No se pudo consultar Graylog." });
                }
            }).RequireAuthorization("RequireInterno").WithName("ObtenerLogs")
              .WithTags("CRM - Logs")
              .WithSummary("Mensajes de Graylog del recorte seleccionado")
              .Produces<CrmLogsPaginadoDTO>(StatusCodes.Status200OK);
        }
    }
}
