/*
 * Registers five CRM HTTP endpoints on the minimal-API app: read the company's CRM service
 * configuration, save it, change a ticket's priority, list triage classifications for the inbox,
 * and build a service dashboard for a date range. Every handler except the priority one first
 * takes the caller's alias from the user's claims and returns 401 when it is empty, then passes
 * that alias to each service call. Saving is limited to supervisors, checks the CRM mailbox
 * against the caller's Agenda mail accounts, and stores the configuration before telling the mail
 * channel to reread it. Unexpected exceptions are logged and answered with a 400 carrying a
 * generic message.
 */
using System.Security.Claims;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using SabioAPI.Services.Agenda.Mail;
using SabioAPI.Services.CRM;
using SabioAPI.Services.WhatsApp;

using QuataTia.DTOs;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM;

public static class CrmServicioMinimalController
{
    /// <summary>
    /// Largest allowed span for the dashboard, compared as hasta minus desde in whole days with a
    /// strict greater-than, so desde on January 1 and hasta on January 1 of the next year (366 days
    /// apart in a leap year) is still accepted.
    /// </summary>
    private const int MaximoDiasTablero = 366;

    /// <summary>
    /// Meant to be called once at startup; all five routes require the "RequireInterno"
    /// authorization policy.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet(
                "crm/servicio",
                async (
                    HttpContext http,
                    ICrmServicioConfig servicio,
                    ISistemaConfigService sistemaConfig,
                    ISabioDbContextFactory dbFactory,
                    CancellationToken ct) =>
                {
                    string? alias = http.User.GetAlias();
                    if (string.IsNullOrEmpty(alias))
                    {
                        return Results.Unauthorized();
                    }

                    // Serializing and deserializing the result of Leer yields a separate object,
                    // so setting PuedeEditar and the mailbox user's name below does not touch the
                    // instance the service returned.
                    CrmServicioConfigDTO config = JsonSerializer.Deserialize<CrmServicioConfigDTO>(
                        JsonSerializer.Serialize(servicio.Leer(alias)))!;
                    // Uses the same supervisor check that the PUT enforces, so the client can tell
                    // beforehand whether saving will be rejected with 403.
                    config.PuedeEditar = await sistemaConfig.EsUsuarioSupervisorAsync(alias);

                    // The name is only looked up for a positive user number; null, zero or
                    // negative leaves UsuarioBuzonCrmNombre as it came from the copy.
                    if (config.UsuarioBuzonCrm is > 0)
                    {
                        await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
                        // When no user has that number, FirstOrDefaultAsync gives null and the
                        // name stays null instead of failing.
                        config.UsuarioBuzonCrmNombre = (await db.Usuarios
                            .AsNoTracking()
                            .Where(u => u.Numero == config.UsuarioBuzonCrm)
                            .Select(u => u.Nombre)
                            .FirstOrDefaultAsync(ct))?.Trim();
                    }

                    return Results.Ok(config);
                })
            .RequireAuthorization("RequireInterno")
            .WithName("ObtenerServicioCrm")
            .WithTags("CRM - Servicio")
            .WithSummary("Configuración del servicio del CRM de la empresa")
            .Produces<CrmServicioConfigDTO>()
            .Produces(StatusCodes.Status401Unauthorized);

        app.MapPut(
                "crm/servicio",
                async (
                    [FromBody] CrmServicioConfigDTO pedido,
                    HttpContext http,
                    ICrmServicioConfig servicio,
                    ISistemaConfigService sistemaConfig,
                    IAgendaMailService mail,
                    ICrmMailCanal canalMail,
                    CancellationToken ct) =>
                {
                    string? alias = http.User.GetAlias();
                    if (string.IsNullOrEmpty(alias))
                    {
                        return Results.Unauthorized();
                    }

                    // The supervisor check runs before anything is read, so a non-supervisor gets
                    // a 403 with a JSON error body and nothing is changed.
                    if (!await sistemaConfig.EsUsuarioSupervisorAsync(alias))
                    {
                        return Results.Json(new { error = "Sólo un supervisor puede cambiar cómo trabaja el CRM." },
                            statusCode: StatusCodes.Status403Forbidden);
                    }

                    // The stored configuration is needed to tell whether the requested mailbox is
                    // the same one already linked to a user.
                    CrmServicioConfigDTO guardada = servicio.Leer(alias);

                    // Blank or whitespace-only input clears the mailbox; any other value is
                    // trimmed and lowercased before comparing and storing.
                    string? buzon = string.IsNullOrWhiteSpace(pedido.BuzonCrm)
                        ? null
                        : pedido.BuzonCrm.Trim().ToLowerInvariant();

                    if (buzon == null)
                    {
                        //Sin buzón no hay quien lo lea.
                        pedido.UsuarioBuzonCrm = null;
                    }
                    else if (string.Equals(buzon, guardada.BuzonCrm, StringComparison.OrdinalIgnoreCase) &&
                             guardada.UsuarioBuzonCrm is > 0)
                    {
                        //Es el mismo buzón de antes y ya tiene quien lo lee: no
                        //se toca el vínculo.
                        pedido.UsuarioBuzonCrm = guardada.UsuarioBuzonCrm;
                    }
                    else
                    {
                        // Format and ownership checks only run when the mailbox is new or had no
                        // linked user; an unchanged, already linked mailbox skips them.
                        if (!MailReglas.DireccionValida(buzon))
                        {
                            return Results.BadRequest(new { error = "El buzón del CRM tiene que ser una dirección de mail completa." });
                        }

                        //La casilla tiene que estar en el mail de la Agenda del
                        //usuario que guarda, que sale de su token.
                        int usuario = AgendaMailService.Usuario(http.User).Usuario;
                        // The user number comes from the caller's token; zero or below means it
                        // could not be determined, and nothing is saved.
                        if (usuario <= 0)
                        {
                            return Results.BadRequest(new { error = "No se pudo saber qué usuario lee el buzón." });
                        }

                        // Looks across every mailbox of every account of the caller's Agenda mail,
                        // comparing trimmed addresses without regard to case against the
                        // normalized value.
                        MailCuentasDTO cuentas = await mail.CuentasAsync();
                        bool existe = cuentas.Cuentas.SelectMany(c => c.Buzones)
                            .Any(b => string.Equals(b.Direccion?.Trim(), buzon, StringComparison.OrdinalIgnoreCase));
                        if (!existe)
                        {
                            return Results.BadRequest(new { error = "Agregá " + buzon + " en tu mail de la Agenda (como buzón compartido de tu cuenta de Microsoft) y volvé a guardar." });
                        }

                        // The user who saves becomes the one linked to the mailbox.
                        pedido.UsuarioBuzonCrm = (short)usuario;
                    }

                    // Storing the normalized form keeps the comparison against the saved mailbox
                    // consistent on later saves.
                    pedido.BuzonCrm = buzon;

                    try
                    {
                        // Save, then Olvidar, then Leer: the response reflects what was stored,
                        // and if GuardarAsync throws, the mail channel is not told to reread and
                        // the client gets a 400.
                        await servicio.GuardarAsync(alias, pedido, ct);
                        //Que el canal de mails relea la configuración.
                        canalMail.Olvidar(alias);
                        return Results.Ok(servicio.Leer(alias));
                    }
                    catch (Exception ex)
                    {
                        // The alias is logged for tracing while the client only sees a generic
                        // message.
                        MyLogger.logger.Error(ex, "[CRM-API] PUT /crm/servicio de {Alias}", alias);
                        return Results.BadRequest(new { error = "No se pudo guardar la configuración del CRM." });
                    }
                })
            .RequireAuthorization("RequireInterno")
            .WithName("GuardarServicioCrm")
            .WithTags("CRM - Servicio")
            .WithSummary("Guarda cómo trabaja el CRM de la empresa (sólo supervisor)")
            .Produces<CrmServicioConfigDTO>()
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status401Unauthorized)
            .Produces(StatusCodes.Status403Forbidden);

        // Unlike the other routes, this handler does not read an alias and relies only on the
        // authorization policy.
        app.MapPut(
                "crm/tickets/{id:int}/prioridad",
                async (int id, [FromBody] CambiarPrioridadRequestDTO pedido, ICRMTicketsService tickets) =>
                {
                    try
                    {
                        await tickets.CambiarPrioridadAsync(id, pedido.Prioridad);
                        return Results.Ok();
                    }
                    catch (InvalidOperationException ex)
                    {
                        // InvalidOperationException messages from the tickets service are passed
                        // to the client as the error text.
                        return Results.BadRequest(new { error = ex.Message });
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged with the ticket id and hidden behind a
                        // generic message.
                        MyLogger.logger.Error(ex, "[CRM-API] PUT /crm/tickets/{Id}/prioridad", id);
                        return Results.BadRequest(new { error = "No se pudo cambiar la prioridad." });
                    }
                })
            .RequireAuthorization("RequireInterno")
            .WithName("CambiarPrioridadTicketCRM")
            .WithTags("CRM - Tickets")
            .WithSummary("Cambia la prioridad de un ticket")
            .Produces(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status401Unauthorized);

        app.MapGet(
                "crm/bandeja/clasificaciones",
                (HttpContext http, Microsoft.Extensions.Configuration.IConfiguration configuration, ICrmTriage triage) =>
                {
                    string? aliasPeticion = http.User.GetAlias();
                    if (string.IsNullOrEmpty(aliasPeticion))
                    {
                        return Results.Unauthorized();
                    }

                    // Only an alias that belongs to the WhatsApp channel gets the triage listing;
                    // any other alias gets an empty dictionary with 200 rather than an error.
                    IReadOnlyDictionary<string, CrmTriageDTO> dict = CrmWhatsAppCanal.EsAliasDelCanal(configuration, aliasPeticion)
                        ? triage.Listar(aliasPeticion)
                        : new Dictionary<string, CrmTriageDTO>();
                    return Results.Ok(dict);
                })
            .RequireAuthorization("RequireInterno")
            .WithName("ClasificacionesBandejaCrm")
            .WithTags("CRM - Bandeja")
            .WithSummary("Clasificaciones de Selrovik de los chats de Entrantes")
            .Produces<Dictionary<string, CrmTriageDTO>>()
            .Produces(StatusCodes.Status401Unauthorized);

        app.MapGet(
                "crm/tablero",
                async (
                    HttpContext http,
                    DateTime? desde,
                    DateTime? hasta,
                    string? tipo,
                    ICrmTableroService tablero,
                    CancellationToken ct) =>
                {
                    string? alias = http.User.GetAlias();
                    if (string.IsNullOrEmpty(alias))
                    {
                        return Results.Unauthorized();
                    }

                    //Lo que falte entra solo: hoy y los treinta días que cierra (el «hasta» es inclusive). Los horarios no cuentan.
                    DateTime hastaDia = (hasta ?? DateTime.Today).Date;
                    // Missing dates fill in from today: hasta defaults to today and desde to 29
                    // days before hasta, so with both missing and today the 30th, desde is the
                    // 1st, thirty days counting both ends. Times of day are dropped from both.
                    DateTime desdeDia = (desde ?? hastaDia.AddDays(-29)).Date;

                    if (desdeDia > hastaDia)
                    {
                        return Results.BadRequest(new { error = "El período empieza después de terminar." });
                    }

                    // Both values are dates only, so TotalDays is a whole number of days.
                    if ((hastaDia - desdeDia).TotalDays > MaximoDiasTablero)
                    {
                        return Results.BadRequest(new { error = "El período puede ser de hasta un año." });
                    }

                    try
                    {
                        // tipo is trimmed and lowercased before reaching the service; a missing
                        // tipo passes through as null.
                        CrmTableroDTO resultado = await tablero.ObtenerAsync(
                            alias, desdeDia, hastaDia, tipo?.Trim().ToLowerInvariant(), ct);
                        return Results.Ok(resultado);
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "[CRM-API] GET /crm/tablero de {Alias}", alias);
                        // Any failure while building the dashboard is logged with the alias and
                        // answered with 400, not 500.
                        return Results.BadRequest(new { error = "No se pudo armar el tablero del servicio." });
                    }
                })
            .RequireAuthorization("RequireInterno")
            .WithName("TableroServicioCrm")
            .WithTags("CRM - Servicio")
            .WithSummary("Tablero del servicio por período, contra el período anterior")
            .Produces<CrmTableroDTO>()
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status401Unauthorized);
    }
}
