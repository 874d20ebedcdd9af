/*
 * Serves the after-sale screens of the Mercado Libre integration for the company in the current
 * request. PosventaAsync lists sales with unread messages next to open claims, and
 * ConversacionAsync opens one of them. EnviarAsync, SubirAdjuntoAsync and RevisarDevolucionAsync
 * act on an open conversation. Claim actions in the other parts of the class end back in
 * ConversacionAsync, so the caller gets the updated thread. Each public method first resolves the
 * alias, fails as unauthorized without it, then gets the API client and connection from
 * conexiones. Missing connections, API errors, network errors and cancellations are mapped to
 * failed DTOs. Buyer, summary and unread count come from ventas, keyed by alias.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.MercadoLibre;
using SabioAPI.Extensions;
using SabioAPI.Services.Domain;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePosventaService : ServiceErrorBase, IMercadoLibrePosventaService
    {
        private IHttpContextAccessor httpContextAccessor;
        private ISabioDbContextFactory dbFactory;
        private MercadoLibreConexiones conexiones;
        private MercadoLibreMapa mapas;
        private MercadoLibreVentasMapa ventas;
        private MercadoLibreCalculo calculo;
        private IStockService stockService;
        private MercadoLibreActividad actividad;
        private MercadoLibreVentasFlujo flujo;

        /// <summary>
        /// Limit for answers to questions and for claim messages. It is also the length reported
        /// for claim conversations.
        /// </summary>
        private const int LargoRespuesta = 2000;
        /// <summary>
        /// Limit for sale messages. It is also the fallback length when the message pages give no
        /// seller_max_message_length.
        /// </summary>
        private const int LargoMensaje = 350;
        /// <summary>
        /// Caps the paging offsets when reading messages and claims, and the number of rows in the
        /// after-sale list.
        /// </summary>
        private const int TopeLista = 500;
        private const long AgenteMensajes = 3037674934L;
        /// <summary>
        /// 25 MB for sale-message attachments, since 26214400 / 1048576 = 25.
        /// </summary>
        public const int TopeAdjunto = 26214400;
        /// <summary>
        /// 5 MB for claim attachments, since 5242880 / 1048576 = 5.
        /// </summary>
        private const int TopeEvidencia = 5242880;

        public MercadoLibrePosventaService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory dbFactory, MercadoLibreConexiones conexiones, MercadoLibreMapa mapa, MercadoLibreVentasMapa ventas, MercadoLibreCalculo calculo, IStockService stock, MercadoLibreActividad actividad, MercadoLibreVentasFlujo flujo)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.dbFactory = dbFactory;
            this.conexiones = conexiones;
            mapas = mapa;
            this.ventas = ventas;
            this.calculo = calculo;
            stockService = stock;
            this.actividad = actividad;
            this.flujo = flujo;
        }

        /// <summary>
        /// Gives the tenant key for the request: the alias claim, trimmed and lower-cased, so
        /// casing and surrounding spaces name the same company. It is null without an HTTP context
        /// or an alias, and each public method then reports the request as unauthorized.
        /// </summary>
        private string? Alias()
        {
            HttpContext? contexto = httpContextAccessor.HttpContext;
            if (contexto is null) return null;
            return contexto.User.GetAlias()?.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Gives the user named in activity entries. It is null without an HTTP context, and
        /// callers then write "Un usuario".
        /// </summary>
        private string? Usuario()
        {
            HttpContext? contexto = httpContextAccessor.HttpContext;
            if (contexto is null) return null;
            return contexto.User.GetUser();
        }
            /// <summary>
        /// Las conversaciones de posventa: las ventas con mensajes sin leer y los reclamos abiertos, los más
        /// recientes primero.
        /// </summary>
        public async Task<MercadoLibrePosventaDTO> PosventaAsync(CancellationToken ct = default)
        {
            var dto = new MercadoLibrePosventaDTO();
            string? alias = Alias();
            if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            try
            {
                (MercadoLibreApi api, MercadoLibreConexion conexion) = await conexiones.ApiAsync(alias, ct);
                // Each sale with unread messages becomes a "mensajes" row keyed by its sale id.
                // Sales without unread messages are left out.
                var todas = ventas.Todas(alias);
                dto.Items.AddRange(todas.Where(v => v.MensajesSinLeer > 0).Select(v => new MercadoLibreConversacionDTO
                {
                    Id = v.Id, Tipo = "mensajes", Comprador = v.Comprador, Resumen = MercadoLibreVentasMapa.Resumen(v),
                    Fecha = v.Actualizada, SinLeer = v.MensajesSinLeer, VentaId = v.Id, Devolucion = v.Devolucion
                }));
                var reclamos = await ReclamosAbiertosAsync(api, conexion.VendedorId, ct);
                foreach (JsonNode r in reclamos)
                {
                    // A claim's resource_id is matched against sale ids and their order ids to
                    // find the buyer; no match leaves the buyer empty. The date falls back from
                    // last_updated to date_created, and then to now.
                    string? venta = MercadoLibreApp.Texto(r["resource_id"]);
                    dto.Items.Add(new MercadoLibreConversacionDTO
                    {
                        Id = MercadoLibreApp.Texto(r["id"]) ?? string.Empty,
                        Tipo = "reclamo",
                        Comprador = todas.FirstOrDefault(v => v.Id == venta || v.Ordenes.Contains(venta ?? string.Empty))?.Comprador ?? string.Empty,
                        Resumen = Motivo(MercadoLibreApp.Texto(r["reason_id"])),
                        Fecha = MercadoLibreVentasMapa.Fecha(r["last_updated"]) ?? MercadoLibreVentasMapa.Fecha(r["date_created"]) ?? DateTime.Now,
                        Estado = MercadoLibreApp.Texto(r["stage"]),
                        Vence = Vence(r),
                        VentaId = venta
                    });
                }
                // Rows from both sources are merged newest first and cut to TopeLista. Reclamos
                // still counts every open claim that was read. SinLeer sums only the rows kept,
                // and claim rows set no unread count.
                dto.Items = [.. dto.Items.OrderByDescending(c => c.Fecha).Take(TopeLista)];
                dto.Reclamos = reclamos.Count;
                dto.SinLeer = dto.Items.Sum(c => c.SinLeer);
                return dto;
            }
            catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
            catch (MercadoLibreApiException ex) { return Fallar(dto, CreateParameterError("Mercado Libre no dio la posventa: " + ex.ParaElUsuario)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }
        }

        /// <summary>
        /// La conversación de una venta ("mensajes", se marca leída) o de un reclamo: los mensajes, si se puede
        /// escribir y, en el reclamo, lo que se puede hacer y a quién escribirle.
        /// </summary>
        public async Task<MercadoLibreConversacionAbiertaDTO> ConversacionAsync(string tipo, string id, CancellationToken ct = default)
        {
            var dto = new MercadoLibreConversacionAbiertaDTO();
            string? alias = Alias();
            if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            // Id and tipo are set before the try, so a failure inside it still returns which
            // conversation was asked for.
            var c = dto.Conversacion;
            c.Id = id;
            c.Tipo = tipo;
            try
            {
                (MercadoLibreApi api, MercadoLibreConexion conexion) = await conexiones.ApiAsync(alias, ct);
                // Any tipo other than "mensajes" is treated as a claim id.
                if (tipo == "mensajes")
                {
                    MercadoLibreVentaDTO? venta = ventas.Venta(alias, id);
                    c.VentaId = id;
                    c.Comprador = venta?.Comprador ?? string.Empty;
                    c.Resumen = venta is null ? null : MercadoLibreVentasMapa.Resumen(venta);
                    c.Devolucion = venta?.Devolucion;
                    // marcar: true asks the API to mark the messages read. The local unread
                    // counter is reset further down to match.
                    var (mensajes, estado, largo) = await MensajesVentaAsync(api, id, conexion.VendedorId, ct, marcar: true);
                    // A message is the seller's own when from.user_id equals the seller id written
                    // in invariant culture. The date prefers message_date.created over
                    // date_created. Messages are ordered oldest first.
                    c.Mensajes = [.. mensajes.Select(m => new MercadoLibreMensajeVentaDTO
                    {
                        Id = MercadoLibreApp.Texto(m["id"]) ?? string.Empty,
                        Propio = MercadoLibreApp.Texto(m["from"]?["user_id"]) == conexion.VendedorId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Texto = MercadoLibreApp.Texto(m["text"]) ?? string.Empty,
                        Adjuntos = Adjuntos(m["message_attachments"] as JsonArray),
                        Fecha = MercadoLibreVentasMapa.Fecha(m["message_date"]?["created"]) ?? MercadoLibreVentasMapa.Fecha(m["date_created"]) ?? DateTime.Now,
                        Estado = EstadoMensaje(m)
                    }).OrderBy(m => m.Fecha)];
                    // De needs both Propio and the buyer name set above, so it is filled after the
                    // projection.
                    foreach (var m in c.Mensajes) m.De = m.Propio ? "Vos" : c.Comprador;
                    c.Largo = largo ?? LargoMensaje;
                    // Bloqueada: el texto dice por qué; si es porque el vendedor escribe primero, se ofrecen los motivos.
                    string? bloqueo = MercadoLibreApp.Texto(estado?["status"]) == "blocked" ? MercadoLibreApp.Texto(estado?["substatus"]) : null;
                    c.Estado = bloqueo is null ? null : Bloqueo(bloqueo);
                    // Only seller-initiated blocks offer the four reasons, each with its label and
                    // template. EnviarAsync then posts the message through the reason endpoint.
                    if (bloqueo is "blocked_by_conversation_initiated_by_seller" or "blocked_by_conversation_initiated_by_seller_limited")
                        c.Motivos = [.. new[] { "REQUEST_BILLING_INFO", "SEND_INVOICE_LINK", "REQUEST_VARIANTS", "OTHER" }
                            .Select(k => new MercadoLibreOpcionDTO { Clave = k, Texto = MotivoMensaje(k), Detalle = Plantilla(k) })];
                    // The conversation date is the newest message's date, else the sale date, else
                    // now.
                    c.Fecha = c.Mensajes.LastOrDefault()?.Fecha ?? venta?.Fecha ?? DateTime.Now;
                    c.Ultimo = c.Mensajes.LastOrDefault()?.Texto;
                    // Resets the unread count in ventas, so PosventaAsync stops listing this sale
                    // once it has been opened.
                    ventas.Cambiar(alias, id, v => v.MensajesSinLeer = 0);
                    return dto;
                }

                string ruta = "post-purchase/v1/claims/" + Uri.EscapeDataString(id);
                JsonNode? reclamo = await api.LeerAsync(ruta, ct);
                // A null claim is reported as not found, not as an API error.
                if (reclamo is null) return Fallar(dto, CreateNotFoundError("El reclamo no está en Mercado Libre."));
                c.VentaId = MercadoLibreApp.Texto(reclamo["resource_id"]);
                // The buyer is found in the stored sales by sale id or order id, the same way as
                // in PosventaAsync.
                MercadoLibreVentaDTO? deLaVenta = c.VentaId is null ? null : ventas.Todas(alias).FirstOrDefault(v => v.Id == c.VentaId || v.Ordenes.Contains(c.VentaId));
                c.Comprador = deLaVenta?.Comprador ?? string.Empty;
                c.Devolucion = deLaVenta?.Devolucion;
                c.Resumen = Motivo(MercadoLibreApp.Texto(reclamo["reason_id"]));
                c.Estado = MercadoLibreApp.Texto(reclamo["stage"]);
                // Vence takes the earliest due_date among the respondent's actions. It is null
                // when no action has a date.
                c.Vence = Vence(reclamo);
                c.Largo = LargoRespuesta;
                // Only actions available to the respondent count. Those starting with
                // send_message_to_ become destinations keyed by the suffix, so
                // send_message_to_mediator gives "mediator", which EnviarAsync sends as
                // receiver_role. All other actions become resolution options.
                var acciones = (reclamo["players"] as JsonArray ?? []).Where(p => MercadoLibreApp.Texto(p?["role"]) == "respondent")
                    .SelectMany(p => p?["available_actions"] as JsonArray ?? []).Select(a => MercadoLibreApp.Texto(a?["action"])).OfType<string>().ToList();
                c.Resoluciones = [.. acciones.Where(a => !a.StartsWith("send_message_to_", StringComparison.Ordinal)).Select(a => new MercadoLibreOpcionDTO { Clave = a, Texto = Accion(a) })];
                c.Destinos = [.. acciones.Where(a => a.StartsWith("send_message_to_", StringComparison.Ordinal))
                    .Select(a => new MercadoLibreOpcionDTO { Clave = a["send_message_to_".Length..], Texto = Accion(a) })];
                JsonNode? mensajesReclamo = await api.LeerAsync(ruta + "/messages", ct);
                // The messages endpoint may return a bare array or an object with data, and both
                // are accepted. Any other shape gives no messages. Ids fall back to hash, and
                // sender_role decides both Propio and the author shown.
                c.Mensajes = [.. (mensajesReclamo as JsonArray ?? mensajesReclamo?["data"] as JsonArray ?? []).OfType<JsonNode>().Select(m => new MercadoLibreMensajeVentaDTO
                {
                    Id = MercadoLibreApp.Texto(m["id"]) ?? MercadoLibreApp.Texto(m["hash"]) ?? string.Empty,
                    Propio = MercadoLibreApp.Texto(m["sender_role"]) == "respondent",
                    De = MercadoLibreApp.Texto(m["sender_role"]) switch { "respondent" => "Vos", "mediator" => "Mercado Libre", _ => c.Comprador },
                    Para = MercadoLibreApp.Texto(m["receiver_role"]),
                    Texto = MercadoLibreApp.Texto(m["message"]) ?? string.Empty,
                    Adjuntos = Adjuntos(m["attachments"] as JsonArray),
                    Fecha = MercadoLibreVentasMapa.Fecha(m["date_created"]) ?? DateTime.Now,
                    Estado = EstadoMensaje(m)
                }).OrderBy(m => m.Fecha)];
                // Without messages, the date falls back to the claim's creation date and then to
                // now.
                c.Fecha = c.Mensajes.LastOrDefault()?.Fecha ?? MercadoLibreVentasMapa.Fecha(reclamo["date_created"]) ?? DateTime.Now;
                c.Ultimo = c.Mensajes.LastOrDefault()?.Texto;
                return dto;
            }
            catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
            catch (MercadoLibreApiException ex) { return Fallar(dto, CreateParameterError("Mercado Libre no dio la conversación: " + ex.ParaElUsuario)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }
        }

        /// <summary>
        /// Manda un mensaje: en una venta, al comprador (con el motivo, si Mercado Libre pide uno para escribir
        /// primero); en un reclamo, a quien diga destino (el comprador si no dice).
        /// </summary>
        public async Task<MercadoLibreConversacionAbiertaDTO> EnviarAsync(string tipo, string id, string texto, CancellationToken ct = default, string motivo = null, string destino = null, List<string> adjuntos = null)
        {
            string? alias = Alias();
            if (alias is null) return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateUnauthorizedError("No se pudo identificar la empresa."));
            // A null text counts as empty. Sale messages allow 350 characters and claim messages
            // 2000, so 400 characters pass for a claim but fail for a sale.
            texto = (texto ?? string.Empty).Trim();
            int largo = tipo == "mensajes" ? LargoMensaje : LargoRespuesta;
            if (texto.Length == 0 || texto.Length > largo)
                return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError($"El mensaje tiene que tener entre 1 y {largo} caracteres."));
            adjuntos ??= [];

            if (tipo != "mensajes")
            {
                // A blank destino sends the claim message to the buyer (complainant).
                // AccionReclamoAsync posts it, logs it and returns the reloaded claim.
                string receptor = string.IsNullOrWhiteSpace(destino) ? "complainant" : destino;
                return await AccionReclamoAsync(alias, id, "post-purchase/v1/claims/" + Uri.EscapeDataString(id) + "/actions/send-message",
                    new { receiver_role = receptor, message = texto, attachments = adjuntos },
                    receptor == "mediator" ? "le escribió a Mercado Libre" : "le escribió al comprador", ct);
            }

            try
            {
                (MercadoLibreApi api, MercadoLibreConexion conexion) = await conexiones.ApiAsync(alias, ct);
                // With a reason, the text goes through the action-guide option endpoint, which
                // carries no attachments. Without one, a normal message goes from the seller to
                // the buyer id held in ventas, or to 0 when ventas does not know the sale.
                if (!string.IsNullOrWhiteSpace(motivo))
                    await api.CrearAsync("messages/action_guide/packs/" + Uri.EscapeDataString(id) + "/option", new { option_id = motivo, text = texto }, ct);
                else
                {
                    long comprador = ventas.Venta(alias, id)?.CompradorId ?? 0;
                    await api.CrearAsync($"messages/packs/{Uri.EscapeDataString(id)}/sellers/{conexion.VendedorId}?tag=post_sale",
                        new { from = new { user_id = conexion.VendedorId }, to = new { user_id = comprador }, text = texto, attachments = adjuntos }, ct);
                }
                // Logged only after the post succeeded, with the text cut to 120 characters.
                actividad.Registrar(alias, new MercadoLibreActividadDTO { Sentido = MercadoLibreSentido.Entrada, Resultado = MercadoLibreResultado.Exitoso, Que = "Venta " + id, Detalle = (Usuario() ?? "Un usuario") + " le escribió al comprador: «" + MercadoLibreDescriptor.Recortar(texto, 120) + "».", Evento = "messages", Recurso = "/packs/" + id });
            }
            catch (MercadoLibreSinConexionException ex) { return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError(ex.Message)); }
            catch (MercadoLibreApiException ex) { return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError("Mercado Libre no mandó el mensaje: " + ex.ParaElUsuario)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }
            // Rereads the conversation so the caller gets the thread with the new message; the
            // reread also marks it read.
            return await ConversacionAsync(tipo, id, ct);
        }

        /// <summary>Sube un archivo para mandarlo después con un mensaje de la venta o del reclamo.</summary>
        public async Task<MercadoLibreAdjuntoSubidoDTO> SubirAdjuntoAsync(string tipo, string id, byte[] archivo, string nombre, string tipoArchivo, CancellationToken ct = default)
        {
            var dto = new MercadoLibreAdjuntoSubidoDTO();
            string? alias = Alias();
            if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            // Sale messages accept up to 25 MB and claim attachments up to 5 MB, and an empty file
            // is rejected too. The error shows tope / 1048576, which is 25 or 5.
            int tope = tipo == "mensajes" ? TopeAdjunto : TopeEvidencia;
            if (archivo.Length == 0 || archivo.Length > tope)
                return Fallar(dto, CreateParameterError($"El archivo tiene que pesar hasta {tope / 1048576} MB."));
            try
            {
                (MercadoLibreApi api, _) = await conexiones.ApiAsync(alias, ct);
                JsonNode subido = tipo == "mensajes"
                    ? await api.SubirAsync("messages/attachments?tag=post_sale&site_id=MLA", "file", archivo, nombre, tipoArchivo, ct)
                    : await api.SubirAsync("post-purchase/v1/claims/" + Uri.EscapeDataString(id) + "/attachments", "file", archivo, nombre, tipoArchivo, ct);
                // The key is the first present of id, filename and file_name. Callers later put
                // this key in the adjuntos list of EnviarAsync or of the other claim actions.
                string? clave = MercadoLibreApp.Texto(subido?["id"]) ?? MercadoLibreApp.Texto(subido?["filename"]) ?? MercadoLibreApp.Texto(subido?["file_name"]);
                if (clave is null) return Fallar(dto, CreateParameterError("Mercado Libre no devolvió el archivo subido."));
                // Nombre is the name of the uploaded file, not a name returned by the API.
                dto.Adjunto = new MercadoLibreAdjuntoDTO { Id = clave, Nombre = nombre };
                return dto;
            }
            catch (MercadoLibreSinConexionException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
            catch (MercadoLibreApiException ex) { return Fallar(dto, CreateParameterError("Mercado Libre no aceptó el archivo: " + ex.ParaElUsuario)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }
        }

        /// <summary>
        /// Revisa la devolución del reclamo: sin motivo de falla llegó bien; con motivo, llegó con problemas, con el
        /// mensaje y las pruebas.
        /// </summary>
        public async Task<MercadoLibreConversacionAbiertaDTO> RevisarDevolucionAsync(string reclamo, string motivoFalla, string mensaje, List<string> adjuntos, CancellationToken ct = default)
        {
            string? alias = Alias();
            if (alias is null) return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateUnauthorizedError("No se pudo identificar la empresa."));
            // A non-blank motivoFalla means the return arrived with problems, and then a message
            // is required.
            bool falla = !string.IsNullOrWhiteSpace(motivoFalla);
            if (falla && string.IsNullOrWhiteSpace(mensaje))
                return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError("Contá qué problema tiene lo que volvió."));
            string? devolucion;
            try
            {
                (MercadoLibreApi api, _) = await conexiones.ApiAsync(alias, ct);
                // The return id comes from the v2 returns endpoint. Here, API errors are reported
                // the same way as network errors.
                devolucion = MercadoLibreApp.Texto((await api.LeerAsync("post-purchase/v2/claims/" + Uri.EscapeDataString(reclamo) + "/returns", ct))?["id"]);
            }
            catch (MercadoLibreSinConexionException ex) { return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError(ex.Message)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException) { return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato.")); }
            // A claim without a return id cannot be reviewed.
            if (devolucion is null) return Fallar(new MercadoLibreConversacionAbiertaDTO(), CreateParameterError("El reclamo no tiene una devolución."));

            // A review that reports no problem posts an empty object. A review with a fault sends
            // the reason, the trimmed message and the attachments, or an empty list when they are
            // null.
            object cuerpo = falla
                ? new { reason_id = motivoFalla, message = mensaje.Trim(), attachments = adjuntos ?? [] }
                : new { };
            return await AccionReclamoAsync(alias, reclamo, "post-purchase/v1/returns/" + Uri.EscapeDataString(devolucion) + "/return-review", cuerpo,
                falla ? "avisó que la devolución llegó con problemas" : "avisó que la devolución llegó bien", ct);
        }

        /// <summary>El vencimiento más cercano de lo que el vendedor tiene que hacer en el reclamo.</summary>
        private static DateTime? Vence(JsonNode reclamo)
            => (reclamo["players"] as JsonArray ?? []).Where(p => MercadoLibreApp.Texto(p?["role"]) == "respondent")
                .SelectMany(p => p?["available_actions"] as JsonArray ?? [])
                .Select(a => MercadoLibreVentasMapa.Fecha(a?["due_date"])).Where(f => f is not null).Min();
    }
}
