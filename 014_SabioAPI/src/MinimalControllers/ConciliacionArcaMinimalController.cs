/*
 * Accepts a multipart form carrying a file, a date range and a numeric type, and rejects any
 * missing or unparsable field with a bare 400. It then passes the open file stream to the
 * reconciliation service. The service's Success flag picks 200 or 400, and both carry its full
 * response.
 */
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Services.Domain;
using System.Net.Mime;

namespace SabioAPI.MinimalControllers;
/// <summary>
/// Minimal API para upload de archivos
/// </summary>
public static class ConciliacionArcaMinimalController
{
   /// <summary>
   /// Mapea el endpoint de consiliofac
   /// </summary>
   public static void Map(WebApplication app)
   {
      app.MapPost("/contabilidad/consiliofac/conciliar", async (HttpRequest request, IConciliacionArcaService service) =>
      {
         if (!request.HasFormContentType)
         {
            return Results.BadRequest();
         }

         var form = await request.ReadFormAsync();
         var file = form.Files.GetFile("archivo");

         // A zero-byte file counts as missing.
         if (file == null || file.Length == 0)
         {
            return Results.BadRequest();
         }

         // Both dates must parse, using the server's current culture, or the request fails.
         if (!DateTime.TryParse(form["fechaDesde"], out var fechaDesde) ||
             !DateTime.TryParse(form["fechaHasta"], out var fechaHasta))
         {
            return Results.BadRequest();
         }

         if (!short.TryParse(form["tipo"], out var tipo))
         {
            return Results.BadRequest();
         }

         // The stream is disposed only after the service call finishes.
         await using var stream = file.OpenReadStream();
         var response = await service.ConciliarAsync(stream, file.FileName, fechaDesde, fechaHasta, tipo);
         return response.Success ? Results.Ok(response) : Results.BadRequest(response);
      }).RequireAuthorization(new AuthorizeAttribute
      {
         AuthenticationSchemes = "Bearer",
         Roles = "Interno"
      });
   }
}
