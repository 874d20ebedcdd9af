/*
 * Registers the CRM payment endpoints on the web app. They cover the company's Mercado Pago
 * account, billing rules, invoicing a sale, listing payments, reviewing bank transfers, account
 * balances, payment links, and the Mercado Pago notice webhook. Every endpoint except the webhook
 * requires the RequireInterno policy and passes its work to
 * CrmComercialMinimalController.EjecutarAsync, together with a short Spanish description and a
 * lambda that receives an alias and calls the matching ICrmCobrosService method. The webhook is
 * anonymous: it takes the order id and type from the query or the JSON body, looks up the alias's
 * connection and checks the signature with the key that connection selects. It then credits the
 * order in a background task with its own service scope, so the answer goes back right away.
 */
namespace SabioAPI.MinimalControllers.CRM;

using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Los cobros del CRM: la cuenta de Mercado Pago, facturar la venta cobrada y leer los cobros.
/// </summary>
public static class CrmCobrosMinimalController
{
    /// <summary>
    /// Minimal APIs bind each lambda's parameters from route values, query values, a [FromBody]
    /// JSON body, services from DI, and the request's CancellationToken. That same ct is forwarded
    /// to the service call.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // This GET and the PUT and DELETE below share one path and differ only by HTTP method. The
        // Produces calls only describe responses for OpenAPI and enforce nothing themselves.
        app.MapGet("crm/cobros/mercadopago", (HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "leer la cuenta de Mercado Pago",
                    alias => cobros.EstadoAsync(alias, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosMercadoPago")
            .WithTags("CRM - Cobros")
            .WithSummary("Cómo está la cuenta de Mercado Pago de la empresa")
            .Produces<CrmMercadoPagoEstadoDTO>()
            .Produces(401);

        // Conectar y desconectar la cuenta es cosa de supervisores.
        app.MapPut("crm/cobros/mercadopago", ([FromBody] CrmMercadoPagoConectarDTO pedido, HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "conectar Mercado Pago",
                    alias => cobros.ConectarAsync(alias, pedido, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosMercadoPagoConectar")
            .WithTags("CRM - Cobros")
            .WithSummary("Conecta la cuenta de Mercado Pago de la empresa (supervisores)")
            .Produces<CrmMercadoPagoEstadoDTO>()
            .Produces(400)
            .Produces(401)
            .Produces(403);

        app.MapDelete("crm/cobros/mercadopago", (HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "desconectar Mercado Pago",
                    alias => cobros.DesconectarAsync(alias, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosMercadoPagoDesconectar")
            .WithTags("CRM - Cobros")
            .WithSummary("Desconecta la cuenta de Mercado Pago (supervisores)")
            .Produces<CrmMercadoPagoEstadoDTO>()
            .Produces(401)
            .Produces(403);

        // Cómo factura el CRM: las reglas con los comprobantes, bancos y cajas de la empresa.
        app.MapGet("crm/cobros/ajustes", (HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "leer cómo factura el CRM",
                    alias => cobros.AjustesAsync(alias, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosAjustes")
            .WithTags("CRM - Cobros")
            .WithSummary("Las reglas de facturación del CRM con los comprobantes, bancos y cajas de la empresa")
            .Produces<CrmCobrosAjustesDTO>()
            .Produces(401);

        // Reading and writing use different paths. The PUT takes CrmCobrosReglasDTO but answers
        // with the same CrmCobrosAjustesDTO shape that the GET on crm/cobros/ajustes returns.
        app.MapPut("crm/cobros/reglas", ([FromBody] CrmCobrosReglasDTO reglas, HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "guardar cómo factura el CRM",
                    alias => cobros.GuardarReglasAsync(alias, reglas, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosReglas")
            .WithTags("CRM - Cobros")
            .WithSummary("Graba las reglas de facturación del CRM (supervisores)")
            .Produces<CrmCobrosAjustesDTO>()
            .Produces(401)
            .Produces(403);

        // La venta cobrada se factura y se cierra.
        app.MapPost("crm/ventas/{numero:int}/facturar", (int numero, [FromBody] CrmFacturarPedidoDTO pedido, HttpContext http,
                ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "facturar la venta",
                    alias => cobros.FacturarAsync(alias, numero, pedido, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmVentasFacturar")
            .WithTags("CRM - Cobros")
            .WithSummary("Factura una venta cobrada (factura, recibo si hace falta y PDF por la charla) y la cierra")
            .Produces<CrmFacturaResultadoDTO>()
            .Produces(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        // Both dates are optional query values. A missing hasta becomes DateTime.Today, the
        // server's local date at midnight, and a missing desde becomes 30 days before that. With
        // neither given on day D, the range is D-30 to D. If only desde is given, it is kept and
        // hasta is today. The pair is passed on as given, without reordering.
        app.MapGet("crm/cobros", (DateTime? desde, DateTime? hasta, HttpContext http, ICrmCobrosService cobros,
                CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "leer los cobros",
                    alias => cobros.ListarAsync(alias, desde ?? DateTime.Today.AddDays(-30), hasta ?? DateTime.Today, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosListar")
            .WithTags("CRM - Cobros")
            .WithSummary("Los links de pago del CRM del período (por defecto, los últimos 30 días) y cómo terminó cada uno")
            .Produces<CrmCobrosListaDTO>()
            .Produces(401);

        // La comprueba quien la vio en el banco, con el permiso de cobrar.
        app.MapPost("crm/cobros/transferencias/{id}/confirmar", (string id, [FromBody] CrmTransferenciaRevisionDTO revision,
                HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "confirmar la transferencia",
                    alias => cobros.ConfirmarTransferenciaAsync(alias, id, revision, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosTransferenciaConfirmar")
            .WithTags("CRM - Cobros")
            .WithSummary("Confirma una transferencia que leyó Selrovik (quien la vio en el banco, con permiso de cobrar): recibo y factura")
            .Produces<CrmCobroDTO>()
            .Produces(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        // Confirm and reject take the same CrmTransferenciaRevisionDTO body. The string id from
        // the path has no route constraint, so any segment reaches the service.
        app.MapPost("crm/cobros/transferencias/{id}/rechazar", (string id, [FromBody] CrmTransferenciaRevisionDTO revision,
                HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "rechazar la transferencia",
                    alias => cobros.RechazarTransferenciaAsync(alias, id, revision, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosTransferenciaRechazar")
            .WithTags("CRM - Cobros")
            .WithSummary("Rechaza una transferencia leída y, si se pide, le pide otro comprobante al contacto")
            .Produces<CrmCobroDTO>()
            .Produces(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        // El saldo de la cuenta corriente y el link de pago de lo vencido.
        app.MapGet("crm/cobros/saldo/{cuenta:int}", (int cuenta, HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "leer el saldo de la cuenta",
                    alias => cobros.SaldoAsync(alias, cuenta, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosSaldo")
            .WithTags("CRM - Cobros")
            .WithSummary("El saldo de la cuenta corriente de una empresa, con lo vencido")
            .Produces<CrmSaldoCuentaDTO>()
            .Produces(401);

        // With {cuenta:int}, a non-integer account segment does not match the route and never
        // reaches the service. {numero:int} does the same on the sale routes.
        app.MapPost("crm/cobros/saldo/{cuenta:int}/link", (int cuenta, [FromBody] CrmLinkSaldoPedidoDTO pedido,
                HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "armar el link del saldo",
                    alias => cobros.LinkDeSaldoAsync(alias, cuenta, pedido, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmCobrosSaldoLink")
            .WithTags("CRM - Cobros")
            .WithSummary("Arma el link de pago de Mercado Pago del saldo vencido de una empresa y se lo manda al contacto")
            .Produces<CrmLinkPagoResultadoDTO>()
            .Produces(400)
            .Produces(401)
            .Produces(403);

        // El link de pago de una venta.
        app.MapPost("crm/ventas/{numero:int}/link-pago", (int numero, [FromBody] CrmLinkPagoPedidoDTO pedido,
                HttpContext http, ICrmCobrosService cobros, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "armar el link de pago",
                    alias => cobros.LinkDePagoAsync(alias, numero, pedido, ct)))
            .RequireAuthorization("RequireInterno")
            .WithName("CrmVentasLinkPago")
            .WithTags("CRM - Cobros")
            .WithSummary("Arma el link de pago de Mercado Pago de una venta y se lo manda al contacto")
            .Produces<CrmLinkPagoResultadoDTO>()
            .Produces(400)
            .Produces(401)
            .Produces(403)
            .Produces(404);

        // La única puerta por donde entra Mercado Pago. La firma se comprueba antes de hacer nada con el aviso.
        app.MapPost("webhooks/mercadopago/{alias}", async (string alias, HttpContext http,
                MercadoPagoConexiones conexiones, MercadoPagoApp mercadoPago, IServiceScopeFactory scopes) =>
            {
                // The order id and type may arrive as query values. A missing key gives null,
                // which sends control to the body parsing below.
                string id = http.Request.Query["data.id"];
                string tipo = http.Request.Query["type"];
                // The body is read only when the query had no usable id. If the query carried an
                // id, the type must also come from the query.
                if (string.IsNullOrWhiteSpace(id))
                {
                    try
                    {
                        // An empty or malformed body throws JsonException and ends in 400.
                        // Properties found in the body overwrite the query values, and absent ones
                        // leave those values as they were.
                        using var cuerpo = await JsonDocument.ParseAsync(http.Request.Body);
                        // ToString on the JsonElement gives the plain text for both a string id
                        // and a numeric one. For example, 123 and "123" both give 123.
                        if (cuerpo.RootElement.TryGetProperty("data", out var data)
                            && data.TryGetProperty("id", out var idElement))
                            id = idElement.ToString();
                        // The type is taken from the body only when the property exists. Otherwise
                        // tipo keeps whatever the query had, possibly null, which fails the check
                        // below.
                        if (cuerpo.RootElement.TryGetProperty("type", out var tipoElement))
                            tipo = tipoElement.GetString();
                    }
                    catch (JsonException)
                    {
                        return Results.BadRequest();
                    }
                }

                // Only notices that have an id and a type of "order", in any letter case,
                // continue. For example, type "payment" is answered 200 and nothing more is done
                // with it.
                if (string.IsNullOrWhiteSpace(id) || !string.Equals(tipo, "order", StringComparison.OrdinalIgnoreCase))
                    return Results.Ok(); // un aviso que no es el nuestro: se agradece y se sigue

                MercadoPagoConexion? config;
                try
                {
                    // The path alias is trimmed and lowercased before the lookup, so " Ventas "
                    // and "ventas" find the same connection.
                    config = await conexiones.LeerAsync(alias.Trim().ToLowerInvariant());
                }
                catch (Exception ex)
                {
                    // A failed connection lookup is logged and answered with 500, so the notice is
                    // sent again later.
                    MyLogger.logger.Error(ex, "[CRM-Cobros] No se pudo leer la conexión de {Alias} para la orden {Orden}", alias, id);
                    return Results.StatusCode(StatusCodes.Status500InternalServerError);
                }
                // An alias with no stored connection is answered 200, so its notice is dropped
                // with a success answer.
                if (config == null)
                    return Results.Ok();

                // The connection decides which key signs its notices. When PorLaApp is true, the
                // application-wide MercadoPagoApp.ClaveAvisos is used. Otherwise the connection's
                // own ClaveAvisos is used.
                var clave = config.PorLaApp ? mercadoPago.ClaveAvisos : config.ClaveAvisos;
                // The signature is checked against the x-signature and x-request-id headers and
                // the order id found above, before any crediting starts. A mismatch answers 401
                // and nothing is queued.
                if (!MercadoPagoFirma.Valida(clave, http.Request.Headers["x-signature"], http.Request.Headers["x-request-id"], id))
                    return Results.Unauthorized();

                // En segundo plano y con su propio ámbito: el aviso se contesta 200 enseguida.
                string empresa = alias.Trim().ToLowerInvariant();
                // The task is not awaited and its result is discarded. The response below does not
                // wait for crediting, and a crediting failure never changes the 200 the caller
                // gets.
                _ = Task.Run(async () =>
                {
                    // A fresh async scope is needed because the request's scoped services are
                    // disposed when the request ends. Disposing the scope with await using
                    // releases its services after crediting finishes.
                    await using var scope = scopes.CreateAsyncScope();
                    try
                    {
                        var cobrosSrv = scope.ServiceProvider.GetRequiredService<ICrmCobrosService>();
                        // empresa and id are captured by the closure. No CancellationToken is
                        // passed, so crediting does not depend on the request staying open.
                        await cobrosSrv.AcreditarAsync(empresa, id);
                    }
                    catch (Exception ex)
                    {
                        // Crediting errors are only logged with the order and alias. They are not
                        // rethrown, because nothing awaits this task.
                        MyLogger.logger.Error(ex, "[CRM-Cobros] Falló el aviso de la orden {Orden} de {Alias}", id, empresa);
                    }
                });
                // This line is reached only with a valid signature and an order notice. The notice
                // is acknowledged whether or not the background crediting later succeeds.
                return Results.Ok();
            })
            .AllowAnonymous()
            .WithName("WebhookMercadoPagoCrm")
            .WithTags("CRM - Cobros")
            .WithSummary("Aviso de Mercado Pago de una orden de una venta o un saldo del CRM (firmado con la clave de los avisos)")
            .Produces(200)
            .Produces(401);
    }
}
