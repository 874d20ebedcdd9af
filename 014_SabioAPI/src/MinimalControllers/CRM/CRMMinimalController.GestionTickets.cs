/*
 * Serves the CRM ticket endpoints, from streaming a ticket detail's stored file and returning the
 * tenant's option lists to changing, deleting, assigning, delegating, postponing and resuming
 * tickets and managing alerts, templates, contact cards and account search. Most handlers delegate
 * the real work to a service and only turn its result or its exception into an HTTP response:
 * InvalidOperationException becomes 400 with the service's own message, unexpected exceptions
 * become 400 with a fixed text and an error log, and a message mentioning "agente CRM" becomes 403
 * where that filter is present. The option-list and template handlers first read the tenant alias
 * from the user's claims and return 401 without calling the service when it is missing, while the
 * media handler takes the alias from the signed URL instead.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Primitives;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.MinimalControllers.CRM;

public partial class CRMMinimalController
{
            /// <summary>
            /// Sirve el archivo de un detalle de ticket. El alias del tenant se
            /// resuelve desde la URL firmada.
            /// </summary>
            private async Task<IResult> ObtenerMedia(
                int detalleId,
                ICrmMediaStorageService mediaStorage,
                ICrmMediaUrlSigner mediaUrlSigner,
                ISabioDbContextFactory dbFactory,
                HttpContext ctx)
            {
                // Every step below, including the storage call, the database lookup and building
                // the result, runs inside this try, so any failure is logged and answered with 400
                // plus the exception text.
                try
                {
                    // The alias comes from the signed URL instead of the user's claims, so the
                    // signature alone authorizes the request; if it cannot be resolved the handler
                    // answers 401 before storage is touched.
                    if (!mediaUrlSigner.TryResolverAlias(ctx, out var alias))
                    {
                        return Results.Unauthorized();
                    }

                    // The storage lookup is keyed by tenant alias and detail number; a null result
                    // means no stored file, and the response is 404 naming the detail.
                    var media = mediaStorage.ObtenerArchivo(alias, detalleId);
                    if (media is null)
                    {
                        return Results.NotFound($"Archivo no encontrado para detalle #{detalleId}");
                    }

                    // The tuple gives the open stream, the MIME type that decides inline versus
                    // download behaviour below, and the stored file name used as the default
                    // download name.
                    var (stream, contentType, fileName) = media.Value;

                    // Para video/audio no se fija nombre de descarga, así el
                    // navegador lo reproduce en línea.
                    var esVideoOAudio = contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
                                        || contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);
                    // A null download name means Results.File sends no attachment name, so video
                    // and audio play in the browser. For example "video/mp4" gives null, while
                    // "image/png" or "application/pdf" keep the stored name for now.
                    var fileDownloadName = esVideoOAudio ? null : fileName;

                    // Para documentos (no fotos ni video), mostrar el nombre completo
                    // del documento tal cual fue cargado (con extensión .pdf, .docx, etc.)
                    if (!esVideoOAudio && !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Buscar el nombre original del documento en la tabla
                        using var db = dbFactory.CreateDbContext(alias);
                        // The lookup happens only for non-image, non-media types. It reads the
                        // Archivo column of the first relation row whose Numero equals the detail
                        // id, without tracking because nothing is saved. With no matching row the
                        // result is null and the stored name stays. The context is disposed when
                        // the if block ends.
                        var nombreOriginal = await db.Crm_Det_Mov_Relaciones
                            .AsNoTracking()
                            .Where(d => d.Numero == detalleId)
                            .Select(d => d.Archivo)
                            .FirstOrDefaultAsync();

                        // A blank original name keeps the stored name. Examples: original
                        // "Contrato" with stored "abc123.pdf" gives "Contrato.pdf", and original
                        // "Informe.docx " gives "Informe.docx" because HasExtension sees the
                        // extension and Trim removes the space.
                        if (!string.IsNullOrWhiteSpace(nombreOriginal))
                        {
                            // Si el nombre original ya tiene extensión, usarlo tal cual
                            // Si no tiene, agregar la extensión del archivo guardado
                            fileDownloadName = Path.HasExtension(nombreOriginal)
                                ? nombreOriginal.Trim()
                                : nombreOriginal.Trim() + Path.GetExtension(fileName);
                        }
                    }

                    // The header is set on the response before the file result runs, so it goes
                    // out with the file; "private" keeps shared caches from storing a tenant's
                    // file, and the browser may reuse it for one hour.
                    ctx.Response.Headers[HeaderNames.CacheControl] = "private, max-age=3600";

                    // Range processing lets the client ask for byte ranges and get 206 partial
                    // responses, which is what allows seeking in the inline video and audio set up
                    // above.
                    return Results.File(
                        stream,
                        contentType: contentType,
                        fileDownloadName: fileDownloadName,
                        enableRangeProcessing: true
                    );
                }
                catch (Exception ex)
                {
                    // The detail id is passed as the structured value for the {DetalleId}
                    // placeholder, so the log line identifies which file failed.
                    MyLogger.logger.Error(ex, "[CRM-API] GET /crm/media/{DetalleId}", detalleId);
                    return Results.BadRequest("Error al obtener media: " + ex.Message);
                }
            }

            /// <summary>
            /// Returns the tenant's ticket states as a bare list, with no ok/message envelope, for
            /// filling selectors.
            /// </summary>
            private async Task<IResult> ObtenerEstados(ICRMTicketsService service, IHttpContextAccessor httpCtx)
            {
                try
                {
                    // GetAlias reads the tenant from the authenticated user; a null HttpContext or
                    // a missing claim both give a null or empty alias and end in 401.
                    var alias = httpCtx.HttpContext?.User.GetAlias();
                    if (string.IsNullOrEmpty(alias))
                    {
                        return Results.Unauthorized();
                    }

                    var estados = await service.ObtenerEstadosAsync(alias);
                    return Results.Ok(estados);
                }
                catch (Exception ex)
                {
                    // Any failure is answered with 400, and the exception message is appended to a
                    // fixed prefix.
                    return Results.BadRequest("Error al obtener estados: " + ex.Message);
                }
            }

            /// <summary>
            /// Returns the tenant's reasons list with the same alias check, 401 on missing alias
            /// and 400 on failure as the states handler.
            /// </summary>
            private async Task<IResult> ObtenerMotivos(ICRMTicketsService service, IHttpContextAccessor httpCtx)
            {
                try
                {
                    var alias = httpCtx.HttpContext?.User.GetAlias();
                    if (string.IsNullOrEmpty(alias))
                    {
                        return Results.Unauthorized();
                    }

                    var motivos = await service.ObtenerMotivosAsync(alias);
                    return Results.Ok(motivos);
                }
                catch (Exception ex)
                {
                    return Results.BadRequest("Error al obtener motivos: " + ex.Message);
                }
            }

            /// <summary>
            /// Returns the tenant's relation types, following the same alias check and error shape
            /// as the other option lists.
            /// </summary>
            private async Task<IResult> ObtenerTiposRelacion(ICRMTicketsService service, IHttpContextAccessor httpCtx)
            {
                try
                {
                    var alias = httpCtx.HttpContext?.User.GetAlias();
                    if (string.IsNullOrEmpty(alias))
                    {
                        return Results.Unauthorized();
                    }

                    var tipos = await service.ObtenerTiposRelacionAsync(alias);
                    return Results.Ok(tipos);
                }
                catch (Exception ex)
                {
                    return Results.BadRequest("Error al obtener tipos de relación: " + ex.Message);
                }
            }

    /// <summary>
    /// Returns the tenant's agents list; unlike the other option lists, a failure here is also
    /// written to the error log.
    /// </summary>
    private async Task<IResult> ObtenerAgentes(ICRMTicketsService service, IHttpContextAccessor httpCtx)
    {
        try
        {
            var alias = httpCtx.HttpContext?.User.GetAlias();

            if (string.IsNullOrEmpty(alias))
            {
                return Results.Unauthorized();
            }

            var agentes = await service.ObtenerAgentesAsync(alias);
            return Results.Ok(agentes);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[CRM-API] GET /crm/opciones/agentes");
            return Results.BadRequest("Error al obtener agentes: " + ex.Message);
        }
    }

    // PUT /crm/tickets/{id}/estado → { ok, message? }
            private async Task<IResult> CambiarEstado(int id, [Microsoft.AspNetCore.Mvc.FromBody] CambiarEstadoRequestDTO dto, ICRMTicketsService service)
            {
                try
                {
                    // The body is rejected before the service is called when it is absent or the
                    // state is zero or negative; for example NuevoEstado = 0 yields 400 with
                    // ok=false.
                    if (dto is null || dto.NuevoEstado <= 0)
                    {
                        return Results.BadRequest(new { ok = false, message = "Falta el estado nuevo o no es válido." });
                    }

                    // No alias is read here; the service receives only the ticket id, the new
                    // state and the optional reason.
                    await service.CambiarEstadoTicketAsync(id, dto.NuevoEstado, dto.Motivo);
                    return Results.Ok(new { ok = true, message = $"Estado del ticket #{id} actualizado" });
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("agente CRM"))
                {
                    // This catch is reached only when the message contains "agente CRM", and it
                    // must stay before the unfiltered InvalidOperationException catch, which would
                    // otherwise take these too; it answers 403 with a fixed text instead of the
                    // service message.
                    MyLogger.logger.Warning(ex, "[CRM-API] PUT /crm/tickets/{Id}/estado: usuario no es agente", id);
                    return Results.Json(new
                    {
                        ok = false,
                        message = "No estás registrado como agente CRM. Pedile al administrador que te dé de alta."
                    }, statusCode: StatusCodes.Status403Forbidden);
                }
                catch (InvalidOperationException ex)
                {
                    // Any other InvalidOperationException is treated as a business rule failure,
                    // logged as a warning, and its message is returned to the client.
                    MyLogger.logger.Warning(ex, "[CRM-API] PUT /crm/tickets/{Id}/estado", id);
                    return Results.BadRequest(new { ok = false, message = ex.Message });
                }
                catch (Exception ex)
                {
                    // Unexpected errors are logged at error level and the client gets a generic
                    // text, so internal details are not returned.
                    MyLogger.logger.Error(ex, "[CRM-API] PUT /crm/tickets/{Id}/estado", id);
                    return Results.BadRequest(new { ok = false, message = "No se pudo cambiar el estado del ticket. Intentá de nuevo." });
                }
            }

            // DELETE /crm/tickets/{id} → { ok, message? }
            private async Task<IResult> EliminarTicket(int id, ICRMTicketsService service)
            {
                try
                {
                    // The service signals a missing ticket with KeyNotFoundException and a
                    // non-agent caller with an InvalidOperationException mentioning "agente CRM";
                    // the catches below map these to 404 and 403.
                    await service.EliminarTicketAsync(id);
                    return Results.Ok(new { ok = true, message = $"Ticket #{id} eliminado" });
                }
                catch (KeyNotFoundException ex)
                {
                    // A missing ticket is answered with 404 carrying the service's message.
                    return Results.NotFound(new { ok = false, message = ex.Message });
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("agente CRM"))
                {
                    // Same 403 mapping as the state change, and it also has to come before the
                    // general InvalidOperationException catch.
                    MyLogger.logger.Warning(ex, "[CRM-API] DELETE /crm/tickets/{Id}: usuario no es agente", id);
                    return Results.Json(new
                    {
                        ok = false,
                        message = "No estás registrado como agente CRM. Pedile al administrador que te dé de alta."
                    }, statusCode: StatusCodes.Status403Forbidden);
                }
                catch (InvalidOperationException ex)
                {
                    MyLogger.logger.Warning(ex, "[CRM-API] DELETE /crm/tickets/{Id}", id);
                    return Results.BadRequest(new { ok = false, message = ex.Message });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] DELETE /crm/tickets/{Id}", id);
                    return Results.BadRequest(new { ok = false, message = "No se pudo eliminar el ticket. Intentá de nuevo." });
                }
            }

            // POST /crm/tickets/{id}/asignarme → { ok, message? }
            private async Task<IResult> AsignarmeTicket(int id, ICRMTicketsService service)
            {
                try
                {
                    // The caller must be a registered agent; a null result returns 403 without
                    // touching the ticket.
                    var agente = await service.ValidarAgenteActualAsync();

                    if (agente is null)
                    {
                        return Results.Json(new
                        {
                            ok = false,
                            message = "No estás registrado como agente CRM. Pedile al administrador que te dé de alta."
                        }, statusCode: StatusCodes.Status403Forbidden);
                    }

                    // The ticket is assigned to the agent number of the validated caller, so a
                    // client cannot pick another agent through this route.
                    await service.AsignarAgenteAsync(id, agente.AgenteNumero);
                    return Results.Ok(new { ok = true, message = "Ticket asignado" });
                }
                catch (InvalidOperationException ex)
                {
                    MyLogger.logger.Warning(ex, "[CRM-API] POST /crm/tickets/{Id}/asignarme", id);
                    return Results.BadRequest(new { ok = false, message = ex.Message });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] POST /crm/tickets/{Id}/asignarme", id);
                    return Results.BadRequest(new { ok = false, message = "No se pudo asignar el ticket." });
                }
            }

            // POST /crm/tickets/{id}/delegar → { ok, message? }
            private async Task<IResult> DelegarTicket(int id, [Microsoft.AspNetCore.Mvc.FromBody] DelegarTicketRequestDTO dto, ICRMTicketsService service)
            {
                try
                {
                    // The acting agent is only checked for existence here; the delegation call
                    // itself receives the target agent and note, not the actor.
                    var agenteActor = await service.ValidarAgenteActualAsync();

                    if (agenteActor is null)
                    {
                        return Results.Json(new
                        {
                            ok = false,
                            message = "No estás registrado como agente CRM. Pedile al administrador que te dé de alta."
                        }, statusCode: StatusCodes.Status403Forbidden);
                    }

                    // The service returns the target agent's name, which is placed in the
                    // confirmation text, e.g. "Ticket #12 delegado a " followed by that name.
                    var nombreDestino = await service.DelegarTicketAsync(id, dto.AgenteDestino, dto.Nota);
                    return Results.Ok(new { ok = true, message = $"Ticket #{id} delegado a {nombreDestino}" });
                }
                catch (InvalidOperationException ex)
                {
                    MyLogger.logger.Warning(ex, "[CRM-API] POST /crm/tickets/{Id}/delegar", id);
                    return Results.BadRequest(new { ok = false, message = ex.Message });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] POST /crm/tickets/{Id}/delegar", id);
                    return Results.BadRequest(new { ok = false, message = "No se pudo delegar el ticket." });
                }
            }

            // POST /crm/tickets/{id}/posponer → { ok, data?, message? }
            private async Task<IResult> PosponerTicket(int id, [Microsoft.AspNetCore.Mvc.FromBody] PosponerTicketRequestDTO dto, ICrmRecordatoriosService service)
            {
                try
                {
                    // The reminder built by the service from the requested date-time and reason is
                    // returned in the data field of the envelope.
                    var recordatorio = await service.PosponerAsync(id, dto.FechaHora, dto.Motivo);
                    return Results.Ok(new { ok = true, data = recordatorio });
                }
                catch (InvalidOperationException ex)
                {
                    MyLogger.logger.Warning(ex, "[CRM-API] POST /crm/tickets/{Id}/posponer", id);
                    return Results.BadRequest(new { ok = false, message = ex.Message });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] POST /crm/tickets/{Id}/posponer", id);
                    return Results.BadRequest(new { ok = false, message = "No se pudo posponer el ticket." });
                }
            }

            // DELETE /crm/tickets/{id}/posponer → { ok, data?, message? }
            private async Task<IResult> RetomarTicket(int id, ICrmRecordatoriosService service)
            {
                try
                {
                    // Removing the postponement returns whatever the service reports back, wrapped
                    // in data; rule violations come back as 400 with the service's message.
                    var vencidos = await service.RetomarAsync(id);
                    return Results.Ok(new { ok = true, data = vencidos });
                }
                catch (InvalidOperationException ex)
                {
                    MyLogger.logger.Warning(ex, "[CRM-API] DELETE /crm/tickets/{Id}/posponer", id);
                    return Results.BadRequest(new { ok = false, message = ex.Message });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] DELETE /crm/tickets/{Id}/posponer", id);
                    return Results.BadRequest(new { ok = false, message = "No se pudo retomar el ticket." });
                }
            }

            // GET /crm/recordatorios → lista de recordatorios
            private async Task<IResult> ObtenerRecordatorios(ICrmRecordatoriosService service)
            {
                try
                {
                    // The current user's pending reminders are returned as a bare list; only the
                    // error path uses the ok/message envelope.
                    var data = await service.ObtenerMisPendientesAsync();
                    return Results.Ok(data);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] GET /crm/recordatorios");
                    return Results.BadRequest(new { ok = false, message = "No se pudieron obtener los recordatorios." });
                }
            }

            // GET /crm/alertas → lista de alertas
            private async Task<IResult> ObtenerAlertas(ICrmRecordatoriosService service, bool? soloMias, bool? incluirCompletadas)
            {
                try
                {
                    // Omitted query flags default to own alerts only and pending only, so a plain
                    // GET /crm/alertas equals soloMias=true and incluirCompletadas=false.
                    var data = await service.ObtenerAlertasAsync(soloMias ?? true, incluirCompletadas ?? false);
                    return Results.Ok(data);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] GET /crm/alertas");
                    return Results.BadRequest(new { ok = false, message = "No se pudieron obtener las alertas." });
                }
            }

            // POST /crm/alertas → { ok, data?, message? }
            private async Task<IResult> GuardarAlerta([Microsoft.AspNetCore.Mvc.FromBody] GuardarAlertaRequestDTO dto, ICrmRecordatoriosService service)
            {
                try
                {
                    // The whole DTO is handed to the service, which does the validation; its
                    // InvalidOperationException messages reach the client as 400.
                    var creada = await service.GuardarAlertaAsync(dto);
                    return Results.Ok(new { ok = true, data = creada });
                }
                catch (InvalidOperationException ex)
                {
                    MyLogger.logger.Warning(ex, "[CRM-API] POST /crm/alertas");
                    return Results.BadRequest(new { ok = false, message = ex.Message });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] POST /crm/alertas");
                    return Results.BadRequest(new { ok = false, message = "No se pudo guardar la alerta." });
                }
            }

            // PUT /crm/alertas/{id}/completar → { ok, message? }
            private async Task<IResult> CompletarAlerta(int id, bool? completada, ICrmRecordatoriosService service)
            {
                try
                {
                    // Without the query flag the alert is marked completed; completada=false
                    // passes false instead. A false result from the service becomes 404.
                    var ok = await service.CompletarAlertaAsync(id, completada ?? true);
                    return ok ? Results.Ok(new { ok = true }) : Results.NotFound(new { ok = false, message = "No se encontró la alerta." });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] PUT /crm/alertas/{Id}/completar", id);
                    return Results.BadRequest(new { ok = false, message = "No se pudo actualizar la alerta." });
                }
            }

            // DELETE /crm/alertas/{id} → { ok, message? }
            private async Task<IResult> EliminarAlerta(int id, ICrmRecordatoriosService service)
            {
                try
                {
                    // A false result from the service covers both cases named in the message, an
                    // alert that does not exist and one the CRM did not create, and both become
                    // 404.
                    var ok = await service.EliminarAlertaAsync(id);
                    return ok ? Results.Ok(new { ok = true }) : Results.NotFound(new { ok = false, message = "No se encontró la alerta o no la creó el CRM." });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] DELETE /crm/alertas/{Id}", id);
                    return Results.BadRequest(new { ok = false, message = "No se pudo borrar la alerta." });
                }
            }

            // GET /crm/plantillas → configuración de plantillas
            private async Task<IResult> ObtenerPlantillas(ICrmPlantillasService service, IHttpContextAccessor httpCtx)
            {
                try
                {
                    // Template configuration is read per tenant, so the alias is required and a
                    // missing one gives 401.
                    var alias = httpCtx.HttpContext?.User.GetAlias();
                    if (string.IsNullOrEmpty(alias))
                    {
                        return Results.Unauthorized();
                    }

                    var config = await service.ObtenerConfigAsync(alias);
                    return Results.Ok(config);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] GET /crm/plantillas");
                    return Results.BadRequest(new { ok = false, message = "No se pudieron obtener las plantillas." });
                }
            }

            // PUT /crm/plantillas → { ok, message? }
            // Solo lo puede guardar un supervisor.
            private async Task<IResult> GuardarPlantillas([Microsoft.AspNetCore.Mvc.FromBody] CrmPlantillasConfigDTO config, ICrmPlantillasService service, ISistemaConfigService sistemaConfig, IHttpContextAccessor httpCtx)
            {
                try
                {
                    // The alias serves both as the tenant for saving and as the user checked for
                    // supervisor rights below.
                    var alias = httpCtx.HttpContext?.User.GetAlias();
                    if (string.IsNullOrEmpty(alias))
                    {
                        return Results.Unauthorized();
                    }

                    // Only after the supervisor check passes is the configuration saved; other
                    // users get 403 and nothing is written.
                    var esSupervisor = await sistemaConfig.EsUsuarioSupervisorAsync(alias);
                    if (!esSupervisor)
                    {
                        return Results.Json(new
                        {
                            ok = false,
                            message = "Sólo un supervisor puede editar las plantillas del CRM."
                        }, statusCode: StatusCodes.Status403Forbidden);
                    }

                    // Validation failures from the service arrive as InvalidOperationException and
                    // are returned as 400 with their message.
                    await service.GuardarConfigAsync(alias, config);
                    return Results.Ok(new { ok = true, message = "Plantillas guardadas" });
                }
                catch (InvalidOperationException ex)
                {
                    MyLogger.logger.Warning(ex, "[CRM-API] PUT /crm/plantillas");
                    return Results.BadRequest(new { ok = false, message = ex.Message });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "[CRM-API] PUT /crm/plantillas");
                    return Results.BadRequest(new { ok = false, message = "No se pudieron guardar las plantillas." });
                }
            }

    /// <summary>
    /// There is no try here, so exceptions from the service reach the request pipeline instead of
    /// being turned into a 400.
    /// </summary>
    private async Task<IResult> ObtenerFichaContacto(int? cuenta, string? telefono, ICRMFichaContactoService service)
    {
        // A missing account number is passed as 0, leaving the phone number as the only given key
        // in that case.
        var ficha = await service.ObtenerAsync(cuenta ?? 0, telefono);
        return Results.Ok(ficha);
    }

    // Búsqueda de cuentas para agenda: con contactos=true busca para
    // ticket y sin él busca cuentas para agendar. Mínimo 2 letras.
    private async Task<IResult> BuscarCuentasAgenda(string? q, bool? contactos, ICRMTicketsService service)
    {
        // Blank queries or queries shorter than two characters after trimming return an empty list
        // with 200 and skip the service; "a " trims to one character and gets an empty list. The
        // untrimmed text is what the service receives otherwise.
        if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2)
        {
            return Results.Ok(new List<CuentaAgendaItemDTO>());
        }

        // Without the contactos flag the search looks for accounts to schedule; contactos=true
        // switches to the ticket search.
        var resultados = (contactos ?? false)
            ? await service.BuscarParaTicketAsync(q)
            : await service.BuscarCuentasParaAgendarAsync(q);
        return Results.Ok(resultados);
    }

    private async Task<IResult> ObtenerContactosDeEmpresa(int empresa, ICRMTicketsService service)
    {
        // Returns the contacts of the given company number as they come from the service; there is
        // no try, so a failure reaches the pipeline.
        var contactos = await service.ContactosDeEmpresaAsync(empresa);
        return Results.Ok(contactos);
    }
}
