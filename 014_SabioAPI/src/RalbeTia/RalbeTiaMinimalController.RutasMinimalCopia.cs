/*
 * Registers the chat's HTTP endpoints: health and coverage probes, the run entry point, a tool
 * diagnostic, and preview and confirm endpoints for card proposals (CRM replies, invoice loading,
 * reports, dashboards), plus file serving and a question-and-answer channel about files. Nearly
 * every authenticated handler reads the alias and the "User" claim first and returns 401 if either
 * is empty. That pair keys the run store, the proposal store and the file store. Proposals are
 * fetched with Recuperar by (alias, user, kind, id), and handlers that change one write it back
 * with Guardar under the same key. Handlers that change state check Vivos first and answer 409
 * while a run is live.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Identity;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.RalbeTia.Chat;
using QuataTia.DTOs.RalbeTia;
using QuataTia.DTOs.Tableros;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Models;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Endpoints mínimos para RalbeTia Chat (MVP).
/// - Confirmaciones human-in-the-loop.
/// - Eventos en vivo (SSE).
///
/// Validado end-to-end el 18/06/2026 (2026-06-18 11:28):
/// - Token: POST /ralbetia/minimal/token con claims User=<usuario> y Alias=ralbetia
/// - Run: POST /ralbetia/minimal/run con Authorization: Bearer <token>
/// - Eventos: GET /ralbetia/minimal/runs/{runId}/events
/// - Control: POST /ralbetia/minimal/runs/{runId}/continue o /cancel
/// - Resultado con todo el árbol hasta el especialista y las llamadas a tools.
/// </summary>
public static partial class RalbeTiaMinimalController
{
    /// <summary>
    /// Maps every route on the given app and returns the same app so startup code can chain it.
    /// Handler dependencies are bound per request from services, route, query and body.
    /// </summary>
    public static WebApplication MapRalbeTiaMinimalController(this WebApplication app)
    {
        // Grupo sin autenticación para health check y cobertura
        app.MapGet("/ralbetia/minimal/health", () => Results.Ok(new
        {
            status = "ok",
            implementation = "SabioAPI.RalbeTia.RalbeTiaMinimalController",
            registeredAtUtc = DateTime.UtcNow
        }));

        // Anonymous like health: it returns whatever SabioSdkCoverage.Current holds at request
        // time.
        app.MapGet("/ralbetia/minimal/cobertura", () => Results.Ok(SabioSdkCoverage.Current));

        // Grupo con autenticación para run y eventos
        app.MapPost("/ralbetia/minimal/run", async (
            RalbeTiaRunRequest request,
            RalbeTiaRunStore runs,
            IMemoryCache cache,
            IConfiguration configuration,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken,
            HttpContext context) =>
        {
            // Extraer alias del claim (ya validado por JWT)
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            // Reads the claim by the literal type "User". FirstOrDefault takes the first of
            // several such claims, and a missing claim gives null.
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            // Passing the policy is not enough. An empty alias or user still gets 401 because both
            // values key the stores used below.
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // A whitespace-only message is rejected here, before any live run is counted or
            // started.
            if (request is null || string.IsNullOrWhiteSpace(request.Message))
            {
                return Results.BadRequest(new
                {
                    error = "Debes proveer 'message'."
                });
            }

            // Guardrail: respetar el tope de sesiones concurrentes por (alias, usuario).
            // Si ya hay una charla en curso, el usuario tiene que cancelarla o esperar a que termine.
            if (runs.Vivos(alias, usuario) > 0)
            {
                // Any live run for this (alias, user) refuses the new one with 409, before the
                // flow is entered.
                return Results.Json(
                    new { error = "Ya tenés una charla en curso. Cancelala o esperá a que termine antes de empezar otra." },
                    statusCode: StatusCodes.Status409Conflict);
            }

            // Use Case service (con fallback LLM modelStore + Markdown + tool=null defensa) movido a SabioAPI.Services.
            var result = await OchoPreguntasFlow.ExecuteRootAsync(
                request,
                alias,
                usuario,
                context,
                runs,
                cache,
                configuration,
                loggerFactory,
                cancellationToken,
                ct => ExecuteAgentsOfficial(context, request, alias, usuario, runs, cache, configuration, loggerFactory as Microsoft.Extensions.Logging.ILoggerFactory ?? loggerFactory, ct));
            
            // The flow gets a delegate that calls ExecuteAgentsOfficial with the same context,
            // request, identity, stores and token, so the flow decides whether and when the agents
            // run. Its result is always returned as 200.
            return Results.Ok(result);

        }).RequireAuthorization("RalbeTiaPolicy");

        // Endpoint de diagnóstico: lista los tools que realmente se le pasan al AIAgent por sesión.
        app.MapPost("/ralbetia/minimal/diagnostic/tools", async (
            RalbeTiaRunRequest request,
            RalbeTiaRunStore runs,
            IMemoryCache cache,
            IConfiguration configuration,
            ILoggerFactory loggerFactory,
            CancellationToken cancellationToken,
            HttpContext context) =>
        {
            // Same identity gate as the run endpoint. This endpoint starts no run, so it does not
            // check Vivos.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // Only a null body is refused. Unlike the run endpoint, an empty message is allowed
            // and goes straight to intent detection.
            if (request is null)
            {
                return Results.BadRequest(new { error = "Debes proveer el payload del run." });
            }

            // The detected intent drives which tools are picked below and is echoed back under
            // intencion.
            var queryDecision = IntentionQueryService.Detect(request.Message);
            // Umbral opt-in (timestamp en el límite del contrato): cromos ./attach que no tocan → sin panel.
            var runtimeTools = request.EstadoEntorno!.TocaHojaDetalle(request.RunStartedUtc, DateTime.UtcNow)
                ? RuntimeEnvironmentTools.HojaDetalle()
                : (request.EstadoEntorno!.Hayako ? RuntimeEnvironmentTools.Hayako() : null);
            // Tools are chosen by alias and intent, plus the runtime set. That set is HojaDetalle
            // when TocaHojaDetalle holds for the run start and now, otherwise Hayako when that
            // flag is set, otherwise null.
            var tools = UnifiedPlatformTools.TodosSegun(alias, queryDecision, alsoIncluir: runtimeTools);
            // Blank tool names are dropped so they cannot appear in the diff as unnamed entries.
            var visibleToolNames = tools
                .Select(t => t.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
            // The declared set is the catalog functions, the production tools, three dashboard
            // names, and the hosted blocklist, deduplicated ignoring case. For example,
            // "TableroQuien" and "tableroquien" count once.
            var declaredToolNames = RalbeTiaToolCatalog.FunctionNames
                .Concat(RalbeTiaToolCatalog.ProductionToolNames)
                .Concat(["TableroQuien", "TableroDiseno", "TablerosPedidosPublicados"])
                .Concat(RalbeTiaHostedTools.BlocklistNames)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // sinEnrutar lists names that are declared but not visible. visiblesSinCatalogo lists
            // names that are visible but not declared. Both comparisons ignore case and both lists
            // are sorted. Example: declared {A, B} and visible {b, C} gives sinEnrutar [A] and
            // visiblesSinCatalogo [C].
            var diff = new
            {
                declaradas = declaredToolNames,
                visiblesParaAIAgent = visibleToolNames,
                sinEnrutar = declaredToolNames
                    .Except(visibleToolNames, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                visiblesSinCatalogo = visibleToolNames
                    .Except(declaredToolNames, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };

            // The toolCountPorSesion counts use exact, case-sensitive name matches. A value above
            // 1 shows a tool was added more than once for the session, and 0 shows it was left
            // out.
            return Results.Ok(new
            {
                success = true,
                usuario,
                alias,
                intencion = new
                {
                    queryDecision.ResolveIntent,
                    queryDecision.InformesQuery,
                    queryDecision.TablerosQuery,
                    queryDecision.ProcesosGridQuery,
                    queryDecision.CargaFacturaQuery,
                    queryDecision.ExportDatosQuery
                },
                toolCountPorSesion = new
                {
                    use_cases = tools.Count(t => t.Name == "ListarUseCases"),
                    use_case_input = tools.Count(t => t.Name == "DescribirUseCase"),
                    use_case_output = tools.Count(t => t.Name == "EjecutarUseCase"),
                    resolve_use_case = tools.Count(t => t.Name == "ResolveUseCaseAliasRequest")
                },
                toolsVisibles = visibleToolNames,
                diff
            });
        }).RequireAuthorization("RalbeTiaPolicy");

        // Catálogo de vendedores mergeados para el selector de ficha CRM.
        // GET /ralbetia/minimal/crm/vendedores
        app.MapGet("/ralbetia/minimal/crm/vendedores", async (
            HttpContext context,
            [FromServices] ICrmFichaSelrovikService crm,
            CancellationToken ct) =>
        {
            // The user must be present even though only the alias reaches the CRM service.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // The seller list comes straight from the CRM service for this alias. No proposal is
            // involved.
            return Results.Ok(await crm.VendedoresAsync(alias, ct));
        }).RequireAuthorization("RalbeTiaPolicy");

        // Pie de ficha CRM: soft-confirm. La tarjeta guardó la propuesta al mostrarse;
        // este endpoint la materializa ejecutando la carga como el vendedor elegido.
        // POST /ralbetia/minimal/crm-respuesta/confirmar/{propuestaId}
        app.MapPost("/ralbetia/minimal/crm-respuesta/confirmar/{propuestaId}", async (
            HttpContext context,
            string propuestaId,
            [FromServices] RalbeTiaPropuestaStore propuestas,
            CancellationToken ct) =>
        {
            // Confirms a CRM card whose proposal was stored when the card was shown.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // The kind "crm_respuesta" must match the kind the card saved under. A proposal saved
            // for another user, alias or kind is not found.
            var propuesta = propuestas.Recuperar<CrmRespuestaPropuestaDTO>(
                alias, usuario, "crm_respuesta", propuestaId);

            // A null proposal means it expired or was never stored for this user. The client is
            // told to ask again in the chat.
            if (propuesta is null)
            {
                return Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
            }

            // A seller code of zero or below is refused before anything is written.
            if (propuesta.CodigoVendedor <= 0)
            {
                return Results.BadRequest(new { error = "La propuesta no lleva un vendedor de UserSecurity para grabar." });
            }

            // ConfirmarAsync performs the load and its result is returned as 200. The proposal is
            // not saved back here.
            return Results.Ok(await CrmRespuestaSelrovikTools.ConfirmarAsync(propuesta, ct));
        }).RequireAuthorization("RalbeTiaPolicy");

        // Carga de comprobante de compra sobre el borrador del Consolidado de Compras:
        // el chat propuso la carga, el usuario elige el comprobante ya resuelto en el borrador y el BACKEND
        // vuelve a armar el pedido desde el borrador y lo graba.
        // POST /ralbetia/minimal/carga-factura/{id}/grabar-comprobante
        app.MapPost("/ralbetia/minimal/carga-factura/{id}/grabar-comprobante", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext context,
            string id,
            [FromBody] CargaFacturaGrabarRequest? pedido,
            [FromServices] RalbeTiaRunStore runs,
            [FromServices] RalbeTiaPropuestaStore propuestas,
            [FromServices] IPedidoDesdeBorradorVenComService armador,
            [FromServices] IGrabacionVenComPantallaService grabacion) =>
        {
            // This route is protected by the Bearer scheme and the "Interno" role instead of the
            // named policy, but the identity gate is the same.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // Saving is refused with 409 while any run for this user is live, so the draft is not
            // written while agents may still change it.
            if (runs.Vivos(alias, usuario) > 0)
            {
                return Results.Json(
                    new { error = "Selrovik todavía está trabajando. Grabá cuando terminen todos los especialistas." },
                    statusCode: StatusCodes.Status409Conflict);
            }

            // Invoice-loading proposals are stored under the kind "carga_factura" and the route
            // id.
            var propuesta = propuestas.Recuperar<CargaFacturaPreviewDTO>(
                alias, usuario, "carga_factura", id);

            if (propuesta is null)
            {
                return Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
            }

            // A missing body becomes an empty request. The persistir callback writes this same
            // proposal object back under the same id, so any state the helper sets on it can be
            // stored when the helper calls it.
            var respuesta = await GrabarCargaFacturaAsync(
                id, propuesta, pedido ?? new CargaFacturaGrabarRequest(), armador, grabacion,
                persistir: () => propuestas.Guardar(alias, usuario, "carga_factura", propuesta, id));

            return Results.Ok(respuesta);
        });

        // Hoja del comprobante para editar cantidades y costos antes de grabar.
        // GET /ralbetia/minimal/carga-factura/{id}/hoja?clave=...
        app.MapGet("/ralbetia/minimal/carga-factura/{id}/hoja", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext context,
            string id,
            [FromQuery] string? clave,
            [FromServices] RalbeTiaPropuestaStore propuestas,
            [FromServices] IHojaBorradorVenComService hojas) =>
        {
            // Read-only sheet view. It does not check Vivos because it only builds a sheet and
            // saves nothing.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            // Same identity gate as elsewhere, written inline.
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario)) return Results.Unauthorized();

            // Looks up the proposal with the same key as the save path, so the sheet reflects
            // whatever was last stored.
            var propuesta = propuestas.Recuperar<CargaFacturaPreviewDTO>(alias, usuario, "carga_factura", id);
            if (propuesta is null)
            {
                return Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
            }

            // ComprobanteDeCargaFactura picks the voucher in the proposal that matches clave. Null
            // means the draft has no such voucher.
            var comprobante = ComprobanteDeCargaFactura(propuesta, clave);
            if (comprobante is null)
            {
                return Results.NotFound(new { error = "Ese comprobante no está en el borrador. Pedile a Selrovik que lo arme de nuevo." });
            }

            // A failed voucher, or one that EsRemitoDeCarga flags, has no editable sheet and gets
            // 400 instead of 404.
            if (!comprobante.Success || EsRemitoDeCarga(comprobante))
            {
                return Results.BadRequest(new { error = "Este comprobante no tiene una hoja para cambiar desde acá." });
            }

            // ArmarAsync builds the sheet for this voucher and the result is returned as is.
            var hoja = await hojas.ArmarAsync(id, comprobante);
            return Results.Ok(hoja);
        });

        // Cambios de la hoja editable: recalcula la hoja rehaciendo el borrador desde la sesión.
        // POST /ralbetia/minimal/carga-factura/{id}/hoja/cambio
        app.MapPost("/ralbetia/minimal/carga-factura/{id}/hoja/cambio", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext context,
            string id,
            [FromBody] CargaFacturaHojaCambioRequest cambio,
            [FromServices] RalbeTiaRunStore runs,
            [FromServices] RalbeTiaPropuestaStore propuestas,
            [FromServices] IHojaBorradorVenComService hojas) =>
        {
            // Applies one edit to a voucher sheet and stores the proposal if the edit succeeds.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // Edits are refused while a run is live, because CambiarAsync rebuilds the draft that
            // a running agent may also touch.
            if (runs.Vivos(alias, usuario) > 0)
            {
                return Results.Json(
                    new { error = "Selrovik todavía está trabajando. Cambiá el borrador cuando termine." },
                    statusCode: StatusCodes.Status409Conflict);
            }

            // The proposal is loaded fresh on each edit, so consecutive edits build on the last
            // stored state.
            var propuesta = propuestas.Recuperar<CargaFacturaPreviewDTO>(alias, usuario, "carga_factura", id);
            if (propuesta is null)
            {
                return Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
            }

            // Here the voucher key comes from the body, not the query.
            var comprobante = ComprobanteDeCargaFactura(propuesta, cambio.Clave);
            if (comprobante is null)
            {
                return Results.NotFound(new { error = "Ese comprobante no está en el borrador. Pedile a Selrovik que lo arme de nuevo." });
            }

            // Same guard as the sheet view: only successful, non-remito vouchers can be edited.
            if (!comprobante.Success || EsRemitoDeCarga(comprobante))
            {
                return Results.BadRequest(new { error = "Este comprobante no tiene una hoja para cambiar desde acá." });
            }

            // CambiarAsync works on the voucher held inside the loaded proposal.
            var resultado = await hojas.CambiarAsync(id, comprobante, cambio);
            // The stored proposal is rewritten only when the edit succeeded. A failed edit leaves
            // the stored copy untouched.
            if (resultado.Ok)
            {
                propuestas.Guardar(alias, usuario, "carga_factura", propuesta, id);
            }

            return Results.Ok(resultado);
        });

        // Buscador de productos dentro de la hoja editable.
        // GET /ralbetia/minimal/carga-factura/{id}/hoja/buscar?clave=...&que=&texto=
        app.MapGet("/ralbetia/minimal/carga-factura/{id}/hoja/buscar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext context,
            string id,
            [FromQuery] string? clave,
            [FromQuery] string? que,
            [FromQuery] string? texto,
            [FromServices] RalbeTiaPropuestaStore propuestas,
            [FromServices] IHojaBorradorVenComService hojas) =>
        {
            // Product search inside the sheet. It only reads, so it does not check Vivos.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            // Same identity gate as elsewhere, written inline.
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario)) return Results.Unauthorized();

            var propuesta = propuestas.Recuperar<CargaFacturaPreviewDTO>(alias, usuario, "carga_factura", id);
            if (propuesta is null)
            {
                return Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
            }

            var comprobante = ComprobanteDeCargaFactura(propuesta, clave);
            // Unlike the sheet endpoints, a missing, failed or remito voucher all collapse into
            // the same 404 here.
            if (comprobante is null || !comprobante.Success || EsRemitoDeCarga(comprobante))
            {
                return Results.NotFound(new { error = "Ese comprobante no está en el borrador. Pedile a Selrovik que lo arme de nuevo." });
            }

            // A missing que or texto is passed as an empty string, so the search service never
            // receives null.
            var resultado = await hojas.BuscarAsync(comprobante, que ?? string.Empty, texto ?? string.Empty);
            return Results.Ok(resultado);
        });

        // Ficha CRM en tarjeta: devuelve la propuesta que la tarjeta guardó al mostrarse.
        // GET /ralbetia/minimal/crm-respuesta/propuesta/{id}
        app.MapGet("/ralbetia/minimal/crm-respuesta/propuesta/{id}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] (
            HttpContext context,
            string id,
            [FromServices] RalbeTiaPropuestaStore propuestas) =>
        {
            // Returns a stored CRM proposal so a card can show it again.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // Same key scheme as the CRM confirm route. This only reads and changes nothing.
            var propuesta = propuestas.Recuperar<CrmRespuestaPropuestaDTO>(alias, usuario, "crm_respuesta", id);
            return propuesta is not null
                ? Results.Ok(propuesta)
                : Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
        });

        // Informe en tarjeta (soft-confirm JSON desde Selrovik): devuelve la propuesta guardada al mostrarse.
        // GET /ralbetia/minimal/informes/propuesta/{id}
        app.MapGet("/ralbetia/minimal/informes/propuesta/{id}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] (
            HttpContext context,
            string id,
            [FromServices] RalbeTiaPropuestaStore propuestas) =>
            ConTarjetaAsync(context, "informe", id, d =>
            {
                // Inside ConTarjetaAsync the delegate gets d, whose Alias and Usuario key the
                // lookup. Nothing is awaited, so the result is wrapped in Task.FromResult.
                var propuesta = propuestas.Recuperar<InformePropuestaDTO>(d.Alias, d.Usuario, "informe", id);
                return Task.FromResult(propuesta is null
                    ? Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." })
                    : Results.Ok(propuesta));
            }));

        // Confirmación explícita de informe: la tarjeta guardó la propuesta al mostrarse;
        // este endpoint la publica. Si ya estaba publicada, devuelve el número que tiene.
        // POST /ralbetia/minimal/informes/confirmar/{id}
        app.MapPost("/ralbetia/minimal/informes/confirmar/{id}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] (
            HttpContext context,
            string id,
            [FromServices] RalbeTiaPropuestaStore propuestas) =>
            ConTarjetaAsync(context, "informe", id, async d =>
            {
                // Identity comes from d, not from the claims, so this delegate trusts what
                // ConTarjetaAsync resolved.
                var alias = d.Alias;
                var usuario = d.Usuario;
                // The reports service is resolved from d.Servicios, because it is not a parameter
                // of the route handler.
                var reportes = d.Servicios.GetRequiredService<IReportesIAService>();

                var propuesta = propuestas.Recuperar<InformePropuestaDTO>(alias, usuario, "informe", id);
                if (propuesta is null)
                {
                    return Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
                }

                // An already published proposal is not published again. The stored number is
                // returned, and a null NumeroPublicado is reported as 0, so repeated confirms give
                // the same answer.
                if (propuesta.Publicado)
                {
                    return Results.Ok(new InformePublicadoDTO
                    {
                        Success = true,
                        Numero = propuesta.NumeroPublicado ?? 0,
                        CodigoUseCase = propuesta.CodigoUseCase,
                        Label = propuesta.LabelUseCase
                    });
                }

                // Publishing targets AliasDestino when it is set, otherwise the caller's alias.
                // Example: caller "A" with a blank AliasDestino publishes to "A".
                var aliasDatos = string.IsNullOrWhiteSpace(propuesta.AliasDestino) ? alias : propuesta.AliasDestino;
                // ParaGrabarAsync returns either an optional loan or a problem text. Any problem
                // ends the request with 400 before anything is published.
                var (prestamo, problema) = await EscrituraCruzada.ParaGrabarAsync(alias, aliasDatos, context.RequestAborted);
                if (problema is not null)
                {
                    return Results.BadRequest(new { error = problema });
                }

                // A null loan skips Abrir. When a loan is present, its disposable stays open while
                // publishing and saving, and is closed when the block ends, including on early
                // returns.
                using (prestamo?.Abrir())
                {
                    var publicado = await reportes.PublicarAsync(aliasDatos, propuesta, context.RequestAborted);
                    // A failed publish returns 400 with the service's error and leaves the stored
                    // proposal unmarked, so the user can confirm again.
                    if (!publicado.Success)
                    {
                        return Results.BadRequest(new { error = publicado.Error });
                    }

                    // The proposal is marked published with the new number. CodigoUseCase is
                    // replaced only when the service returned a non-blank one.
                    propuesta.Publicado = true;
                    propuesta.NumeroPublicado = publicado.Numero;
                    if (!string.IsNullOrWhiteSpace(publicado.CodigoUseCase))
                    {
                        propuesta.CodigoUseCase = publicado.CodigoUseCase;
                    }

                    // Saving under the same key makes the next confirm take the already-published
                    // branch above.
                    propuestas.Guardar(alias, usuario, "informe", propuesta, id);
                    return Results.Ok(publicado);
                }
            }));

        // Diseño del tablero en tarjeta (soft-confirm): le muestra al usuario lo que va a producir.
        // GET /ralbetia/minimal/tableros/propuesta/{id}
        app.MapGet("/ralbetia/minimal/tableros/propuesta/{id}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] (
            HttpContext context,
            string id,
            [FromServices] RalbeTiaPropuestaStore propuestas) =>
            ConTarjetaAsync(context, "tablero", id, async d =>
            {
                // TarjetaTableroAsync gives the dashboard code, the target alias, an optional
                // loan, and a ready error result when the card cannot be used.
                var (codigo, aliasDestino, prestamo, problema) =
                    await TarjetaTableroAsync(d, propuestas, id, context.RequestAborted);

                if (problema is not null)
                {
                    // The helper's error result is returned unchanged.
                    return problema;
                }

                // The loan, if any, covers both resolving who is asking and reading the design.
                using (prestamo?.Abrir())
                {
                    // QuienDeLaTarjetaAsync resolves the identity to act as for aliasDestino, or
                    // an error result that is returned unchanged.
                    var (quien, problemaQuien) = await QuienDeLaTarjetaAsync(d, aliasDestino);
                    if (problemaQuien is not null)
                    {
                        return problemaQuien;
                    }

                    // DisenoAsync only reads the design here. Publishing happens in the confirm
                    // route below.
                    var resultado = await d.Servicios.GetRequiredService<ITablerosService>()
                        .DisenoAsync(quien, codigo, context.RequestAborted);

                    // 200 needs Success and a non-null Tablero. The published flag passed on is
                    // true only when the result is published and not a draft. Otherwise the
                    // response is 404 with the service's detail or a fixed message.
                    return resultado is not null && resultado.Success && resultado.Tablero is not null
                        ? Results.Ok(TablerosSelrovik.Propuesta(resultado.Tablero, resultado.Avisos,
                            resultado.Publicado && !resultado.EsBorrador, aliasDestino))
                        : Results.NotFound(new { error = resultado?.Error?.Detail ?? "El tablero ya no está." });
                }
            }));

        // Confirmación del tablero desde la tarjeta: lo publica.
        // POST /ralbetia/minimal/tableros/confirmar/{id}
        app.MapPost("/ralbetia/minimal/tableros/confirmar/{id}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] (
            HttpContext context,
            string id,
            [FromServices] RalbeTiaPropuestaStore propuestas) =>
            ConTarjetaAsync(context, "tablero", id, async d =>
            {
                // Same preparation as the preview route, so the preview and the publish act on the
                // same code, alias and identity.
                var (codigo, aliasDestino, prestamo, problema) =
                    await TarjetaTableroAsync(d, propuestas, id, context.RequestAborted);

                if (problema is not null)
                {
                    return problema;
                }

                // The loan scope covers the publish call.
                using (prestamo?.Abrir())
                {
                    // Resolves who publishes for aliasDestino. An error result ends the request
                    // unchanged.
                    var (quien, problemaQuien) = await QuienDeLaTarjetaAsync(d, aliasDestino);
                    if (problemaQuien is not null)
                    {
                        return problemaQuien;
                    }

                    // Unlike the proposal stores above, nothing is saved here. Publishing is left
                    // entirely to the dashboard service.
                    var resultado = await d.Servicios.GetRequiredService<ITablerosService>()
                        .PublicarAsync(quien, codigo, context.RequestAborted);

                    // Success and failure both return the full result, with 200 or 400.
                    return resultado.Success
                        ? Results.Ok(resultado)
                        : Results.BadRequest(resultado);
                }
            }));

        // Archivos: Selrovik arma el archivo (CSV/Markdown/Word en el borrador, Excel por CodeRunner) y
        // confirmación=false; Selrovik muestra el botón con lo que produjeron los tools, el
        // usuario elige el formato y este endpoint lo sirve del borrador (1 mes). Además
        // sube un archivo adjunto (Excel/PDF) de la charla a un proveedor consultivo
        // (tool execution plugin): lo mira y se lo cuenta, sin grabar datos ni apuntar.
        var preguntasArchivo = new ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentQueue<PreguntaDeArchivo>>();

        // The preguntasArchivo dictionary above maps a session id to a queue of pending file
        // questions. It is captured by this handler and the next one and lives in memory as long
        // as the app.
        app.MapGet("/ralbetia/minimal/archivos/preguntas", (
            HttpContext context,
            [FromQuery] string? sessionId) =>
        {
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // A missing session id is a 400 and not an empty list, so a client bug is not mistaken
            // for "no questions".
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return Results.BadRequest(new { error = "Falta sessionId." });
            }

            // The lookup key is trimmed, matching the removal below. An unknown session returns an
            // empty list with 200.
            if (!preguntasArchivo.TryGetValue(sessionId.Trim(), out var cola))
            {
                return Results.Ok(new PreguntaDeArchivoConsumoDTO { Preguntas = [] });
            }

            var retiradas = new List<PreguntaDeArchivoDTO>();

            // Drains the whole queue. Entries older than PreguntaVencida have their Tcs cancelled
            // and are dropped. The rest are marked Retirada and returned, so each question is
            // handed to one poll only.
            while (cola.TryDequeue(out var entrada))
            {
                if (DateTime.UtcNow - entrada.Creada > PreguntaVencida)
                {
                    entrada.Tcs.TrySetCanceled();
                    continue;
                }

                entrada.Retirada = true;

                retiradas.Add(new PreguntaDeArchivoDTO
                {
                    Id = entrada.Id,
                    Archivo = entrada.Archivo,
                    Contexto = entrada.Contexto,
                    Respondelo = entrada.Respondelo
                });
            }

            // Removes the session key once its queue is drained, so idle sessions do not keep
            // entries.
            if (cola.IsEmpty)
            {
                preguntasArchivo.TryRemove(sessionId.Trim(), out _);
            }

            return Results.Ok(new PreguntaDeArchivoConsumoDTO { Preguntas = retiradas });
        }).RequireAuthorization("RalbeTiaPolicy");

        // Delivers the user's answer to a pending file question by its id.
        app.MapPost("/ralbetia/minimal/archivos/preguntas/{preguntaId}/respuesta", (
            HttpContext context,
            string preguntaId,
            [FromBody] PreguntaDeArchivoRespuestaDTO? respuesta) =>
        {
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // A blank answer is rejected and the question stays pending.
            if (respuesta is null || string.IsNullOrWhiteSpace(respuesta.Respuesta))
            {
                return Results.BadRequest(new { error = "Falta la respuesta." });
            }

            // The question id alone identifies the entry, so every session's queue is searched.
            foreach (var cola in preguntasArchivo.Values)
            {
                // The loop is bounded by a count taken before dequeuing, so entries put back are
                // not examined again. Example: queue [1,2,3] with the match at 2 leaves [3,1].
                var pendientes = cola.Count;
                while (pendientes-- > 0 && cola.TryDequeue(out var entrada))
                {
                    if (string.Equals(entrada.Id, preguntaId, StringComparison.Ordinal))
                    {
                        // Completing Tcs hands the text to whatever awaits the question. The entry
                        // is not put back.
                        entrada.Tcs.TrySetResult(respuesta.Respuesta);
                        return Results.Ok(new { recibida = true });
                    }

                    // A non-matching entry that is still within PreguntaVencida goes back to the
                    // tail. An expired one is cancelled and dropped along the way.
                    if (DateTime.UtcNow - entrada.Creada <= PreguntaVencida)
                    {
                        cola.Enqueue(entrada);
                    }
                    else
                    {
                        entrada.Tcs.TrySetCanceled();
                    }
                }
            }

            // No queue held the id, or it had already expired.
            return Results.NotFound(new { recibida = false });
        }).RequireAuthorization("RalbeTiaPolicy");

        // Serves a stored working file. It needs Bearer authentication but no role.
        app.MapGet("/ralbetia/minimal/archivos/{id}", [Authorize(AuthenticationSchemes = "Bearer")] (
            HttpContext context,
            string id,
            [FromServices] ArchivosSelrovikStore archivos) =>
        {
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // Leer looks the file up by id together with alias and user, so only the owning user's
            // file is returned.
            var archivo = archivos.Leer(id, alias, usuario);
            // A found file is streamed with its stored content type and name as the download name.
            return archivo is null
                ? Results.NotFound(new { error = "El archivo ya no está (se guardan un mes). Pedile a Selrovik que lo arme de nuevo." })
                : Results.File(archivo.Datos, archivo.ContentType, archivo.Nombre);
        });

        // Hoja del archivo que Selrovik dejó en el borrador (1 mes), para mostrarla de nuevo en el panel
        // derecho por rangos (desde, cantidad). Si siVersion coincide con la versión del archivo,
        // vuelve sin datos.
        app.MapGet("/ralbetia/minimal/archivos/{id}/hoja", [Authorize(AuthenticationSchemes = "Bearer")] (
            HttpContext context,
            string id,
            [FromQuery] string? hoja,
            [FromQuery] int? desde,
            [FromQuery] int? cantidad,
            [FromQuery] int? siVersion,
            [FromServices] ArchivosSelrovikStore archivos) =>
        {
            // Returns one sheet of a stored spreadsheet by rows, for the right-hand panel.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            var archivo = archivos.Leer(id, alias, usuario);
            if (archivo is null)
            {
                return Results.NotFound(new { error = "El archivo ya no está (se guardan un mes). Pedile a Selrovik que lo arme de nuevo." });
            }

            SelrovikPlanillaDTO vista;
            // When siVersion matches the stored version, only SinCambios is sent and the file is
            // not parsed.
            if (siVersion == archivo.Version)
            {
                vista = new SelrovikPlanillaDTO { SinCambios = true };
            }
            else
            {
                // A missing desde or cantidad is passed as 0. Leer returns either a view or null
                // plus an optional message.
                var (leida, complemento) = PlanillaVista.Leer(archivo.Datos, archivo.Nombre, hoja, desde ?? 0, cantidad ?? 0);
                if (leida is null)
                {
                    // A parse failure gives 400 with Leer's message or a fixed fallback.
                    return Results.BadRequest(new { error = complemento ?? "No se pudo abrir la planilla." });
                }

                vista = leida;
            }

            // Metadata is filled on both paths, so a client can send Version back as siVersion on
            // its next request.
            vista.FileId = id;
            vista.Nombre = archivo.Nombre;
            vista.Version = archivo.Version;
            vista.Cambio = archivo.Cambio;
            vista.Actualizado = archivo.Creado;
            return Results.Ok(vista);
        });

        // Adoptar un adjunto de la charla (1 semana) como archivo de trabajo (1 mes), por su nombre.
        app.MapPost("/ralbetia/minimal/archivos/de-adjunto", [Authorize(AuthenticationSchemes = "Bearer")] (
            HttpContext context,
            [FromBody] SelrovikArchivoDeAdjuntoRequestDTO? pedido,
            [FromServices] ArchivosDeLaCharla charla) =>
        {
            // Turns a chat attachment into a working file and returns its new id.
            var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
            var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            {
                return Results.Unauthorized();
            }

            // Both the session and the file name are required. The session id is trimmed below,
            // but the file name is passed as sent.
            if (string.IsNullOrWhiteSpace(pedido?.SessionId) || string.IsNullOrWhiteSpace(pedido.Archivo))
            {
                return Results.BadRequest(new { error = "Falta decir qué archivo de qué charla." });
            }

            // Adoptar returns a nullable value. Null means the attachment is no longer in that
            // chat for this user.
            var adoptado = charla.Adoptar(alias, usuario, pedido.SessionId.Trim(), pedido.Archivo);
            if (adoptado is null)
            {
                return Results.NotFound(new { error = "Ese archivo ya no está en la charla (los adjuntos se guardan una semana). Adjuntalo de nuevo." });
            }

            // Only the new FileId and name are returned. The file is then fetched through the file
            // routes above.
            return Results.Ok(new SelrovikArchivoDeAdjuntoDTO { FileId = adoptado.Value.FileId, Nombre = adoptado.Value.Nombre });
        });

        // Marcer interno: marca una pantalla sin pasar por el flujo del LLM.
        app.MapPost("/ralbetia/minimal/marcer/interno", async (
            [FromBody] SabioAPI.Services.Motores.Medidor.MarcaInternoRequest? pedido,
            [FromServices] SabioAPI.Services.Motores.Medidor.IMarcadorInterno marcador,
            HttpContext context,
            CancellationToken ct) =>
        {
            // This route checks only the policy, not the alias or user claims, and needs both a
            // session and an element.
            if (pedido is null || string.IsNullOrWhiteSpace(pedido.Sesion) || string.IsNullOrWhiteSpace(pedido.Elemento))
            {
                return Results.BadRequest(new { error = "Falta la sesión o el elemento." });
            }

            // Marks the screen through the internal marker, without going through the chat flow.
            var marca = await marcador.MarcarAsync(pedido, ct);
            // On failure the details are written to the console and returned with the marker's
            // status. A status of 0 is mapped to 502 so the response always carries an HTTP error
            // code.
            if (!marca.Ok)
            {
                Console.WriteLine($"[marcer-interno] ERROR {marca.Error} detalle={marca.Detalle} body={marca.BodyCorto}");
                return Results.Json(new
                {
                    error = marca.Error,
                    detalle = marca.Detalle,
                    body = marca.BodyCorto
                }, statusCode: marca.Status == 0 ? 502 : marca.Status);
            }

            // Echoes the request fields with the marker's URLs and status. pantalla.ok is true
            // when BodyCorto contains "cerrada" or "Error", ignoring case.
            return Results.Ok(new
            {
                sesion = pedido.Sesion,
                elemento = pedido.Elemento,
                codigo = pedido.Codigo,
                url = marca.Url,
                hrefPantalla = marca.HrefPantalla,
                status = marca.Status,
                pantalla = new
                {
                    ok = marca.BodyCorto.IndexOf("cerrada", StringComparison.OrdinalIgnoreCase) >= 0
                        || marca.BodyCorto.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0,
                    bodyCorto = marca.BodyCorto
                }
            });
        }).RequireAuthorization("RalbeTiaPolicy");

        // Returns the same app so startup code can keep chaining.
        return app;
    }
}
