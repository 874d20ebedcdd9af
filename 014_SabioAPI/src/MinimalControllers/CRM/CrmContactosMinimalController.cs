/*
 * Maps the CRM contact routes: a list with optional search, create, edit, and removing a contact
 * from a company. Every handler has the same shape. It passes the HttpContext, a short phrase
 * naming the action and a lambda to CrmComercialMinimalController.EjecutarAsync. That lambda
 * receives an alias from EjecutarAsync and forwards it, with the route, query and body values, to
 * ICrmContactosService. The CancellationToken, which minimal APIs bind to the request's abort
 * signal, flows into every service call. All four routes require the RequireInterno policy.
 */
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM
{
    public static class CrmContactosMinimalController
    {
        public static void Map(WebApplication app)
        {
            // q is an optional query parameter. A request without it passes null to ListarAsync,
            // and any filtering is left to the service.
            app.MapGet("crm/contactos", async (
                string? q,
                HttpContext http,
                ICrmContactosService contactos,
                CancellationToken ct) =>
                await CrmComercialMinimalController.EjecutarAsync(
                    http, "leer los contactos",
                    alias => contactos.ListarAsync(alias, q, ct)))
               .RequireAuthorization("RequireInterno")
               .WithName("CrmContactos")
               .WithTags("CRM - Contactos")
               .WithSummary("Los contactos (personas) con sus empresas; q busca en el nombre, el teléfono y el mail")
               .Produces<List<CrmContactoDTO>>(StatusCodes.Status200OK)
               .Produces(StatusCodes.Status401Unauthorized);

            // Alta suelta: queda sin empresas; después se agenda a una
            app.MapPost("crm/contactos", async (
                [FromBody] CrmContactoGuardarDTO pedido,
                HttpContext http,
                ICrmContactosService contactos,
                CancellationToken ct) =>
                await CrmComercialMinimalController.EjecutarAsync(
                    http, "dar de alta el contacto",
                    alias => contactos.CrearAsync(alias, pedido, ct)))
               .RequireAuthorization("RequireInterno")
               .WithName("CrmContactoAlta")
               .WithTags("CRM - Contactos")
               .WithSummary("Da de alta un contacto suelto (después se agenda a una empresa)")
               .Produces<CrmContactoDTO>(StatusCodes.Status200OK)
               .Produces(StatusCodes.Status400BadRequest)
               .Produces(StatusCodes.Status401Unauthorized)
               .Produces(StatusCodes.Status403Forbidden);

            // The PUT reuses the CrmContactoGuardarDTO body of the POST above, and the contact id
            // comes only from the route. Because the body parameter is non-nullable, the framework
            // rejects an empty body with 400 before EjecutarAsync is reached. The Produces lines
            // only document statuses for OpenAPI and enforce nothing.
            app.MapPut("crm/contactos/{contacto:int}", async (
                int contacto,
                [FromBody] CrmContactoGuardarDTO pedido,
                HttpContext http,
                ICrmContactosService contactos,
                CancellationToken ct) =>
                await CrmComercialMinimalController.EjecutarAsync(
                    http, "guardar el contacto",
                    alias => contactos.GuardarAsync(alias, contacto, pedido, ct)))
               .RequireAuthorization("RequireInterno")
               .WithName("CrmContactoGuardar")
               .WithTags("CRM - Contactos")
               .WithSummary("Cambia el nombre, el teléfono y el mail del contacto")
               .Produces<CrmContactoDTO>(StatusCodes.Status200OK)
               .Produces(StatusCodes.Status400BadRequest)
               .Produces(StatusCodes.Status401Unauthorized)
               .Produces(StatusCodes.Status403Forbidden)
               .Produces(StatusCodes.Status404NotFound);

            // Both ids must be integers to match the route; otherwise routing answers 404 before
            // this handler runs. The type argument on EjecutarAsync is given explicitly as
            // CrmContactoDTO, the same type documented for the 200 response.
            app.MapDelete("crm/contactos/{contacto:int}/empresas/{empresa:int}", async (
                int contacto,
                int empresa,
                HttpContext http,
                ICrmContactosService contactos,
                CancellationToken ct) =>
                await CrmComercialMinimalController.EjecutarAsync<CrmContactoDTO>(
                    http, "sacar el contacto de la empresa",
                    alias => contactos.QuitarEmpresaAsync(alias, contacto, empresa, ct)))
               .RequireAuthorization("RequireInterno")
               .WithName("CrmContactoQuitarEmpresa")
               .WithTags("CRM - Contactos")
               .WithSummary("Saca al contacto de una empresa (si no tiene tickets con ella)")
               .Produces<CrmContactoDTO>(StatusCodes.Status200OK)
               .Produces(StatusCodes.Status400BadRequest)
               .Produces(StatusCodes.Status401Unauthorized)
               .Produces(StatusCodes.Status403Forbidden)
               .Produces(StatusCodes.Status404NotFound);
        }
    }
}
