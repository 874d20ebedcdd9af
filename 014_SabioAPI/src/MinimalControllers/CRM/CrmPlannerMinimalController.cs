/*
 * Maps the CRM planner's HTTP endpoints under "crm/planner": plans, single tasks with their
 * comments, checklist, labels, attachments and recordings, label and leader configuration,
 * permissions, mail-based planning, and a live change stream. Most handlers pass their work to a
 * planner, access, mail or recordings service through EjecutarAsync, which reads the caller's
 * alias and turns the service's exceptions into HTTP status codes. The mail proposal and the live
 * stream instead write newline-delimited JSON straight to the response, and the attachment
 * download and video routes return files. All routes share the group's "RequireInterno" policy
 * except the video route, which is mapped on the app as anonymous and is guarded by a signed URL.
 * Map registers everything, including the recording routes through MapGrabaciones, so it is meant
 * to run once at startup.
 */
using Comunes;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using ICrmPlannerGrabacionesService = SabioAPI.Services.CRM.ICrmPlannerGrabacionesService;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.AspNetCore.Mvc;
using System.Net.Mime;

namespace SabioAPI.MinimalControllers.CRM
{
    // Planner de CRM, el del antiguo `crm/planner.php`. Es el planificador de la empresa:
    // las tareas agrupadas por cliente dentro de cada plan (Cierres, Prospectos, Salida,
    // Requerimiento); no son las tareas por empleado de `tareas.TareasWeb`, que siguen en
    // su `TareasMinimalController`.
    public static class CrmPlannerMinimalController
    {
        /// <summary>
        /// Registers every planner route on the application, building one group and then handing it
        /// to MapGrabaciones for the recording endpoints.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // Every route mapped on this group inherits the prefix, the authorization policy and
            // the OpenAPI tag; a route mapped on app instead, like the video one, gets none of
            // them and must repeat the tag itself.
            var grupo = app.MapGroup("crm/planner")
                .RequireAuthorization("RequireInterno")
                .WithTags("CRM - Planner");

