/*
 * Minimal API handlers for the agent's chat side: editing and applying user-proposal drafts, each
 * person's conversation history and read marks, plan lookup, client limits, chunked attachment
 * uploads and the agent profile. Almost every handler first works out who is calling from the
 * token and answers 401 when it can't, then passes alias and user to an injected store or service
 * and turns its result into a status. A null result usually becomes 404, a bool decides whether a
 * live notice is sent, and an error string becomes 400. Attachments need the order Abrir, then one
 * or more AgregarAsync chunks, then Completar, all under the same alias, user and id. Applying a
 * draft checks for live runs and unanswered plan decisions before the card is even loaded.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using System.Security.Claims;
using QuataTia.DTOs.RalbeTia;
using Serilog;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Specialists;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;

namespace SabioAPI.RalbeTia;

public static partial class RalbeTiaMinimalController
{
    /// <summary>
    /// Restricted to the Interno role over Bearer. Re-edits a stored draft of user proposals and
    /// returns the updated proposal. A null from RetocarDraft means the draft no longer exists, and
    /// the caller gets a 404 that asks them to request it again in the chat.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    internal static async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RetocarBorradorUsuariosAsync(string id, [FromBody] QuataTia.DTOs.RalbeTia.UsuarioPreviaPropuestaDTO editado, [FromServices] SabioAPI.Services.ISistemaConfigService sistemaConfig, Microsoft.AspNetCore.Http.HttpContext context)
    {
        return await RalbeTiaMinimalController.ConTarjetaAsync(context, "usuarios", id, async d =>
        {
            // In demo mode the permission lookup is skipped entirely. Otherwise a false from
            // PuedeUsuariosIAAsync for the card's alias ends the request with 403.
            if (!d.EnDemo && !await RalbeTiaMinimalController.PuedeUsuariosIAAsync(sistemaConfig, d.Alias, context))
            {
                return Results.Forbid();
            }

            // The service is taken from the provider carried by d, not from the handler's
            // parameters, so it comes from whatever ConTarjetaAsync hands to the callback.
            var propuesta = d.Servicios.GetRequiredService<SabioAPI.Interfaces.IUsuariosIAService>().RetocarDraft(d.Alias, d.Usuario, id, editado);
            if (propuesta == null)
            {
                return Results.NotFound(new { error = "El borrador ya no está: volvé a pedirlo en el chat." });
            }

            return Results.Ok(propuesta);
        });
    }

    /// <summary>
    /// The gates run in a fixed order: identity claims (401), live runs (409), pending plan
    /// decisions (409), then the card and the permission check (403), and only then the write. The
    /// two 409 checks use the token's alias and user, not the card's, and they happen before
    /// ConTarjetaAsync is called.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    internal static async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> AplicarBorradorUsuariosAsync(string id, [FromBody] QuataTia.DTOs.RalbeTia.UsuarioPreviaPropuestaDTO editado, [FromServices] RalbeTiaRunStore runs, [FromServices] PlanIAStore planes, [FromServices] SabioAPI.Services.ISistemaConfigService sistemaConfig, Microsoft.AspNetCore.Http.HttpContext context)
    {
        // Lo vivo le gana a todo lo persistido: ningún rol alcanza para aplicar
        // mientras Selrovik trabaja.
        var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
        // The user name comes from a claim of type "User". If either it or the alias is missing,
        // the request ends with 401 before any store is consulted.
        var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
        if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
        {
            return Results.Unauthorized();
        }

        // Vivos returns a count, and any value above zero blocks the write. For example, one
        // specialist still running gives 1, and the response is 409.
        if (runs.Vivos(alias, usuario) > 0)
        {
            return Results.Json(new { error = "Selrovik todavía está trabajando. Grabá cuando terminen todos los especialistas." }, statusCode: 409);
        }

        // Con una decisión del plan aún sin responder, aplicar es saltearse el plan
        // que le quedó al usuario delante.
        if (PuertaDeAplicar.TieneDecisionesSinResponder(planes, alias, usuario, id))
        {
            return Results.Json(new { error = "El plan tiene decisiones sin responder. Contestalas en la tarjeta antes de grabar." }, statusCode: 409);
        }

        return await RalbeTiaMinimalController.ConTarjetaAsync(context, "usuarios", id, async d =>
        {
            if (!d.EnDemo && !await RalbeTiaMinimalController.PuedeUsuariosIAAsync(sistemaConfig, d.Alias, context))
            {
                return Results.Forbid();
            }

            // La confirmación es la tarjeta completa, no un «sí» suelto: se aplica con
            // todo lo que la persona retocó.
            try
            {
                // context.RequestAborted is passed through so the apply can observe the client
                // going away. The whole result object is returned on success, and only its Mensaje
                // is returned when Success is false.
                var pasada = await d.Servicios.GetRequiredService<SabioAPI.Interfaces.IUsuariosIAService>().AplicarDraftAsync(d.Alias, d.Usuario, id, editado, false, context.RequestAborted);
                return pasada.Success ? Results.Ok(pasada) : Results.BadRequest(new { error = pasada.Mensaje });
            }
            catch (System.Exception ex)
            {
                // Any exception thrown while applying is logged with the draft id and answered as
                // 400. The text sent back is whatever ErrorBaseDatos.Describir makes of the
                // exception, not the raw exception message.
                Comunes.MyLogger.logger.Error(ex, "No se pudo grabar el borrador de usuarios {Id}", id);
                return Results.BadRequest(new { error = "No se pudo grabar: " + SabioAPI.Services.ErrorBaseDatos.Describir(ex) });
            }
        });
    }

    // ── Historial de conversaciones ─────────────────────────────────────────────
    // Por empresa y persona: el alias y el usuario van del token, no de la ruta.
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult ListarChats([FromServices] RalbeTiaChatHistorialStore chats, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        // The history is keyed by alias, user type and user, all taken from the resolved
        // principal, so a caller can only list their own conversations.
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        return Results.Ok(chats.Listar(principal.Alias, principal.TipoUsuario, principal.Usuario));
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult ObtenerChat(string id, [FromServices] RalbeTiaChatHistorialStore chats, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        // A null from Obtener becomes a bare 404 with no body.
        var documento = chats.Obtener(principal.Alias, principal.TipoUsuario, principal.Usuario, id);
        return documento != null ? Results.Ok(documento) : Results.NotFound();
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult GuardarChat(string id, [FromBody] QuataTia.DTOs.RalbeTia.AgentChatDocumentoDTO? doc, [FromServices] RalbeTiaChatHistorialStore chats, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        // The body must be present and its Resumen.Id must match the route id exactly, using an
        // ordinal and therefore case-sensitive comparison. For example, route "abc" with body id
        // "ABC" is rejected with 400.
        if (doc is null || !string.Equals(doc.Resumen.Id, id, System.StringComparison.Ordinal))
        {
            return Results.BadRequest(new { error = "El id del cuerpo no coincide con la ruta." });
        }

        // Guardar's outcome is not inspected, so a request that passes the check always answers
        // 204.
        chats.Guardar(principal.Alias, principal.TipoUsuario, principal.Usuario, doc);
        return Results.NoContent();
    }

    // Devuelve cuáles conversaciones tienen respuesta sin leer.
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult NovedadesChats([FromServices] RalbeTiaChatHistorialStore chats, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        // The store's answer is returned as-is. Which conversations have unread replies is decided
        // entirely by Novedades.
        return Results.Ok(chats.Novedades(principal.Alias, principal.TipoUsuario, principal.Usuario));
    }

    // Marca todas las conversaciones como leídas.
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult MarcarTodasLeidas([FromServices] RalbeTiaChatHistorialStore chats, [FromServices] SelrovikEnVivo enVivo, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        // Solo se avisa si había algo sin leer: sin novedades, las ventanas ya
        // muestran la realidad y el canal no tiene por qué interrumpirlas.
        if (chats.MarcarTodasLeidas(principal.Alias, principal.TipoUsuario, principal.Usuario) > 0)
        {
            // The notice goes to alias and user only, not to the user type. It carries no ChatId,
            // unlike the single-chat variant, so listeners get a general novedades event.
            enVivo.Avisar(principal.Alias, principal.Usuario, new SelrovikEnVivoDTO { Tipo = "novedades" });
        }

        return Results.NoContent();
    }

    // Marca una conversación como leída.
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult MarcarChatLeido(string id, [FromServices] RalbeTiaChatHistorialStore chats, [FromServices] SelrovikEnVivo enVivo, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        if (chats.MarcarLeida(principal.Alias, principal.TipoUsuario, principal.Usuario, id))
        {
            // El aviso se emite solo si había algo sin leer, y solo al alias y al
            // usuario de quien pidió.
            enVivo.Avisar(principal.Alias, principal.Usuario, new SelrovikEnVivoDTO { Tipo = "novedades", ChatId = id });
        }
        // The answer is 204 whether or not MarcarLeida found anything to change, so the client
        // cannot tell the two cases apart from the status.
        return Results.NoContent();
    }

    // Borra una conversación.
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult BorrarChat(string id, [FromServices] RalbeTiaChatHistorialStore chats, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        // Borrar's outcome is ignored, so deleting an id that doesn't exist still answers 204.
        chats.Borrar(principal.Alias, principal.TipoUsuario, principal.Usuario, id);
        return Results.NoContent();
    }

    // ── Plan del Agente IA ──────────────────────────────────────────────────────
    // Sin `sesion`, el último plan registrado de la persona; con `sesion`, el de
    // esa conversación, si quedó registrado.
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult ObtenerPlan([FromQuery] string? sesion, [FromServices] PlanIAStore planes, [FromServices] PlanIAComposer composer, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        // A sesion that is only whitespace counts as absent and falls back to the latest record.
        // The null-forgiving operator is sound here because the IsNullOrWhiteSpace branch has
        // already excluded null.
        var registro = string.IsNullOrWhiteSpace(sesion)
            ? planes.UltimoRegistro(principal.Alias, principal.Usuario)
            : planes.PorSesion(principal.Alias, principal.Usuario, sesion!);
        // Both a missing record and a record without a Plan give 404. Otherwise the composer
        // builds the response from the whole record, not just from its Plan.
        return registro?.Plan != null
            ? Results.Ok(composer.Componer(registro))
            : Results.NotFound();
    }

    // El plan archivado de UNA conversación, por su id.
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult ObtenerPlanPorId(string id, [FromServices] PlanIAStore planes, [FromServices] PlanIAComposer composer, [FromServices] IConfiguracionEmpresasService empresas, Microsoft.AspNetCore.Http.HttpContext context)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal == null)
        {
            return Results.Unauthorized();
        }

        // The lookup by id is still scoped to the caller's alias and user, so the id alone does
        // not select a plan.
        var registro = planes.PorId(principal.Alias, principal.Usuario, id);
        return registro?.Plan != null
            ? Results.Ok(composer.Componer(registro))
            : Results.NotFound();
    }

    /// <summary>
    /// ObtenerConfig does not resolve a principal; only the Authorize attribute guards it.
    /// ModoEquipoSabio is true only when three things hold together: the option is enabled, the
    /// scope sees the whole company, and cross-company consultation is allowed for the alias. An
    /// empty string is used for the alias when the claim is missing. Because &amp;&amp;
    /// short-circuits, the later checks are not evaluated once one of them is false. The three
    /// attachment limits are copied straight from the Multimodal options.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult ObtenerConfig([FromServices] IOptions<global::RalbeTia.Sdk.Configuration.RalbeTiaOptions> options, Microsoft.AspNetCore.Http.HttpContext context)
    {
        return Results.Ok(new QuataTia.DTOs.RalbeTia.AgentConfigDTO
        {
            ModoEquipoSabio = options.Value.ModoEquipoSabio && RalbeTiaMinimalController.ResolverAlcance(context).VeTodaLaEmpresa && EmpresasConsultaCruzada.Permite(context.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(), SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context) ?? string.Empty),
            MaxAdjuntos = options.Value.Multimodal.MaxAdjuntos,
            MaxBytesPorAdjunto = options.Value.Multimodal.MaxBytesPorAdjunto,
            MaxBytesPorAdjuntoSubido = options.Value.Multimodal.MaxBytesPorAdjuntoSubido
        });
    }

    // ── Adjuntos por trozos ─────────────────────────────────────────────────
    // Se abre una subida con nombre, tipo y tamaño (contra el tope por adjunto),
    // se le agregan trozos desde un desplazamiento y al final se completa.
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult AbrirAdjunto([FromQuery] string? nombre, [FromQuery] string? tipo, [FromQuery] long tamano, Microsoft.AspNetCore.Http.HttpContext context, [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas, [FromServices] AdjuntosSubidosStore subidos, [FromServices] IOptions<RalbeTiaOptions> options)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        // A missing name defaults to "adjunto" and a missing type to an empty string. The
        // per-upload cap is floored at 1 by Math.Max, so a configured 0 or a negative value
        // becomes 1 byte. A null id means the store refused the upload, and its out message
        // becomes the 400 body.
        var id = subidos.Abrir(principal.Alias, principal.Usuario, nombre ?? "adjunto", tipo ?? "", tamano, System.Math.Max(1, options.Value.Multimodal.MaxBytesPorAdjuntoSubido), out var mensaje);
        return id is null ? Results.BadRequest(new { error = mensaje }) : Results.Ok(new { id });
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> AgregarTrozoAdjuntoAsync(string id, [FromQuery] long desde, Microsoft.AspNetCore.Http.HttpContext context, [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas, [FromServices] AdjuntosSubidosStore subidos)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        // The raw request body is streamed into the upload at the byte offset desde, under the
        // caller's alias and user. A null result, meaning an unknown or already completed upload,
        // becomes 404. Otherwise the store's recibido value is echoed back unchanged.
        var recibido = await subidos.AgregarAsync(principal.Alias, principal.Usuario, id, desde, context.Request.Body, context.RequestAborted);
        return recibido is null
            ? Results.NotFound(new { error = "No existe esa subida o ya está completa." })
            : Results.Ok(new { recibido });
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static Microsoft.AspNetCore.Http.IResult CompletarAdjunto(string id, Microsoft.AspNetCore.Http.HttpContext context, [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas, [FromServices] AdjuntosSubidosStore subidos)
    {
        var principal = RalbeTiaMinimalController.ResolverPrincipal(context, null, empresas);
        if (principal is null)
        {
            return Results.Unauthorized();
        }

        // Completar reports failure through a non-null error string, and null means success. On
        // success the same id is returned so the client can refer to the finished attachment.
        var error = subidos.Completar(principal.Alias, principal.Usuario, id);
        return error is not null
            ? Results.BadRequest(new { error })
            : Results.Ok(new { id });
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
    internal static async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ObtenerPerfilAsync([FromServices] IAgentOptionsResolver options, [FromServices] IConfiguracionEmpresasService empresas, [FromServices] IAgentCapabilityPolicy politica, [FromServices] AgentToolRegistry tools, [FromServices] SpecialistRegistry especialistas, [FromServices] IUseCaseCatalog casos, [FromServices] PaseDeLaCentral paseDeLaCentral, [FromServices] SabioAPI.SabioIA.Services.Empresas.IaEmpresaConfig claves, Microsoft.AspNetCore.Http.HttpContext context, System.Threading.CancellationToken ct)
    {
        // Team mode needs both a pass on the request and a successful validation of it. Because &&
        // short-circuits, ValidarDelPedidoAsync is never called when no pass is present.
        var modoEquipo = PaseDeLaCentral.TraePase(context) && await paseDeLaCentral.ValidarDelPedidoAsync(context);
        var perfil = await RalbeTiaMinimalController.ResolverPerfilAsync(context, options.Current, empresas, politica, tools, especialistas, casos, modoEquipo, ct);
        // Audio is true only when the key returned for the token's alias is a non-empty string. It
        // is set after the profile is built, so it overrides whatever ResolverPerfilAsync put
        // there.
        perfil.Audio = claves.ElevenLabsApiKey(SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context)).Length > 0;
        return Results.Ok(perfil);
    }
}

/// <summary>
/// Holds a person's answer to a choice. Both properties are nullable, and the class itself enforces
/// nothing about which one is set.
/// </summary>
public sealed class EleccionRespuesta
{
    public List<string>? Opciones { get; set; }

    /// <summary>La respuesta de la persona, en sus palabras.</summary>
    public string? Texto { get; set; }
}
