/*
 * Registers two read-only CRM endpoints about contacts who came through ads, both under the
 * "RequireInterno" policy. One finds the ad behind a single contact, and the other lists the
 * people who arrived through ads in a period. Each handler hands the HttpContext, an action
 * description and a lambda to CrmComercialMinimalController.EjecutarAsync, which supplies the
 * alias passed on to ICrmAnuncios with the cancellation token.
 */
using SabioAPI.Services.CRM;
using SabioAPI.Services.CRM.AgentesIA;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Reportes;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>
/// Los <b>anuncios</b> del CRM: el anuncio de un contacto y las personas que llegaron por cada anuncio (para subir a mano a Meta).
/// </summary>
public static class CrmAnunciosMinimalController
{
    public static void Map(WebApplication app)
    {
        // ticket, conversacion and cuenta are all nullable query-string values, so any of them may
        // be omitted. They reach ClicAsync unchanged, which leaves choosing between them to the
        // service.
        app.MapGet("crm/anuncios/clic", (int? ticket, string? conversacion, int? cuenta, HttpContext http, ICrmAnuncios anuncios, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, $"leer el anuncio del contacto", @alias => anuncios.ClicAsync(@alias, ticket, conversacion, cuenta, ct)))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Anuncios")
            .WithName("CrmAnuncioClic")
            .WithSummary("El anuncio del contacto: el clic del ticket o, si no, el último de la conversación o de la cuenta (null si nunca tocó uno)")
            .Produces<CrmClicAnuncioDTO>()
            .Produces(401);

        // [AsParameters] binds each property of the filter DTO from the query string, since a GET
        // carries no body. The 400 code is declared here, but nothing in this handler produces it.
        app.MapGet("crm/anuncios/personas", ([AsParameters] CrmAnunciosFiltroDTO filtro, HttpContext http, ICrmAnuncios anuncios, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, $"armar la lista de personas de los anuncios", @alias => anuncios.PersonasAsync(@alias, filtro, ct)))
            .RequireAuthorization("RequireInterno")
            .WithTags("CRM - Anuncios")
            .WithName("CrmAnunciosPersonas")
            .WithSummary("Quién escribió por una red en el período, de qué anuncio y campaña vino, si se calificó o compró, con el importe y la fecha de la venta (para subir a mano a Meta)")
            .Produces<CrmAnunciosPersonasDTO>()
            .Produces(400)
            .Produces(401);
    }
}
