/*
 * Minimal-API handlers for the consulting agent: starting a turn, listing, resuming and cancelling
 * runs, listing background jobs, the live feed, the message inbox of a running turn, answers to
 * pending choices, votes, the companies a root may query, and stored proposals. Most handlers
 * first resolve a principal from the HttpContext with ResolverPrincipal and answer 401 when it is
 * null. Run-scoped handlers then fetch the run from RalbeTiaRunStore by id, passing the
 * principal's alias and user. Responder builds an AgentTurnRequest, starts it with
 * SelrovikTurnos.Iniciar and streams it through TransmitirCorridaAsync, which Reanudar reuses from
 * a given event index.
 */
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Consumo;
using QuataTia.DTOs.RalbeTia;
using QuataTia.DTOs.Tesoreria;
using QuataTia.Piezas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

// Los handlers de las rutas del agente consultor. Cada handler delega en los
// métodos nombrados del resto de la clase.
namespace SabioAPI.RalbeTia;

public static partial class RalbeTiaMinimalController
{
    // ---- Los handlers -------------------------------------------------------

    [Authorize(AuthenticationSchemes = "Bearer")]
    public static async Task<IResult> Responder(
        [FromBody] AgentTurnRequestDTO request,
        [FromServices] RalbeTiaSessionStore sessions,
        [FromServices] RalbeTiaRunStore runs,
        [FromServices] PlanIAStore planes,
        [FromServices] global::RalbeTia.Sdk.Configuration.IAgentOptionsResolver options,
        [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        [FromServices] ImportacionesExcelStore excels,
        [FromServices] AdjuntosSubidosStore subidos,
        [FromServices] SabioAPI.Interfaces.IPlaygroundService playground,
        HttpContext context)
    {
        // Con pase de la central, el modelo y la clave vienen de la central.
        var modeloCentral = PaseDeLaCentral.TraePase(context)
            ? context.RequestServices.GetRequiredService<PaseDeLaCentral>().ModeloDe(context)
            : null;
        // TraePase is checked again because a null modeloCentral also means no pass was sent; only
        // a pass that ModeloDe did not confirm reaches this 403.
        if (PaseDeLaCentral.TraePase(context) && modeloCentral is null)
            return Results.Json(new { error = "La central no confirmó tu pase, o ese usuario no es supervisor de esta empresa. Volvé a entrar a la base." }, statusCode: 403);

        // The checks run in a fixed order: configuration, question, principal, concurrent runs,
        // then quota. A request that fails several checks gets the status of the first one.
        var settings = options.Current;
        // A model from the central replaces local settings. Only without it must the agent be
        // Enabled and have an API key; otherwise the answer is 503.
        if (modeloCentral is null && (!settings.Enabled || !settings.HasConfiguredApiKey()))
            return Results.Json(new { error = "El agente consultor no está habilitado en este servidor." }, statusCode: 503);

        // request?. covers a null body, which also yields 400. Lines below dereference request
        // without further null checks.
        if (string.IsNullOrWhiteSpace(request?.Pregunta))
            return Results.Json(new { error = "Falta la consulta del usuario." }, statusCode: 400);

        // Only this handler passes request.AliasConsulta to ResolverPrincipal. The others pass
        // null.
        var principal = ResolverPrincipal(context, request.AliasConsulta, empresas);
        if (principal is null)
            return Results.Json(new { error = "No se identificó la empresa ni el usuario de la sesión." }, statusCode: 401);

        // Topes de corrida: primero las corridas en curso del usuario, después el
        // cupo de consumo, que puede cortar el turno con su propio motivo.
        if (runs.LlegoAlTope(principal.Alias, principal.Usuario))
            return Results.Json(new { error = "Ya tenés varios turnos del agente corriendo. Esperá a que termine alguno." }, statusCode: 429);
        // The quota check comes after the concurrent-runs limit, so a user with too many runs open
        // gets that message, not the quota's.
        var cupo = context.RequestServices.GetRequiredService<CupoIa>();
        // NumeroDe reads the number that CupoIa uses from the caller's claims.
        var numero = CupoIa.NumeroDe(context.User);
        // MotivoDeCorteAsync returns a reason string or null. A non-null reason is sent back
        // verbatim with 429. RequestAborted lets a disconnect cancel the check.
        if (await cupo.MotivoDeCorteAsync(principal, numero, context.RequestAborted) is { } motivoDeCorte)
            return Results.Json(new { error = motivoDeCorte }, statusCode: 429);

        // A blank SessionId opens a new session with a 32-character hex GUID ("N" format has no
        // hyphens). The same id then keys the history, the remembered Excel attachments and draft
        // resumption. In the request below, Autonomo is true for root or team-company users who
        // ask for it. It is also always true for the team company's root querying another company
        // whose AliasDatos is a playground base. A plain user sending Autonomo=true gets false.
        var sessionId = string.IsNullOrWhiteSpace(request.SessionId) ? Guid.NewGuid().ToString("N") : request.SessionId;
        var turnRequest = new AgentTurnRequest
        {
            SessionId = sessionId,
            TurnId    = Guid.NewGuid().ToString("N"),
            Question  = request.Pregunta.Trim(),
            // El botón que se tocó, según el historial y la pregunta.
            BotonElegido = BotonTocado(request.Historial, request.Pregunta),
            Principal = principal,
            History   = ResolverHistorial(sessions, principal, sessionId, request.Historial),
            Screen    = MapearPantalla(request.Pantalla),
            AvisoDelHost = AvisoDeArchivoEnPantalla(request.ArchivoEnPantalla),
            Attachments = ConExcelRecordado(
                request.Adjuntos, settings.Multimodal, excels, principal.Alias,
                principal.Usuario, sessionId, id => subidos.Contenido(principal.Alias, principal.Usuario, id)),
            // Solo el root y la empresa equipo cuando lo pide el front; el root de la
            // empresa equipo consultando una base del playground, siempre.
            Autonomo  = (request.Autonomo && (principal.EsRoot || principal.EsEmpresaEquipo))
                     || (principal.EsRoot && principal.EsEmpresaEquipo && principal.ConsultaOtraEmpresa
                         && SabioAPI.Services.Playground.PlaygroundBases.PorAlias(playground).ContainsKey(principal.AliasDatos)),
        };

        // Los borradores del hilo se retoman solo en la empresa propia.
        if (!principal.ConsultaOtraEmpresa)
            RetomarBorradoresDelHilo(context.RequestServices, planes, principal, sessionId);

        // Los que ven toda la empresa viajan con su UserId; el resto, con 0.
        var llamanteId = principal.Alcance.VeTodaLaEmpresa && int.TryParse(
            context.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out var llamante)
            ? llamante
            : 0;

        // The caller id is the integer UserId claim only when the principal's scope sees the whole
        // company and the claim parses. In every other case it is 0, for example a user with a
        // limited scope or a non-numeric claim.
        var origen = new OrigenDelTurno(principal, request.ChatId, request.ChatTitulo, llamanteId, null)
        {
            ModeloCentral = modeloCentral,
        };

        // El handler abre la corrida y le transmite los eventos.
        var run = SelrovikTurnos.Iniciar(context.RequestServices, turnRequest, origen, context);
        // Iniciar returns the run and TransmitirCorridaAsync streams it from its start. The
        // returned IResult comes from that streaming call.
        return await TransmitirCorridaAsync(context, run);
    }

    // Las corridas recientes del que llama, resumen por resumen.
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static IResult Corridas(
        [FromQuery] string? sessionId, [FromServices] RalbeTiaRunStore runs,
        [FromServices] PlanIAStore planes, [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        HttpContext context)
    {
        // Listing passes null as consulted alias, so it always uses the caller's own session
        // principal.
        var principal = ResolverPrincipal(context, null, empresas);
        if (principal is null)
            return Results.Unauthorized();
        // sessionId may be null; it is handed to Recientes as given. Each run is projected with
        // MapearTurno, the same mapping Cancelar returns.
        var resumenes = runs.Recientes(principal.Alias, principal.Usuario, sessionId)
            .Select(MapearTurno).ToList();
        return Results.Ok(resumenes);
    }

    // Los trabajos de fondo del que llama, del chat pedido o de todos, los más nuevos primero.
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static IResult TrabajosDeFondo(
        [FromQuery] string? chatId, [FromServices] RalbeTiaRunStore runs,
        [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        HttpContext context)
    {
        // Like Corridas, this resolves the principal without a consulted alias.
        var principal = ResolverPrincipal(context, null, empresas);
        if (principal is null)
            return Results.Unauthorized();
        // Runs are not filtered by session here. Background jobs are kept, then narrowed to the
        // exact, case-sensitive chatId when one is given. A run with no Origen has a null ChatId
        // and is dropped whenever chatId is set. Results are sorted by Inicio, newest first.
        var trabajos = runs.Recientes(principal.Alias, principal.Usuario, null)
            .Where(Tools.TrabajoDeFondoTool.EsTrabajoDeFondo)
            .Where(r => string.IsNullOrWhiteSpace(chatId) || string.Equals(r.Origen?.ChatId, chatId, StringComparison.Ordinal))
            .OrderByDescending(r => r.Inicio)
            .Select(r => Tools.TrabajoDeFondoTool.Vista(r, null))
            .ToList();
        return Results.Ok(trabajos);
    }

    /// <summary>
    /// EnVivoAsync writes the live feed straight into the response. Returning Results.Empty adds
    /// nothing after it.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static async Task<IResult> EnVivo(
        [FromServices] SelrovikEnVivo enVivo, [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        HttpContext context, CancellationToken ct)
    {
        var principal = ResolverPrincipal(context, null, empresas);
        if (principal is null)
            return Results.Unauthorized();
        // The endpoint's CancellationToken is passed on, so the feed ends when the request is
        // aborted.
        await EnVivoAsync(context, enVivo, principal, ct);
        return Results.Empty;
    }

    // Vuelve a transmitir una corrida desde el evento pedido.
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static async Task<IResult> Reanudar(
        string runId, [FromQuery] int? desde, [FromServices] RalbeTiaRunStore runs,
        [FromServices] PlanIAStore planes, [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        HttpContext context)
    {
        // The principal's alias and user go into the lookup, together with the run id from the
        // route.
        var principal = ResolverPrincipal(context, null, empresas);
        if (principal is null)
            return Results.Unauthorized();
        // A null run, such as an unknown id, gives 404 with the same message Cancelar uses.
        var run = runs.Obtener(runId, principal.Alias, principal.Usuario);
        if (run is null)
            return Results.Json(new { error = "Ese turno ya no está disponible." }, statusCode: 404);
        // A missing desde replays from event 0, so the client gets the whole run again.
        return await TransmitirCorridaAsync(context, run, desde ?? 0);
    }

    // La respuesta del usuario a una elección pendiente: texto libre u opciones.
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static IResult ResponderEleccion(
        string id, [FromBody] EleccionRespuesta body, [FromServices] IEleccionPendiente elecciones,
        HttpContext context)
    {
        // Only the "User" claim is read here; no principal is resolved for choices.
        var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
        // Free text wins: with a non-blank Texto, any Opciones are ignored. ResponderTexto
        // returning false maps to 404.
        if (!string.IsNullOrEmpty(usuario) && !string.IsNullOrEmpty(id) && !string.IsNullOrWhiteSpace(body?.Texto))
            return elecciones.ResponderTexto(id, usuario, body.Texto) ? Results.Ok() : Results.NotFound();

        // Options are cleaned first: blanks dropped, the rest trimmed. Example: Texto "  " and
        // Opciones [" A ", ""] reach here and become ["A"].
        var opciones = body?.Opciones?.Where(o => !string.IsNullOrWhiteSpace(o)).Select(o => o.Trim()).ToList();
        // A missing user or id, or an empty list after cleaning, gives 400, never 404.
        if (string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(id) || opciones is null || opciones.Count <= 0)
            return Results.BadRequest();
        return elecciones.Responder(id, usuario, opciones) ? Results.Ok() : Results.NotFound();
    }

    /// <summary>
    /// Cancelling asks the run to stop and answers with its mapped summary.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static IResult Cancelar(
        string runId, [FromServices] RalbeTiaRunStore runs,
        [FromServices] PlanIAStore planes, [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        HttpContext context)
    {
        var principal = ResolverPrincipal(context, null, empresas);
        if (principal is null)
            return Results.Unauthorized();
        // The lookup receives the caller's alias and user with the id; null gives 404.
        var run = runs.Obtener(runId, principal.Alias, principal.Usuario);
        if (run is null)
            return Results.Json(new { error = "Ese turno ya no está disponible." }, statusCode: 404);
        // The summary is mapped right after Cancelar, so it shows the run's state at that moment.
        run.Cancelar();
        return Results.Ok(MapearTurno(run));
    }

    // Un mensaje que el usuario deja en la bandeja de una corrida que sigue viva.
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static IResult Encolar(
        string runId, [FromBody] AgentMensajeEnColaDTO body, [FromServices] RalbeTiaRunStore runs,
        [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        HttpContext context)
    {
        // Queuing needs a principal; only the run lookup uses it.
        var principal = ResolverPrincipal(context, null, empresas);
        if (principal is null)
            return Results.Unauthorized();
        // The body is validated before the lookup, so a bad body gives 400 even for an unknown
        // run.
        if (body is null || string.IsNullOrWhiteSpace(body.Id) || string.IsNullOrWhiteSpace(body.Texto))
            return Results.BadRequest();
        var run = runs.Obtener(runId, principal.Alias, principal.Usuario);
        // An unknown run, a finished run, a run without a Bandeja, or Sumar returning false all
        // answer 200 with Ok=false. The client must read Ok rather than the status code.
        var encolado = run is not null && !run.Terminado && run.Bandeja is { } bandeja && bandeja.Sumar(body.Id, body.Texto);
        return Results.Ok(new AgentMensajeEnColaRespuestaDTO { Ok = encolado });
    }

    /// <summary>
    /// Removing a queued message by its id; the route carries both the run id and the message id.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static IResult QuitarDeLaCola(
        string runId, string id, [FromServices] RalbeTiaRunStore runs,
        [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        HttpContext context)
    {
        var principal = ResolverPrincipal(context, null, empresas);
        if (principal is null)
            return Results.Unauthorized();
        var run = runs.Obtener(runId, principal.Alias, principal.Usuario);
        // Unlike Encolar, this does not check Terminado. A missing run or missing Bandeja gives
        // Ok=false.
        var quitado = run?.Bandeja is { } bandeja && bandeja.Quitar(id);
        return Results.Ok(new AgentMensajeEnColaRespuestaDTO { Ok = quitado });
    }

    // El voto de un turno; los votos en contra quedan además anotados en los logs.
    [Authorize(AuthenticationSchemes = "Bearer")]
    public static IResult Votar(
        [FromBody] AgentFeedbackDTO body, [FromServices] RalbeTiaFeedbackStore feedback,
        [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        [FromServices] SabioAPI.Services.Diagnostics.EventosEnLogs eventos,
        [FromServices] RalbeTiaRunStore runs,
        HttpContext context)
    {
        // A vote needs a principal because it is stored under its alias, user and user type.
        var principal = ResolverPrincipal(context, null, empresas);
        if (principal is null)
            return Results.Unauthorized();
        // Normalizar returns null for a vote it rejects, which ends in 400 before anything is
        // stored.
        var voto = RalbeTiaFeedbackStore.Normalizar(body);
        if (voto is null)
            return Results.Json(new { error = "El voto no es válido." }, statusCode: 400);
        try
        {
            // The vote is stored before any logging. If AnotarVotoEnLogs then throws, the vote
            // stays stored but the caller still gets 500.
            feedback.Registrar(principal.Alias, principal.Usuario, principal.TipoUsuario, voto);
            // The comparison is exact, so only a Valor of "down" is logged.
            if (voto.Valor == "down")
                AnotarVotoEnLogs(eventos, runs, context, principal, voto);
            return Results.Ok();
        }
        catch (Exception ex)
        {
            // TurnId comes from the normalized vote, which is non-null at this point.
            MyLogger.logger.Error(ex, "No se pudo guardar el voto del turno {TurnId}", voto.TurnId);
            return Results.Json(new { error = "No se pudo guardar el voto." }, statusCode: 500);
        }
    }

    // Las empresas que el root puede consultar: sin vitrinas y con conexión; las del
    // playground llevan su nombre, etiqueta y fecha de creación.
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
    public static IResult EmpresasDeConsulta(
        [FromServices] SabioAPI.Services.IConfiguracionEmpresasService empresas,
        [FromServices] SabioAPI.Interfaces.IPlaygroundService playground,
        HttpContext context)
    {
        // A caller who may not query other companies gets an empty list with 200, not 403.
        if (!PuedeConsultarOtraEmpresa(context, SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context)))
            return Results.Ok(new List<AgentEmpresaConsultaDTO>());

        // Playground bases are keyed by alias, so each company needs only one dictionary lookup.
        var delPlayground = SabioAPI.Services.Playground.PlaygroundBases.PorAlias(playground);
        // Showcase aliases and companies without a connection are dropped. Playground companies
        // take the demo's name, label and creation date. Others use their Nombre, falling back to
        // the alias when it is blank.
        var lista = empresas.ListarTodas()
            .Where(c => !CatalogoPiezas.EsAliasVitrina(c.Alias))
            .Where(EmpresaReadOnlySqlExecutor.TieneConexion)
            .Select(c => delPlayground.GetValueOrDefault(c.Alias) is { } demo
                ? new AgentEmpresaConsultaDTO
                {
                    Alias = c.Alias,
                    Nombre = demo.Nombre,
                    Playground = SabioAPI.Services.Playground.PlaygroundBases.Etiqueta(demo),
                    Creada = demo.Creada,
                }
                : new AgentEmpresaConsultaDTO
                {
                    Alias = c.Alias,
                    Nombre = string.IsNullOrWhiteSpace(c.Nombre) ? c.Alias : c.Nombre,
                })
            .ToList();
        // The list keeps the order ListarTodas returns.
        return Results.Ok(lista);
    }

    /// <summary>
    /// Proposals are read back by alias, user, kind and id. A proposal stored for another user or
    /// kind does not match.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    public static IResult PropuestaDeConciliacion(
        string id, [FromServices] RalbeTiaPropuestaStore propuestas, HttpContext context)
    {
        // Both values come straight from claims. A missing one gives 401 without consulting the
        // store.
        var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
        var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
        if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            return Results.Unauthorized();
        // "conciliacion" selects the kind and ConciliacionIAPreviewResponseDTO the type it is read
        // back as. A null result gives 404 with a hint to ask again in the chat.
        var propuesta = propuestas.Recuperar<ConciliacionIAPreviewResponseDTO>(alias, usuario, "conciliacion", id);
        return propuesta is not null
            ? Results.Ok(propuesta)
            : Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
    }

    /// <summary>
    /// Same flow as PropuestaDeConciliacion, for invoice-entry proposals.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    public static IResult PropuestaDeCargaFactura(
        string id, [FromServices] RalbeTiaPropuestaStore propuestas, HttpContext context)
    {
        var alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(context);
        var usuario = context.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
        if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario))
            return Results.Unauthorized();
        // "carga_factura" is the kind and CargaFacturaPreviewDTO the type.
        var propuesta = propuestas.Recuperar<CargaFacturaPreviewDTO>(alias, usuario, "carga_factura", id);
        return propuesta is not null
            ? Results.Ok(propuesta)
            : Results.NotFound(new { error = "La propuesta ya no está disponible: volvé a pedirla en el chat." });
    }
}
