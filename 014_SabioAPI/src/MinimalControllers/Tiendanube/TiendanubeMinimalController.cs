#pragma warning disable CA1861

using Microsoft.AspNetCore.Http.Features;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Tiendanube;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;
using Comunes;

namespace SabioAPI.MinimalControllers.Tiendanube;

/// <summary>
/// Holds no mutable state, only read-only settings shared by every request; all per-connection
/// state lives in locals of the handlers and in the injected services.
/// </summary>
public static class TiendanubeMinimalController
{
    /// <summary>
    /// Heartbeat interval for both long-lived streams. When nothing arrives within it, a heartbeat
    /// line is written, and the failed write is what turns a dead connection into an IOException or
    /// a cancellation that ends the loop.
    /// </summary>
    private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Web defaults give camelCase property names. One shared instance is reused for every NDJSON
    /// line because serializer options cache type metadata after first use.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Every signed webhook route reads this header and passes its value to FirmaValida together
    /// with the raw body bytes.
    /// </summary>
    private const string HeaderFirma = "x-linkedstore-hmac-sha256";

    /// <summary>
    /// Call once at startup. It registers the group routes and then the three families of anonymous
    /// routes, which are mapped on app directly so they inherit neither the group's authorization
    /// nor its filters.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Authorization runs before any endpoint filter: a request without a valid Bearer token or
        // the Interno role is rejected by the middleware and never reaches Guardia. Filters run in
        // the order added, so Guardia wraps ConPermiso and also catches failures in the permission
        // lookup.
        var grupo = app.MapGroup("tiendanube")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"))
            .AddEndpointFilter(Guardia)
            .AddEndpointFilter(ConPermiso)
            .WithTags("Tiendanube");

        // UrlApi gives the service this API's public base address, taken from the current request,
        // so anything the service builds from it points back to the same host and path base the
        // caller used.
        grupo.MapGet("estado", async (HttpContext http, ITiendanubeService s, CancellationToken ct) =>
            Responder(await s.EstadoAsync(UrlApi(http), ct)))
            .WithDescription("Cómo está la integración: la tienda conectada, los avisos anotados en la tienda, el ritmo de la API y lo de hoy.");

        // The return address comes from the optional volver query value; a null is passed through
        // unchanged and the service decides what it means. The call is synchronous and only builds
        // the page address.
        grupo.MapPost("conectar", (string? volver, HttpContext http, ITiendanubeService s) =>
            Responder(s.Conectar(UrlApi(http), volver)))
            .WithDescription("La página de Tiendanube para instalar la aplicación de Sabio en la tienda (vuelve a volver con ?conexion=).");

