/*
 * Exposes the Mercado Libre integration over HTTP. One authorized route group hands each request's
 * inputs to a service and turns the returned response model into a status code through Responder.
 * Three anonymous endpoints cover the page shown after granting permission, incoming notifications
 * and server registration. Every request in the group first passes JWT bearer authentication with
 * the Interno role and then the ConPermiso filter, which matches the caller's alias against the
 * Mercado Libre menu codes. A live NDJSON stream subscribes each connection to
 * MercadoLibreActividad, forwards its messages with heartbeats in between, and unsubscribes when
 * the client leaves.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.MercadoLibre;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.MinimalControllers.MercadoLibre;

/// <summary>
/// Los endpoints de la integración con Mercado Libre.
///
/// Todo bajo /mercadolibre, con el permiso del menú de Mercado Libre; la vuelta, los avisos y el registro
/// son aparte, anónimos.
/// </summary>
public static class MercadoLibreMinimalController
{
    /// <summary>
    /// Builds every route and is meant to run once while the app is being set up, since a second
    /// call would register the same endpoints again. The return, notification and registration
    /// routes are mapped on app instead of on the group, so the group's role requirement and
    /// ConPermiso filter do not apply to them.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Con la sesión de MelvaZa y el permiso de Mercado Libre.
        var grupo = app
            .MapGroup("mercadolibre")
            .RequireAuthorization(p => p
                .AddAuthenticationSchemes(JwtBearerDefaults.AuthenticationScheme)
                .RequireRole("Interno"))
            .AddEndpointFilter((ctx, next) => ConPermiso(ctx, next))
            .WithTags("Mercado Libre");

        // Authorization runs before the endpoint filter, so ConPermiso only sees callers who
        // already hold the Interno role. Responder maps the service result to a status: Success
        // true with Error null gives 200; an Error with StatusCode 404 gives 404; Success false
        // with no Error, or an Error whose StatusCode is 200, gives 400, because only codes of 400
        // and up are kept. The body is the whole response model in every case.
        grupo.MapGet("estado", async (HttpContext http, IMercadoLibreService s, CancellationToken ct) => Responder(await s.EstadoAsync(UrlApi(http), ct)))
             .WithDescription("Cómo está la integración: la cuenta conectada con su reputación, " +
                              "los avisos y lo de hoy.");

        // Synchronous: volver is an optional query value passed through unchanged with the
        // caller's base address, and nothing is awaited.
        grupo.MapPost("conectar", (string? volver, HttpContext http, IMercadoLibreService s) =>
                  Responder(s.Conectar(UrlApi(http), volver)))
             .WithDescription("La página de Mercado Libre para darle permiso a MelvaZa (vuelve a volver con ?conexion=).");

        // Only the Codigo property of the body reaches the service.
        grupo.MapPost("conexion/confirmar", async ([FromBody] MercadoLibreConfirmarRequestDTO pedido, HttpContext http, IMercadoLibreService s, CancellationToken ct) =>
                  Responder(await s.ConfirmarConexionAsync(pedido.Codigo, UrlApi(http), ct)))
             .WithDescription("Graba la conexión que dejó pendiente la vuelta de Mercado Libre (sólo si la pidió esta sesión) y anota la cuenta para los avisos.");

        // Uses the same Responder mapping, so a failed disconnect comes back with the service's
        // error code, or 400 when it has none.
        grupo.MapDelete("conexion", async (HttpContext http, IMercadoLibreService s, CancellationToken ct) =>
                  Responder(await s.DesconectarAsync(UrlApi(http), ct)))
             .WithDescription("Desconecta la cuenta: deja de recibir sus avisos y olvida los tokens.");

        // Takes no input besides the caller's base address; the service decides what to re-read.
        grupo.MapPost("avisos/revisar", async (HttpContext http, IMercadoLibreService s, CancellationToken ct) =>
                  Responder(await s.RevisarAvisosAsync(UrlApi(http), ct)))
             .WithDescription("Vuelve a leer la cuenta y a anotarla para que sus avisos lleguen a este servidor.");

        // A missing dia query value reaches the service as null, and the service picks the day.
        grupo.MapGet("actividad", (DateTime? dia, IMercadoLibreService s) => Responder(s.Actividad(dia)))
             .WithDescription("Lo que pasó en la integración en un día (hoy si no se dice), del más nuevo al más viejo.");

        // recurso is a required query value; a request without it is rejected with 400 by
        // parameter binding before the handler runs.
        grupo.MapGet("actividad/recorrido", (string recurso, IMercadoLibreService s) => Responder(s.Recorrido(recurso)))
             .WithDescription("Todo lo que pasó con un recurso (venta, publicación, pregunta) en los últimos 90 días.");

        // The whole activity record from the body is sent back to the service, so the client posts
        // the same shape it received from the activity endpoints.
        grupo.MapPost("actividad/reintentar", async ([FromBody] MercadoLibreActividadDTO movimiento, IMercadoLibreService s, CancellationToken ct) =>
                  Responder(await s.ReintentarAsync(movimiento, ct)))
             .WithDescription("Vuelve a intentar un movimiento que falló (aviso de Mercado Libre o envío del ERP).");

        // The body carries the decision; the HTTP method and path do not distinguish between its
        // options.
        grupo.MapPost("actividad/decidir", async ([FromBody] MercadoLibreDecidirRequestDTO pedido, IMercadoLibreService s, CancellationToken ct) =>
                  Responder(await s.DecidirAsync(pedido, ct)))
             .WithDescription("Decide sobre un precio: volver al del ERP, dejar el de Mercado Libre o mandar el que quedó para confirmar.");

        // En vivo: cada movimiento llega apenas pasa.
        grupo.MapGet("stream", Stream)
             .WithDescription("Canal en vivo (application/x-ndjson): cada movimiento de la integración " +
                              "y cuándo volver a pedir el estado.");

        // Publicaciones y las reglas del ERP.
        grupo.MapGet("ajustes", async (IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.AjustesAsync(ct)))
             .WithDescription("Las reglas con las opciones del ERP; si nunca se grabaron, una propuesta " +
                              "(la del módulo anterior si la empresa lo usaba).");
        // Saving the rules may also update linked listings inside the service call, so this
        // request can take longer than a plain save.
        grupo.MapPut("ajustes", async ([FromBody] MercadoLibreReglasDTO reglas, IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.GuardarAjustesAsync(reglas, ct)))
             .WithDescription("Graba las reglas; si el ERP manda stock o precio, las publicaciones " +
                              "vinculadas se ponen al día solas.");
        // Without the finalizadas query value the service is called with false.
        grupo.MapGet("publicaciones", async (bool? finalizadas, IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.PublicacionesAsync(finalizadas ?? false, ct)))
             .WithDescription("Las publicaciones (de lo leído de la cuenta) con su vínculo al ERP y lo que " +
                              "publicaría el ERP.");
        // Returns once the read has been started; progress is pushed through the live stream
        // rather than through this response.
        grupo.MapPost("publicaciones/leer", async (IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.LeerCuentaAsync(ct)))
             .WithDescription("Lee la cuenta entera de nuevo, en segundo plano (el avance llega por el canal " +
                              "en vivo).");
        // The action and the listings it affects both come from the body, so one request can act
        // on several listings.
        grupo.MapPost("publicaciones/accion", async ([FromBody] MercadoLibreAccionRequestDTO pedido, IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.AccionAsync(pedido, ct)))
             .WithDescription("Pausar, activar, finalizar o volver a mandar (stock y precio del ERP) " +
                              "publicaciones.");
        // id is taken as a plain string with no route constraint, so any single segment after
        // publicaciones reaches the service unvalidated.
        grupo.MapGet("publicaciones/{id}", async (string id, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.FichaAsync(id, ct)))
             .WithDescription("La ficha: datos, atributos de la categoría, descripción, cómo calcula " +
                              "el ERP, lo que cobra Mercado Libre e historial.");
        // The same {id} route as the GET; the body holds only the editable fields.
        grupo.MapPut("publicaciones/{id}", async (string id, [FromBody] MercadoLibreGuardarFichaRequestDTO pedido, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.GuardarFichaAsync(id, pedido, ct)))
             .WithDescription("Graba título o familia, descripción, atributos, el recargo propio y " +
                              "«no sincronizar».");
        // Has no parameters: the service works over every linked listing in one call.
        grupo.MapPost("publicaciones/conciliar", async (IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.ConciliarAsync(ct)))
             .WithDescription("Revisa todas las publicaciones vinculadas contra el ERP y manda " +
                              "lo que difiere (lo grabado desde el escritorio).");
        // Synchronous: the service only queues the work and answers at once, so success here means
        // accepted, not finished.
        grupo.MapPost("publicaciones/masivo", ([FromBody] MercadoLibreMasivoRequestDTO pedido, IMercadoLibrePublicacionesService s) =>
                  Responder(s.Masivo(pedido)))
             .WithDescription("Herramientas masivas: manda precios elegidos, el stock del ERP o " +
                              "cantidades a mano a varias publicaciones, en segundo plano.");
        // The body carries either a price or a target margin; the service picks which calculation
        // applies.
        grupo.MapPost("publicaciones/simular-precios", async ([FromBody] MercadoLibreSimularPreciosRequestDTO pedido, IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.SimularPreciosAsync(pedido, ct)))
             .WithDescription("Simula publicaciones a un precio (o busca el que deja un margen sobre el " +
                              "costo): cargo de Mercado Libre, lo que queda y la ganancia.");
        // categoria is required; precio and recibir stay null when absent, while a missing envio
        // becomes 0. For example, a request with categoria and precio set to 1000 and no envio
        // reaches the service with shipping 0 and recibir null.
        grupo.MapGet("simular", async (string categoria, decimal? precio, decimal? envio, decimal? recibir, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.SimularAsync(categoria, precio, envio ?? 0, recibir, ct)))
             .WithDescription("Simulador de precio: cargo de Mercado Libre y lo que queda en Clásica y Premium; " +
                              "con «recibir», a cuánto publicar.");
        // precio has no FromBody, so it is bound from the query string; leaving it out or sending
        // text that is not a decimal gives 400 from binding.
        grupo.MapPost("publicaciones/{id}/precio", async (string id, decimal precio, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.ConfirmarPrecioAsync(id, precio, ct)))
             .WithDescription("Manda un precio confirmado a mano (el que superaba el tope de cambio de la regla, o uno elegido).");

        // Promociones: alta masiva en ofertas de Mercado Libre.
        grupo.MapGet("promociones", async (IMercadoLibrePromocionesService s, CancellationToken ct) =>
                  Responder(await s.PromocionesAsync(ct)))
             .WithDescription("Las promociones de la cuenta (invitaciones, vigentes y terminadas) con " +
                              "cuántas publicaciones convienen, y los descuentos propios.");
        // tipo is optional and passed through as null when absent.
        grupo.MapGet("promociones/{id}", async (string id, string? tipo, IMercadoLibrePromocionesService s, CancellationToken ct) =>
                  Responder(await s.DetalleAsync(id, tipo, ct)))
             .WithDescription("Una promoción con sus publicaciones: precio en la promoción, " +
                              "lo que queda y la ganancia sobre el costo.");
        // The list is nullable, which makes the request body optional; an empty or missing body
        // reaches the service as null.
        grupo.MapPost("promociones/descuento", async ([FromBody] List<string>? ids, IMercadoLibrePromocionesService s, CancellationToken ct) =>
                  Responder(await s.DescuentoAsync(ids, ct)))
             .WithDescription("Para el descuento propio: qué publicaciones habilita Mercado Libre, con " +
                              "su precio mínimo, máximo y sugerido y lo que queda.");
        // Synchronous, like the bulk endpoint: the response only reports that the work was queued.
        grupo.MapPost("promociones/accion", ([FromBody] MercadoLibrePromocionAccionRequestDTO pedido, IMercadoLibrePromocionesService s) =>
                  Responder(s.Accion(pedido)))
             .WithDescription("Sumar o quitar publicaciones de una promoción, o aplicar o quitar un " +
                              "descuento propio (en segundo plano).");

        // Vinculación por código de artículo.
        grupo.MapGet("vincular", async (IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.PropuestasAsync(ct)))
             .WithDescription("Las propuestas para vincular cada publicación (o variante) con un " +
                              "artículo: por SKU, código de barras, código alternativo o nombre.");
        // The body holds the chosen links and what the ERP should send for each.
        grupo.MapPost("vincular", async ([FromBody] MercadoLibreVincularRequestDTO pedido, IMercadoLibrePublicacionesService s, CancellationToken ct) =>
                  Responder(await s.VincularAsync(pedido, ct)))
             .WithDescription("Graba los vínculos (y qué manda el ERP desde ahora).");

        // Publicaciones nuevas desde el ERP.
        grupo.MapPost("publicar/preparar", async ([FromBody] List<string>? codigos, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.PrepararAsync(codigos, ct)))
             .WithDescription("Prepara artículos para publicar: título, categoría sugerida por Mercado " +
                              "Libre, atributos y lo que falta.");
        // buscar is a required query value; without it binding answers 400.
        grupo.MapGet("categorias", async (string buscar, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.CategoriasAsync(buscar, ct)))
             .WithDescription("Las categorías que sugiere Mercado Libre para un texto (título o producto), " +
                              "con su ruta.");
        // Same id handling as the listing detail: any string segment is accepted.
        grupo.MapGet("categorias/{id}", async (string id, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.CategoriaAsync(id, ct)))
             .WithDescription("Una categoría con su ruta y sus atributos: obligatorios, recomendados, " +
                              "valores posibles y unidades.");
        // The body is a whole prepared item, so the client sends back what it got from
        // publicar/preparar together with the new category.
        grupo.MapPost("publicar/categoria", async ([FromBody] MercadoLibrePreparadoDTO item, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.CambiarCategoriaAsync(item, ct)))
             .WithDescription("Cambia la categoría de un artículo preparado: rearma los atributos y " +
                              "conserva lo cargado.");
        // The service may return before publishing ends; the request body decides whether it only
        // validates.
        grupo.MapPost("publicar", async ([FromBody] MercadoLibrePublicarRequestDTO pedido, IMercadoLibreFichaService s, CancellationToken ct) =>
                  Responder(await s.PublicarAsync(pedido, ct)))
             .WithDescription("Publica (o sólo valida con Mercado Libre) artículos preparados; publicar sigue " +
                              "en segundo plano.");

        // Takes no filters and returns one summary built by the sales service.
        grupo.MapGet("resumen", async (IMercadoLibreVentasService s, CancellationToken ct) =>
                  Responder(await s.ResumenAsync(ct)))
             .WithDescription("Lo que hay para hacer: para despachar, preguntas, ventas sin entrar o sin " +
                              "facturar, reclamos, mensajes, publicaciones con problemas.");
        // dias defaults to 15: no query value gives 15, and dias=30 gives 30. Any integer is
        // passed through, with no range check here.
        grupo.MapGet("ventas", async (int? dias, IMercadoLibreVentasService s, CancellationToken ct) =>
                  Responder(await s.VentasAsync(dias ?? 15, ct)))
             .WithDescription("Las ventas de los últimos días con su paso por el ERP (pedido, factura, " +
                              "factura subida).");
        // Any id string reaches the service; the sale is re-read from Mercado Libre there.
        grupo.MapGet("ventas/{id}", async (string id, IMercadoLibreVentasService s, CancellationToken ct) =>
                  Responder(await s.VentaAsync(id, ct)))
             .WithDescription("Una venta releída de Mercado Libre, con su camino.");
        // The action name and the list of sales both come from the body.
        grupo.MapPost("ventas/accion", async ([FromBody] MercadoLibreVentasAccionRequestDTO pedido, IMercadoLibreVentasService s, CancellationToken ct) =>
                  Responder(await s.AccionAsync(pedido, ct)))
             .WithDescription("entrar (pedido en el ERP), facturar (con CAE) o subir-factura de varias ventas.");
        // GET and POST share this path and are told apart by method.
        grupo.MapGet("ventas/{id}/calificaciones", async (string id, IMercadoLibreVentasService s, CancellationToken ct) =>
                  Responder(await s.CalificacionesAsync(id, ct)))
             .WithDescription("Las calificaciones de una venta: la que le diste al comprador y la que " +
                              "te dio él.");
        // The body carries both the positive, neutral or negative rating and the not-completed
        // case with its reason and restock flag.
        grupo.MapPost("ventas/{id}/calificaciones", async (string id, [FromBody] MercadoLibreCalificarRequestDTO pedido, IMercadoLibreVentasService s, CancellationToken ct) =>
                  Responder(await s.CalificarAsync(id, pedido, ct)))
             .WithDescription("Califica al comprador: concretada (positiva, neutral o negativa) o no " +
                              "concretada con el motivo y, si se pide, reponiendo el stock de la publicación.");
        // Only Texto from the shared reply DTO is used; any length limit is left to the service.
        grupo.MapPost("ventas/{id}/calificaciones/respuesta", async (string id, [FromBody] MercadoLibreResponderRequestDTO pedido, IMercadoLibreVentasService s, CancellationToken ct) =>
                  Responder(await s.ResponderCalificacionAsync(id, pedido.Texto, ct)))
             .WithDescription("Responde la calificación que dejó el comprador (menos de 160 caracteres).");
        // dias defaults to 3 when absent, a shorter window than the 15 used by the sales list.
        grupo.MapPost("ventas/al-dia", async (int? dias, IMercadoLibreVentasService s, CancellationToken ct) =>
                  Responder(await s.PonerseAlDiaAsync(dias ?? 3, ct)))
             .WithDescription("Lee las ventas recientes que no llegaron por aviso; las posteriores a conectar " +
                              "siguen su camino por el ERP.");
        // Returns a raw file instead of going through Responder, so errors need their own 400
        // here.
        grupo.MapPost("ventas/etiquetas", async ([FromBody] List<string>? ids, string? formato, IMercadoLibreVentasService s, CancellationToken ct) =>
                  {
                      // The service returns a tuple; a null file means failure, and the error text
                      // is then used as the detail.
                      var (archivo, tipo, error) = await s.EtiquetasAsync(ids, formato, ct);
                      // The download name follows the content type: a type containing "pdf" (for
                      // example application/pdf) gives etiquetas.pdf, and any other type gives
                      // etiquetas.zpl. The type is treated as non-null whenever a file is present.
                      return archivo is null
                          ? Results.BadRequest(new ErrorModelDTO { ErrorTitle = "ETIQUETAS", Detail = error, StatusCode = 400 })
                          : Results.File(archivo, tipo!, tipo!.Contains("pdf") ? "etiquetas.pdf" : "etiquetas.zpl");
                  })
             .WithDescription("Las etiquetas de envío de esas ventas en un solo archivo (PDF o ZPL), hasta 50.");

        // Atención al cliente: preguntas y posventa.
        grupo.MapGet("preguntas", async (bool? respondidas, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.PreguntasAsync(respondidas ?? false, ct)))
             .WithDescription("Las preguntas (sin responder primero) con el stock del ERP de la " +
                              "publicación y las respuestas rápidas.");
        // The :long constraint means a non-numeric id matches no route at all, so it gets 404
        // instead of a binding error.
        grupo.MapPost("preguntas/{id:long}/respuesta", async (long id, [FromBody] MercadoLibreResponderRequestDTO pedido, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.ResponderAsync(id, pedido.Texto, ct)))
             .WithDescription("Responde una pregunta (hasta 2.000 caracteres).");
        // bloquear defaults to false, so blocking the buyer has to be asked for explicitly.
        grupo.MapDelete("preguntas/{id:long}", async (long id, bool? bloquear, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.BorrarPreguntaAsync(id, bloquear ?? false, ct)))
             .WithDescription("Borra una pregunta y, si se pide, bloquea al comprador.");

        // No parameters: the service returns the open claims and unread conversations together.
        grupo.MapGet("posventa", async (IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.PosventaAsync(ct)))
             .WithDescription("Reclamos abiertos y ventas con mensajes sin leer, lo más urgente primero.");
        // tipo selects a sale conversation or a claim; the string is passed through and checked by
        // the service.
        grupo.MapGet("posventa/{tipo}/{id}", async (string tipo, string id, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.ConversacionAsync(tipo, id, ct)))
             .WithDescription("Una conversación (mensajes de una venta, o un reclamo con sus acciones " +
                              "posibles).");
        // The cancellation token sits fourth in the argument list, ahead of the motive,
        // destination and attachments, so it is passed in that position before the optional fields
        // from the body.
        grupo.MapPost("posventa/{tipo}/{id}", async (string tipo, string id, [FromBody] MercadoLibreEnviarMensajeRequestDTO pedido, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.EnviarAsync(tipo, id, pedido.Texto, ct, pedido.Motivo, pedido.Destino,
                                                pedido.Adjuntos)))
             .WithDescription("Manda un mensaje al comprador (venta: hasta 350 caracteres) o en el reclamo " +
                              "(al comprador o, en la mediación, a Mercado Libre), con adjuntos ya subidos.");
        // The file comes from a multipart form, and the handler reads it fully into memory before
        // handing it on.
        grupo.MapPost("posventa/{tipo}/{id}/adjuntos", async (string tipo, string id, IFormFile archivo, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  {
                      // The declared length is checked before any copying, so an oversized file is
                      // rejected without being buffered. The 25 MB cap is enforced only here; the
                      // smaller evidence cap is left to the service.
                      if (archivo.Length > 25 * 1024 * 1024) // Tope de Mercado Libre: 25 MB por adjunto
                      {
                          // The rejection goes through Responder, so the 400 in the error sets the
                          // status.
                          return Responder(new MercadoLibreAdjuntoSubidoDTO
                          {
                              Success = false,
                              Error = new ErrorModelDTO { ErrorTitle = "ADJUNTO", Detail = "El adjunto tiene que pesar hasta 25 MB.", StatusCode = 400 },
                          });
                      }
                      // The service takes a byte array, so the upload is copied into a memory
                      // stream and ToArray makes a second copy of the bytes.
                      using var buffer = new MemoryStream();
                      await archivo.CopyToAsync(buffer, ct);
                      // A missing content type falls back to application/octet-stream so the
                      // service always gets a value.
                      return Responder(await s.SubirAdjuntoAsync(tipo, id, buffer.ToArray(), archivo.FileName,
                                                                 archivo.ContentType ?? "application/octet-stream", ct));
                  })
             .DisableAntiforgery()
             .WithDescription("Sube un archivo (JPG, PNG, GIF, HEIC o PDF) para un mensaje de una venta o de un reclamo " +
                              "(hasta 25 MB), la prueba del envío (tipo evidencia, hasta 5 MB) o la revisión de una devolución " +
                              "(tipo revision).");
        // Like the label download, this returns a raw file and builds its own error.
        grupo.MapGet("posventa/{tipo}/{id}/adjuntos/{adjunto}", async (string tipo, string id, string adjunto, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  {
                      // A null file means failure; if the service gives no error text, a fixed
                      // message is used instead.
                      var (archivo, tipoArchivo, error) = await s.BajarAdjuntoAsync(tipo, id, adjunto, ct);
                      // The adjunto route value is reused as the download file name, so the client
                      // receives the identifier it asked for.
                      return archivo is null
                          ? Results.Json(new ErrorModelDTO { ErrorTitle = "ADJUNTO", Detail = error ?? "No se pudo bajar el adjunto.", StatusCode = 400 }, statusCode: 400)
                          : Results.File(archivo, tipoArchivo!, adjunto);
                  })
             .WithDescription("Baja un adjunto de un mensaje de una venta o de un reclamo.");

        // motivo comes from the query and the text and attachments from the body; a null motivo
        // reaches the service as the arrived-fine case.
        grupo.MapPost("reclamos/{id}/devolucion", async (string id, string? motivo, [FromBody] MercadoLibreEnviarMensajeRequestDTO pedido, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.RevisarDevolucionAsync(id, motivo, pedido.Texto, pedido.Adjuntos, ct)))
             .WithDescription("Revisión de una devolución recibida: llegó bien (sin motivo) o con problemas (motivo de " +
                              "Mercado Libre, mensaje y fotos); con eso sale la nota de crédito si la regla lo dice.");
        // The whole body DTO goes to the service.
        grupo.MapPost("reclamos/{id}/prueba-envio", async (string id, [FromBody] MercadoLibrePruebaEnvioRequestDTO pedido, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.PruebaEnvioAsync(id, pedido, ct)))
             .WithDescription("La prueba de que se despachó (correo, encomienda, en mano o por mail) con sus adjuntos. " +
                              "No se puede cambiar después.");
        // dia is a required query value bound as DateTime; an absent or unparsable date gives 400
        // from binding.
        grupo.MapPost("reclamos/{id}/promesa-envio", async (string id, DateTime dia, IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.PromesaEnvioAsync(id, dia, ct)))
             .WithDescription("Avisa el día en que se va a despachar lo que todavía no salió.");
        // accion is required and passed through as text, so unknown values are for the service to
        // reject; porcentaje stays null unless sent.
        grupo.MapPost("reclamos/{id}/resolver", async (string id, string accion, decimal? porcentaje,
                                                        IMercadoLibrePosventaService s, CancellationToken ct) =>
                  Responder(await s.ResolverReclamoAsync(id, accion, porcentaje, ct)))
             .WithDescription("Resuelve un reclamo: allow_return, allow_replace, refund, partial_refund (con " +
                              "porcentaje) u open_dispute.");

        // Pruebas: los usuarios de prueba de Mercado Libre, sólo con el rol InternoRoot.
        var pruebas = grupo.MapGroup("pruebas")
                           .RequireAuthorization(p => p
                               .AddAuthenticationSchemes(JwtBearerDefaults.AuthenticationScheme)
                               .RequireRole("InternoRoot"));

        // Authorization combines the group's policy with the nested one, so these routes need both
        // Interno and InternoRoot. ConPermiso still runs here, but it lets InternoRoot through at
        // once.
        pruebas.MapGet("usuarios", async (IMercadoLibreService s, CancellationToken ct) =>
                   Responder(await s.UsuariosPruebaAsync(ct)))
               .WithDescription("Los usuarios de prueba de Mercado Libre creados desde esta empresa, con su clave.");
        // Only Rol from the body is used; the service creates the user against the connected
        // account.
        pruebas.MapPost("usuarios", async ([FromBody] MercadoLibreCrearUsuarioPruebaRequestDTO pedido, IMercadoLibreService s, CancellationToken ct) =>
                   Responder(await s.CrearUsuarioPruebaAsync(pedido.Rol, ct)))
               .WithDescription("Crea un usuario de prueba con la cuenta conectada (Mercado Libre deja 10 por cuenta y " +
                                "no se borran).");

        // Called after the group is complete; these routes are registered on app directly.
        MapVuelta(app);
        MapAvisos(app);
    }

    /// <summary>El tope del cuerpo de un aviso que se acepta.</summary>
    private const int TopeAviso = 16_384;

    /// <summary>La vuelta de Mercado Libre: la página a la que vuelve el usuario tras darle permiso a la
    /// aplicación.</summary>
    private static void MapVuelta(WebApplication app)
    {
        // Anonymous because the browser arrives here from Mercado Libre without the API's bearer
        // token. code, state and error are all optional query values and are passed to the service
        // as they come.
        app.MapGet("mercadolibre/volver", async (string? code, string? state, string? error, HttpContext http,
                                                 IMercadoLibreService service, CancellationToken ct) =>
           {
               // The service decides every outcome; the rest of the handler only turns its result
               // into a redirect or a page. The base address is the request scheme, "://", the
               // host and the path base joined with no trailing slash, so with https and a path
               // base of /api it ends in "/api".
               var vuelta = await service.VolverAsync(code, state, error, UrlApi(http), ct);

               // Si hay que reenviar la vuelta, se redirige.
               if (vuelta.Reenviar is not null)
               {
                   // A forwarding redirect returns before the no-store and no-referrer headers
                   // below are set, so those headers are not on this response.
                   return Results.Redirect(vuelta.Reenviar, permanent: false, preserveMethod: false);
               }

               // El enlace de regreso lleva la conexión a confirmar.
               var retorno = vuelta.Volver is null
                   ? null
                   : vuelta.Volver.TrimEnd('/') + "/usecase/MERCADOLIB"
                     + (vuelta.Conexion is not null ? "?conexion=" + Uri.EscapeDataString(vuelta.Conexion) : string.Empty);

               // La página lleva la conexión: ni caché ni referer.
               http.Response.Headers.CacheControl = "no-store";
               // Set before the success redirect, so both the redirect and the HTML page carry
               // these headers.
               http.Response.Headers["Referrer-Policy"] = "no-referrer";

               // Salió bien: a la consola para que ella termine.
               if (vuelta.Ok && vuelta.Conexion is not null && retorno is not null)
               {
                   // A redirect needs all three: Ok, a pending connection and a return address. If
                   // any one is missing, the HTML page is shown instead.
                   return Results.Redirect(retorno, permanent: false, preserveMethod: false);
               }

               // The title is one of two fixed strings, so it goes into the markup without
               // encoding.
               var titulo = vuelta.Ok ? "Falta un paso" : "No se conectó";
               // The minutes come from the pending-connection lifetime, cast to int, which
               // truncates: 10.5 minutes shows as 10.
               var aviso = vuelta.Conexion is not null
                   ? "Tocá «Volver a MelvaZa» para terminar: hasta entonces no se guarda nada " +
                     $"(el permiso espera {(int)AgendaOAuth.VidaConexionPendiente.TotalMinutes} minutos)."
                   : "Si MelvaZa quedó abierto en otra pestaña, ya podés cerrar esta.";

               // The button appears only when there is a return address. That address is
               // HTML-encoded, so the "&" and "?" in the query come out as entities inside the
               // attribute. For example, a Volver value ending in "/" is trimmed, gets
               // "/usecase/MERCADOLIB" appended and then "?conexion=" with the connection escaped,
               // so "a b" becomes "a%20b".
               var boton = retorno is null ? string.Empty
                   : "<p><a href='" + System.Net.WebUtility.HtmlEncode(retorno) + "' "
                     + "style='display:inline-block;padding:10px 18px;border-radius:10px;background:#2D3277;"
                     + "color:#fff;font-weight:700;text-decoration:none;'>Volver a MelvaZa</a></p>";

               // The service message and the notice are HTML-encoded; the title and button are
               // inserted as already-built markup.
               var html = "<!doctype html><html lang='es'><head><meta charset='utf-8'>" +
                          "<meta name='viewport' content='width=device-width,initial-scale=1'>" +
                          "<title>" + titulo + "</title></head>" +
                          "<body style='font-family:system-ui,Segoe UI,Arial,sans-serif;display:flex;min-height:100vh;" +
                          "align-items:center;justify-content:center;margin:0;background:#f5f5f5;color:#1a1a1a;'>" +
                          "<div style='max-width:420px;margin:16px;padding:28px;border-radius:16px;background:#fff;" +
                          "border:1px solid #e0e0e0;text-align:center;'>" +
                          "<p style='margin:0 0 6px;font-size:13px;font-weight:700;color:#2D3277;'>Mercado Libre · MelvaZa</p>" +
                          "<h1 style='margin:0 0 10px;font-size:20px;'>" + titulo + "</h1>" +
                          "<p style='font-size:15px;line-height:1.5;margin:0 0 16px;'>" + System.Net.WebUtility.HtmlEncode(vuelta.Mensaje) + "</p>" +
                          boton +
                          "<p style='font-size:13px;color:#6a6a6a;margin:12px 0 0;'>" + System.Net.WebUtility.HtmlEncode(aviso) + "</p>" +
                          "</div></body></html>";

               // Served with an explicit UTF-8 charset to match the meta tag, so the accented
               // Spanish text displays correctly.
               return Results.Content(html, "text/html; charset=utf-8");
           })
           .WithTags("Mercado Libre")
           .WithSummary("Vuelta de Mercado Libre al darle permiso a la aplicación de Sabio")
           .AllowAnonymous();
    }

    /// <summary>Los avisos de Mercado Libre (anónimos, con tope de tamaño) y el registro de los servidores
    /// en la central.</summary>
    private static void MapAvisos(WebApplication app)
    {
        // Anonymous and unfiltered; MercadoLibreAvisos is resolved from the container, and its
        // Recibir call is not awaited.
        app.MapPost("webhooks/mercadolibre", async (HttpContext http, MercadoLibreAvisos avisos) =>
           {
               // ContentLength is only the declared size and is null for chunked bodies, so it is
               // a first check, not the only one.
               var largo = http.Request.ContentLength;
               if (largo.HasValue && largo.Value > TopeAviso)
               {
                   // An oversized declared body still gets 200, and the body is never read.
                   return Results.Ok();
               }

               // The whole body is read into one string before the length check, so a chunked body
               // over the limit is still read in full.
               using var lector = new StreamReader(http.Request.Body);
               string cuerpo = await lector.ReadToEndAsync(http.RequestAborted);
               // This second check compares characters, not bytes: a 20,000-character body is
               // dropped and 200 is still returned, while a 16,000-character body with multi-byte
               // text can pass even if its bytes exceed the limit.
               if (cuerpo.Length <= TopeAviso)
               {
                   // The handler does not wait for processing; the reply is 200 whether or not
                   // Recibir was called.
                   avisos.Recibir(cuerpo, UrlApi(http));
               }
               return Results.Ok();
           })
           .WithTags("Mercado Libre")
           .WithSummary("Avisos (notificaciones) de Mercado Libre de las cuentas conectadas")
           .AllowAnonymous();

        // Any server can call this without a token; only the server whose own base address
        // EsCentral accepts processes the request.
        app.MapPost("mercadolibre/registro", async ([FromBody] MercadoLibreRegistroPedido pedido, HttpContext http,
                                                    MercadoLibreApp mercadoLibre, MercadoLibreRegistro registro,
                                                    CancellationToken ct) =>
           {
               // Sólo la central lleva el registro.
               if (!mercadoLibre.EsCentral(UrlApi(http)))
               {
                   // Non-central servers answer 404, so the route looks absent there.
                   return Results.NotFound();
               }

               // A null error means the registration was accepted; any text becomes the detail of
               // a 400.
               var error = await registro.RecibirDeServidorAsync(pedido, ct);
               return error is null
                   ? Results.Ok()
                   : Results.BadRequest(new ErrorModelDTO { ErrorTitle = "REGISTRO", Detail = error, StatusCode = 400 });
           })
           .WithTags("Mercado Libre")
           .WithSummary("Registro en la central del servidor que atiende una cuenta de Mercado Libre")
           .AllowAnonymous();
    }

    /// <summary>
    /// La respuesta: 200 si salió bien; si no, el código del error (400 si no trae uno válido).
    /// </summary>
    private static IResult Responder(ResponseModelDTO r)
        => r.Success && r.Error is null ? Results.Ok(r) : Results.Json(r, statusCode: r.Error?.StatusCode is >= 400 ? r.Error.StatusCode : 400);

    /// <summary>La dirección base de esta API, como la ve quien llama.</summary>
    private static string UrlApi(HttpContext http)
        => $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}";

    /// <summary>
    /// El canal en vivo de la consola: NDJSON sobre un GET.
    /// </summary>
    private static async Task Stream(HttpContext http, [FromServices] MercadoLibreActividad actividad)
    {
        // The alias is trimmed and lower-cased so that Abrir and Cerrar get the same key for
        // different spellings of one user. With no alias claim, the key is an empty string.
        var usuario = http.User.GetAlias()?.Trim().ToLowerInvariant() ?? string.Empty;
        // One token stops every wait and write below, and it is cancelled when the client
        // disconnects.
        var apagar = http.RequestAborted;

        // NDJSON means one JSON object per line; the Enviar helper adds the newline after each
        // message.
        http.Response.ContentType = "application/x-ndjson";
        http.Response.Headers.CacheControl = "no-cache, no-store";

        // Sin búfer en NGINX: cada línea tiene que salir ya.
        http.Response.Headers["X-Accel-Buffering"] = "no";
        // Turning off server response buffering makes each flush reach the socket. The feature may
        // be missing, in which case the call is skipped.
        http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();

        // The subscription gives back an id and a reader. The same user and id are passed to
        // Cerrar in finally, so every connection that opens a subscription also closes it.
        var (id, lector) = actividad.Abrir(usuario);
        try
        {
            // Each write is flushed straight away; without the flush, messages could sit in
            // buffers until more data arrived.
            async Task Enviar(MercadoLibreEnVivoDTO mensaje)
            {
                // The Json options use web defaults, so property names go out in camelCase.
                await http.Response.WriteAsync(JsonSerializer.Serialize(mensaje, Json) + "\n", apagar);
                await http.Response.Body.FlushAsync(apagar);
            }

            // Primero, que el canal está listo.
            await Enviar(new MercadoLibreEnVivoDTO { Tipo = "listo" });

            // One pending read is kept across loop rounds and only replaced after it completes, so
            // a heartbeat round never drops a message that is being read.
            var leer = lector.ReadAsync(apagar).AsTask();
            while (!apagar.IsCancellationRequested)
            {
                // A fresh linked source each round lets that round's delay be cancelled on its own
                // while still stopping when the request is aborted.
                using var espera = CancellationTokenSource.CreateLinkedTokenSource(apagar);
                // The read races against a 25-second delay: a message arriving after 3 seconds is
                // sent at once, and 25 quiet seconds produce a heartbeat.
                var primero = await Task.WhenAny(leer, Task.Delay(Latido, espera.Token));

                // Comparing references tells which task won; a completed delay means no message
                // came in time.
                bool llego = ReferenceEquals(primero, leer);

                // La espera que quedó pendiente no sigue andando.
                await espera.CancelAsync();

                if (llego)
                {
                    // Awaiting the finished read throws ChannelClosedException if the channel was
                    // completed, which ends the loop through the catch below.
                    await Enviar(await leer);
                    leer = lector.ReadAsync(apagar).AsTask();
                }
                else
                {
                    // A heartbeat leaves the pending read in place, so the next round keeps
                    // waiting on it.
                    await Enviar(new MercadoLibreEnVivoDTO { Tipo = "latido" });
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException or IOException)
        {
            // Se cerró el canal o se cayó la conexión: salimos y nos damos de baja.
        }
        finally
        {
            // Runs on a normal exit, a disconnect or a closed channel; the matching exceptions are
            // swallowed, while any other exception still propagates after this runs.
            actividad.Cerrar(usuario, id);
        }
    }

    /// <summary>Latido del canal en vivo para que el proxy no corte la conexión.</summary>
    private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);

    /// <summary>
    /// One shared instance is reused for every message, as System.Text.Json expects options to be
    /// reused rather than created per call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// El permiso de acceso: InternoRoot pasa siempre; el resto necesita permiso en alguno de los códigos
    /// del menú de Mercado Libre.
    /// </summary>
    private static async ValueTask<object?> ConPermiso(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // Runs per request after authorization, so the user here already has the Interno role.
        var http = ctx.HttpContext;

        // Una jefa de sistemas pasa siempre.
        if (http.User.IsInRole("InternoRoot"))
        {
            // InternoRoot skips the database lookup completely.
            return await next(ctx);
        }

        // Without an alias, the lookup is skipped and the request falls through to the 403.
        var alias = http.User.GetAlias();
        // Resolved before the alias check, even though it is only used inside it.
        var sistema = http.RequestServices.GetRequiredService<ISistemaConfigService>();

        if (!string.IsNullOrEmpty(alias))
        {
            // Mira en el catálogo vigente.
            await using var db = http.RequestServices.GetRequiredService<ISabioDbContextFactory>().CreateDbContext(alias);
            // The codes are checked in order and the first one with permission lets the request
            // through. An empty code list, or no permission on any code, ends in 403.
            foreach (var codigo in await MercadoLibreMenu.CodigosAsync(db, alias))
            {
                if (await sistema.TienePermisoAsync(alias, codigo))
                {
                    return await next(ctx);
                }
            }
        }

        // A denial returns the error body as the endpoint result with status 403, so the endpoint
        // handler never runs.
        return Results.Json(new ErrorModelDTO
        {
            ErrorTitle = "SIN_PERMISO",
            Detail = "Tu usuario no tiene permiso para la app de Mercado Libre. Pedíselo a quien maneja la Seguridad.",
            StatusCode = 403
        }, statusCode: 403);
    }
}
