/*
 * Serves the CRM AI agent settings on one route: a GET reads them and a PUT saves them, and both
 * require the "RequireInterno" policy. Each handler passes the HttpContext, a short action
 * description and a lambda to CrmComercialMinimalController.EjecutarAsync. That helper supplies
 * the alias the lambda forwards to ICrmAgentesIAService, together with the request's cancellation
 * token.
 */
using SabioAPI.Services.CRM.AgentesIA;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Reportes;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>
/// <b>La configuración de los agentes de IA del CRM</b>: leerla y grabarla.
/// </summary>
public static class CrmAgentesIAMinimalController
{
    /// <summary>
    /// This only registers the routes, so it must run on the app at startup for them to exist.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("crm/agentes/ajustes", (HttpContext http, ICrmAgentesIAService agentes, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, $"leer los agentes", @alias => agentes.AjustesAsync(@alias, ct)))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Agentes")
            .WithName("CrmAgentesIAAjustes")
            .WithSummary("Los agentes de IA del CRM con los usuarios, canales y herramientas para elegir")
            .Produces<CrmAgentesIAAjustesDTO>()
            .Produces(401);

        // The config is bound from the JSON body. The PUT declares the same response type as the
        // GET, so the caller gets the settings back in the shape it reads. No line here returns
        // 400 or 403; those codes are only declared for the API description.
        app.MapPut("crm/agentes/ajustes", ([FromBody] CrmAgentesIAConfigDTO config, HttpContext http,
                ICrmAgentesIAService agentes, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, $"guardar los agentes", @alias => agentes.GuardarAsync(@alias, config, ct)))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Agentes")
            .WithName("CrmAgentesIAGuardar")
            .WithSummary("Graba los agentes de IA del CRM (sólo supervisores); arma la fila de CRM_AGENTES de cada uno")
            .Produces<CrmAgentesIAAjustesDTO>()
            .Produces(400)
            .Produces(401)
            .Produces(403);
    }
}
