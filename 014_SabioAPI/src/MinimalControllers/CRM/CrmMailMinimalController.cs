/*
 * Registers two internal-only endpoints that link mails from the company mailbox to CRM tickets.
 * The POST route runs cheap checks first (caller alias, CRM channel set up for that alias, mailbox
 * and message id present, caller registered as a CRM agent), then hands the work to
 * ICrmMailCanal.IngresarAsync. The GET route only asks that channel which ticket number belongs to
 * a mail conversation. Both depend on the alias taken from the signed-in user.
 */
using Comunes;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>Pasar un mail de la bandeja de la empresa a un ticket del CRM.</summary>
public static class CrmMailMinimalController
{
    /// <summary>
    /// Call once at startup so the routes exist before requests arrive.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapPost("crm/tickets/desde-mail", async (
                [FromBody] TicketDesdeMailRequestDTO pedido,
                HttpContext http,
                IConfiguration configuration,
                ICrmMailCanal canalMail,
                ICRMTicketsService tickets,
                CancellationToken ct) =>
            {
                var alias = http.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                // The mail route reuses the WhatsApp channel's alias check, so an alias without
                // the CRM channel is refused with 403.
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(new { message = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: 403);
                // Whitespace counts as missing for both fields; Link is not checked here.
                if (string.IsNullOrWhiteSpace(pedido.Buzon) || string.IsNullOrWhiteSpace(pedido.MensajeId))
                    return Results.BadRequest(new { message = "Falta el mail." });

                // Runs only after the cheaper checks pass; a non-agent caller gets 400, not 403.
                var agente = await tickets.ValidarAgenteActualAsync();
                if (agente is null)
                    return Results.BadRequest(new { message = "No estás registrado como agente del CRM." });

                try
                {
                    // A user id of 0 or less becomes null in the next call, so it is not forwarded
                    // as a real user.
                    var usuarioId = SabioAPI.Services.Agenda.Mail.AgendaMailService.Usuario(http.User).Usuario;
                    var resultado = await canalMail.IngresarAsync(alias, pedido.Buzon, pedido.MensajeId, agente.AgenteNumero, pedido.Link, ct, usuarioId > 0
                        ? usuarioId
                        : null);
                    return Results.Ok(resultado);
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException message is shown to the caller as is.
                    return Results.BadRequest(new { message = ex.Message });
                }
                catch (Exception ex)
                {
                    // Any other error is logged with the message id, and the caller gets a generic
                    // text.
                    MyLogger.logger.Error(ex, "[CRM-Mail] No se pudo pasar el mail {Mensaje} a un ticket", pedido.MensajeId);
                    return Results.BadRequest(new { message = "No se pudo pasar el mail al CRM." });
                }
            })
            .RequireAuthorization("RequireInterno")
            .WithName("TicketDesdeMail")
            .WithTags("CRM - Mail")
            .WithSummary("Pasa un mail de la bandeja a un ticket del CRM")
            .Produces<TicketDesdeMailResponseDTO>(200)
            .Produces(400).Produces(401).Produces(403);

        // Lectura barata: si el ticket de un mail ya existe, devuelve su número (si no, 0).
        app.MapGet("crm/tickets/de-mail", (
                [FromQuery] string? conversacion,
                HttpContext http,
                IConfiguration configuration,
                ICrmMailCanal canalMail) =>
            {
                var alias = http.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();
                // A missing conversation and an alias without the channel give the same default
                // response, not an error.
                if (string.IsNullOrWhiteSpace(conversacion) || !CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Ok(new TicketDesdeMailResponseDTO());
                // A null lookup becomes 0, so 0 tells the caller that no ticket exists yet.
                return Results.Ok(new TicketDesdeMailResponseDTO { TicketNumero = canalMail.TicketDeConversacion(alias, conversacion) ?? 0 });
            })
            .RequireAuthorization("RequireInterno")
            .WithName("TicketDeMail")
            .WithTags("CRM - Mail")
            .WithSummary("Ticket del CRM que siguió una conversación de mail")
            .Produces<TicketDesdeMailResponseDTO>(200)
            .Produces(401);
    }
}
