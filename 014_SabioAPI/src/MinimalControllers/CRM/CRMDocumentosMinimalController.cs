/*
 * Maps three read-only GET routes for CRM account documents and remote accesses. Each one resolves
 * ICRMDocumentosService from dependency injection and passes the route and query values straight
 * to one of its methods. Every handler turns any exception into a 400 with a fixed message and
 * keeps nothing of the exception itself. The list and detail routes share the
 * RequireInternoOVendedor policy, while remote accesses use the narrower RequireInterno.
 */
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM
{
    public class CRMDocumentosMinimalController
    {
        public static void Map(WebApplication app)
        {
            // GET /crm/documentos/cuenta/{cuenta}
            app.MapGet("crm/documentos/cuenta/{cuenta:int}", async (int cuenta, ICRMDocumentosService service) =>
            {
                try
                {
                    // Whatever the service returns, including an empty collection, goes out with
                    // 200, so this route has no not-found case.
                    var lista = await service.ListarPorCuentaAsync(cuenta); return Results.Ok(lista);
                }
                catch (Exception)
                {
                    return Results.BadRequest("No se pudieron obtener los documentos de la cuenta.");
                }
            }).RequireAuthorization("RequireInternoOVendedor").WithName("ListarCrmDocumentosPorCuenta").WithTags("CRM - Documentos");

            // GET /crm/documentos/{numero}?cuenta=
            app.MapGet("crm/documentos/{numero:int}", async (int numero, [FromQuery] int cuenta, ICRMDocumentosService service) =>
            {
                try
                {
                    // cuenta comes from the query string and is a non-nullable int, so a request
                    // without ?cuenta= fails parameter binding with 400 before this handler runs.
                    var detalle = await service.ObtenerDetalleAsync(numero, cuenta);
                    // A null detail is the only not-found signal. For example, GET
                    // crm/documentos/15?cuenta=7 with no match returns 404 rather than an empty
                    // 200.
                    return detalle is null ? Results.NotFound("No se encontró el documento.") : Results.Ok(detalle);
                }
                catch (Exception)
                {
                    return Results.BadRequest("No se pudo leer el documento.");
                }
            }).RequireAuthorization("RequireInternoOVendedor").WithName("ObtenerCrmDocumentoDetalle").WithTags("CRM - Documentos");

            // GET /crm/cuentas/{cuenta}/remotos — accesos remotos de la cuenta
            app.MapGet("crm/cuentas/{cuenta:int}/remotos", async (int cuenta, ICRMDocumentosService service) =>
            {
                try
                {
                    // Unlike the two routes above, this one is limited to the RequireInterno
                    // policy, so a caller allowed only by RequireInternoOVendedor cannot reach it.
                    var lista = await service.ObtenerAccesosRemotosAsync(cuenta); return Results.Ok(lista);
                }
                catch (Exception)
                {
                    return Results.BadRequest("No se pudieron obtener los accesos remotos de la cuenta.");
                }
            }).RequireAuthorization("RequireInterno") // sensible: solo interno
              .WithName("ObtenerAccesosRemotosDeCuenta")
              .WithTags("CRM - Documentos")
              .Produces<List<AccesoRemotoDTO>>(StatusCodes.Status200OK);
        }
    }
}
