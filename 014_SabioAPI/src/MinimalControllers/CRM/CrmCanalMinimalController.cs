/*
 * Registers four routes for a company's CRM channel, with the company found from the caller's
 * alias: read its state, save its settings (supervisors only), read the template that reopens a
 * WhatsApp chat, and list the accounts Zernio sees for the company's key. Saving merges the
 * request with what is already stored or resolved, so blank fields can keep earlier values, then
 * connects the webhook when the channel is turned on. Both the read and the save answer with the
 * same state, built by ArmarAsync from three reads of ICrmCanales plus a live query to Zernio.
 */
using Comunes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.CRM
{
    /// <summary>
    /// El canal del CRM (Zernio): qué cuenta, qué clave y qué plantilla de
    /// bienvenida. Lo que hasta ahora se escribía en el appsettings acá se carga en la
    /// pantalla.
    ///
    /// La acción resuelve la empresa del alias. Configurar es sólo para el supervisor.
    /// </summary>
    public static class CrmCanalMinimalController
    {
        /// <summary>
        /// Adds the four routes to app; each one needs the RequireInterno policy and a non-empty
        /// alias in the user's claims.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapGet("crm/canal", async (HttpContext http,
                ICrmCanales canales,
                IZernioApiClient zernio,
                ISistemaConfigService sistemaConfig,
                CancellationToken ct) =>
            {
                var alias = http.User.GetAlias();
                // A missing or empty alias returns 401 before any service is called.
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                var estado = await ArmarAsync(alias, canales, zernio, sistemaConfig, ct);
                return Results.Ok(estado);
            })
            .RequireAuthorization("RequireInterno")
            .WithName("ObtenerCanalCrm")
            .WithTags("CRM - Canal")
            .WithSummary("Canal del CRM (Zernio) de la empresa")
            .Produces<CrmCanalDTO>(200)
            .Produces(401);

            app.MapPut("crm/canal", async ([FromBody] CrmCanalGuardarDTO pedido,
                HttpContext http,
                ICrmCanales canales,
                IZernioApiClient zernio,
                ISistemaConfigService sistemaConfig,
                CancellationToken ct) =>
            {
                var alias = http.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // Only the alias is checked here, before the body is validated, so a
                // non-supervisor gets 403 whatever they send.
                if (!await sistemaConfig.EsUsuarioSupervisorAsync(alias))
                    return Results.Json(new MensajeRespuestaGenericoDTO<string>("Sólo un supervisor puede configurar el canal del CRM."), statusCode: 403);

                var webhookUrl = Recortar(pedido.WebhookUrl);
                if (webhookUrl != null
                    && (!Uri.TryCreate(webhookUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps))
                    return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("La URL del webhook tiene que ser https."));

                // Lo que se guarda y lo resuelto hoy; la diferencia entre los dos dice
                // qué clave ya había guardada y cuál falta cargar.
                var propio = canales.LeerGuardado(alias);
                // The resolved channel is read only when the company has nothing stored, and then
                // serves as the source of the fallback values.
                var resuelto = propio == null ? canales.ObtenerParaConfigurar(alias) : null;

                // The key is taken from the trimmed request first, then the stored key, then the
                // resolved one; for example, an ApiKey of "  " keeps the key that was already
                // there.
                var apiKey = Recortar(pedido.ApiKey) ?? propio?.ApiKey ?? resuelto?.ApiKey;
                // Turning the channel off works without a key; turning it on needs one from one of
                // the three sources.
                if (pedido.Habilitado && string.IsNullOrWhiteSpace(apiKey))
                    return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("Para prender el canal hace falta la clave de la API de Zernio."));

                try
                {
                    // BaseUrl cannot be set from the request. The WhatsApp account and the two
                    // template fields are replaced by the request, so leaving them blank clears
                    // them. In CuentasRedes, pairs with a blank key or value are dropped, and keys
                    // are trimmed and lowercased, so {" Instagram ":" abc "} is stored as
                    // {"instagram":"abc"}. Two keys that become equal after this, such as "IG" and
                    // "ig ", make ToDictionary throw, and that ends in the catch below.
                    await canales.GuardarAsync(alias, new CanalCrmGuardado
                    {
                        Habilitado = pedido.Habilitado,
                        ApiKey = apiKey,
                        BaseUrl = propio?.BaseUrl ?? resuelto?.BaseUrl,
                        CuentaWhatsApp = Recortar(pedido.CuentaWhatsApp),
                        UsarSandbox = pedido.UsarSandbox,
                        // Se respeta la que ya había guardada.
                        WebhookSecret = propio?.WebhookSecret ?? Recortar(resuelto?.WebhookSecret),
                        WebhookUrl = webhookUrl ?? resuelto?.WebhookUrl,
                        PlantillaInicial = Recortar(pedido.PlantillaInicial),
                        PlantillaIdioma = Recortar(pedido.PlantillaIdioma),
                        CuentasRedes = pedido.CuentasRedes
                            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                            .ToDictionary(kv => kv.Key.Trim().ToLowerInvariant(), kv => kv.Value.Trim(),
                                StringComparer.OrdinalIgnoreCase)
                    }, ct);
                }
                catch (Exception ex)
                {
                    // A failure while building or saving the channel is logged with the alias, and
                    // the caller gets a general 400 with no details.
                    MyLogger.logger.Error(ex, "[CRM-Canal] No se pudo guardar el canal de {Alias}", alias);
                    return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("No se pudo guardar el canal."));
                }

                // Prender el canal conecta también el webhook: sin eso las respuestas
                // de los leads no llegarían. Se repite cada vez.
                string? avisoWebhook = null;
                // The webhook is checked on every save that turns the channel on, never on one
                // that turns it off.
                if (pedido.Habilitado)
                {
                    // A failed webhook does not undo the save; its error is only kept for the
                    // response.
                    var (ok, error) = await zernio.ParaAlias(alias).AsegurarWebhookAsync(ct);
                    if (!ok) avisoWebhook = error;
                }

                // The state is built again after saving, so the response shows what was stored and
                // not the request.
                var estado = await ArmarAsync(alias, canales, zernio, sistemaConfig, ct);
                // The webhook error is shown only if a connection was read; when Conexion is null
                // the message is lost.
                if (avisoWebhook != null && estado.Conexion != null) estado.Conexion.Error = avisoWebhook;
                return Results.Ok(estado);
            })
            .RequireAuthorization("RequireInterno")
            .WithName("GuardarCanalCrm")
            .WithTags("CRM - Canal")
            .WithSummary("Guarda el canal del CRM de la empresa (supervisores)")
            .Produces<CrmCanalDTO>(200)
            .Produces(400)
            .Produces(401)
            .Produces(403);

            // No supervisor check here: any internal user with an alias can read the template.
            app.MapGet("crm/canal/plantilla-reapertura", async (HttpContext http,
                IZernioApiClient zernio,
                CancellationToken ct) =>
            {
                var alias = http.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                // La plantilla que dice qué mandar para reabrir un WhatsApp.
                var plantilla = await zernio.ParaAlias(alias).PlantillaDeReaperturaAsync(ct);
                // With no template for the company the route answers 204, not 404.
                return plantilla == null ? Results.NoContent() : Results.Ok(plantilla);
            })
            .RequireAuthorization("RequireInterno")
            .WithName("PlantillaReaperturaCrm")
            .WithTags("CRM - Canal")
            .WithSummary("Lo que dice la plantilla que reabre un WhatsApp pasadas las 24 h, partida donde va el mensaje")
            .Produces<CrmPlantillaReaperturaDTO>(200)
            .Produces(204)
            .Produces(401);

            app.MapGet("crm/canal/cuentas", async (HttpContext http,
                ICrmCanales canales,
                IZernioApiClient zernio,
                ISistemaConfigService sistemaConfig,
                CancellationToken ct) =>
            {
                var alias = http.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // Listing accounts is for supervisors, the same as saving.
                if (!await sistemaConfig.EsUsuarioSupervisorAsync(alias))
                    return Results.Json(new MensajeRespuestaGenericoDTO<string>("Sólo un supervisor puede configurar el canal del CRM."), statusCode: 403);

                var conexion = canales.ObtenerParaConfigurar(alias);
                // Without configuration parameters for the company there is no key to ask Zernio
                // with.
                if (conexion == null)
                    return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("Primero guardá la clave de la API de Zernio."));

                // The client is built from these parameters through ParaCanal and not from the
                // alias.
                var cuentas = await zernio.ParaCanal(conexion).ListarCuentasAsync(ct);
                // A null platform becomes "", and platforms are lowercased the same way as
                // CuentasRedes keys are on save.
                return Results.Ok(cuentas.Select(c => new CuentaZernioDTO
                {
                    Id = c.Id,
                    Plataforma = (c.Platform ?? string.Empty).ToLowerInvariant(),
                    Usuario = c.Username,
                    Nombre = c.DisplayName
                }).ToList());
            })
            .RequireAuthorization("RequireInterno")
            .WithName("ListarCuentasCanalCrm")
            .WithTags("CRM - Canal")
            .WithSummary("Cuentas conectadas en Zernio con la clave de la empresa")
            .Produces<List<CuentaZernioDTO>>(200)
            .Produces(400)
            .Produces(401)
            .Produces(403);
        }

        /// <summary>
        /// Reads what is stored for the company, the channel the app resolves now, and the
        /// parameters for configuring it. The response is built from the parameters, while the
        /// first two decide Origen and Habilitado. The key itself is never returned.
        /// </summary>
        private static async Task<CrmCanalDTO> ArmarAsync(string alias, ICrmCanales canales,
            IZernioApiClient zernio, ISistemaConfigService sistemaConfig, CancellationToken ct)
        {
            var guardado = canales.LeerGuardado(alias);
            var resuelto = canales.Obtener(alias);
            var parametros = canales.ObtenerParaConfigurar(alias);

            var estado = new CrmCanalDTO
            {
                // De dónde sale hoy el canal que usa la app.
                Origen = guardado != null
                    ? "empresa"
                    : (resuelto?.DesdeAppsettings == true ? "appsettings" : "ninguno"),
                Habilitado = resuelto != null,
                // La clave no se devuelve: sólo se dice si hay algo guardado.
                TieneApiKey = !string.IsNullOrWhiteSpace(parametros?.ApiKey),
                CuentaWhatsApp = parametros?.CuentaWhatsApp,
                UsarSandbox = parametros?.UsarSandbox ?? false,
                WebhookUrl = parametros?.WebhookUrl,
                WebhookUrlPropia = !string.IsNullOrWhiteSpace(guardado?.WebhookUrl),
                PlantillaInicial = parametros?.PlantillaInicial,
                PlantillaIdioma = parametros?.PlantillaIdioma,
                CuentasRedes = parametros?.CuentasRedes.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new Dictionary<string, string>()
            };

            // PuedeEditar uses the same supervisor check as the PUT and the accounts routes.
            estado.PuedeEditar = await sistemaConfig.EsUsuarioSupervisorAsync(alias);

            // Si pasara algo con Zernio, el estado del canal igual se devuelve.
            if (resuelto != null)
            {
                // Zernio is only queried when a channel is resolved; if the query throws, a
                // warning is logged and Conexion stays null.
                try { estado.Conexion = await zernio.ParaAlias(alias).ObtenerConexionAsync(ct); }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "[CRM-Canal] No se pudo leer el estado del canal de {Alias}", alias);
                }
            }

            return estado;
        }

        /// <summary>
        /// Null, empty and whitespace-only text become null; anything else is trimmed, so "  es "
        /// becomes "es".
        /// </summary>
        private static string? Recortar(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
    }
}
