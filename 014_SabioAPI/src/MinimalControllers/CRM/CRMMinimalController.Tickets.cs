/*
 * Exposes CRM operations as minimal-API handlers for branches, commercial status, ticket
 * notification cards, events and tickets. Most handlers receive their service by injection, pass
 * the request values through and turn the outcome into 200, 404 or 400; in most of them any
 * exception becomes a 400. The two message-sending handlers also identify the calling agent. They
 * read the UserId claim and the alias from the current user, open a database context for that
 * alias, and find the matching CRM_AGENTES row before calling the ticket service. The only shared
 * state is the static logger, which only the ticket handlers use.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Security.Claims;
using static Comunes.MyLogger;

namespace SabioAPI.MinimalControllers.CRM;

public partial class CRMMinimalController
{
    #region ==================== CRM SUCURSALES ====================

    /// <summary>
    /// Passes the account number straight to the service and returns whatever it yields as 200; any
    /// exception becomes 400 with the exception message appended to a fixed prefix.
    /// </summary>
    public async Task<IResult> ObtenerSucursalesDelPlan(int cuenta, ICRMSucursalesService service)
    {
        try
        {
            var result = await service.ObtenerDelPlanEnOtrasCuentasAsync(cuenta);
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            return Results.BadRequest("Error al obtener las sucursales del plan: " + ex.Message);
        }
    }

    public async Task<IResult> ModificarSucursal([FromBody] ModificarSucursalRequestDTO dto, ICRMSucursalesService service)
    {
        try
        {
            var success = await service.ModificarAsync(dto);
            // The service's boolean alone picks the response. True gives 200 with a success
            // object. False gives 404 quoting Numero and Cuenta from the request body, the two
            // values that identify the branch.
            return success ? Results.Ok(new { success = true, message = "Sucursal modificada exitosamente" }) : Results.NotFound($"No se encontró la sucursal: Numero={dto.Numero}, Cuenta={dto.Cuenta}");
        }
        catch (Exception ex)
        {
            return Results.BadRequest("Error al modificar sucursal: " + ex.Message);
        }
    }

    #endregion ==================== CRM SUCURSALES ====================

    #region ==================== CRM EXPEDIENTE ====================

    public async Task<IResult> ModificarEstadoComercial([FromBody] ModificarEstadoComercialExpedienteRequestDTO dto, ICRMExpedienteService service)
    {
        try
        {
            var success = await service.ModificarEstadoComercialAsync(dto);
            // Same pattern as the branch update: false from the service means 404 quoting the
            // request's Cuenta.
            return success ? Results.Ok(new { success = true, message = "Estado comercial modificado exitosamente" }) : Results.NotFound($"No se pudo modificar el estado comercial para cuenta: {dto.Cuenta}");
        }
        catch (Exception ex)
        {
            return Results.BadRequest("Error al modificar estado comercial: " + ex.Message);
        }
    }

    #endregion ==================== CRM EXPEDIENTE ====================

    #region ==================== SELROVIK — tarjeta en CRM ====================

    /// <summary>Tarjeta de notificación para un ticket.</summary>
    public async Task<IResult> ObtenerTarjetaSelrovikMail(string id, SelrovikTicketService servicio)
    {
        // These card handlers have no try/catch, so a service exception propagates out of the
        // handler. Only the response's Success flag chooses 200 or 400, and the same response
        // object is the body either way.
        var resp = await servicio.TarjetaAsync(id);
        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
    }

    /// <summary>Crea el ticket desde la tarjeta.</summary>
    public async Task<IResult> CrearTicketSelrovikMail(string id, [FromBody] SelrovikTicketCrearRequestDTO pedido, SelrovikTicketService servicio)
    {
        // The card id from the route and the request body both go to the service, which decides
        // success the same way.
        var resp = await servicio.CrearAsync(id, pedido);
        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
    }

    /// <summary>Descarta la tarjeta sin crear un ticket.</summary>
    public IResult DescartarTarjetaSelrovikMail(string id, SelrovikTicketService servicio)
    {
        // Descartar is synchronous, so this handler returns IResult directly instead of a Task.
        var resp = servicio.Descartar(id);
        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
    }

    #endregion ==================== SELROVIK — tarjeta en CRM ====================

    #region ==================== CRM EVENTOS ====================

    public async Task<IResult> ObtenerEventos(
        [FromQuery] string? empresa,
        [FromQuery] string? sucursal,
        [FromQuery] int? servuccion,
        [FromQuery] string? usuario,
        [FromQuery] DateTime? fechaDesde,
        [FromQuery] DateTime? fechaHasta,
        [FromQuery] string? version,
        [FromQuery] string? equipoId,
        [FromQuery] int? cuenta,
        [FromQuery] int? nroSucursal,
        [FromQuery] int? limite,
        ICRMEventosService service)
    {
        try
        {
            // Each query parameter is copied one-to-one into the filter DTO. Parameters left out
            // of the query stay null, and the service decides what a null filter means.
            var request = new FiltroEventosRequestDTO
            {
                Empresa = empresa,
                Sucursal = sucursal,
                Servuccion = servuccion,
                Usuario = usuario,
                FechaDesde = fechaDesde,
                FechaHasta = fechaHasta,
                Version = version,
                EquipoId = equipoId,
                Cuenta = cuenta,
                NroSucursal = nroSucursal,
                Limite = limite
            };
            var result = await service.ObtenerEventosAsync(request);
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            return Results.BadRequest("Error al obtener eventos: " + ex.Message);
        }
    }

    public async Task<IResult> ObtenerEventoPorId(int id, ICRMEventosService service)
    {
        try
        {
            var result = await service.ObtenerPorIdAsync(id);
            // A null result from the service means the event does not exist and becomes 404 with
            // the requested id.
            return result is not null ? Results.Ok(result) : Results.NotFound($"No se encontró el evento con ID: {id}");
        }
        catch (Exception ex)
        {
            return Results.BadRequest("Error al obtener evento: " + ex.Message);
        }
    }

    #endregion ==================== CRM EVENTOS ====================

    #region ==================== CRM TICKETS ====================

    public async Task<IResult> ObtenerTodosTickets(
        [FromQuery] int? numero,
        [FromQuery] int? diasCerrados,
        [FromQuery] string? texto,
        ICRMTicketsService service)
    {
        try
        {
            // The three optional filters reach the service unchanged and are null when omitted.
            var result = await service.ObtenerTodosAsync(numero, diasCerrados, texto);
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            // From this region on, failures are written to the static logger with a route tag
            // before the 400 is returned; the handlers above do not log.
            logger.Error(ex, "[CRM-API] GET /crm/tickets");
            return Results.BadRequest("Error al obtener tickets: " + ex.Message);
        }
    }

    public async Task<IResult> ObtenerTicketsSinResponder(ICRMTicketsService tickets, ICrmRecordatoriosService recordatorios)
    {
        try
        {
            // Collects the ticket numbers of the current user's pending reminders into a HashSet,
            // so duplicates collapse and each later membership check is cheap. Example: reminders
            // on tickets 5 and 9 with unanswered tickets [3, 5, 7] give a result of [3, 7].
            var pospuestos = (await recordatorios.ObtenerMisPendientesAsync())
                .Select(r => r.TicketNumero).ToHashSet();
            var sinResponder = await tickets.ObtenerSinResponderAsync();
            // Keeps the order of the unanswered list and drops only the tickets that have a
            // reminder.
            var result = sinResponder.Where(n => !pospuestos.Contains(n)).ToList();
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CRM-API] GET /crm/tickets/sin-responder");
            // Unlike most handlers, this one returns a fixed message without the exception text.
            return Results.BadRequest("No se pudieron leer los tickets sin responder.");
        }
    }

    public async Task<IResult> ObtenerTicketsSeguimiento(ICrmSeguimiento seguimiento, CancellationToken ct)
    {
        try
        {
            var result = await seguimiento.ObtenerMiasAsync(ct);
            return Results.Ok(result);
        }
        catch (OperationCanceledException)
        {
            // A cancelled request, signalled through ct, returns an empty list with 200 instead of
            // an error. This catch comes before the general one, so cancellations are never
            // logged.
            return Results.Ok(new List<CrmSeguimientoDTO>());
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CRM-API] GET /crm/tickets/seguimiento");
            return Results.BadRequest("No se pudo leer el seguimiento de los tickets.");
        }
    }

    public async Task<IResult> ObtenerStats(ICRMTicketsService service)
    {
        try
        {
            var stats = await service.ObtenerEstadisticasAsync();
            return Results.Ok(stats);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CRM-API] GET /crm/tickets/stats");
            return Results.BadRequest("Error al obtener estadísticas: " + ex.Message);
        }
    }

    /// <summary>
    /// Tablero del dashboard CRM en un solo viaje. N = ?top (10 si no viene).
    /// </summary>
    public async Task<IResult> ObtenerDashboardOverview(ICRMTicketsService service, int? top)
    {
        try
        {
            // When top is absent the default is 10. Any supplied value, including 0 or a negative
            // number, is passed through unchanged.
            var overview = await service.ObtenerDashboardOverviewAsync(top ?? 10);
            return Results.Ok(overview);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CRM-API] GET /crm/dashboard/overview");
            return Results.BadRequest("Error al obtener el dashboard CRM: " + ex.Message);
        }
    }

    public async Task<IResult> CrearTicket([FromBody] CrearTicketRequestDTO dto, ICRMTicketsService service)
    {
        try
        {
            // Con teléfono va por el camino WhatsApp: el ticket y el mensaje inicial
            // se crean juntos. Sin teléfono es un ticket de consulta interna.
            if (!string.IsNullOrWhiteSpace(dto.TelefonoWhatsApp))
            {
                // The WhatsApp path returns a pair: the new ticket number and a send result. Its
                // Entregado and Motivo are copied into the response, so a caller can see a ticket
                // that was created although its first message was not delivered.
                var (ticket, envio) = await service.CrearTicketYEscribirPorWhatsAppAsync(dto);
                return Results.Ok(new
                {
                    success = true,
                    ticketNumero = ticket,
                    message = $"Ticket #{ticket} creado",
                    mensajeEntregado = envio.Entregado,
                    motivoNoEntregado = envio.Motivo
                });
            }

            // With no phone number the plain creation call runs and only the new number is
            // returned.
            var numero = await service.CrearTicketAsync(dto);
            return Results.Ok(new { success = true, ticketNumero = numero, message = $"Ticket #{numero} creado exitosamente" });
        }
        catch (System.InvalidOperationException ex) when (!string.IsNullOrWhiteSpace(dto.TelefonoWhatsApp))
        {
            // The filter limits this catch to the WhatsApp path. There, InvalidOperationException
            // becomes 400 with an { error } object and is not logged. On the internal path the
            // same exception falls to the general catch, which logs it and returns plain text.
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CRM-API] POST /crm/tickets");
            return Results.BadRequest("Error al crear ticket: " + ex.Message);
        }
    }

    public async Task<IResult> ObtenerTicketDetalle(int id, ICRMTicketsService service)
    {
        try
        {
            // A null detail means the ticket does not exist, giving 404 instead of 200 with an
            // empty body.
            var result = await service.ObtenerDetalleTicketAsync(id);
            if (result is null)
                return Results.NotFound($"Ticket #{id} no encontrado");
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            // The id is passed as a structured argument to the log template rather than being
            // formatted into the text.
            logger.Error(ex, "[CRM-API] GET /crm/tickets/{Id}", id);
            return Results.BadRequest("Error al obtener detalle: " + ex.Message);
        }
    }

    /// <summary>
    /// Actualiza título, descripción y motivo del ticket y devuelve el detalle.
    /// </summary>
    public async Task<IResult> ActualizarTicketInfo(int id, [FromBody] ActualizarTicketInfoRequestDTO dto,
        ICRMTicketsService service, IHttpContextAccessor httpContextAccessor)
    {
        try
        {
            // The alias is checked before the body. With no HTTP context or an empty alias the
            // result is 401, whatever the body holds.
            var alias = httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
            if (dto is null) return Results.BadRequest("Falta el cuerpo de la solicitud.");

            // After the update the detail is read again, so the response shows the stored state
            // rather than echoing the request. An InvalidOperationException from either call
            // becomes 404 with its message.
            await service.ActualizarTicketInfoAsync(alias, id, dto.Titulo, dto.Descripcion, dto.Motivo);
            var detalle = await service.ObtenerDetalleTicketAsync(id);
            return Results.Ok(detalle);
        }
        catch (InvalidOperationException ex)
        {
            return Results.NotFound(ex.Message);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CRM-API] PUT /crm/tickets/{Id}", id);
            return Results.BadRequest("Error al actualizar ticket: " + ex.Message);
        }
    }

    public async Task<IResult> ObtenerMensajesTicket(int id, bool? chat, ICRMTicketsService service, SabioAPI.Services.WhatsApp.IBandejaWhatsAppService bandeja, IHttpContextAccessor httpContextAccessor, CancellationToken ct)
    {
        try
        {
            // chat=true trae la conversación del ticket; el resto sigue igual.
            if (chat == true)
            {
                // With chat=true the detail is loaded first. A missing or false chat value skips
                // straight to the plain message list below.
                var detalle = await service.ObtenerDetalleTicketAsync(id);
                if (detalle is not null)
                {
                    // The alias falls back to an empty string here instead of rejecting the
                    // request as the update handler does.
                    var alias = httpContextAccessor.HttpContext?.User.GetAlias() ?? "";
                    // CrmConversacionTicket.LeerAsync builds the conversation from the ticket
                    // service, the WhatsApp inbox service, the alias and the loaded detail, and
                    // its result replaces the plain message list.
                    var conversacion = await Services.CRM.CrmConversacionTicket.LeerAsync(service, bandeja, alias, detalle, ct);
                    return Results.Ok(conversacion);
                }
                // Ticket inexistente: cae al camino clásico, no rompe.
            }

            // Reached when chat is not true or the ticket detail was null; both cases return the
            // service's message list.
            var result = await service.ObtenerMensajesAsync(id);
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CRM-API] GET /crm/tickets/{Id}/mensajes", id);
            return Results.BadRequest("Error al obtener mensajes: " + ex.Message);
        }
    }

    /// <summary>
    /// Envía un mensaje del agente en el ticket. `notaInterna: true` queda solo como nota.
    /// </summary>
    public async Task<IResult> EnviarMensajeTicket(int id, [FromBody] EnviarMensajeRequestDTO dto, ICRMTicketsService service, IHttpContextAccessor httpContextAccessor)
    {
        // Validation happens outside the try, so a null body or blank text gets 400 before any
        // claim or database work. The null-conditional covers a missing body.
        if (string.IsNullOrWhiteSpace(dto?.Texto))
            return Results.BadRequest("El texto del mensaje es requerido");

        try
        {
            // Extraer UserId del token JWT
            var userIdClaim = httpContextAccessor.HttpContext?.User?.Claims?
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            // The TryParse result is ignored: a missing or non-numeric UserId claim leaves
            // userNumero at 0, and the agent lookup below then searches for Usuario 0.
            int.TryParse(userIdClaim, out var userNumero);

            var alias = httpContextAccessor.HttpContext?.User.GetAlias() ?? "";
            // GetRequiredService throws if the factory is not registered, and that exception lands
            // in the catch as 400. factory is null only when there is no HTTP context, and that
            // case, like an empty alias, returns 403.
            var factory = httpContextAccessor.HttpContext?.RequestServices.GetRequiredService<ISabioDbContextFactory>();
            if (factory is null || string.IsNullOrEmpty(alias))
                return Results.StatusCode(403);

            // The context is created for the caller's alias and disposed when the method ends,
            // because of the using declaration.
            using var db = factory.CreateDbContext(alias);
            // The claim number is cast to short to compare with Usuario. Example: claim "42" gives
            // userNumero 42, which matches the agent row with Usuario 42. That row's Numero, not
            // the user number, is what the service receives as the author.
            var agente = await db.Crm_Agentes.FirstOrDefaultAsync(a => a.Usuario == (short)userNumero);
            if (agente is null)
                return Results.Json(new { success = false, message = "No estás registrado como agente CRM. Contactá al administrador para darte de alta en CRM_AGENTES." }, statusCode: 403);

            // In the reply text, NotaInterna takes priority over delivery. A note always reads as
            // saved; otherwise Entregado chooses between "sent" and "kept in the ticket but not
            // delivered".
            var resultado = await service.EnviarMensajeAgenteAsync(id, dto.Texto, agente.Numero, dto.NotaInterna, dto.ReplyToPlatformMessageId);
            // El front necesita saber si llegó de verdad el WhatsApp, no solo que
            // quedó guardado en el ticket.
            return Results.Ok(new EnviarMensajeResponseDTO
            {
                Success = true,
                Entregado = resultado.Entregado,
                MotivoNoEntregado = resultado.Motivo,
                Message = dto.NotaInterna ? "Nota interna guardada"
                    : resultado.Entregado ? "Mensaje enviado"
                    : "El mensaje quedó en el ticket pero no le llegó al cliente."
            });
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[CRM-API] POST /crm/tickets/{Id}/mensajes", id);
            return Results.BadRequest("Error al enviar mensaje: " + ex.Message);
        }
    }

    /// <summary>
    /// Endpoint para enviar mensaje con archivo adjunto (multipart/form-data)
    /// </summary>
    public async Task<IResult> EnviarMensajeTicketConMedia(
        int id,
        IFormFile archivo,
        [FromForm] string? texto,
        [FromForm] bool notaInterna,
        [FromForm] string? replyToPlatformMessageId,
        ICRMTicketsService service,
        IHttpContextAccessor httpContextAccessor)
    {
        try
        {
            // Extraer UserId del token JWT
            var userIdClaim = httpContextAccessor.HttpContext?.User?.Claims?
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            // Same agent resolution as the text-message handler: an unparsable claim gives 0, and
            // no context or an empty alias gives 403.
            int.TryParse(userIdClaim, out var userNumero);

            var alias = httpContextAccessor.HttpContext?.User.GetAlias() ?? "";
            var factory = httpContextAccessor.HttpContext?.RequestServices.GetRequiredService<ISabioDbContextFactory>();
            if (factory is null || string.IsNullOrEmpty(alias))
                return Results.StatusCode(403);

            using var db = factory.CreateDbContext(alias);
            var agente = await db.Crm_Agentes.FirstOrDefaultAsync(a => a.Usuario == (short)userNumero);
            if (agente is null)
                return Results.Json(new { success = false, message = "No estás registrado como agente CRM. Contactá al administrador para darte de alta en CRM_AGENTES." }, statusCode: 403);

            // Leer bytes del archivo
            using var ms = new MemoryStream();
            // The whole upload is buffered in memory, and the byte array handed to the service is
            // exactly the uploaded content.
            await archivo.CopyToAsync(ms);
            var media = ms.ToArray();
            var fileName = archivo.FileName;
            // The upload's ContentType is converted by ResolverTipomediaPorMimeType, and the
            // result is passed as the media type argument. The file name is passed as the client
            // sent it.
            var mimetype = ResolverTipomediaPorMimeType(archivo.ContentType);

            // texto may be null here, because this form allows a file without a caption. The last
            // positional argument is always null from this handler.
            var resultado = await service.EnviarMensajeAgenteConMediaAsync(
                id,
                texto,
                agente.Numero,
                media,
                fileName,
                mimetype,
                notaInterna,
                replyToPlatformMessageId,
                null);

            // Same message priority as the text handler: an internal note first, then delivered or
            // kept-but-not-delivered.
            return Results.Ok(new EnviarMensajeResponseDTO
            {
                Success = true,
                Entregado = resultado.Entregado,
                MotivoNoEntregado = resultado.Motivo,
                Message = notaInterna ? "Nota interna con archivo guardada"
                    : resultado.Entregado ? "Mensaje con media enviado"
                    : "El archivo quedó en el ticket pero no le llegó al cliente por WhatsApp."
            });
        }
        catch (Exception ex)
        {
            // The route tag distinguishes media failures from plain-text sends in the log.
            logger.Error(ex, "[CRM-API] POST /crm/tickets/{Id}/mensajes-media", id);
            return Results.BadRequest("Error al enviar media: " + ex.Message);
        }
    }

    #endregion ==================== CRM TICKETS ====================
}