            // Los planes de un tipo: qué cuentas tienen tareas abiertas, o se cerraron
            // hasta hace poco. Si no llega tipo, todos.
            grupo.MapGet("planes", async (int? tipo, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("leer los planes", alias => planner.PlanesAsync(alias, tipo, ct)))
                .WithName("CrmPlannerPlanes")
                .WithSummary("Clientes con tareas abiertas o recientes, con su avance")
                .Produces<List<CrmPlannerPlanDTO>>();

            // The int constraint makes a non-numeric cuenta miss this route entirely, so the
            // handler only ever sees a number; tipo comes from the query string and stays null
            // when absent.
            grupo.MapDelete("planes/{cuenta:int}", async (int cuenta, int? tipo, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("eliminar el plan", alias => planner.EliminarPlanAsync(alias, cuenta, tipo, ct)))
                .WithName("CrmPlannerEliminarPlan")
                .WithSummary("Elimina todas las tareas de un plan (de un tipo, si viene); quien lo dirige")
                .Produces<int>();

            // Removing a task goes through the same wrapper as the reads, so permission failures
            // reported by the service surface as 403 and a missing task as 404.
            grupo.MapDelete("tareas/{numero:int}", async (int numero, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("eliminar la tarea", alias => planner.EliminarAsync(alias, numero, ct)))
                .WithName("CrmPlannerEliminarTarea")
                .WithSummary("Elimina una tarea con sus extras, adjuntos y grabaciones; quien dirige el plan")
                .Produces<string>();

            // Etiquetas y líderes. Las manejan el dueño del plan o quien
            // lo dirige, pues donde dirige ya no hay uno solo.
            grupo.MapGet("config", (HttpContext http, ICrmPlannerService planner) =>
                http.EjecutarAsync("leer las etiquetas", alias => Task.FromResult(planner.LeerConfig(alias))))
                .WithName("CrmPlannerConfig")
                .WithSummary("Etiquetas y líderes de los planes de la empresa")
                .Produces<CrmPlannerConfigDTO>();

            // The whole configuration arrives in the body and the saved configuration is sent
            // back, so the client can replace its copy with the response.
            grupo.MapPut("config", async ([FromBody] CrmPlannerConfigDTO config, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("guardar las etiquetas", alias => planner.GuardarConfigAsync(alias, config, ct)))
                .WithName("CrmPlannerGuardarConfig")
                .WithSummary("Guarda las etiquetas (supervisor o PLANDIRIGE)")
                .Produces<CrmPlannerConfigDTO>();

            // Qué puede hacer quien llega al Planner: el front saca de aquí quién
            // elige al líder y quién se esconde del Plan.
            grupo.MapGet("permisos", async (HttpContext http, ICrmPlannerAccesoService acceso, CancellationToken ct) =>
                await http.EjecutarAsync("leer tus permisos del Planner", alias => acceso.PermisosAsync(alias, ct)))
                .WithName("CrmPlannerPermisos")
                .WithSummary("Si el usuario usa el Planner, si dirige los planes, y su usuario y responsable")
                .Produces<CrmPlannerPermisosDTO>();

            // Leader assignment is handled by the access service rather than the planner service,
            // yet it answers with the same configuration DTO as the config PUT.
            grupo.MapPut("lider", async ([FromBody] CrmPlannerAsignarLiderDTO pedido, HttpContext http, ICrmPlannerAccesoService acceso, CancellationToken ct) =>
                await http.EjecutarAsync("elegir el líder del plan", alias => acceso.AsignarLiderAsync(alias, pedido, ct)))
                .WithName("CrmPlannerLider")
                .WithSummary("Elige o saca el líder de un plan (supervisor o PLANDIRIGE)")
                .Produces<CrmPlannerConfigDTO>();

            // Returns the task's extras DTO, the same shape most task-level write routes below
            // answer with, so the client can redraw the task from any of them.
            grupo.MapGet("tareas/{numero:int}", async (int numero, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("leer la tarea", alias => planner.ObtenerAsync(alias, numero, ct)))
                .WithName("CrmPlannerTarea")
                .WithSummary("Comentarios, checklist, etiquetas, adjuntos y actividad de la tarea")
                .Produces<CrmPlannerExtraDTO>();

            // Comentarios: el crm/planner.php los editaba y borraba a nombre de cualquiera
            // con solo el alias en la operación. Aquí solo los puede cambiar su dueño.
            grupo.MapPost("tareas/{numero:int}/comentarios", async (int numero, [FromBody] CrmPlannerTextoDTO pedido, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("comentar", alias => planner.ComentarAsync(alias, numero, pedido.Texto, ct)))
                .WithName("CrmPlannerComentar")
                .WithSummary("Suma un comentario")
                .Produces<CrmPlannerExtraDTO>();

            // The comment id is a string route value with no constraint, and only the Texto field
            // of the body is passed on.
            grupo.MapPut("tareas/{numero:int}/comentarios/{id}", async (int numero, string id, [FromBody] CrmPlannerTextoDTO pedido, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("cambiar el comentario", alias => planner.EditarComentarioAsync(alias, numero, id, pedido.Texto, ct)))
                .WithName("CrmPlannerEditarComentario")
                .WithSummary("Edita (o borra con texto vacío) un comentario propio")
                .Produces<CrmPlannerExtraDTO>();

            // Only the body's Texto reaches the service; the new step's id is left to the service.
            grupo.MapPost("tareas/{numero:int}/checklist", async (int numero, [FromBody] CrmPlannerTextoDTO pedido, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("sumar el paso", alias => planner.AgregarPasoAsync(alias, numero, pedido.Texto, ct)))
                .WithName("CrmPlannerAgregarPaso")
                .WithSummary("Suma un paso al checklist")
                .Produces<CrmPlannerExtraDTO>();

            // hecho and borrar are bound from the query string because they lack FromBody, and an
            // absent one becomes false; for example a bare PUT with no query unmarks the step,
            // while ?borrar=true asks for removal, with any precedence between the two flags
            // decided by the service.
            grupo.MapPut("tareas/{numero:int}/checklist/{id}", async (int numero, string id, bool? hecho, bool? borrar, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("cambiar el paso", alias => planner.MarcarPasoAsync(alias, numero, id, hecho ?? false, borrar ?? false, ct)))
                .WithName("CrmPlannerMarcarPaso")
                .WithSummary("Marca, desmarca o saca un paso")
                .Produces<CrmPlannerExtraDTO>();

            // Etiquetas y prioridad de la tarea. No caben en el editar de la tarea:
            // ese lo llama el LLM y puede llevarse una etiqueta que no existe.
            grupo.MapPut("tareas/{numero:int}/marcas", async (int numero, [FromBody] CrmPlannerMarcasDTO pedido, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("cambiar las etiquetas", alias => planner.MarcarAsync(alias, numero, pedido, ct)))
                .WithName("CrmPlannerMarcas")
                .WithSummary("Etiquetas y prioridad de la tarea")
                .Produces<CrmPlannerExtraDTO>();

            // Adjuntos de la tarea. Miden el avance tanto como las grabaciones, que
            // ya llevan su propio par de endpoints.
            grupo.MapPost("tareas/{numero:int}/adjuntos", async (int numero, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
            {
                // ReadFormAsync throws on a request that is not form-encoded, and this check runs
                // outside EjecutarAsync, so without it such a request would not become a clean
                // 400.
                if (!http.Request.HasFormContentType)
                    return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("Falta el archivo."));

                // The form is read and the file buffered before EjecutarAsync checks the alias, so
                // the 400 answers here come before any 401.
                var form = await http.Request.ReadFormAsync(ct);
                // Only the first file of the form is used; any further files are ignored.
                var archivo = form.Files.FirstOrDefault();
                if (archivo is null) return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("Falta el archivo."));
                // The limit is 15 × 1024 × 1024 = 15,728,640 bytes, written with a long literal; a
                // file of exactly that size passes and one byte more is refused.
                if (archivo.Length > 15L * 1024 * 1024)
                    return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("El archivo pasa de 15 MB."));

                // The service takes a byte array, so the whole upload is held in memory; the
                // stream is disposed when the handler returns, after ToArray has copied it.
                using var ms = new MemoryStream();
                await archivo.CopyToAsync(ms, ct);
                // Only the service call runs inside EjecutarAsync, so its exceptions and the
                // missing-alias case get the same status mapping as the other routes.
                return await http.EjecutarAsync("adjuntar el archivo", alias =>
                    planner.AdjuntarAsync(alias, numero, archivo.FileName, archivo.ContentType, ms.ToArray(), ct, true));
            })
            .DisableAntiforgery()
            .WithName("CrmPlannerAdjuntar")
            .WithSummary("Adjunta un archivo a la tarea (hasta 15 MB)")
            .Produces<CrmPlannerExtraDTO>();

            // Como el del cotizador (CotizadorMinimalController.SurtidaArchivo): el .ashx lo
            // bajaba aunque no fuera mío. Aquí solo quienes ven la tarea.
            grupo.MapGet("tareas/{numero:int}/adjuntos/{adjunto:int}", async (int numero, int adjunto, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
            {
                // This route builds its own result because it returns file bytes rather than an
                // Ok-wrapped DTO, so it checks the alias itself, and service exceptions here are
                // not translated into status codes.
                var alias = http.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // A null result covers every case where the service hands nothing back, and all of
                // them become the same 404.
                var archivo = await planner.BajarAdjuntoAsync(alias, numero, adjunto, ct);
                // Passing the stored name to Results.File sends it as the download file name, with
                // the stored content type.
                return archivo is null
                    ? Results.NotFound(new MensajeRespuestaGenericoDTO<string>("El adjunto ya no está."))
                    : Results.File(archivo.Value.Contenido, archivo.Value.Tipo, archivo.Value.Nombre);
            })
            .WithName("CrmPlannerBajarAdjunto")
            .WithSummary("Baja un adjunto de la tarea");

            // Answers with the updated task extras, so the client sees the attachment list without
            // it.
            grupo.MapDelete("tareas/{numero:int}/adjuntos/{adjunto:int}", async (int numero, int adjunto, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("sacar el adjunto", alias => planner.QuitarAdjuntoAsync(alias, numero, adjunto, ct)))
                .WithName("CrmPlannerQuitarAdjunto")
                .WithSummary("Saca un adjunto")
                .Produces<CrmPlannerExtraDTO>();

            // Recording routes are added to the same group, except the anonymous video route that
            // MapGrabaciones maps on app.
            MapGrabaciones(app, grupo);

            // Produces an int count from the service; the request DTO carries the cutoff the
            // summary mentions.
            grupo.MapPost("cerrar-vencidas", async ([FromBody] CrmPlannerCerrarVencidasDTO pedido, HttpContext http, ICrmPlannerService planner, CancellationToken ct) =>
                await http.EjecutarAsync("cerrar las vencidas", alias => planner.CerrarVencidasAsync(alias, pedido, ct)))
                .WithName("CrmPlannerCerrarVencidas")
                .WithSummary("Cierra en tanda las tareas vencidas antes de una fecha (supervisor)")
                .Produces<int>();

            // El correo como fuente: Selrovik lee el hilo y propone el plan. Streaming
            // por ndjson igual que el generador de listas: el front pinta lo que va haciendo.
            grupo.MapPost("desde-mail/propuesta", async ([FromBody] CrmPlannerDesdeMailDTO pedido, HttpContext context, ICrmPlannerMailService planificar, CancellationToken ct) =>
            {
                // Checked by hand because this handler streams its own body instead of returning
                // one result through EjecutarAsync.
                var alias = context.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // Headers must be set before the first write; once a line is flushed the status is
                // fixed at 200, which is why every later failure is reported as an ndjson line.
                context.Response.ContentType = "application/x-ndjson";
                context.Response.Headers.CacheControl = "no-cache, no-store";
                context.Response.Headers["X-Accel-Buffering"] = "no";
                // Turning off response buffering, together with the flush after each line, lets
                // each progress line reach the client as soon as it is written.
                context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();

                // One writer at a time: the service's progress callback and the final line all
                // write to the same response, and overlapping writes on it are not allowed.
                var escribir = new SemaphoreSlim(1, 1);

                // Una línea del ndjson, con el seguro del cierre y el vaciado.
                async Task progreso(CrmPlannerProgresoDTO evento)
                {
                    // Waiting on the token means a cancelled request stops before writing; the
                    // OperationCanceledException it throws inside the try is swallowed below.
                    await escribir.WaitAsync(ct);
                    try
                    {
                        // Each event is one JSON object followed by a newline, serialized with the
                        // shared web options so property names arrive in camelCase.
                        await context.Response.WriteAsync(JsonSerializer.Serialize(evento, JsonEventos) + "\n", ct);
                        await context.Response.Body.FlushAsync(ct);
                    }
                    finally { escribir.Release(); }
                }

                try
                {
                    // The callback returns the Task of the write, so the service can await each
                    // progress line before moving on.
                    var propuesta = await planificar.ProponerAsync(alias, pedido,
                        (paso, texto) => progreso(new CrmPlannerProgresoDTO { Paso = paso, Texto = texto }), ct);

                    // The last line always carries the proposal, success or not; for example a
                    // failed result with no Error gives Paso "error" and Texto "No se pudo
                    // planificar el mail.".
                    await progreso(new CrmPlannerProgresoDTO
                    {
                        Paso = propuesta.Success ? "listo" : "error",
                        Texto = propuesta.Success ? "Listo." : propuesta.Error?.Detail ?? "No se pudo planificar el mail.",
                        Propuesta = propuesta
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Only unexpected exceptions are logged; a cancelled request ends quietly with
                    // nothing more written.
                    MyLogger.logger.Error(ex, "CRM Planner: no se pudo planificar un mail ({Alias})", alias);
                    // The client still gets a final error line, since the 200 status cannot be
                    // changed after streaming began.
                    await progreso(new CrmPlannerProgresoDTO { Paso = "error", Texto = "No se pudo planificar el mail." });
                }

                // The body has already been written, so an empty result keeps the framework from
                // writing anything more.
                return Results.Empty;
            })
            .WithName("CrmPlannerPropuestaDesdeMail")
            .WithSummary("Selrovik lee el hilo y sus archivos y propone el plan (ndjson con el avance; el último renglón trae la propuesta)");

            // Adds a mail to an existing task and, like the create route below, answers with the
            // DTO of the created items.
            grupo.MapPost("desde-mail/sumar", async ([FromBody] CrmPlannerSumarDesdeMailDTO pedido, HttpContext http, ICrmPlannerMailService planificar, CancellationToken ct) =>
                await http.EjecutarAsync("sumar el mail a la tarea", alias => planificar.SumarAsync(alias, pedido, ct)))
                .WithName("CrmPlannerSumarDesdeMail")
                .WithSummary("Suma un mail a una tarea que ya existe: comentario, origen y archivos")
                .Produces<CrmPlannerCreadasDTO>();

            // Creates the tasks the user confirmed from the proposal; the body carries them rather
            // than re-reading the mail.
            grupo.MapPost("desde-mail", async ([FromBody] CrmPlannerCrearDesdeMailDTO pedido, HttpContext http, ICrmPlannerMailService planificar, CancellationToken ct) =>
                await http.EjecutarAsync("crear las tareas del mail", alias => planificar.CrearAsync(alias, pedido, ct)))
                .WithName("CrmPlannerCrearDesdeMail")
                .WithSummary("Crea en el plan del cliente las tareas confirmadas del mail")
                .Produces<CrmPlannerCreadasDTO>();

            // Los cambios del Planner en vivo: quien abre el crm/planner se suscribe
            // aquí y los eventos llegan por el mismo ndjson del generador de listas.
            grupo.MapGet("stream", async (HttpContext context, ICrmPlannerService planner, CancellationToken ct) =>
            {
                // Same manual alias check as the mail proposal, for the same reason: the handler
                // owns the response body.
                var alias = context.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                context.Response.ContentType = "application/x-ndjson";
                context.Response.Headers.CacheControl = "no-cache, no-store";
                context.Response.Headers["X-Accel-Buffering"] = "no"; // que el proxy no acumule
                context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();

                // The enumerator is driven by hand instead of await foreach, so a pending
                // MoveNextAsync can race the heartbeat timer without starting a second one while
                // the first is still running.
                var eventos = planner.SuscribirseAsync(alias, ct).GetAsyncEnumerator(ct);
                // Declared outside the try so the finally block can see a move that is still
                // pending when cancellation arrives.
                Task<bool>? siguiente = null;
                try
                {
                    // AsTask turns the ValueTask into a Task, which can be passed to WhenAny and
                    // then awaited again; a ValueTask may be awaited only once.
                    siguiente = eventos.MoveNextAsync().AsTask();
                    while (true)
                    {
                        // A fresh 25-second delay is raced against the same pending move on each
                        // turn; if the token fires, the delay completes cancelled and wins, and
                        // the throw just below ends the loop.
                        var ganador = await Task.WhenAny(siguiente, Task.Delay(Latido, ct));
                        if (ganador != siguiente)
                        {
                            // Latido: una línea vacía para ver que la conexión siga viva.
                            ct.ThrowIfCancellationRequested();
                            // Clients reading this stream must skip empty lines, since a quiet
                            // connection gets one every 25 seconds.
                            await context.Response.WriteAsync("\n", ct);
                            await context.Response.Body.FlushAsync(ct);
                            // Loops back with the same pending move, so no event is lost or
                            // requested twice.
                            continue;
                        }
                        // False means the subscription ended, and the handler finishes normally.
                        if (!await siguiente) break;

                        // Current is read only after the move returned true, and the next move
                        // starts only after this write, so events go out in the order they were
                        // produced.
                        await context.Response.WriteAsync(JsonSerializer.Serialize(eventos.Current, JsonEventos) + "\n", ct);
                        await context.Response.Body.FlushAsync(ct);
                        siguiente = eventos.MoveNextAsync().AsTask();
                    }
                }
                catch (OperationCanceledException) { }
                finally
                {
                    // Si la cancelación llegó antes de que el MoveNextAsync pendiente
                    // terminara, hay que esperarlo antes de cerrar el enumerador; si no, el
                    // DisposeAsync lanza NotSupportedException.
                    if (siguiente is { IsCompleted: false } && ct.IsCancellationRequested)
                        try { await siguiente; } catch (OperationCanceledException) { }

                    // Disposal runs on every exit path, whether the subscription ended, the client
                    // left or a write failed.
                    try { await eventos.DisposeAsync(); }
                    catch (NotSupportedException) { /* el canal se quedó trabado; ver ColaStreamHub.SuscribirseAsync */ }
                }

                // The body has been streamed already, so nothing more is written.
                return Results.Empty;
            })
            .WithName("CrmPlannerStream")
            .WithSummary("Cambios del Planner en vivo");
        }

        // Las grabaciones de la reunión y lo que saca Selrovik de ellas. Se
        // ven con los mismos permisos de la tarea que todo el Planner.
        private static void MapGrabaciones(WebApplication app, RouteGroupBuilder grupo)
        {
            // Subidas partidas: empieza una (o regresa a retomarla) y después manda los
            // pedazos. Así una reunión entera cabe aunque un pedazo se caiga a la mitad
            // (GOYA-109).
            grupo.MapPost("grabaciones/subidas", async ([FromBody] CrmGrabacionSubidaPedidoDTO pedido, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("empezar la subida", alias => grabaciones.IniciarAsync(alias, pedido, ct)))
                .WithName("CrmPlannerGrabacionIniciar")
                .WithSummary("Empieza (o retoma) la subida de una grabación a una tarea")
                .Produces<CrmGrabacionSubidaDTO>();

            // The part is read straight from the request body without buffering here; the "g"
            // query value is passed through as is and may be null, and indice comes from the
            // route.
            grupo.MapPut("grabaciones/subidas/{id}/partes/{indice:int}", async (string id, int indice, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("subir una parte de la grabación", async alias =>
                {
                    await grabaciones.GuardarParteAsync(alias, id,
                        http.Request.Query["g"].FirstOrDefault(), indice, http.Request.Body, ct);
                    // EjecutarAsync needs a value to wrap in Ok, so a part that saves without
                    // throwing answers true.
                    return true;
                }))
                .DisableAntiforgery()
                .Accepts<byte[]>(contentType: MediaTypeNames.Application.Octet)
                .WithName("CrmPlannerGrabacionParte")
                .WithSummary("Una parte de la grabación (hasta 8 MB)")
                .Produces<bool>();

            // El audio para sacar la transcripción, pedazo tras pedazo como el
            // video. Se separa del partes: al terminar, ese solo recibe el video.
            grupo.MapPut("grabaciones/subidas/{id}/audio/{indice:int}", async (string id, int indice, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("subir el audio de la grabación", async alias =>
                {
                    // Unlike the video parts, the request's content type goes to the service along
                    // with the body, which is again passed on unread.
                    await grabaciones.GuardarAudioAsync(alias, id,
                        http.Request.Query["g"].FirstOrDefault(), indice,
                        http.Request.ContentType, http.Request.Body, ct);
                    return true;
                }))
                .DisableAntiforgery()
                .Accepts<byte[]>("audio/mp4", "audio/webm")
                .WithName("CrmPlannerGrabacionAudio")
                .WithSummary("Un pedazo de audio para transcribir (180 s)")
                .Produces<bool>();

            // Answers with the task extras once the service has put the finished recording on the
            // task.
            grupo.MapPost("grabaciones/subidas/{id}/terminar", async (string id, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("terminar la subida", alias => grabaciones.TerminarAsync(alias, id, ct)))
                .WithName("CrmPlannerGrabacionTerminar")
                .WithSummary("Con todas las partes, deja la grabación en la tarea")
                .Produces<CrmPlannerExtraDTO>();

            // Returns true only when the service finishes without throwing; a failure follows the
            // usual status mapping.
            grupo.MapDelete("grabaciones/subidas/{id}", async (string id, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("cancelar la subida", async alias =>
                {
                    await grabaciones.CancelarAsync(alias, id, ct);
                    return true;
                }))
                .WithName("CrmPlannerGrabacionCancelar")
                .WithSummary("Cancela una subida y borra lo que había llegado")
                .Produces<bool>();

            // Returns the signed address that the anonymous ver route below accepts.
            grupo.MapGet("tareas/{numero:int}/grabaciones/{id}/url", async (int numero, string id, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("abrir la grabación", alias => grabaciones.UrlAsync(alias, numero, id, ct)))
                .WithName("CrmPlannerGrabacionUrl")
                .WithSummary("Dirección firmada para ver o escuchar la grabación")
                .Produces<CrmGrabacionUrlDTO>();

            // Marcas de tiempo y quién habló. 404 cuando la grabación no se
            // transcribió: el front lo trata como "no hay transcripción" y deja videoteca
            // funcionando sola.
            grupo.MapGet("tareas/{numero:int}/grabaciones/{id}/transcripcion", async (int numero, string id, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("leer la transcripción", alias => grabaciones.TranscripcionAsync(alias, numero, id, ct)))
                .WithName("CrmPlannerGrabacionTranscripcion")
                .WithSummary("Lo que se dijo en la reunión, con marcas de tiempo")
                .Produces<CrmGrabacionTranscripcionDTO>();

            // Answers with the task extras rather than the transcription itself.
            grupo.MapPost("tareas/{numero:int}/grabaciones/{id}/transcribir", async (int numero, string id, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("transcribir la grabación", alias => grabaciones.TranscribirAsync(alias, numero, id, ct)))
                .WithName("CrmPlannerGrabacionTranscribir")
                .WithSummary("Vuelve a transcribir una grabación cuya transcripción falló")
                .Produces<CrmPlannerExtraDTO>();

            // Selrovik sobre la reunión: el resumen, las decisiones y más.
            grupo.MapGet("tareas/{numero:int}/grabaciones/{id}/analisis", async (int numero, string id, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("leer el análisis de la reunión", alias => grabaciones.AnalisisAsync(alias, numero, id, ct)))
                .WithName("CrmPlannerGrabacionAnalisis")
                .WithSummary("Lo que salió de la reunión: resumen, decisiones, pendientes y propuestas")
                .Produces<CrmGrabacionAnalisisDTO>();

            // Answers with the task extras, like the transcription retry.
            grupo.MapPost("tareas/{numero:int}/grabaciones/{id}/analizar", async (int numero, string id, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("analizar la reunión", alias => grabaciones.AnalizarAsync(alias, numero, id, ct)))
                .WithName("CrmPlannerGrabacionAnalizar")
                .WithSummary("Vuelve a analizar una reunión cuyo análisis falló")
                .Produces<CrmPlannerExtraDTO>();

            // Lo propuesto, con los permisos de quien aprueba. Al descartarlo se
            // lo quitamos a Selrovik; no puede volver a ofrecerlo.
            grupo.MapPost("tareas/{numero:int}/grabaciones/{id}/propuestas/{propuesta}/aplicar", async (int numero, string id, string propuesta, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("aplicar la propuesta", alias => grabaciones.AplicarPropuestaAsync(alias, numero, id, propuesta, ct)))
                .WithName("CrmPlannerGrabacionAplicar")
                .WithSummary("Aprueba un cambio propuesto por la reunión (con los permisos del usuario)")
                .Produces<CrmGrabacionAnalisisDTO>();

            // Returns the analysis DTO, as the apply route does, so the client can redraw the
            // proposal list.
            grupo.MapPost("tareas/{numero:int}/grabaciones/{id}/propuestas/{propuesta}/descartar", async (int numero, string id, string propuesta, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("descartar la propuesta", alias => grabaciones.DescartarPropuestaAsync(alias, numero, id, propuesta, ct)))
                .WithName("CrmPlannerGrabacionDescartar")
                .WithSummary("Descarta un cambio propuesto por la reunión")
                .Produces<CrmGrabacionAnalisisDTO>();

            // Answers with the task extras, like the other removal routes.
            grupo.MapDelete("tareas/{numero:int}/grabaciones/{id}", async (int numero, string id, HttpContext http, ICrmPlannerGrabacionesService grabaciones, CancellationToken ct) =>
                await http.EjecutarAsync("sacar la grabación", alias => grabaciones.QuitarAsync(alias, numero, id, ct)))
                .WithName("CrmPlannerGrabacionQuitar")
                .WithSummary("Saca la grabación de la tarea y borra el archivo")
                .Produces<CrmPlannerExtraDTO>();

            // El video. Anónimo porque lo pide una etiqueta <video>, que no manda
            // encabezados; va la dirección firmada y se revisa la tarea de ahí.
            app.MapGet("crm/planner/tareas/{numero:int}/grabaciones/{id}/ver", (int numero, string id, HttpContext http, ICrmMediaUrlSigner firmador) =>
            {
                // With AllowAnonymous this signature check is the only gate; a missing or invalid
                // one gives 401 and resolves nothing, and a valid one yields the code used for the
                // file lookup.
                if (!firmador.TryResolverFirma(http, out var codigo))
                    return Results.Unauthorized();

                // A static lookup by the code from the signature, the task number and the
                // recording id; null becomes 404.
                var archivo = CrmPlannerGrabacionesService.Archivo(codigo, numero, id);
                if (archivo is null) return Results.NotFound(new MensajeRespuestaGenericoDTO<string>("La grabación ya no está."));

                // Marked private so shared caches do not keep the video, while the browser may
                // reuse it for an hour.
                http.Response.Headers.CacheControl = "private, max-age=3600";
                // The arguments are the path, the content type, no download name so the file is
                // served inline, no last-modified, no entity tag, and range processing on, which
                // lets the video element seek with Range requests.
                return TypedResults.PhysicalFile(archivo.Value.Ruta, archivo.Value.Tipo, null, default, null, true);
            })
            .AllowAnonymous()
            .WithTags("CRM - Planner")
            .WithName("CrmPlannerGrabacionVer")
            .WithSummary("La grabación (dirección firmada, con rangos)");
        }

        // Traducción única de las excepciones que el servicio dispara a un status HTTP.
        private static async Task<IResult> EjecutarAsync<T>(this HttpContext http, string accion, Func<string, Task<T>> operacion)
        {
            // Resolving the alias before running the operation means no service called through
            // this wrapper ever receives an empty alias.
            var alias = http.User.GetAlias();
            if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

            // Service exceptions become statuses: InvalidOperationException and its subclasses
            // give 400, UnauthorizedAccessException gives 403, KeyNotFoundException gives 404, a
            // cancellation from the aborted request gives 499, and anything else, including a
            // cancellation from another token, is logged and gives 500.
            try
            {
                var resultado = await operacion(alias);
                // The result is sent as a 200 JSON body, whatever its type, including the plain
                // true of the routes that have nothing else to return.
                return Results.Ok(resultado);
            }
            catch (InvalidOperationException ex) { return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>(ex.Message)); }
            catch (UnauthorizedAccessException ex) { return Results.Json(new MensajeRespuestaGenericoDTO<string>(ex.Message), statusCode: 403); }
            catch (KeyNotFoundException ex) { return Results.NotFound(new MensajeRespuestaGenericoDTO<string>(ex.Message)); }
            catch (OperationCanceledException) when (http.RequestAborted.IsCancellationRequested) { return Results.StatusCode(499); }
            catch (Exception ex)
            {
                // Que el log de la API diga qué pasó.
                MyLogger.logger.Error(ex, "CRM Planner: no se pudo {Accion} ({Alias})", accion, alias);
                // The client only sees a message built from the action; for example "leer la
                // tarea" gives "No se pudo leer la tarea.", while the exception itself goes to the
                // log.
                return Results.Json(new MensajeRespuestaGenericoDTO<string>("No se pudo " + accion + "."), statusCode: 500);
            }
        }

        /// <summary>
        /// Shared by both ndjson streams; web defaults mean camelCase property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonEventos = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// Idle time before the live stream sends a blank keep-alive line; a stream with no events
        /// writes one every 25 seconds.
        /// </summary>
        private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);
    }
}