        // Only Codigo is read from the body. Confirming needs the base address again because the
        // service registers the store's notifications against this server.
        grupo.MapPost("conexion/confirmar", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeConfirmarRequestDTO pedido, HttpContext http,
            ITiendanubeService s, CancellationToken ct) =>
            Responder(await s.ConfirmarConexionAsync(pedido.Codigo, UrlApi(http), ct)))
            .WithDescription("Graba la conexión que dejó pendiente la vuelta de Tiendanube (sólo si la pidió esta sesión) y anota los avisos en la tienda.");

        // The whole disconnect is delegated; the handler adds nothing but the status mapping.
        grupo.MapDelete("conexion", async (ITiendanubeService s, CancellationToken ct) =>
            Responder(await s.DesconectarAsync(ct)))
            .WithDescription("Desconecta la tienda: borra sus avisos y olvida el token.");

        // Passes the current base address so the service can compare it with the address each
        // registered notification points to.
        grupo.MapPost("avisos/revisar", async (HttpContext http, ITiendanubeService s, CancellationToken ct) =>
            Responder(await s.RevisarAvisosAsync(UrlApi(http), ct)))
            .WithDescription("Vuelve a anotar en la tienda los avisos que falten o que apunten a otra dirección.");

        // dia comes from the query string and may be absent; the null goes straight to the
        // service, which picks the day.
        grupo.MapGet("actividad", (DateTime? dia, ITiendanubeService s) =>
            Responder(s.Actividad(dia)))
            .WithDescription("Lo que pasó en la integración en un día (hoy si no se dice), del más nuevo al más viejo.");

        // El canal en vivo: cada movimiento de la integración apenas ocurre. Es de la empresa
        // del usuario que lo abre.
        grupo.MapGet("stream", Stream).WithDescription(
            "Canal en vivo (application/x-ndjson): cada movimiento de la integración y cuándo volver a pedir el estado.");

        // Las reglas de la tienda.
        grupo.MapGet("ajustes", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeAjustesService s, CancellationToken ct) =>
            Responder(await s.LeerAsync(ct)))
            .WithDescription("Las reglas de la tienda con las opciones del ERP (depósitos, listas, comprobantes, etiquetas) y las ubicaciones de la tienda.");

        // The rules arrive as the JSON body; saving them only changes how later ERP changes are
        // handled and sends nothing to the store.
        grupo.MapPut("ajustes", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeReglasDTO reglas,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeAjustesService s, CancellationToken ct) =>
            Responder(await s.GuardarAsync(reglas, ct)))
            .WithDescription("Graba las reglas de la tienda. No manda nada a la tienda: rigen para lo que cambie en el ERP de ahí en más.");

        // Only the new tag's definition comes in the body; no item is modified by this call.
        grupo.MapPost("ajustes/etiquetas", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeEtiquetaNuevaDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeAjustesService s, CancellationToken ct) =>
            Responder(await s.CrearEtiquetaAsync(pedido, ct)))
            .WithDescription("Crea una etiqueta para marcar qué artículos van a la tienda (una opción del atributo «Publicar en», que se crea si falta). No toca ningún artículo.");

        // Lo que hay publicado en la tienda, en renglones: cada producto con su vínculo al
        // ERP por SKU, lo que le publicaría el ERP y los artículos que faltan publicar.
        grupo.MapGet("publicaciones", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.PublicacionesAsync(ct)))
            .WithDescription("Los productos de la tienda con su vínculo al ERP por SKU, lo que publicaría el ERP y los artículos que faltan publicar.");

        // POST even though it only reads, because it triggers a full reload of the store's
        // catalogue on the server side.
        grupo.MapPost("catalogo/leer", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.LeerTiendaAsync(ct)))
            .WithDescription("Lee la tienda entera de nuevo. Sólo lee: no manda nada a la tienda.");

        // The body lists what to publish; photos, category, price and stock are all resolved by
        // the catalogue service.
        grupo.MapPost("publicaciones/publicar", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubePublicarRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.PublicarAsync(pedido, ct)))
            .WithDescription("Publica artículos del ERP como productos de la tienda, con fotos, categoría, precio y stock.");

        // Shares its request DTO with the resend route; each route decides which of its fields it
        // uses.
        grupo.MapPost("publicaciones/visibilidad", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubePublicacionesAccionRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.VisibilidadAsync(pedido, ct)))
            .WithDescription("Cambia la visibilidad (visible, no listado u oculto) de publicaciones.");

        // Sends only the values that differ between the ERP and the store, according to the route
        // description.
        grupo.MapPost("publicaciones/reenviar", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubePublicacionesAccionRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.ReenviarAsync(pedido, ct)))
            .WithDescription("Manda el precio y el stock del ERP a esas publicaciones (lo que la tienda tenga distinto).");

        // The {id:long} constraint keeps non-numeric ids from matching, so such requests end in
        // 404 before the handler runs.
        grupo.MapGet("publicaciones/{id:long}", async (long id,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.FichaAsync(id, ct)))
            .WithDescription("La ficha de una publicación: datos de la tienda, variantes con lo del ERP, fotos, categorías e historial.");

        // Same route as the read above but PUT; the id comes from the path and the editable fields
        // from the body.
        grupo.MapPut("publicaciones/{id:long}", async (long id,
            [Microsoft.AspNetCore.Mvc.FromBody] TiendanubeGuardarFichaRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.GuardarFichaAsync(id, pedido, ct)))
            .WithDescription("Graba los datos de la tienda de una publicación (nombre, descripción, SEO, visibilidad, envío gratis, video).");

        // Los pedidos de la tienda.
        grupo.MapGet("resumen", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.ResumenAsync(ct)))
            .WithDescription("Lo pendiente para Inicio: pedidos por preparar, por despachar, con problema y cancelados sin nota de crédito; carritos de hoy y lo vendido hoy.");

        grupo.MapGet("pedidos", async (string? vista, DateTime? desde, DateTime? hasta, int? pagina,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.ListarAsync(new TiendanubePedidosFiltroDTO
            {
                Vista = vista ?? "todos",
                Desde = desde,
                Hasta = hasta,
                Pagina = pagina ?? 1
            }, ct)))
            .WithDescription("Los pedidos de la tienda (vista todos, pagar, preparar, enviados, problemas o cancelados; de a 50) con su comprobante en el ERP.");

        // Shares the path shape with the list route but adds the long id; the constraint keeps
        // literal segments such as "envio" from being taken as an id.
        grupo.MapGet("pedidos/{id:long}", async (long id,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.FichaAsync(id, ct)))
            .WithDescription("La ficha de un pedido: productos, comprador, envío, pago, su comprobante en el ERP e historial.");

        // The service is expected to detect an order that is already in the ERP and not create it
        // twice.
        grupo.MapPost("pedidos/{id:long}/erp", async (long id,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.PasarAlErpAsync(id, ct)))
            .WithDescription("Pasa el pedido al ERP como comprobante de pedido (si ya está, no lo repite).");

        // Which document type is used comes from the saved rules and the order's payment state,
        // not from the request.
        grupo.MapPost("pedidos/{id:long}/facturar", async (long id,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.FacturarAsync(id, ct)))
            .WithDescription("Factura el pedido con el comprobante de las reglas (por la regla del pedido; de contado si la tienda ya cobró).");

        // The literal "facturar" segment sits where the single-order routes have a numeric id plus
        // a further segment, so the two routes never compete. The 50-order cap is enforced by the
        // service.
        grupo.MapPost("pedidos/facturar", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeFacturarRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.FacturarVariosAsync(pedido, ct)))
            .WithDescription("Factura varios pedidos de una vez (hasta 50) y dice cuáles no se pudieron.");

        // Only the path id is needed; stock return and cancellation of the invoice are decided by
        // the service.
        grupo.MapPost("pedidos/{id:long}/nota-credito", async (long id,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.NotaCreditoAsync(id, ct)))
            .WithDescription("Hace la nota de crédito de un pedido facturado (vuelve el stock y, en cuenta corriente, cancela la factura).");

        // Los cupones de descuento de la tienda.
        grupo.MapGet("cupones", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePromocionesService s, CancellationToken ct) =>
            Responder(await s.CuponesAsync(ct)))
            .WithDescription("Los cupones de la tienda con su estado (activo, programado, pausado, agotado, vencido) y los pedidos del mes que usaron uno.");

        // One POST serves create and update: an Id of 0 in the body means a new coupon.
        grupo.MapPost("cupones", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeCuponDTO cupon,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePromocionesService s, CancellationToken ct) =>
            Responder(await s.GuardarCuponAsync(cupon, ct)))
            .WithDescription("Crea (Id 0) o cambia un cupón: porcentaje, monto fijo o envío gratis; vigencia, tope de usos, compra mínima y productos.");

        // activo is a non-nullable bool bound from the query string, so a request without it is
        // rejected by the binder before the handler runs.
        grupo.MapPost("cupones/{id:long}/activo", async (long id, bool activo,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePromocionesService s, CancellationToken ct) =>
            Responder(await s.ActivarCuponAsync(id, activo, ct)))
            .WithDescription("Pausa (activo=false) o reanuda un cupón.");

        // Only the numeric id is needed; the route constraint rejects anything else.
        grupo.MapDelete("cupones/{id:long}", async (long id,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePromocionesService s, CancellationToken ct) =>
            Responder(await s.BorrarCuponAsync(id, ct)))
            .WithDescription("Borra un cupón de la tienda.");

        // Las promociones mayoristas: completar las tablas con los precios
        // y los clientes del ERP.
        grupo.MapGet("mayoristas", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePromocionesService s, CancellationToken ct) =>
            Responder(await s.MayoristasAsync(ct)))
            .WithDescription("Las tablas mayoristas de la tienda con su lista del ERP (o por qué el plan no las tiene).");

        // Both values are optional; with a different list the service shows how the table would
        // look without saving anything.
        grupo.MapGet("mayoristas/ficha", async (string? id, short? lista,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePromocionesService s, CancellationToken ct) =>
            Responder(await s.MayoristaFichaAsync(id, lista, ct)))
            .WithDescription("Cómo queda una tabla (o quedaría, con otra lista): precios de muestra y las cuentas del ERP con esa lista.");

        // The handler returns as soon as the service accepts the table; the price and customer
        // copy runs in the background.
        grupo.MapPost("mayoristas", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeMayoristaDTO tabla,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePromocionesService s, CancellationToken ct) =>
            Responder(await s.GuardarMayoristaAsync(tabla, ct)))
            .WithDescription("Crea o cambia una tabla mayorista y le pasa en segundo plano los precios y los clientes de la lista del ERP.");

        // Las ofertas del ERP (precio especial por artículo).
        grupo.MapGet("ofertas", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePromocionesService s, CancellationToken ct) =>
            Responder(await s.OfertasErpAsync(ct)))
            .WithDescription("Las ofertas del ERP (descuentos por artículo) que hoy están publicadas en la tienda y cuándo vencen.");

        // El contenido de la tienda: páginas, blog y mails.
        grupo.MapGet("paginas", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.PaginasAsync(ct)))
            .WithDescription("Las páginas de la tienda (Cómo comprar, Envíos…) con su contenido y su SEO.");

        // Create and update share one POST, told apart by an Id of 0.
        grupo.MapPost("paginas", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubePaginaDTO pagina,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.GuardarPaginaAsync(pagina, ct)))
            .WithDescription("Crea (Id 0) o cambia una página de la tienda.");

        // Pages use numeric ids, unlike blog posts below.
        grupo.MapDelete("paginas/{id:long}", async (long id,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.BorrarPaginaAsync(id, ct)))
            .WithDescription("Borra una página de la tienda.");

        // Lists the notes; the single-note route returns the full content.
        grupo.MapGet("blog", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.BlogAsync(ct)))
            .WithDescription("Las notas del blog de la tienda.");

        // Blog ids are strings, so the route has no type constraint.
        grupo.MapGet("blog/{id}", async (string id, [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.NotaAsync(id, ct)))
            .WithDescription("Una nota del blog entera, con su contenido.");

        // A note without an Id is created; with one it is updated.
        grupo.MapPost("blog", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeNotaBlogDTO nota,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.GuardarNotaAsync(nota, ct)))
            .WithDescription("Crea (sin Id) o cambia una nota del blog, publicada o como borrador.");

        // Same string id as the read route.
        grupo.MapDelete("blog/{id}", async (string id,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.BorrarNotaAsync(id, ct)))
            .WithDescription("Borra una nota del blog.");

        // Returns the store's mail templates as the service reads them.
        grupo.MapGet("mails", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.MailsAsync(ct)))
            .WithDescription("Los mails que manda la tienda (confirmación, pago, envío, entrega, cancelación, carrito, cuenta) con su asunto y su texto.");

        // Only subject and body change; which mail is meant comes inside the DTO.
        grupo.MapPost("mails", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeMailTiendaDTO mail,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeContenidoService s, CancellationToken ct) =>
            Responder(await s.GuardarMailAsync(mail, ct)))
            .WithDescription("Cambia el asunto y el cuerpo de un mail de la tienda.");

        // Los vínculos entre lo del ERP y lo de la tienda.
        grupo.MapGet("vinculos/articulo", async (string codigo, [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeVinculosService s, CancellationToken ct) =>
            Responder(await s.ArticuloAsync(codigo, ct)))
            .WithDescription("Cómo está un artículo del ERP en la tienda: publicado, visible, precio, oferta y stock publicados.");

        // Both values are optional query parameters and both are passed on; the service decides
        // which one to look up.
        grupo.MapGet("vinculos/comprobante", async (int? numint, int? asiento, [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeVinculosService s, CancellationToken ct) =>
            Responder(await s.PedidoAsync(numint, asiento, ct)))
            .WithDescription("El pedido de la tienda del que salió un comprobante (numint del pedido o asiento de la factura, el cobro o la nota de crédito).");

        // The {numint:int} constraint rejects non-integer account numbers with a 404.
        grupo.MapGet("vinculos/cuenta/{numint:int}", async (int numint, [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeVinculosService s, CancellationToken ct) =>
            Responder(await s.CuentaAsync(numint, ct)))
            .WithDescription("Los pedidos de la tienda de una cuenta del ERP.");

        // The step to apply, and any tracking data, come in the body; the order id comes from the
        // path.
        grupo.MapPost("pedidos/{id:long}/envio", async (long id, [Microsoft.AspNetCore.Mvc.FromBody] TiendanubeEnvioRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.EnvioAsync(id, pedido, ct)))
            .WithDescription("Mueve el envío del pedido en la tienda: preparar, empaquetar, despachar (con seguimiento y aviso al comprador), listo para retirar, entregar, intento fallido o deshacer.");

        // POST on a literal segment, so it cannot collide with the GET on a numeric order id.
        grupo.MapPost("pedidos/envio", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeEnvioVariosRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubePedidosService s, CancellationToken ct) =>
            Responder(await s.EnvioVariosAsync(pedido, ct)))
            .WithDescription("Prepara o empaqueta varios pedidos de una vez (hasta 50) y dice cuáles no se pudieron.");

        // Los carritos abandonados y la recuperación de carritos.
        grupo.MapGet("carritos", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeClientesService s, CancellationToken ct) =>
            Responder(await s.CarritosAsync(ct)))
            .WithDescription("Los carritos abandonados (últimos 30 días) con el stock del ERP, si se les mandó algo y si volvieron a comprar.");

        // The body carries the message options; the service builds the coupon and either mails it
        // or returns it to copy.
        grupo.MapPost("carritos/{id:long}/recuperar", async (long id, [Microsoft.AspNetCore.Mvc.FromBody] TiendanubeRecuperarCarritoRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeClientesService s, CancellationToken ct) =>
            Responder(await s.RecuperarAsync(id, pedido, ct)))
            .WithDescription("Le hace un cupón al carrito (sólo sus productos, un uso, con vencimiento) y le manda el mensaje por mail, o lo deja para copiar.");

        // Returns both the existing links and the published variants that can be used to build a
        // new one.
        grupo.MapGet("links", async ([Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeLinksService s, CancellationToken ct) =>
            Responder(await s.LinksAsync(ct)))
            .WithDescription("Los links de pago armados (pedidos borrador de la tienda) con su estado, y las variantes publicadas para armar uno.");

        // The store order is created by the service, which returns the link to pay it.
        grupo.MapPost("links", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeCrearLinkRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeLinksService s, CancellationToken ct) =>
            Responder(await s.CrearAsync(pedido, ct)))
            .WithDescription("Arma un pedido en la tienda y devuelve el link para que el comprador lo pague (mandado por mail o para copiar).");

        // Los compradores de la tienda y su cuenta del ERP.
        grupo.MapGet("compradores", async (string? buscar, int? pagina, [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeClientesService s, CancellationToken ct) =>
            Responder(await s.CompradoresAsync(buscar, pagina ?? 1, ct)))
            .WithDescription("Los compradores registrados en la tienda con su cuenta del ERP (por DNI/CUIT o mail).");

        // Los grupos de variantes: un producto de la tienda con varios artículos del ERP.
        grupo.MapPost("variantes/sugerir", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeSugerirGrupoRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.SugerirGrupoAsync(pedido, ct)))
            .WithDescription("Arma la ventana de variantes para esos artículos: el producto que ya forman, el que el ERP propone o una propuesta por sus descripciones.");

        // The whole group definition comes in the body; any missing item attributes are created by
        // the service.
        grupo.MapPost("variantes", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeGrupoDTO grupo,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.GuardarGrupoAsync(grupo, ct)))
            .WithDescription("Graba un producto con variantes: en cada artículo, el nombre del producto y el valor de cada propiedad (en atributos del artículo, que se crean solos).");

        // cabeza is an optional query value passed as is; a null is left to the service.
        grupo.MapDelete("variantes", async ([Microsoft.AspNetCore.Mvc.FromQuery] string? cabeza,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.DesagruparAsync(cabeza, ct)))
            .WithDescription("Separa un producto agrupado (el que alguien armó o el que juntó el ERP): sus artículos vuelven a publicarse sueltos y el ERP no los junta de nuevo.");

        // AsParameters binds each property of the filter DTO from the query string, so the filters
        // are plain query keys.
        grupo.MapGet("articulos", async ([Microsoft.AspNetCore.Http.AsParameters] TiendanubeFiltroArticulosDTO filtro,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.ArticulosErpAsync(filtro, ct)))
            .WithDescription("Los artículos de venta del ERP que no están en la tienda, ya juntados por producto (los armados y los que el ERP propone), con filtros de rubro, subrubro, marca, habilitados para la tienda o sin habilitar y agrupados o sueltos.");

        // Uses the same filter DTO as the listing, so both routes select the same items; this one
        // has no page cap.
        grupo.MapGet("articulos/codigos", async ([Microsoft.AspNetCore.Http.AsParameters] TiendanubeFiltroArticulosDTO filtro,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.CodigosErpAsync(filtro, ct)))
            .WithDescription("Los códigos de todos los productos del ERP que pasan ese filtro, sin el tope del listado: para habilitar o subir un rubro, una marca o una búsqueda entera.");

        // Only the ERP items are marked; nothing is uploaded to the store.
        grupo.MapPost("articulos/habilitar", async ([Microsoft.AspNetCore.Mvc.FromBody] TiendanubeHabilitarRequestDTO pedido,
            [Microsoft.AspNetCore.Mvc.FromServices] ITiendanubeCatalogoService s, CancellationToken ct) =>
            Responder(await s.HabilitarAsync(pedido, ct)))
            .WithDescription("Habilita artículos del ERP para la tienda, o deja de habilitarlos: les marca «Venta web» o les pone la etiqueta de las reglas. No sube nada a Tiendanube.");

        // These are mapped after the group and on app directly, so none of them needs a session or
        // the TIENDANUBE permission.
        MapVuelta(app);
        MapAvisos(app);
        MapCentral(app);
    }

    /// <summary>
    /// Una falla inesperada no se filtra ni tumba a nadie: queda en el log con la ruta y la empresa,
    /// y la respuesta es un aviso claro.
    /// </summary>
    private static async ValueTask<object?> Guardia(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // The when clause lets a cancellation pass through only when the client has aborted the
        // request; any other exception, a cancellation caused by something else included, is
        // logged and turned into a 500.
        try
        {
            // Runs ConPermiso and then the handler; their result flows back unchanged when nothing
            // throws.
            return await next(ctx);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ctx.HttpContext.RequestAborted.IsCancellationRequested)
        {
            // The log entry carries method, path with its query string, company alias and user,
            // with "-" standing in when there is no alias or user claim.
            var http = ctx.HttpContext;
            MyLogger.logger.Error(ex, "Tiendanube: error inesperado en {Metodo} {Ruta} de {Alias} (usuario {Usuario})",
                http.Request.Method, $"{http.Request.Path}{http.Request.QueryString}", http.User.GetAlias() ?? "-", http.User.GetUser() ?? "-");

            // After the headers have gone out the status can no longer change, so nothing more is
            // written and the partial response stands.
            if (http.Response.HasStarted) return null;
            // The same ErrorModelDTO shape the services use, so callers handle this 500 like any
            // other service error.
            return Results.Json(new ErrorModelDTO
            {
                ErrorTitle = "ERROR_INESPERADO",
                Detail = "Algo falló en el ERP y no se completó. Quedó registrado para soporte: probá de nuevo en un rato y, si se repite, avisá.",
                StatusCode = StatusCodes.Status500InternalServerError
            }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>Mismo cinturón en las rutas anónimas (las que llegan de fuera, sin sesión del
    /// ERP): una falla no se filtra como página de error ni tumba la conexión.</summary>
    private static async ValueTask<object?> GuardiaSinSesion(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // Same cancellation rule as Guardia: a client abort propagates, everything else is caught.
        try
        {
            return await next(ctx);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ctx.HttpContext.RequestAborted.IsCancellationRequested)
        {
            var http = ctx.HttpContext;
            // Only method and path are logged, without the query string or user, since these
            // routes have no session.
            MyLogger.logger.Error(ex, "Tiendanube: error inesperado en {Metodo} {Ruta}", http.Request.Method, http.Request.Path.ToString());
            // Once the response has started, no error body can be added.
            if (http.Response.HasStarted) return null;
            // Plain text instead of JSON because the callers here are outside systems or a browser
            // page.
            return Results.Text("No se pudo completar. Probá de nuevo en un rato.", statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>Los dueños pasan sin llave: no tienen los permisos en el árbol, pero son
    /// quienes dan los permisos. Los demás necesitan el permiso de la aplicación.</summary>
    private static async ValueTask<object?> ConPermiso(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        // Runs after authorization, so User already holds the validated token's claims.
        var http = ctx.HttpContext;
        // InternoRoot users skip the permission lookup entirely.
        if (http.User.IsInRole("InternoRoot")) return await next(ctx);

        // The permission service is resolved per request from the request's container.
        var alias = http.User.GetAlias();
        var sistema = http.RequestServices.GetRequiredService<ISistemaConfigService>();
        // A missing or empty alias denies access without calling the service; otherwise the
        // TIENDANUBE permission for that alias decides.
        if (!string.IsNullOrEmpty(alias) && await sistema.TienePermisoAsync(alias, "TIENDANUBE"))
            return await next(ctx);

        // A JSON 403 in the same shape as other errors instead of an empty Forbid result.
        return Results.Json(new ErrorModelDTO
        {
            ErrorTitle = "SIN_PERMISO",
            Detail = "Tu usuario no tiene permiso para la app de Tiendanube. Pedíselo a quien maneja la Seguridad.",
            StatusCode = StatusCodes.Status403Forbidden
        }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Turns a service response into an HTTP result with the whole DTO as the body in both cases.
    /// </summary>
    private static IResult Responder(ResponseModelDTO r)
    {
        // Failure is Success false or any Error present, even alongside Success true.
        if (!r.Success || r.Error != null)
        {
            // The Error's status is kept only when it is at least 400: an Error with 404 gives
            // 404, a null Error gives 400 because the null comparison is false, and an Error
            // carrying 200 also gives 400.
            return Results.Json(r, statusCode: r.Error?.StatusCode >= 400 ? r.Error.StatusCode : StatusCodes.Status400BadRequest);
        }

        // Success returns 200 with the same DTO the service built.
        return Results.Ok(r);
    }

    /// <summary>
    /// Keeps the request open and writes one JSON object per line for each change published for the
    /// caller's company, plus heartbeats.
    /// </summary>
    private static async Task Stream(HttpContext http, [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeActividad actividad)
    {
        // Alias is trimmed and lowercased before subscribing; a user without an alias subscribes
        // under the empty string.
        var alias = http.User.GetAlias()?.Trim().ToLowerInvariant() ?? string.Empty;
        // The request's abort token ends the loop and every write when the client leaves.
        var ct = http.RequestAborted;

        // The proxy header and DisableBuffering make each line leave the server at once instead of
        // waiting for a buffer to fill.
        http.Response.ContentType = "application/x-ndjson";
        http.Response.Headers.CacheControl = "no-cache, no-store";
        http.Response.Headers["X-Accel-Buffering"] = "no";
        http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        // Abrir registers this connection and returns its id and a reader; the finally block must
        // hand the same alias and id back to Cerrar.
        var (id, lector) = actividad.Abrir(alias);
        // Exceptions from the catch filter below end the stream quietly; anything else propagates
        // to Guardia.
        try
        {
            // Writes one serialized message followed by a newline and flushes, so the client can
            // parse each line as soon as it arrives.
            async Task Mandar(TiendanubeEnVivoDTO mensaje)
            {
                await http.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(mensaje, Json) + "\n", ct);
                await http.Response.Body.FlushAsync(ct);
            }

            // The first line tells the client the subscription is live before any change arrives.
            await Mandar(new TiendanubeEnVivoDTO { Tipo = "listo" });
            // A single pending read is kept across loop passes and replaced only after its message
            // is consumed; starting a new read on every pass would leave earlier reads waiting and
            // could drop messages. AsTask is needed because a ValueTask cannot be passed to
            // WhenAny or awaited twice.
            var leer = lector.ReadAsync(ct).AsTask();
            // Each pass waits for either a message or the heartbeat interval, whichever comes
            // first.
            while (!ct.IsCancellationRequested)
            {
                // A linked source per pass lets the delay be cancelled when a message wins, so
                // unused 25-second timers do not pile up.
                using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // llego is true only when the read finished first; a pass that times out leaves
                // the same read pending for the next pass.
                var llego = await Task.WhenAny(leer, Task.Delay(Latido, espera.Token)) == leer;
                // Cancels the delay; if the delay won, cancelling it again is harmless.
                await espera.CancelAsync();

                if (llego)
                {
                    // The read has already finished, so this await only takes its result or
                    // rethrows, for example ChannelClosedException when the writer completed.
                    var cambio = await leer;
                    // Messages go out in the order the reader yields them.
                    await Mandar(cambio);
                    // A new read starts only after the previous message has been written.
                    leer = lector.ReadAsync(ct).AsTask();
                    // Skips the heartbeat because a real message just proved the connection is
                    // alive.
                    continue;
                }

                // El latido alcanza para que el servidor descubra que la conexión cayó.
                await Mandar(new TiendanubeEnVivoDTO { Tipo = "latido" });
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Threading.Channels.ChannelClosedException or IOException)
        {
            // Se cerró la conexión: la finalización libera el lugar.
        }
        finally
        {
            // Always releases the registration, whether the client left, the channel closed or a
            // write failed.
            actividad.Cerrar(alias, id);
        }
    }

    /// <summary>
    /// La vuelta de Tiendanube: si la conexión quedó pendiente, vuelve al ERP para confirmarla;
    /// si no, muestra una página con lo que pasó y un enlace de vuelta.
    /// </summary>
    private static void MapVuelta(WebApplication app)
    {
        // The store's return lands here without a session; code, state and error are optional
        // query values handed to the service as they come.
        app.MapGet("tiendanube/volver", async (string? code, string? state, string? error,
            HttpContext http, ITiendanubeService service, CancellationToken ct) =>
        {
            // The service returns where to redirect, the ERP return address, any pending
            // connection, whether it went well and a message to show.
            var v = await service.VolverAsync(code, state, error, UrlApi(http), ct);

            // A forwarding address from the service wins over everything else.
            if (v.Reenviar != null) return Results.Redirect(v.Reenviar);

            // El enlace de vuelta va al ERP de la empresa de la conexión (puede ser otro dominio).
            var enlace = v.Volver == null ? null : $"{v.Volver.TrimEnd('/')}/usecase/TIENDANUBE"
                + (v.Conexion != null ? $"?conexion={Uri.EscapeDataString(v.Conexion)}" : string.Empty);

            // Con error se queda en la página para que lea qué pasó; la página no se guarda.
            http.Response.Headers.CacheControl = "no-store";
            // With no-referrer, following the page's link does not send this page's address, with
            // code and state in its query, as the Referer.
            http.Response.Headers["Referrer-Policy"] = "no-referrer";
            // Success with a pending connection and a return link redirects straight back to the
            // ERP with ?conexion= attached; any other mix falls through to the page.
            if (v.Ok && v.Conexion != null && enlace != null)
                return Results.Redirect(enlace);

            // Success that did not redirect still needs the user to finish in the ERP, hence the
            // "missing step" title.
            var titulo = v.Ok ? "Falta un paso" : "No se conectó";
            // The wait time is the pending-connection lifetime in whole minutes, truncated by the
            // int cast: a lifetime of 10.5 minutes shows 10.
            var aviso = v.Conexion != null
                ? "Tocá «Volver a MelvaZa» para terminar: hasta entonces no se guarda nada (el permiso espera " +
                  $"{(int)AgendaOAuth.VidaConexionPendiente.TotalMinutes} minutos)."
                : "Si MelvaZa quedó abierto en otra pestaña, ya podés cerrar esta.";
            // No return address means no button; the address is HTML-encoded before going into the
            // href attribute.
            var boton = enlace == null ? string.Empty :
                $"<p><a href='{System.Net.WebUtility.HtmlEncode(enlace)}' style='display:inline-block;padding:10px 18px;" +
                "border-radius:10px;background:#bf5512;color:#fff;font-weight:700;text-decoration:none;'>Volver a MelvaZa</a></p>";

            // The service message and the note are HTML-encoded; the title is one of two fixed
            // strings.
            var html = "<!doctype html><html lang='es'><head><meta charset='utf-8'>" +
                "<meta name='viewport' content='width=device-width,initial-scale=1'><title>" + titulo + "</title></head>" +
                "<body style='font-family:system-ui,Segoe UI,Arial,sans-serif;display:flex;min-height:100vh;align-items:center;" +
                "justify-content:center;margin:0;background:#f5f5f5;color:#1a1a1a;'>" +
                "<div style='max-width:420px;margin:16px;padding:28px;border-radius:16px;background:#fff;border:1px solid #e0e0e0;text-align:center;'>" +
                "<p style='margin:0 0 6px;font-size:13px;font-weight:700;color:#0050C3;'>Tiendanube · MelvaZa</p>" +
                $"<h1 style='margin:0 0 10px;font-size:20px;'>{titulo}</h1>" +
                $"<p style='font-size:15px;line-height:1.5;margin:0 0 16px;'>{System.Net.WebUtility.HtmlEncode(v.Mensaje)}</p>{boton}" +
                $"<p style='font-size:13px;color:#6a6a6a;margin:12px 0 0;'>{System.Net.WebUtility.HtmlEncode(aviso)}</p>" +
                "</div></body></html>";

            // Sent with an explicit UTF-8 charset so the accented Spanish text renders correctly.
            return Results.Content(html, "text/html; charset=utf-8");
        }).AllowAnonymous().AddEndpointFilter(GuardiaSinSesion).WithTags("Tiendanube")
        .WithSummary("Vuelta de Tiendanube al instalar la aplicación de Sabio en una tienda");
    }

    /// <summary>
    /// Los avisos (webhooks) de Tiendanube: acá se verifica la firma; lo demás lo
    /// decide el servicio. Responde rápido.
    /// </summary>
    private static void MapAvisos(WebApplication app)
    {
        // One route per company, with the company's alias in the path.
        app.MapPost("webhooks/tiendanube/{alias}", async (string alias, HttpContext http,
            Microsoft.Extensions.Configuration.IConfiguration configuracion,
            [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeApp tiendanube,
            [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeAvisos avisos) =>
        {
            // The raw bytes are read before anything else because the signature covers the exact
            // body; parsing and re-serializing first could change those bytes.
            var cuerpo = await LeerCuerpoAsync(http);
            // A bad signature is logged with the alias as received and gets 401; nothing else is
            // read.
            if (!tiendanube.FirmaValida(cuerpo, http.Request.Headers[HeaderFirma]))
            {
                // The warning helps tell misconfigured apps from noise.
                MyLogger.logger.Warning("Tiendanube: se rechazó un aviso para {Alias}: la firma no coincide", alias);
                // No body is returned with the 401.
                return Results.Unauthorized();
            }

            // Normalized only after the signature passed, so the configuration lookup uses the
            // trimmed lowercase alias.
            alias = alias.Trim().ToLowerInvariant();
            // Un alias sin configuración del ERP no es de este servidor: se contesta 200 igual.
            if (!configuracion.GetSection($"Settings:Empresas:{alias}").Exists())
                return Results.Ok();

            // Stays null when the body parses to something other than a JSON object, such as an
            // array.
            System.Text.Json.Nodes.JsonObject? aviso;
            try
            {
                // The as cast turns a valid non-object document into null instead of throwing.
                aviso = System.Text.Json.Nodes.JsonNode.Parse(cuerpo) as System.Text.Json.Nodes.JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                // Only malformed JSON gets 400; bodies that are valid but incomplete get 200
                // below.
                return Results.BadRequest();
            }

            // Avisos sin huella suficiente (sin evento o sin tienda): no hay nada que
            // registrar, pero 200 igual — cuerpos incompletos no se reintentan.
            var tipo = TiendanubeApp.Texto(aviso?["event"]);
            // A missing or blank event, or a store_id that is not an integer, ends with 200 and
            // nothing recorded: a store_id of "123" parses to 123, while "abc" or a missing field
            // is dropped.
            if (string.IsNullOrWhiteSpace(tipo) ||
                !long.TryParse(TiendanubeApp.Texto(aviso?["store_id"]), out var tienda))
                return Results.Ok();

            // The service receives the normalized alias, the trimmed event name, the numeric store
            // id and the notification's own id field, read through Texto.
            avisos.Recibir(alias, tipo.Trim(), tienda, TiendanubeApp.Texto(aviso?["id"]));
            // The response does not depend on what Recibir does with the notification.
            return Results.Ok();
        }).AddEndpointFilter(GuardiaSinSesion).WithTags("Tiendanube")
        .WithSummary("Avisos (webhooks) de la tienda de una empresa");

        // The body is read in full, and its signature alone decides between 200 and 401.
        app.MapPost("webhooks/tiendanube/privacidad/{tipo}", async (string tipo, HttpContext http,
            [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeApp tiendanube) =>
        {
            // Same raw-byte read as the company webhook, since the signature covers the exact
            // body.
            var cuerpo = await LeerCuerpoAsync(http);
            // Nothing is stored or parsed for these notifications.
            return tiendanube.FirmaValida(cuerpo, http.Request.Headers[HeaderFirma]) ? Results.Ok() : Results.Unauthorized();
        }).AddEndpointFilter(GuardiaSinSesion).WithTags("Tiendanube")
        .WithSummary("Avisos de privacidad de Tiendanube (store redact, customers redact, customers data request)");
    }

    /// <summary>
    /// Los avisos de una tienda cuyo servidor no se ve desde internet: este servidor los
    /// guarda en su buzón y la empresa se los saca por su canal saliente.
    /// </summary>
    private static void MapCentral(WebApplication app)
    {
        // Notifications addressed to a mailbox are stored here so the company's server can fetch
        // them later over its outbound stream.
        app.MapPost("webhooks/tiendanube/buzon/{buzon}", async (string buzon, HttpContext http,
            [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeApp tiendanube,
            [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeCentral central) =>
        {
            // Raw bytes are kept as they came so they can be stored and sent on unchanged.
            var cuerpo = await LeerCuerpoAsync(http);
            // Kept as a string because it is stored with the body and travels in the stream's "f"
            // field, letting the receiving server check it against the same bytes.
            var firma = http.Request.Headers[HeaderFirma].ToString();
            // The signature is checked before the mailbox name, so an unsigned request gets 401
            // even for an unknown mailbox.
            if (!tiendanube.FirmaValida(cuerpo, firma))
            {
                MyLogger.logger.Warning("Tiendanube: la central rechazó un aviso para un buzón: la firma no coincide");
                return Results.Unauthorized();
            }
            // A mailbox name that fails BuzonValido gets 404 and nothing is stored.
            if (!TiendanubeCentral.BuzonValido(buzon)) return Results.NotFound();

            // The store assigns the stored body and signature the number that later appears in the
            // stream's "n" field.
            central.Guardar(buzon, cuerpo, firma);
            return Results.Ok();
        }).AllowAnonymous().AddEndpointFilter(GuardiaSinSesion).WithTags("Tiendanube")
        .WithSummary("Central: avisos de una tienda cuyo servidor no se ve desde internet (se guardan en su buzón)");

        // desde is the last number the company server already holds; it may be absent or negative.
        app.MapGet("tiendanube/central/{buzon}/stream", async (string buzon, long? desde, HttpContext http,
            [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeCentral central) =>
        {
            // Rejected before any streaming header is set, so the reply is a bare 404.
            if (!TiendanubeCentral.BuzonValido(buzon))
            {
                http.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            // Every write and the loop stop when the client disconnects.
            var ct = http.RequestAborted;

            // Un cursor mayor que lo que hay guardado (buzón recién creado por un reinicio)
            // vuelve al principio.
            var ultimo = Math.Max(0, desde ?? 0);
            // A cursor beyond what this server holds means its store restarted: with desde 40 and
            // only 12 stored, the stream replays from 0 and sets the reiniciado flag.
            var reiniciado = ultimo > central.Ultimo(buzon);
            if (reiniciado) ultimo = 0;
            else central.Entregado(buzon, ultimo);

            // Server-sent events framing instead of NDJSON; buffering is turned off so each event
            // leaves at once.
            http.Response.ContentType = "text/event-stream";
            http.Response.Headers.CacheControl = "no-cache, no-store";
            http.Response.Headers["X-Accel-Buffering"] = "no";
            http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

            // Only cancellation and IO failures end the stream quietly; anything else reaches
            // GuardiaSinSesion.
            try
            {
                // Each event is a single "data:" line with compact JSON, ended by the blank line
                // that closes an event.
                async Task Mandar(System.Text.Json.Nodes.JsonObject mensaje)
                {
                    await http.Response.WriteAsync("data: " + mensaje.ToJsonString() + "\n\n", ct);
                    await http.Response.Body.FlushAsync(ct);
                }

                // The first event tells the client whether its cursor was reset, so it knows
                // numbering started over.
                await Mandar(new System.Text.Json.Nodes.JsonObject { ["tipo"] = "listo", ["reiniciado"] = reiniciado });

                // Each pass drains everything stored after the cursor and then waits for a new
                // arrival or the heartbeat.
                while (!ct.IsCancellationRequested)
                {
                    // La espera se arma ANTES de leer lo guardado: un aviso que llegue entre
                    // la lectura y la espera no se pierde.
                    var llega = central.Esperar(buzon);
                    // Yields the stored entries after ultimo as number, body and signature.
                    foreach (var (numero, cuerpo, firma) in central.Pendientes(buzon, ultimo))
                    {
                        // Short keys keep each event small: n is the number, c the body, f the
                        // signature.
                        await Mandar(new System.Text.Json.Nodes.JsonObject
                        {
                            ["tipo"] = "aviso", ["n"] = numero, ["c"] = cuerpo, ["f"] = firma
                        });
                        // The cursor advances as each entry is sent, so the next pass does not
                        // resend it; acknowledgement to the store happens only through the
                        // recibido route or the next connection's desde.
                        ultimo = numero;
                    }

                    // Same linked-timer pattern as Stream, so the losing delay is cancelled each
                    // pass.
                    using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // A fresh arrival task is taken at the top of every pass, so a pass that times
                    // out simply drains again.
                    var llego = await Task.WhenAny(llega, Task.Delay(Latido, espera.Token)) == llega;
                    await espera.CancelAsync();

                    // El renglón de los 25 segundos mantiene viva la conexión en todo el
                    // camino (y revela un corte).
                    if (!llego) await Mandar(new System.Text.Json.Nodes.JsonObject { ["tipo"] = "latido" });
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
                // Se cerró la conexión.
            }
        }).AllowAnonymous().AddEndpointFilter(GuardiaSinSesion).WithTags("Tiendanube")
        .WithSummary("Central: el canal por el que el servidor de la empresa saca los avisos de su buzón");

        // hasta is a required long from the query string; a missing or non-numeric value is
        // rejected by the binder.
        app.MapPost("tiendanube/central/{buzon}/recibido", (string buzon, long hasta,
            [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeCentral central) =>
        {
            // Unknown mailbox names get 404 without touching the store.
            if (!TiendanubeCentral.BuzonValido(buzon)) return Results.NotFound();

            // El servidor de la empresa ya guardó los avisos hasta ese número (su aviso de vuelta).
            central.Entregado(buzon, hasta);
            // The acknowledgement is recorded and nothing else is returned.
            return Results.Ok();
        }).AllowAnonymous().AddEndpointFilter(GuardiaSinSesion).WithTags("Tiendanube")
        .WithSummary("Central: el servidor de la empresa ya guardó los avisos del buzón hasta ese número");

        // The body is a free JSON object; only its "url" and "prueba" fields are read.
        app.MapPost("tiendanube/central/alcanza", async (
            [Microsoft.AspNetCore.Mvc.FromBody] System.Text.Json.Nodes.JsonObject pedido,
            HttpContext http,
            [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeCentral central,
            CancellationToken ct) =>
        {
            // Por dónde se ve: la IP que informa el proxy si hay uno, la de la conexión si no.
            var por = http.Request.Headers["X-Forwarded-For"].ToString().Split(',')[0].Trim();
            // Falls back to the connection's remote address when the forwarded header is empty,
            // and to "?" when that is unknown too; with a forwarded list only the first
            // comma-separated entry is used.
            if (string.IsNullOrEmpty(por)) por = http.Connection.RemoteIpAddress?.ToString() ?? "?";
            // The address to try, the probe value and the caller's visible address all go to the
            // store, which reports whether the target answered.
            var alcanza = await central.ProbarAsync(
                TiendanubeApp.Texto(pedido["url"]), TiendanubeApp.Texto(pedido["prueba"]), por, ct);
            // Always 200; the result is carried in the alcanza field.
            return Results.Ok(new { alcanza });
        }).AllowAnonymous().AddEndpointFilter(GuardiaSinSesion).WithTags("Tiendanube")
        .WithSummary("Central: prueba si llega a un servidor por su dirección (para mandarle los avisos directo)");

        // prueba is a required query value; a null from Hola gives 404, anything else is returned
        // as plain text.
        app.MapGet("webhooks/tiendanube/hola", (string prueba, [Microsoft.AspNetCore.Mvc.FromServices] TiendanubeCentral central) =>
        {
            var respuesta = central.Hola(prueba);
            return respuesta == null ? Results.NotFound() : Results.Text(respuesta);
        }).AllowAnonymous().AddEndpointFilter(GuardiaSinSesion).WithTags("Tiendanube")
        .WithSummary("La respuesta de este servidor a la prueba de la central");
    }

    /// <summary>
    /// Buffers the entire request body in memory and returns its exact bytes; an empty body gives
    /// an empty array.
    /// </summary>
    private static async Task<byte[]> LeerCuerpoAsync(HttpContext http)
    {
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static string UrlApi(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}{http.Request.PathBase}";
}
