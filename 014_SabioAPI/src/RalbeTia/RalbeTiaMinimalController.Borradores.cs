/*
 * Serves HTTP endpoints for chat-prepared drafts of vouchers, configuration, master data, price
 * lists and users, in up to three shapes per kind: fetch a draft by id, fetch the caller's newest
 * draft, and apply a draft. Fetch-by-id and apply hand a kind string and the id to ConTarjetaAsync
 * and do their work in a callback that gets a DuenoTarjeta, taking alias, user and scoped services
 * from it. Newest-draft and the pre-checks of apply read alias and user from the token claims
 * instead. Apply runs its gates in a fixed order: identity, live runs, unanswered plan decisions,
 * then per-kind permission and the save, whose exceptions become 400 responses.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.RalbeTia;


namespace SabioAPI.RalbeTia;
/// <summary>
/// Controlador minimo para RalbeTia.
/// </summary>

public static partial class RalbeTiaMinimalController
{
    private sealed partial class Endpoints
    {
        /// <summary>
        /// Returns one voucher draft by id; the feature permission is checked only outside demo
        /// mode, so a demo card reaches the service without it, and a null draft gives 404 asking
        /// the user to request it again in the chat.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal Task<IResult> ObtenerComprobanteDraft(string id, [FromServices] ISistemaConfigService sistemaConfig, HttpContext context) =>
            ConTarjetaAsync(context, "comprobantes", id,
            (async (DuenoTarjeta d) =>
                {
                    if (!d.EnDemo && !await PuedeComprobantesIAAsync(sistemaConfig, d.Alias, context)) return Results.Forbid();
                    // The service is resolved from d.Servicios rather than injected, so it comes
                    // from the provider the card callback supplies.
                    var estado = d.Servicios.GetRequiredService<IComprobantesIAService>()
                        .ObtenerDraft(d.Alias, d.Usuario, id);
                    return estado == null
                        ? Results.NotFound(new { mensaje = "El borrador ya no está: volvé a pedirlo en el chat." })
                        : Results.Ok(estado);
                }));

        /// <summary>
        /// Returns the caller's newest voucher draft with no id and no card; there is no demo
        /// exception here, so permission is always checked.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal async Task<IResult> UltimoComprobanteDraft([FromServices] IComprobantesIAService comprobantes,
            [FromServices] ISistemaConfigService sistemaConfig, HttpContext context)
        {
            // An empty alias from the claims is treated like a missing identity and ends in 401.
            string alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
            // The user name comes from the claim typed "User"; a missing claim or a null principal
            // leaves it null, which the next check turns into 401.
            string usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!await PuedeComprobantesIAAsync(sistemaConfig, alias, context)) return Results.Forbid();
            var estado = comprobantes.UltimoDraft(alias, usuario);
            return estado == null
                ? Results.NotFound(new { mensaje = "No hay borrador de comprobantes." })
                : Results.Ok(estado);
        }
        /// <summary>
        /// Saves a voucher draft; the two 409 gates run before the card callback and use the claim
        /// alias and user, while the save itself uses d.Alias and d.Usuario.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal async Task<IResult> AplicarComprobanteDraft(string id, [FromServices] RalbeTiaRunStore runs, [FromServices] PlanIAStore planes,
            [FromServices] ISistemaConfigService sistemaConfig, HttpContext context)
        {
            string alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
            string usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            // Any live run for this alias and user blocks saving: one specialist still running
            // gives Vivos = 1 and a 409 before anything is written.
            if (runs.Vivos(alias, usuario) > 0)
                return Results.Json(new { mensaje = "Selrovik todavía está trabajando. Grabá cuando terminen todos los especialistas." }, statusCode: 409);
            // The plan gate is keyed by this same draft id, so unanswered decisions for the draft
            // also stop the save with 409.
            if (PuertaDeAplicar.TieneDecisionesSinResponder(planes, alias, usuario, id))
                return Results.Json(new { mensaje = "El plan tiene decisiones sin responder. Contestalas en la tarjeta antes de grabar." }, statusCode: 409);
            // The callback checks permission only after both 409 gates have passed, so a caller
            // without permission can still receive a 409.
            return await ConTarjetaAsync(context, "comprobantes", id,
                (async (DuenoTarjeta d) =>
                {
                    if (!d.EnDemo && !await PuedeComprobantesIAAsync(sistemaConfig, d.Alias, context))
                        return Results.Forbid();
                    try
                    {
                        // The request's abort token is passed on; a cancellation surfaces as an
                        // exception and lands in the catch below, returning 400.
                        var resultado = await d.Servicios.GetRequiredService<IComprobantesIAService>()
                            .AplicarDraftAsync(d.Alias, d.Usuario, id, context.RequestAborted);
                        // A result with Ok false is a handled refusal and returns its own Mensaje
                        // as 400, separate from the exception path.
                        return resultado.Ok
                            ? Results.Ok(resultado)
                            : Results.BadRequest(new { mensaje = resultado.Mensaje });
                    }
                    catch (Exception ex)
                    {
                        // The full exception goes to the log with the draft id, while the client
                        // only gets the text ErrorBaseDatos.Describir builds from it.
                        MyLogger.logger.Error(ex, "No se pudo grabar el borrador de comprobantes {Id}", id);
                        return Results.BadRequest(new { mensaje = "No se pudo grabar: " + ErrorBaseDatos.Describir(ex) });
                    }
                }));
        }
        /// <summary>
        /// Same flow as the voucher fetch, for the "configuracion" card kind and the concrete
        /// ConfiguracionIAService.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal Task<IResult> ObtenerConfiguracionDraft(string id, [FromServices] ISistemaConfigService sistemaConfig, HttpContext context) =>
            ConTarjetaAsync(context, "configuracion", id,
            (async (DuenoTarjeta d) =>
                {
                    if (!d.EnDemo && !await PuedeConfiguracionIAAsync(sistemaConfig, d.Alias, context)) return Results.Forbid();
                    var estado = d.Servicios.GetRequiredService<ConfiguracionIAService>()
                        .ObtenerDraft(d.Alias, d.Usuario, id);
                    return estado == null
                        ? Results.NotFound(new { mensaje = "El borrador ya no está: volvé a pedirlo en el chat." })
                        : Results.Ok(estado);
                }));

        /// <summary>
        /// Configuration counterpart of the newest-draft endpoint, giving 401, 403 and 404 in that
        /// order of checks.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal async Task<IResult> UltimoConfiguracionDraft([FromServices] ConfiguracionIAService configuracion,
            [FromServices] ISistemaConfigService sistemaConfig, HttpContext context)
        {
            string alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
            string usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!await PuedeConfiguracionIAAsync(sistemaConfig, alias, context)) return Results.Forbid();
            var estado = configuracion.UltimoDraft(alias, usuario);
            return estado == null
                ? Results.NotFound(new { mensaje = "No hay borrador de configuración." })
                : Results.Ok(estado);
        }
        /// <summary>
        /// Saves a configuration draft with the same gate order as the voucher save: claims, live
        /// runs, plan decisions, card, permission.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal async Task<IResult> AplicarConfiguracionDraft(string id, [FromServices] RalbeTiaRunStore runs, [FromServices] PlanIAStore planes,
            [FromServices] ISistemaConfigService sistemaConfig, HttpContext context)
        {
            string alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
            string usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (runs.Vivos(alias, usuario) > 0)
                return Results.Json(new { mensaje = "Selrovik todavía está trabajando. Grabá cuando terminen todos los especialistas." }, statusCode: 409);
            if (PuertaDeAplicar.TieneDecisionesSinResponder(planes, alias, usuario, id))
                return Results.Json(new {
                    mensaje = "El plan tiene decisiones sin responder. Contestalas en la tarjeta antes de grabar." }, statusCode: 409);
            return await ConTarjetaAsync(context, "configuracion", id,
                (async (DuenoTarjeta d) =>
                {
                    if (!d.EnDemo && !await PuedeConfiguracionIAAsync(sistemaConfig, d.Alias, context))
                        return Results.Forbid();
                    try
                    {
                        // Keep this scope open around the save, so changes made inside it are
                        // tagged with the SELROVIK origin and the draft id. The voucher save does not
                        // open one.
                        using var origen = new OrigenDeLaAccion("SELROVIK", null, null, null, id).Abrir();
                        var resultado = await d.Servicios.GetRequiredService<ConfiguracionIAService>()
                            .AplicarDraftAsync(d.Alias, d.Usuario, id, context.RequestAborted);
                        return resultado.Ok
                            ? Results.Ok(resultado)
                            : Results.BadRequest(new { mensaje = resultado.Mensaje });
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "No se pudo grabar el borrador de configuración {Id}", id);
                        return Results.BadRequest(new { mensaje = "No se pudo grabar: " + ErrorBaseDatos.Describir(ex) });
                    }
                }));
        }
        /// <summary>
        /// Fetches a master-data draft; this kind's permission check takes only the config service
        /// and alias, not the HTTP context.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal Task<IResult> ObtenerMaestroDraft(string id, [FromServices] ISistemaConfigService sistemaConfig, HttpContext context) =>
            ConTarjetaAsync(context, "maestros", id,
            (async (DuenoTarjeta d) =>
                {
                    if (!d.EnDemo && !await PuedeMaestrosIAAsync(sistemaConfig, d.Alias)) return Results.Forbid();
                    var estado = d.Servicios.GetRequiredService<IMaestrosIAService>()
                        .ObtenerDraft(d.Alias, d.Usuario, id);
                    return estado == null
                        ? Results.NotFound(new { mensaje = "El borrador ya no está: volvé a pedirlo en el chat." })
                        : Results.Ok(estado);
                }));

        /// <summary>
        /// Newest master-data draft for the claim alias and user; the 404 message names accounts
        /// and salespeople as the draft's content.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal async Task<IResult> UltimoMaestroDraft([FromServices] IMaestrosIAService maestros,
            [FromServices] ISistemaConfigService sistemaConfig, HttpContext context)
        {
            string alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
            string usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (!await PuedeMaestrosIAAsync(sistemaConfig, alias)) return Results.Forbid();
            var estado = maestros.UltimoDraft(alias, usuario);
            return estado == null
                ? Results.NotFound(new { mensaje = "No hay borrador de cuentas ni vendedores." })
                : Results.Ok(estado);
        }
        /// <summary>
        /// Saves a master-data draft behind the same 409 gates as the other saves.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal async Task<IResult> AplicarMaestroDraft(string id, [FromServices] RalbeTiaRunStore runs, [FromServices] PlanIAStore planes,
            [FromServices] ISistemaConfigService sistemaConfig, HttpContext context)
        {
            string alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
            string usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario)) return Results.Unauthorized();
            if (runs.Vivos(alias, usuario) > 0)
                return Results.Json(new { mensaje = "Selrovik todavía está trabajando. Grabá cuando terminen todos los especialistas." }, statusCode: 409);
            if (PuertaDeAplicar.TieneDecisionesSinResponder(planes, alias, usuario, id))
                return Results.Json(new { mensaje = "El plan tiene decisiones sin responder. Contestalas en la tarjeta antes de grabar." }, statusCode: 409);
            return await ConTarjetaAsync(context, "maestros", id,
                (async (DuenoTarjeta d) =>
                {
                    if (!d.EnDemo && !await PuedeMaestrosIAAsync(sistemaConfig, d.Alias)) return Results.Forbid();
                    try
                    {
                        // Opens the same SELROVIK origin scope as the configuration save, tagged
                        // with this draft id, and holds it until the callback returns.
                        using var origen = new OrigenDeLaAccion("SELROVIK", null, null, null, id).Abrir();
                        var resultado = await d.Servicios.GetRequiredService<IMaestrosIAService>()
                            .AplicarDraftAsync(d.Alias, d.Usuario, id, context.RequestAborted);
                        // This service's result reports success through Success rather than Ok.
                        return resultado.Success
                            ? Results.Ok(resultado)
                            : Results.BadRequest(new { mensaje = resultado.Mensaje });
                    }
                    catch (Exception ex)
                    {
                        MyLogger.logger.Error(ex, "No se pudo grabar el borrador de maestros {Id}", id);
                        return Results.BadRequest(new { mensaje = "No se pudo grabar: " + ErrorBaseDatos.Describir(ex) });
                    }
                }));
        }
        /// <summary>
        /// Fetches a price-list draft through ImportacionesListaService.Obtener, guarded by the
        /// imports permission outside demo mode.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal Task<IResult> ObtenerListaPreciosDraft(string id, [FromServices] ISistemaConfigService sistemaConfig, HttpContext context) =>
            ConTarjetaAsync(context, "lista_precios", id,
            (async (DuenoTarjeta d) =>
                {
                    if (!d.EnDemo && !await PuedeImportacionesIAAsync(sistemaConfig, d.Alias)) return Results.Forbid();
                    var estado = d.Servicios.GetRequiredService<ImportacionesListaService>().Obtener(d.Alias, d.Usuario, id);
                    return estado == null
                        ? Results.NotFound(new { mensaje = "El borrador ya no está: volvé a pedirlo en el chat." })
                        : Results.Ok(estado);
                }));

        /// <summary>
        /// Applies a price-list draft; unlike the other saves it has no live-run or plan gates, and
        /// it needs two permissions plus a numeric user id before writing.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal Task<IResult> AplicarListaPreciosDraft(string id, ListaPreciosAceptarDTO body, [FromServices] ISistemaConfigService sistemaConfig, HttpContext context) =>
            ConTarjetaAsync(context, "lista_precios", id,
            (async (DuenoTarjeta d) =>
                {
                    string alias = d.Alias;
                    string usuario = d.Usuario;
                    HttpContext pedido = d.Contexto;
                    // This config service comes from the card's provider and feeds the second
                    // permission check, while the first check uses the injected sistemaConfig.
                    var config = d.Servicios.GetRequiredService<ISistemaConfigService>();
                    // Denial here returns an explicit 403 whose message names the use case,
                    // instead of an empty Forbid.
                    if (!d.EnDemo && !await PuedeImportacionesIAAsync(sistemaConfig, alias))
                        return Results.Json(
                            new { mensaje = "No tenés permiso para curar listas con IA (caso de uso IAIMPORTAR). No se escribió nada." }, statusCode: 403);
                    // The second permission is checked even in demo mode; a non-null result is
                    // already a finished response and is returned as is.
                    var deniedImpo = await ImportacionesPermisos.ExigirAsync(pedido, config, "ACTUARAPID", "cambiar precios");
                    if (deniedImpo != null) return deniedImpo;
                    // The numeric id comes from the "UserId" claim, separate from the "User" name
                    // claim read elsewhere.
                    string uid = pedido.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                    // Only a positive short passes: "12" gives 12, while a missing claim, "0",
                    // "-3" or "40000" (beyond short range) all give 400 with nothing written.
                    if (!short.TryParse(uid, out short idUsuario) || idUsuario <= 0)
                        return Results.BadRequest(new { mensaje = "No se identificó el usuario. No se escribió nada." });
                    try
                    {
                        // Acepta is sent as true only when the body and its flag are both present
                        // and true; a null body sends false.
                        var r = await d.Servicios.GetRequiredService<ImportacionesListaService>()
                            .AplicarAsync(alias, usuario, id, idUsuario, body?.Acepta == true, context.RequestAborted);
                        return r.Ok ? Results.Ok(r) : Results.BadRequest(new { mensaje = r.Mensaje });
                    }
                    catch (Exception ex)
                    {
                        // Logged and answered like the other saves, with the message saying apply
                        // instead of save.
                        MyLogger.logger.Error(ex, "No se pudo aplicar la lista {Id}", id);
                        return Results.BadRequest(new { mensaje = "No se pudo aplicar: " + ErrorBaseDatos.Describir(ex) });
                    }
                }));

        /// <summary>
        /// Fetches a user-management draft by id, with the users permission checked outside demo
        /// mode and a 404 when the draft is gone.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        internal Task<IResult> ObtenerUsuarioDraft(string id, [FromServices] ISistemaConfigService sistemaConfig, HttpContext context) =>
            ConTarjetaAsync(context, "usuarios", id,
            (async (DuenoTarjeta d) =>
                {
                    if (!d.EnDemo && !await PuedeUsuariosIAAsync(sistemaConfig, d.Alias, context)) return Results.Forbid();
                    var estado = d.Servicios.GetRequiredService<IUsuariosIAService>()
                        .ObtenerDraft(d.Alias, d.Usuario, id);
                    return estado == null
                        ? Results.NotFound(new { mensaje = "El borrador ya no está: volvé a pedirlo en el chat." })
                        : Results.Ok(estado);
                }));
    }
}
