/*
 * Serves the internal playground HTTP API. It creates and manages demos and copies of client
 * databases, takes database files uploaded in resumable pieces, starts long-running cut and
 * migration jobs, keeps the showcase list and streams live notices. Most routes are added to the
 * "playground" group, so they pass PlaygroundAcceso.Filtro and require a Bearer token with the
 * InternoRoot role. The anonymous download and link-upload routes are mapped on the app itself, so
 * the token in their path is the only thing that lets a request through. Handlers delegate to
 * injected services, and most turn a ResponseModelDTO into 200 or 400 through Responder.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Playground;
using SabioAPI.Services.Playground.Fabrica;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Channels;

namespace SabioAPI.MinimalControllers.Interno
{
    /// <summary>
    /// El playground del armador de demos: una demo nueva para mostrar que el sistema
    /// baja a lo concreto, o una copia del cliente para meterle mano.
    /// </summary>
    public static class PlaygroundMinimalController
    {
        /// <summary>
        /// Registers the routes. Routes added through group share its prefix, filter and tag. The
        /// two anonymous routes are added on app with their full path, so neither the group filter
        /// nor the group tag reaches them, which is why they call WithTags themselves.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // The endpoint filter is attached to the group, so it runs for every route built from
            // group and for none of the routes mapped directly on app.
            var group = app.MapGroup("playground")
                .AddEndpointFilter(PlaygroundAcceso.Filtro).WithTags("Playground");

            // Builds a backup of the demo but does not send it in this response. It registers the
            // file under a download token and returns a relative URL, so the browser can later
            // fetch the file without sending the Bearer key.
            group.MapPost("demos/{alias}/entrega",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias,
                       [FromServices] PlaygroundBaseDeTrabajo baseDeTrabajo,
                       [FromServices] PlaygroundDescargas descargas, CancellationToken ct) =>
                {
                    // A null ruta is how ArmarEntregaAsync signals failure. In that case problema
                    // may also be null, which is why a default message takes its place.
                    var (ruta, nombre, bytes, problema) =
                        await baseDeTrabajo.ArmarEntregaAsync(alias, ct);
                    if (ruta == null)
                        return Results.BadRequest(new ErrorModelDTO
                        {
                            ErrorTitle = "Entrega",
                            Detail = problema ?? "No se pudo armar el backup."
                        });
                    // The URL is built from the same prefix that the anonymous download route
                    // below listens on. If either one changes, the other must change with it, or
                    // the returned link gives 404.
                    var token = descargas.Registrar(ruta, nombre);
                    return Results.Ok(new PlaygroundEntregaResponseDTO
                    {
                        Success = true,
                        Url = "playground/descargas/" + token,
                        Nombre = nombre,
                        Bytes = bytes
                    });
                });

            // Serves the recorded SQL of a demo as a file. ScriptFinal returns a nullable value
            // holding the content and the file name, and null becomes 404.
            group.MapGet("demos/{alias}/script",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string alias, [FromServices] PlaygroundBaseDeTrabajo baseDeTrabajo) =>
                {
                    var script = baseDeTrabajo.ScriptFinal(alias);
                    if (script == null)
                        return Results.NotFound(new ErrorModelDTO
                        {
                            ErrorTitle = "Script",
                            Detail = "No hay nada grabado con SQL en esta demo para repetir."
                        });
                    // The text is encoded as UTF-8 bytes and sent as application/sql, with Archivo
                    // as the download name.
                    return Results.File(System.Text.Encoding.UTF8.GetBytes(script.Value.Contenido),
                        "application/sql", script.Value.Archivo);
                });

            // El link de la entrega: el navegador baja el backup sin mandar la clave.
            // El token es de un solo uso; lo borra al bajar.
            app.MapGet("playground/descargas/{token}",
                [AllowAnonymous] ([FromRoute] string token, [FromServices] PlaygroundDescargas descargas) =>
                {
                    // Tomar gives back the stored path and name for the token, or null. Null is
                    // answered with 404, telling the user to request the database again.
                    var entregado = descargas.Tomar(token);
                    if (entregado == null)
                        return Results.NotFound(new ErrorModelDTO
                        {
                            ErrorTitle = "Descarga",
                            Detail = "El link ya se usó o venció: pedí la base de nuevo."
                        });
                    // DeleteOnClose removes the backup from disk when the stream closes, and
                    // Results.File closes the stream once it has been written to the response. The
                    // file therefore lives on disk only until it is downloaded. 81920 is the
                    // stream's buffer size.
                    var archivo = new FileStream(entregado.Value.Archivo, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 81920, FileOptions.DeleteOnClose);
                    return Results.File(archivo, "application/octet-stream", entregado.Value.Nombre);
                })
                .WithTags("Playground");

            // Llegan archivos de la base como ¡Dios nos libre!: no se juntan en la
            // memoria, se van copiando a disco de a pedazos.
            app.MapPut("playground/subidas-por-enlace/{token}",
                [AllowAnonymous] async (
                    [FromRoute] string token, [FromQuery] long? desde, [FromQuery] bool? fin,
                    HttpContext ctx,
                    [FromServices] PlaygroundSubidasPorEnlace enlaces) =>
                {
                    // No Bearer check applies here: a token unknown to Buscar ends the request
                    // with 404 before any file is opened.
                    var enlace = enlaces.Buscar(token);
                    if (enlace == null)
                        return Results.NotFound(new ErrorModelDTO
                        {
                            ErrorTitle = "Subida",
                            Detail = "El enlace ya se usó o venció: pedí otro."
                        });

                    // Becomes true as soon as the next piece would push the file past enlace.Tope.
                    // It stops the read loop and later selects the error answer.
                    var excedido = false;
                    long recibidos;
                    // Without desde, the request carries the whole file or its first piece, so
                    // Create truncates anything left at the path. With desde, the file is opened
                    // as it is so that new bytes can be appended.
                    var archivo = new FileStream(enlace.Ruta, desde.HasValue ? FileMode.Open : FileMode.Create,
                        FileAccess.Write);
                    try
                    {
                        // Resume check, worked through: the file holds 4,000,000 bytes and the
                        // client retries a piece with desde=3,000,000. The handler answers
                        // Recibidos=4,000,000 without reading the body, and the client continues
                        // from there. The finally block still closes the file.
                        if (desde.HasValue && archivo.Length != desde.Value)
                            // Se cortó la conexión acá a la mitad: el historial dice hasta
                            // dónde se guardó y el cliente reanuda desde ahí, sin re-subir.
                            return Results.Ok(new PlaygroundSubidaDTO
                                { Success = true, Id = enlace.Subida, Recibidos = archivo.Length });

                        // Positions the stream at the end so every write appends. Together with
                        // the length check above, this means a piece is written only at the offset
                        // the client named.
                        archivo.Seek(0, SeekOrigin.End);
                        // One 80 KB buffer is reused for the whole body, so memory per request
                        // stays fixed no matter how large the file is.
                        var parte = new byte[81920];
                        while (!excedido)
                        {
                            // Reads whatever the body delivers, up to the buffer size. A result of
                            // 0 means the client finished sending, and the loop ends.
                            var leidas = await ctx.Request.Body.ReadAsync(parte, ctx.RequestAborted);
                            if (leidas == 0)
                                break;
                            // The limit is checked before writing. Example: Tope 1,000,000, file
                            // at 950,000, 81,920 bytes read. 1,031,920 > Tope, so excedido turns
                            // true, that piece is not written and the rest of the body is left
                            // unread.
                            excedido = archivo.Length + leidas > enlace.Tope;
                            if (!excedido)
                                await archivo.WriteAsync(parte.AsMemory(0, leidas), ctx.RequestAborted);
                        }
                        // Recibidos reports the total length on disk, not only the bytes of this
                        // request, so the client always learns the absolute offset to send next.
                        recibidos = archivo.Length;
                    }
                    finally
                    {
                        // The file is closed here so that Borrar or Completar below act on a file
                        // that no handle in this request still holds.
                        await archivo.DisposeAsync();
                    }

                    // && binds tighter than ||, so this reads: excedido, or an empty file when the
                    // request was single-shot (no desde) or marked as the last piece. An empty
                    // middle piece with desde and no fin is not an error and falls through to the
                    // partial answer.
                    if (excedido || recibidos == 0 && (!desde.HasValue || fin == true))
                    {
                        // On failure the link is consumed and the partial file deleted, so a retry
                        // needs a new link. For an oversized file, that new link should be
                        // requested with the right size.
                        enlaces.Gastar(token);
                        PlaygroundSubidas.Borrar(enlace.Ruta);
                        return Results.BadRequest(new ErrorModelDTO
                        {
                            ErrorTitle = "Subida",
                            Detail = excedido
                                ? "El archivo pesa más de lo que se dijo al pedir el enlace: pedí otro con su tamaño."
                                : "No llegó ningún dato: pedí otro enlace."
                        });
                    }
                    // Middle piece of a resumable upload: the token stays alive so the next PUT
                    // can continue, and nothing is completed yet.
                    if (desde.HasValue && fin != true)
                        return Results.Ok(new PlaygroundSubidaDTO
                            { Success = true, Id = enlace.Subida, Recibidos = recibidos });

                    // Reached for a single-shot upload or for the piece with fin=true. The link is
                    // consumed and the file is marked complete through
                    // PlaygroundSubidas.Completar.
                    enlaces.Gastar(token);
                    PlaygroundSubidas.Completar(enlace.Ruta);
                    return Results.Ok(new PlaygroundSubidaDTO
                        { Success = true, Id = enlace.Subida, Recibidos = recibidos });
                })
                .WithMetadata(new DisableRequestSizeLimitAttribute())
                .WithTags("Playground");

            // Lists the available models, answered through Responder.
            group.MapGet("modelos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromServices] IPlaygroundService svc) => Responder(svc.Modelos()));

            // Lists the existing demos.
            group.MapGet("demos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromServices] IPlaygroundService svc) => Responder(svc.Listar()));

            // Creates a demo. When an account is given, the implementations service is told about
            // the new demo afterwards.
            group.MapPost("demos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromBody] PlaygroundCrearRequestDTO pedido, HttpContext ctx,
                       [FromServices] IPlaygroundService svc,
                       [FromServices] IImplementacionesService implementaciones, CancellationToken ct) =>
                {
                    // APedido is always overwritten on the server, whatever the client sent.
                    // Pattern `is > 0` is false for null, zero or negative accounts, and the &&
                    // short-circuit means the landing check is awaited only for a positive
                    // account.
                    pedido.APedido = pedido.Cuenta is > 0
                        && await implementaciones.EsPedidoDeLaLandingAsync(ctx.User.GetAlias(), pedido.Cuenta.Value, ct);
                    // The creator is passed both as the user name from the claims and as the
                    // numeric id read by NumeroUsuario, which is 0 when the claim is missing.
                    var creada = await svc.CrearAsync(
                        pedido, ctx.User.GetUser(), NumeroUsuario(ctx), ct);
                    // Implementations are notified only when creation succeeded, returned a demo
                    // and a positive account was given. A failed creation goes straight to
                    // Responder.
                    if (creada is { Success: true, Demo: not null }
                        && pedido.Cuenta is > 0)
                        await implementaciones.DemoCreadaAsync(ctx.User.GetAlias(),
                            creada.Demo.Alias, creada.Demo.Nombre, pedido.Cuenta.Value,
                            creada.Demo.Modelo, NumeroUsuario(ctx), ct);
                    return Responder(creada);
                });

            // Extends the demo named by alias. The result goes through Responder.
            group.MapPost("demos/{alias}/extender",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string alias, [FromServices] IPlaygroundService svc) =>
                    Responder(svc.Extender(alias)));

            // Deletes the demo, passing the request's cancellation token to the service.
            group.MapDelete("demos/{alias}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias, [FromServices] IPlaygroundService svc,
                       CancellationToken ct) =>
                    Responder(await svc.BorrarAsync(alias, ct)));

            // Returns the demo's questionnaire.
            group.MapGet("demos/{alias}/cuestionario",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string alias, [FromServices] IPlaygroundService svc) =>
                    Responder(svc.Cuestionario(alias)));

            // Returns the demo's flows, passing the cancellation token to the service.
            group.MapGet("demos/{alias}/flujos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias, [FromServices] IPlaygroundService svc,
                       CancellationToken ct) =>
                    Responder(await svc.FlujosAsync(alias, ct)));

            // Saves the answers to the questionnaire. This route is the one that passes espejar:
            // true to ResponderAsync.
            group.MapPut("demos/{alias}/cuestionario",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias,
                       [FromBody] PlaygroundResponderRequestDTO pedido,
                       [FromServices] IPlaygroundService svc, CancellationToken ct) =>
                {
                    // Only pedido.Respuestas reaches the service; any other field of the body is
                    // ignored.
                    var respuesta = await svc.ResponderAsync(alias, pedido.Respuestas, espejar: true, ct);
                    return Responder(respuesta);
                });

            // Todo lo que la cocina fue construyendo con el cliente, sigan o ya
            // terminen: lo que corre ahora manda, lo de antes queda como historia.
            group.MapGet("trabajos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromServices] IPlaygroundService svc) => Responder(svc.Trabajos()));

            // Returns the diagnosis with 200 even when Puede is false. The caller reads Problemas
            // to learn what blocks the cut.
            group.MapPost("demos/{alias}/corte/diagnostico",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias, [FromBody] PlaygroundCorteRequestDTO pedido,
                       [FromServices] PlaygroundCorte corte, CancellationToken ct) =>
                    Results.Ok(await corte.DiagnosticarAsync(alias, pedido.FechaCorte, ct)));

            // Starts a cut as a long-running job. The server diagnoses again instead of relying on
            // any earlier diagnosis, and it answers with the job as soon as it is started.
            group.MapPost("demos/{alias}/corte",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias, [FromBody] PlaygroundCorteRequestDTO pedido,
                       HttpContext ctx, [FromServices] PlaygroundCorte corte,
                       [FromServices] PlaygroundMotor motor, CancellationToken ct) =>
                {
                    // Required before anything else, because ParametrosCorte and the title both
                    // read FechaCorte.Value, which would throw on null.
                    if (pedido.FechaCorte == null)
                        return Results.BadRequest(new ErrorModelDTO
                            { Detail = "Falta la fecha de corte." });

                    // The same diagnosis the diagnostico route returns. On failure, all problems
                    // are joined with spaces into one message.
                    var diagnostico = await corte.DiagnosticarAsync(alias, pedido.FechaCorte, ct);
                    if (!diagnostico.Puede)
                        return Results.BadRequest(new ErrorModelDTO
                            { Detail = string.Join(" ", diagnostico.Problemas) });

                    // The job kind is "corte", the alias becomes its origin and the parameters are
                    // the ones built by ParametrosCorte.
                    var trabajo = motor.Iniciar("corte",
                        PlaygroundCorte.Titulo(corte.NombreDe(alias), pedido.FechaCorte.Value),
                        alias, ParametrosCorte(alias, pedido), ctx.User.GetUser(), NumeroUsuario(ctx));
                    return Results.Ok(new PlaygroundTrabajoLargoResponseDTO
                        { Success = true, Trabajo = trabajo });
                });

            // Diagnoses a migration and returns the result with 200 whether or not it can proceed.
            group.MapPost("migracion/diagnostico",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromBody] PlaygroundMigracionRequestDTO pedido,
                       [FromServices] PlaygroundMigracion migracion, CancellationToken ct) =>
                    Results.Ok(await migracion.DiagnosticarAsync(pedido, ct)));

            // Starts a migration job once a fresh diagnosis allows it.
            group.MapPost("migracion",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromBody] PlaygroundMigracionRequestDTO pedido, HttpContext ctx,
                       [FromServices] PlaygroundMigracion migracion,
                       [FromServices] PlaygroundMotor motor, CancellationToken ct) =>
                {
                    // Unlike the cut, the origin of the job comes from diagnostico.Origen and not
                    // from the request, so the title and parameters use what the diagnosis
                    // resolved.
                    var diagnostico = await migracion.DiagnosticarAsync(pedido, ct);
                    if (!diagnostico.Puede)
                        return Results.BadRequest(new ErrorModelDTO
                            { Detail = string.Join(" ", diagnostico.Problemas) });

                    // Job kind "migracion". The parameters combine the request and the diagnosis.
                    var trabajo = motor.Iniciar("migracion",
                        PlaygroundMigracion.Titulo(diagnostico.Origen), diagnostico.Origen,
                        PlaygroundMigracion.Parametros(pedido, diagnostico), ctx.User.GetUser(),
                        NumeroUsuario(ctx));
                    return Results.Ok(new PlaygroundTrabajoLargoResponseDTO
                        { Success = true, Trabajo = trabajo });
                });

            // Lists long-running jobs. With no origen in the query, null is passed to Listar.
            group.MapGet("trabajos-largos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromQuery] string? origen, [FromServices] PlaygroundMotor motor) =>
                    Results.Ok(new PlaygroundTrabajosLargosResponseDTO
                        { Success = true, Trabajos = motor.Listar(origen) }));

            // Returns the log of a long-running job as the motor gives it back.
            group.MapGet("trabajos-largos/{id}/bitacora",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string id, [FromServices] PlaygroundMotor motor) =>
                    Results.Ok(motor.LeerBitacora(id)));

            // Pausar returns false when the job is not running, which becomes 400.
            group.MapPost("trabajos-largos/{id}/pausar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string id, HttpContext ctx, [FromServices] PlaygroundMotor motor) =>
                    motor.Pausar(id, ctx.User.GetUser())
                        ? Results.Ok(new ResponseModelDTO { Success = true })
                        : Results.BadRequest(new ErrorModelDTO
                            { Detail = "Ese trabajo no está corriendo." }));

            // Resumes a paused job, optionally asking it to continue even when the figures don't
            // match.
            group.MapPost("trabajos-largos/{id}/retomar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string id, [FromQuery] bool? seguirSinCuadre, HttpContext ctx,
                 [FromServices] PlaygroundMotor motor) =>
                {
                    // The extra parameter is sent only when seguirSinCuadre is exactly true.
                    // Otherwise null is passed and the job keeps its stored parameters.
                    var extra = seguirSinCuadre == true
                        ? new Dictionary<string, string> { ["seguir_sin_cuadre"] = "1" } : null;
                    // Retomar returns null when the job cannot resume and fills problema with the
                    // reason, which becomes the 400 detail.
                    var trabajo = motor.Retomar(id, ctx.User.GetUser(), NumeroUsuario(ctx),
                        extra, out var problema);
                    return trabajo != null
                        ? Results.Ok(new PlaygroundTrabajoLargoResponseDTO
                            { Success = true, Trabajo = trabajo })
                        : Results.BadRequest(new ErrorModelDTO
                            { Detail = problema });
                });

            // Cancels a long-running job of PlaygroundMotor, waiting on the cancellation
            // asynchronously.
            group.MapPost("trabajos-largos/{id}/cancelar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string id, HttpContext ctx,
                       [FromServices] PlaygroundMotor motor, CancellationToken ct) =>
                {
                    // False covers both an unknown id and a job that already ended, so both give
                    // the same message.
                    var ok = await motor.CancelarAsync(id, ctx.User.GetUser(), ct);
                    return ok
                        ? Results.Ok(new ResponseModelDTO { Success = true })
                        : Results.BadRequest(new ErrorModelDTO
                            { Detail = "Ese trabajo no existe o ya terminó." });
                });

            // Cancels a job tracked by PlaygroundTrabajos, a different service from the
            // long-running jobs above. The path prefix, trabajos or trabajos-largos, chooses which
            // service handles an id.
            group.MapPost("trabajos/{id}/cancelar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string id, HttpContext ctx,
                 [FromServices] PlaygroundTrabajos trabajos) =>
                    trabajos.Cancelar(id, ctx.User.GetUser())
                        ? Results.Ok(new ResponseModelDTO { Success = true })
                        : Results.BadRequest(new ErrorModelDTO
                            { Detail = "Ese trabajo no existe o ya terminó." }));

            // Updates the demo's structure, recorded under the caller's name and number.
            group.MapPost("demos/{alias}/estructura",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string alias, HttpContext ctx,
                 [FromServices] IPlaygroundService svc) =>
                    Responder(svc.ActualizarEstructura(alias, ctx.User.GetUser(), NumeroUsuario(ctx))));

            // Applies the survey to the demo, under the caller's identity.
            group.MapPost("demos/{alias}/relevamiento/aplicar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string alias, HttpContext ctx,
                 [FromServices] IPlaygroundService svc) =>
                    Responder(svc.AplicarRelevamiento(alias, ctx.User.GetUser(), NumeroUsuario(ctx))));

            // Loads data into the demo. The third argument is always null from this route.
            group.MapPost("demos/{alias}/datos",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string alias, [FromBody] PlaygroundDatosRequestDTO pedido,
                 HttpContext ctx, [FromServices] IPlaygroundService svc) =>
                    Responder(svc.CargarDatos(alias, pedido, null, ctx.User.GetUser(), NumeroUsuario(ctx))));

            // The int route constraint keeps non-numeric tipo segments from matching this route at
            // all.
            group.MapPost("demos/{alias}/acceso/{tipo:int}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias, [FromRoute] int tipo,
                       [FromServices] IPlaygroundService svc) =>
                    Responder(await svc.AccesoAsync(alias, tipo)));

            // Subida por tandas (ver PlaygroundSubidas del lado del servidor).
            group.MapPost("plantillas/subidas",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromQuery] string nombre, [FromQuery] long? tamano, HttpContext ctx,
                 [FromServices] IConfiguration configuracion,
                 [FromServices] IConfiguracionEmpresasService empresas) =>
                {
                    // Resolves the working folder from configuration. When that fails, problema
                    // explains why, and no upload is opened.
                    var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out var problema);
                    if (carpeta == null)
                        return Results.BadRequest(new ErrorModelDTO { Detail = problema });
                    // A missing tamano is passed as 0. Abrir returns the new upload id, or null
                    // with a reason.
                    var subida = PlaygroundSubidas.Abrir(carpeta, nombre, ctx.User.GetUser(), tamano ?? 0, out problema);
                    return subida != null
                        ? Results.Ok(new PlaygroundSubidaDTO { Success = true, Id = subida })
                        : Results.BadRequest(new ErrorModelDTO { Detail = problema });
                });

            // Cada subida lleva su desde: el servidor apendea solo donde dice,
            // así un reintento cae en el mismo lugar en vez de aparecer dos veces.
            group.MapPut("plantillas/subidas/{id}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string id, [FromQuery] long desde, HttpContext ctx,
                       [FromServices] IConfiguration configuracion,
                       [FromServices] IConfiguracionEmpresasService empresas) =>
                {
                    // A null path from RutaSubida becomes 404 before any file is touched.
                    var ruta = RutaSubida(id, configuracion, empresas);
                    if (ruta == null)
                        return Results.NotFound(new ErrorModelDTO { Detail = "No existe esa subida." });
                    // The existing file is opened for writing. With await using, the stream is
                    // released when the handler returns, on every return path.
                    await using var archivo = new FileStream(ruta, FileMode.Open, FileAccess.Write);
                    // Example: the file holds 2,000,000 bytes and desde is 1,000,000. The handler
                    // answers Recibidos=2,000,000 and ignores the body, so a retried piece is
                    // never appended twice.
                    if (archivo.Length != desde)
                        // Ya estaba dentro: el historial dice hasta dónde se guardó
                        // y el cliente reanuda desde ahí.
                        return Results.Ok(new PlaygroundSubidaDTO
                            { Success = true, Id = id, Recibidos = archivo.Length });
                    // Appending happens only after the length matched desde, so writing at the end
                    // is the same as writing at desde.
                    archivo.Seek(0, SeekOrigin.End);
                    // The whole body is copied in a stream-to-stream copy. Unlike the link upload,
                    // no per-upload size limit is checked here, and the request size limit is
                    // disabled by the metadata below.
                    await ctx.Request.Body.CopyToAsync(archivo, ctx.RequestAborted);
                    return Results.Ok(new PlaygroundSubidaDTO
                        { Success = true, Id = id, Recibidos = archivo.Length });
                }).WithMetadata(new DisableRequestSizeLimitAttribute());

            // Closes an upload and, when armar is true, starts building a demo or a client copy
            // from it in the background.
            group.MapPost("plantillas/subidas/{id}/listo",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                (string id, [FromQuery] bool? armar, [FromQuery] string? perfil,
                 [FromQuery] string? demo, [FromQuery] string? prospecto, [FromQuery] bool? copia,
                 [FromQuery] string? tipo, HttpContext ctx,
                 [FromServices] IPlaygroundFabricaService fabrica,
                 [FromServices] IConfiguration configuracion,
                 [FromServices] IConfiguracionEmpresasService empresas,
                 [FromServices] IServiceScopeFactory scopes) =>
                {
                    var ruta = RutaSubida(id, configuracion, empresas);
                    if (ruta == null)
                        return Results.NotFound(new ErrorModelDTO { Detail = "No existe esa subida." });
                    // The upload is marked complete before armar is looked at, so a call without
                    // armar just finishes the file.
                    PlaygroundSubidas.Completar(ruta);
                    if (armar != true)
                        return Results.Ok(new PlaygroundSubidaDTO { Success = true, Id = id });

                    // The free-space check runs only when the folder resolves. If it doesn't, the
                    // check is skipped and problema is not used.
                    var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out var problema);
                    if (carpeta != null)
                    {
                        var faltaEspacio = PlaygroundSubidas.FaltaLugarParaArmar(carpeta, ruta);
                        if (faltaEspacio != null)
                            return Results.BadRequest(new ErrorModelDTO { Detail = faltaEspacio });
                    }

                    var usuario = ctx.User.GetUser();
                    var numero = NumeroUsuario(ctx);
                    // The origin is derived from the stored upload name when Leer finds it, and
                    // from the upload id when it doesn't.
                    var origen = PlaygroundSubidas.Origen(PlaygroundSubidas.Leer(ruta)?.Nombre ?? id);
                    // The upload counts as a copy when copia is true or when tipo names a client
                    // type.
                    var esCopia = copia == true || PlaygroundTipos.EsDeCliente(tipo);
                    // Example: tipo null with copia=true gives "copia". Both absent gives "demo".
                    // A client type gives its normalized name, which may be "corte" or
                    // "investigacion", and those values feed the two flags passed to Iniciar.
                    var tipoBase = PlaygroundTipos.EsDeCliente(tipo) ? PlaygroundTipos.Normalizar(tipo)
                        : esCopia ? "copia" : "demo";
                    // Callback handed to the factory. It receives the model to use and returns a
                    // text describing the outcome, which the factory keeps with the job.
                    Func<string, Task<string>> crear = async modelo =>
                    {
                        // El armado corre en un trabajo de fondo que sigue aunque el
                        // navegador ya cortó: ahí se arma el playground con su propio ámbito.
                        using var scope = scopes.CreateScope();
                        // Naming order: an explicit demo name, trimmed. Then, for copies, the name
                        // built from the base type and origin. Otherwise "Demo " plus the
                        // template's profile, or "de prueba" when no template is found.
                        var nombre = !string.IsNullOrWhiteSpace(demo)
                            ? demo.Trim()
                            : esCopia
                                ? PlaygroundTipos.NombreDeBase(tipoBase, origen)
                                : "Demo " + (fabrica.PlantillaDe(origen)?.Perfil ?? "de prueba");
                        // The service is resolved from the new scope and called with
                        // CancellationToken.None, because the request's own scope and token end
                        // when this response is sent.
                        var creada = await scope.ServiceProvider.GetRequiredService<IPlaygroundService>()
                            .CrearAsync(new PlaygroundCrearRequestDTO
                            {
                                Modelo = modelo,
                                Nombre = nombre,
                                Prospecto = string.IsNullOrWhiteSpace(prospecto) ? null : prospecto.Trim(),
                                Tipo = esCopia ? tipoBase : null
                            }, usuario, numero, CancellationToken.None);
                        // A failed creation still returns a message instead of throwing, using the
                        // error detail if there is one.
                        return creada.Demo == null
                            ? "No se pudo crear: " + creada.Error?.Detail
                            : $"Se creó {(esCopia ? "la base de cliente (" + PlaygroundTipos.Nombre(tipoBase).ToLowerInvariant() + ")" : "la demo")} {creada.Demo.Nombre} ({creada.Demo.Alias}).";
                    };
                    // The build starts with the uploaded file's path. Its success is reported only
                    // as a null Error.
                    var inicio = fabrica.Iniciar(origen, perfil, usuario, numero, ruta, crear, esCopia,
                        tipoBase == "corte", tipoBase == "investigacion");
                    if (inicio.Error == null)
                        return Results.Ok(new PlaygroundSubidaDTO { Success = true, Id = id });
                    // When the build cannot start, the uploaded file is deleted, so the upload
                    // must be sent again.
                    PlaygroundSubidas.Borrar(ruta);
                    return Results.BadRequest(new ErrorModelDTO { Detail = inicio.Error });
                });

            // Returns the showcase.
            group.MapGet("vitrina",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromServices] IPlaygroundService svc) => Responder(svc.Vitrina()));
            // Adds an entry to the showcase under the caller's identity.
            group.MapPost("vitrina",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromBody] PlaygroundVitrinaDemoRequestDTO pedido, HttpContext ctx,
                 [FromServices] IPlaygroundService svc) =>
                    Responder(svc.CargarVitrina(pedido, ctx.User.GetUser(), NumeroUsuario(ctx))));
            // Changes the showcase entry with that id.
            group.MapPut("vitrina/{id}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string id, [FromBody] PlaygroundVitrinaDemoRequestDTO pedido,
                 [FromServices] IPlaygroundService svc) =>
                    Responder(svc.CambiarVitrina(id, pedido)));
            // Reorders the showcase using the list of ids sent in the body.
            group.MapPost("vitrina/orden",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromBody] List<string> ids, [FromServices] IPlaygroundService svc) =>
                    Responder(svc.OrdenarVitrina(ids)));
            // Turns the showcase on or off according to valor.
            group.MapPost("vitrina/prendida",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromQuery] bool valor, [FromServices] IPlaygroundService svc) =>
                    Responder(svc.PrenderVitrina(valor)));
            // Removes a showcase entry asynchronously.
            group.MapDelete("vitrina/{id}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string id, [FromServices] IPlaygroundService svc,
                       CancellationToken ct) =>
                    Responder(await svc.QuitarVitrinaAsync(id, ct)));

            // Returns the demo's text report inside an anonymous object that always has Success
            // set to true.
            group.MapGet("demos/{alias}/radiografia",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias, [FromServices] PlaygroundAjustes ajustes,
                       CancellationToken ct) =>
                    Results.Ok(new { Success = true, Texto = await ajustes.RadiografiaAsync(alias, ct) }));

            // A failed summary returns only its Error with 400. A successful one returns the whole
            // summary.
            group.MapGet("demos/{alias}/resumen",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias, [FromServices] PlaygroundAjustes ajustes,
                       CancellationToken ct) =>
                {
                    var resumen = await ajustes.ResumenAsync(alias, ct);
                    return resumen.Success
                        ? Results.Ok(resumen)
                        : Results.BadRequest(resumen.Error);
                });

            // Applies a list of adjustments to the demo.
            group.MapPost("demos/{alias}/ajustes",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async ([FromRoute] string alias,
                       [FromBody] List<PlaygroundAjusteDTO> cambios,
                       [FromServices] PlaygroundAjustes ajustes, CancellationToken ct) =>
                {
                    // The result is always returned with 200, whatever it contains. The caller
                    // must inspect it for failures.
                    var resultado = await ajustes.AplicarAsync(alias, cambios, ct);
                    return Results.Ok(resultado);
                });

            // Lists the recipes found in the working folder. When the folder cannot be resolved,
            // the reason is returned with 400.
            group.MapGet("recetas",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromServices] IPlaygroundFabricaService fabrica,
                 [FromServices] IConfiguration configuracion,
                 [FromServices] IConfiguracionEmpresasService empresas) =>
                {
                    var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out var problema);
                    return carpeta != null
                        ? Results.Ok(new PlaygroundRecetasResponseDTO
                            { Success = true, Recetas = PlaygroundRecetas.Listar(configuracion, carpeta, fabrica) })
                        : Results.BadRequest(new ErrorModelDTO { Detail = problema });
                });

            // Starts a build from a recipe chosen by its client name.
            group.MapPost("recetas/{cliente}/preparar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                ([FromRoute] string cliente, HttpContext ctx,
                 [FromServices] IPlaygroundFabricaService fabrica,
                 [FromServices] IConfiguration configuracion,
                 [FromServices] IConfiguracionEmpresasService empresas) =>
                {
                    // The folder is resolved again here, because recipes are listed from it.
                    var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out var problema);
                    if (carpeta == null)
                        return Results.BadRequest(new ErrorModelDTO { Detail = problema });
                    // Client names are compared ignoring case, and the first match wins.
                    var receta = PlaygroundRecetas.Listar(configuracion, carpeta, fabrica)
                        .FirstOrDefault(r => string.Equals(r.Cliente, cliente, StringComparison.OrdinalIgnoreCase));
                    if (receta == null)
                        return Results.NotFound(new ErrorModelDTO
                            { Detail = cliente + " no es una receta (no tiene ficha con rubro)." });
                    // The build starts from the recipe's origin with no profile. Only an error
                    // returned by Iniciar is reported.
                    var inicio = fabrica.Iniciar(receta.Origen, null, ctx.User.GetUser(), NumeroUsuario(ctx));
                    return inicio.Error == null
                        ? Results.Ok(new ResponseModelDTO { Success = true })
                        : Results.BadRequest(new ErrorModelDTO { Detail = inicio.Error });
                });

            // En vivo. Un lector aparte: el fabricador que dispare la receta se sienta
            // acá y va viendo lo que pasa.
            group.MapGet("stream",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
                async (HttpContext http, [FromServices] PlaygroundEnVivo enVivo,
                       CancellationToken ct) =>
                    await EnVivoAsync(http, enVivo, ct));
        }

        /// <summary>
        /// Avisos en vivo: un trozo chico por línea, y el cliente va dibujando el tablero.
        /// </summary>
        private static async Task<IResult> EnVivoAsync(
            HttpContext http, PlaygroundEnVivo enVivo, CancellationToken ct)
        {
            // Newline-delimited JSON: each notice is one JSON object on its own line, so the
            // client can act on each line as it arrives.
            http.Response.ContentType = "application/x-ndjson";
            // Caching is disabled, and the X-Accel-Buffering header asks proxies that honor it not
            // to hold the stream back.
            http.Response.Headers.CacheControl = "no-cache, no-store";
            http.Response.Headers["X-Accel-Buffering"] = "no";
            // Output buffering is turned off, when that feature is present, so each flushed line
            // leaves the server at once.
            http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

            // Registers a listener and gets its id together with the reader of its notices. The
            // same id must be passed to Cerrar when the stream ends.
            var (id, lector) = enVivo.Abrir();

            // Serializes a notice, appends the newline separator and flushes, so each notice
            // reaches the client as soon as it is written.
            async Task Mandar(PlaygroundEnVivoDTO aviso)
            {
                var linea = System.Text.Json.JsonSerializer.Serialize(aviso) + "\n";
                await http.Response.WriteAsync(linea, ct);
                await http.Response.Body.FlushAsync(ct);
            }

            try
            {
                // An empty first notice is sent so that headers and a first line go out right
                // away, before any real notice exists.
                await Mandar(new PlaygroundEnVivoDTO());
                // One pending read is kept across loop turns. A heartbeat does not replace it, so
                // a notice that arrives during a heartbeat is still delivered.
                var leer = lector.ReadAsync(ct).AsTask();
                while (!ct.IsCancellationRequested)
                {
                    // A fresh linked source for each turn lets the delay be cancelled when the
                    // read wins, instead of leaving its timer running.
                    using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // True when the read finished first. Otherwise the 25-second delay ran out.
                    var llego = await Task.WhenAny(leer, Task.Delay(Latido, espera.Token)) == (Task)leer;
                    // Cancels the delay in both cases. After a timeout it is already finished, so
                    // cancelling does nothing.
                    await espera.CancelAsync();
                    if (llego)
                    {
                        // Awaiting a read whose channel was closed throws ChannelClosedException,
                        // which ends the stream quietly through the catch below.
                        await Mandar(await leer);
                        leer = lector.ReadAsync(ct).AsTask();
                    }
                    else
                        // Latido: corta la espera entre conexiones que tiran los proxys.
                        await Mandar(new PlaygroundEnVivoDTO());
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ChannelClosedException)
            {
            }
            finally
            {
                // Runs on disconnect, cancellation or channel close, so the listener is always
                // removed.
                enVivo.Cerrar(id);
            }
            // The response body has already been written, so no further result body is sent.
            return Results.Empty;
        }

        /// <summary>
        /// Heartbeat interval: after 25 seconds with no notice, an empty notice is sent.
        /// </summary>
        private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);


        /// <summary>
        /// Maps an upload id to its path under the working folder. When the folder cannot be
        /// resolved, the result is null and the reason is dropped.
        /// </summary>
        private static string RutaSubida(string id, IConfiguration configuracion, IConfiguracionEmpresasService empresas)
        {
            var carpeta = PlaygroundRutas.Carpeta(configuracion, empresas, out _);
            return carpeta == null ? null : PlaygroundSubidas.Ruta(carpeta, id);
        }

        /// <summary>
        /// Lo que le manda la pantalla al trabajo del corte: el origen, el día y las
        /// reglas extra que se pidieron.
        /// </summary>
        internal static Dictionary<string, string> ParametrosCorte(string alias, PlaygroundCorteRequestDTO pedido)
        {
            // FechaCorte must not be null; the cut route checks this first. The date is written as
            // year-month-day with the invariant culture, so the server's culture cannot change the
            // format. Extra rules are sent as a JSON array when present, and as an empty string
            // when absent or empty.
            var parametros = new Dictionary<string, string>
            {
                ["origen"] = alias,
                ["fecha"] = pedido.FechaCorte.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["reglas"] = pedido.ReglasExtra is { Count: > 0 } reglas
                    ? JsonSerializer.Serialize(reglas) : ""
            };
            return parametros;
        }

        /// <summary>
        /// Reads the numeric user id from the "UserId" claim.
        /// </summary>
        private static int NumeroUsuario(HttpContext ctx)
        {
            // TryParse fails on null or non-numeric text, so a missing claim or a value like "abc"
            // both give 0.
            static int N(string v) => int.TryParse(v, out var n) ? n : 0;
            return N(ctx.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value);
        }

        /// <summary>
        /// Success sends the whole DTO with 200. Failure sends only its Error with 400.
        /// </summary>
        private static IResult Responder(ResponseModelDTO r) =>
            r.Success ? Results.Ok(r) : Results.BadRequest(r.Error);
    }
}
