/*
 * Maps three authorized HTTP endpoints for comments that come from social networks: listing them,
 * replying in public, in private or both, and archiving them. Each handler reads the alias from
 * the user's claims and returns 401 when it is empty. It then checks the alias against the
 * configured CRM channel with CrmWhatsAppCanal.EsAliasDelCanal. Replies go out through a Zernio
 * client for that alias. Replying and archiving record the outcome in ICrmComentariosStore with
 * the current agent's name, and then pass the updated comment to the inbox service.
 */
using System.Security.Claims;

using SabioAPI.Extensions;

namespace SabioAPI.MinimalControllers.CRM;

using SabioAPI.Services.WhatsApp;

/// <summary>
/// Los comentarios que llegan por las redes (Facebook e Instagram, por Zernio): se listan, se responden en
/// público, en privado o en las dos cosas, o se archivan sin responderlos.
///
/// La respuesta la despacha el backend con las credenciales de Zernio de la empresa.
/// </summary>
public static class CrmRedesMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("crm/redes/comentarios", (
            HttpContext http,
            IConfiguration configuration,
            ICrmComentariosStore store) =>
        {
            string? alias = http.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return Results.Unauthorized();
            }

            // An alias that is not the channel's gets 200 with an empty list here, not the 403
            // that the other two endpoints return.
            IReadOnlyList<QuataTia.DTOs.CRM.ComentarioRedDTO> lista = CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias)
                ? store.Listar(alias)
                : [];

            return Results.Ok(lista);
        })
        .RequireAuthorization("RequireInterno")
        .WithName("ListarComentariosRedes")
        .WithTags("CRM - Redes")
        .WithSummary("Comentarios recientes de las redes de la empresa")
        .Produces<List<QuataTia.DTOs.CRM.ComentarioRedDTO>>()
        .Produces(401)
        .Produces(403);

        app.MapPost("crm/redes/comentarios/{id}/responder", async (
            string id,
            [Microsoft.AspNetCore.Mvc.FromBody] QuataTia.DTOs.CRM.ResponderComentarioDTO pedido,
            HttpContext http,
            IConfiguration configuration,
            ICrmComentariosStore store,
            IZernioApiClient zernio,
            IBandejaWhatsAppService bandeja,
            SabioAPI.Interfaces.CRM.ICRMTicketsService tickets,
            CancellationToken ct) =>
        {
            string? alias = http.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return Results.Unauthorized();
            }

            if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
            {
                return Results.Json(new { error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // With Privado true, Texto becomes the private message and TextoPrivado is ignored.
            // Otherwise Texto is public and TextoPrivado is an optional private message. For
            // example, Privado false, Texto " Gracias " and TextoPrivado "  " give publica
            // "Gracias" and privada null.
            bool privado = pedido.Privado;
            string? publica = privado ? null : Recortar(pedido.Texto);
            string? privada = privado ? Recortar(pedido.Texto) : Recortar(pedido.TextoPrivado);

            // Blank or missing texts were already turned into null by Recortar, so whitespace-only
            // input also ends here.
            if (publica == null && privada == null)
            {
                return Results.BadRequest(new { error = "Escribí la respuesta." });
            }

            QuataTia.DTOs.CRM.ComentarioRedDTO? comentario = store.Obtener(alias, id);
            if (comentario == null)
            {
                return Results.NotFound(new { error = "El comentario ya no está en la lista." });
            }
            // Both ids are passed to every Zernio call below, so the request is refused before
            // anything is sent.
            if (string.IsNullOrWhiteSpace(comentario.CuentaId) || string.IsNullOrWhiteSpace(comentario.PostId))
            {
                return Results.BadRequest(new { error = "Al comentario le falta la cuenta o la publicación: respondelo desde la red." });
            }

            // This is checked before any send, so a public reply that comes with an invalid
            // private one is not sent either.
            if (privada != null && !comentario.PuedeResponderPrivado)
            {
                return Results.BadRequest(new { error = "Por privado sólo se puede en Instagram y Facebook, dentro de los 7 días." });
            }

            IZernioApiClient cliente = zernio.ParaAlias(alias);

            // The private message goes first. If it fails, nothing has been sent or stored, and
            // the request ends with 400.
            if (privada != null)
            {
                EnvioWhatsAppResultado r = await cliente.ResponderComentarioPrivadoAsync(comentario.PostId, comentario.Id, comentario.CuentaId, privada, ct);
                if (!r.Ok)
                {
                    return Results.BadRequest(new { error = r.Error ?? "La red no aceptó el mensaje privado." });
                }
            }

            // The agent is looked up after the private send. When it is null, the store gets a
            // null agent name.
            QuataTia.DTOs.CRM.AgenteValidacionDTO? agente = await tickets.ValidarAgenteActualAsync();

            if (publica != null)
            {
                EnvioWhatsAppResultado r = await cliente.ResponderComentarioAsync(comentario.PostId, comentario.Id, comentario.CuentaId, publica, ct);
                if (!r.Ok)
                {
                    // A failed public reply after a successful private one still marks the comment
                    // as answered, with only the private text stored. The inbox is notified so the
                    // comment does not look pending when a message already went out.
                    if (privada != null)
                    {
                        // El privado salió y la respuesta pública no: queda como "respondido" sólo con el privado.
                        QuataTia.DTOs.CRM.ComentarioRedDTO? conPrivado = store.Atender(alias, id, "respondido", null, privada, agente?.AgenteNombre);
                        if (conPrivado != null)
                        {
                            bandeja.AvisarComentario(alias, conPrivado);
                        }
                    }

                    string error = r.Error ?? "La red no aceptó la respuesta.";
                    // The prefix tells the user that the private message was delivered, so they do
                    // not send it again.
                    return Results.BadRequest(new { error = privada == null ? error : "El mensaje privado salió, pero la respuesta pública no: " + error });
                }
            }

            // The inbox is only notified when the store returns the updated comment.
            QuataTia.DTOs.CRM.ComentarioRedDTO? atendido = store.Atender(alias, id, "respondido", publica, privada, agente?.AgenteNombre);
            if (atendido != null)
            {
                bandeja.AvisarComentario(alias, atendido);
            }

            return Results.Ok(atendido);
        })
        .RequireAuthorization("RequireInterno")
        .WithName("ResponderComentarioRedes")
        .WithTags("CRM - Redes")
        .WithSummary("Responde un comentario en público, por privado o las dos cosas")
        .Produces<QuataTia.DTOs.CRM.ComentarioRedDTO>()
        .Produces(400)
        .Produces(401)
        .Produces(403)
        .Produces(404);

        app.MapPost("crm/redes/comentarios/{id}/archivar", async (
            string id,
            HttpContext http,
            IConfiguration configuration,
            ICrmComentariosStore store,
            IBandejaWhatsAppService bandeja,
            SabioAPI.Interfaces.CRM.ICRMTicketsService tickets) =>
        {
            string? alias = http.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return Results.Unauthorized();
            }

            if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
            {
                return Results.Json(new { error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." }, statusCode: StatusCodes.Status403Forbidden);
            }

            QuataTia.DTOs.CRM.AgenteValidacionDTO? agente = await tickets.ValidarAgenteActualAsync();
            // Archiving sends nothing to the network and skips Obtener. A null result from Atender
            // is the only sign that the id is not in the store, and it becomes 404.
            QuataTia.DTOs.CRM.ComentarioRedDTO? comentario = store.Atender(alias, id, "archivado", null, null, agente?.AgenteNombre);
            if (comentario == null)
            {
                return Results.NotFound(new { error = "El comentario ya no está en la lista." });
            }

            bandeja.AvisarComentario(alias, comentario);
            return Results.Ok(comentario);
        })
        .RequireAuthorization("RequireInterno")
        .WithName("ArchivarComentarioRedes")
        .WithTags("CRM - Redes")
        .WithSummary("Archiva un comentario sin responderlo")
        .Produces<QuataTia.DTOs.CRM.ComentarioRedDTO>()
        .Produces(401)
        .Produces(403)
        .Produces(404);
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null and trims everything else. The reply
    /// handler uses null to mean "no message of this kind".
    /// </summary>
    private static string? Recortar(string? texto) =>
        string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
}
