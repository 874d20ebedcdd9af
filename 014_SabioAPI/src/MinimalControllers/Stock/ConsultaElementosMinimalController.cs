/*
 * Maps three Interno-only endpoints for the element stock query: lookup lists for the filters, the
 * query itself, and a PDF export of the same query. A missing body is replaced by an empty filter
 * object, so the services always receive an instance. Service failures become 400 responses.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Stock.ConsultaElementos;

namespace SabioAPI.MinimalControllers.Stock;

public class ConsultaElementosMinimalController
{
    public static void Map(WebApplication app)
    {
        // conStkReal comes from the query string and is false when it is absent.
        app.MapGet("/stock/consulta-elementos/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IFiltrosArticulosService filtrosService, bool conStkReal = false) =>
            {
                var lookups = await filtrosService.ObtenerLookupsConsultaElementosAsync(conStkReal);
                return Results.Ok(lookups);
            });

        app.MapPost("/stock/consulta-elementos/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ConsultaElementosFiltrosDTO filtros, [FromServices] IArticulosService articulosService) =>
            {
                var resp = await articulosService.ConsultarStockElementosAsync(filtros ?? new ConsultaElementosFiltrosDTO());
                // On failure only the Error part of the response is returned, not the whole
                // envelope.
                return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp.Error);
            });

        app.MapPost("/stock/consulta-elementos/exportar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ConsultaElementosExportRequestDTO request, [FromServices] IArticulosService articulosService) =>
            {
                request ??= new ConsultaElementosExportRequestDTO();
                request.Filtros ??= new ConsultaElementosFiltrosDTO();

                var pdfBytes = await articulosService.ExportarConsultaElementosPdfAsync(request);
                // A null result and an empty array are told apart, so the client gets a separate
                // message for a failed build and for a result with nothing to export.
                if (pdfBytes == null)
                    return Results.BadRequest("No se pudo generar el PDF de la consulta.");
                if (pdfBytes.Length == 0)
                    return Results.BadRequest("No hay datos para exportar.");

                // The name uses the server's local clock to the minute, so two exports in the same
                // minute share a file name.
                var fileName = $"consulta-stock-{DateTime.Now:yyyyMMdd-HHmm}.pdf";
                return Results.File(pdfBytes, "application/pdf", fileName);
            });
    }
}
