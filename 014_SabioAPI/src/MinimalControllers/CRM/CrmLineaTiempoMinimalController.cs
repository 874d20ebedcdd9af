/*
 * Maps one GET route that builds a company's timeline over a window of days. Before calling the
 * service, it checks the caller's alias and the account number.
 */
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi;
using SabioAPI.Extensions;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM
{
    public static class CrmLineaTiempoMinimalController
    {
        public static void Map(WebApplication app)
        {
            // Los andariveles de una empresa, por fecha: tickets, mails, agenda y cuenta corriente
            app.MapGet("crm/empresas/{cuenta:int}/linea-tiempo", async (
                int cuenta, int? dias, HttpContext http, ICrmLineaTiempoService lineaTiempo,
                CancellationToken ct) =>
            {
                string? alias = http.User.GetAlias();
                // Passing the authorization policy is not enough: a user for whom GetAlias yields
                // null or empty gets 401 here.
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                // The int route constraint still accepts 0 and negative numbers, so this check is
                // what returns 400 for them.
                if (cuenta <= 0) return Results.BadRequest(new { title = "Falta la cuenta." });

                try
                {
                    // Without ?dias the window is 180. With ?dias=30 it is 30, and any other
                    // value, including 0 or a negative, is passed through unchanged.
                    CrmLineaTiempoDTO linea = await lineaTiempo.ObtenerAsync(alias, cuenta, dias ?? 180, ct);
                    return Results.Ok(linea);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // The exception filter lets OperationCanceledException escape the handler
                    // instead of becoming a 400. Every other error is logged with the account
                    // number filled into the Cuenta placeholder and then answered with 400.
                    MyLogger.logger.Error(e, "[CRM-API] GET /crm/empresas/{Cuenta}/linea-tiempo", cuenta);
                    return Results.BadRequest(new { title = "No se pudo armar la línea de tiempo." });
                }
            }).RequireAuthorization("RequireInterno").WithName("LineaTiempoEmpresaCrm")
              .WithTags("CRM - Empresas")
              .WithSummary("Todo lo que pasó con una empresa: tickets, mails, agenda y cuenta corriente")
              .Produces<CrmLineaTiempoDTO>(StatusCodes.Status200OK)
              .Produces(StatusCodes.Status400BadRequest)
              .Produces(StatusCodes.Status401Unauthorized);
        }
    }
}
