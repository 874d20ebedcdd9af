/*
 * Registers the CRM sales HTTP endpoints: the sales funnel, reading a sale, moving it between
 * stages, turning a ticket into a sale or opening a new one, a customer's purchases, price quotes,
 * article search and saving a quote. Each handler hands
 * CrmComercialMinimalController.EjecutarAsync the HttpContext, a Spanish action phrase and a
 * lambda that takes an alias and calls the funnel or sales service with it. Every route requires
 * the "RequireInterno" authorization policy. The Produces calls only describe responses for the
 * API metadata and do not enforce them.
 */
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.Comprobantes.Buscador;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM
{
    public static class CrmVentasMinimalController
    {
        /// <summary>
        /// Must run on the WebApplication before it starts serving. The service interfaces,
        /// HttpContext and CancellationToken are filled in per request by minimal API binding, so
        /// the services must be registered for dependency injection.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // Missing dates are filled from DateTime.Today. A call with neither date reads the 30
            // days before today through today's midnight. Canal, origen and agente stay null when
            // absent and are passed on as null.
            app.MapGet("crm/embudo", (DateTime? desde, DateTime? hasta, string? canal, string? origen, int? agente, HttpContext http, ICrmEmbudoService embudo, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "leer el embudo",
                    alias => embudo.LeerAsync(alias, desde ?? DateTime.Today.AddDays(-30), hasta ?? DateTime.Today, canal, origen, agente, ct)))
               .RequireAuthorization("RequireInterno").WithName("CrmEmbudo").WithTags("CRM - Ventas")
               .WithSummary("El embudo de ventas: los tickets de ventas por etapa (las cerradas, sólo las del período), lo abierto y lo ganado")
               .Produces<CrmEmbudoDTO>(200).Produces(401);

            // The ":int" constraint keeps non-numeric segments such as "precios" or "cliente" from
            // matching this route.
            app.MapGet("crm/ventas/{ticket:int}", (int ticket, HttpContext http, ICrmEmbudoService embudo, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "leer la venta",
                    alias => embudo.VentaAsync(alias, ticket, ct)))
               .RequireAuthorization("RequireInterno").WithName("CrmVenta").WithTags("CRM - Ventas")
               .WithSummary("La venta del ticket: etapa, importe, presupuesto, cobro y factura")
               .Produces<CrmVentaTicketDTO>(200).Produces(401).Produces(404);

            // The move runs before the re-read, so the returned sale already shows the new stage.
            // If MoverAsync throws, VentaAsync is never called.
            app.MapPut("crm/ventas/{ticket:int}/etapa", (int ticket, [FromBody] CrmMoverEtapaDTO pedido, HttpContext http, ICrmEmbudoService embudo, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "mover la venta de etapa",
                    async alias => { await embudo.MoverAsync(alias, ticket, pedido.Etapa, ct); return await embudo.VentaAsync(alias, ticket, ct); }))
               .RequireAuthorization("RequireInterno").WithName("CrmVentaEtapa").WithTags("CRM - Ventas")
               .WithSummary("Mueve la venta a otra etapa del embudo (queda en la historia del ticket)")
               .Produces<CrmVentaTicketDTO>(200).Produces(400).Produces(401).Produces(404);

            // The ticket keeps its number. Only its type and stage change, as the summary states.
            app.MapPost("crm/ventas/{ticket:int}/pasar", (int ticket, HttpContext http, ICrmEmbudoService embudo, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "pasar el ticket a venta",
                    alias => embudo.PasarAVentaAsync(alias, ticket, ct)))
               .RequireAuthorization("RequireInterno").WithName("CrmVentaPasar").WithTags("CRM - Ventas")
               .WithSummary("Pasa el ticket al tipo de ventas, en la primera etapa del embudo")
               .Produces<CrmVentaTicketDTO>(200).Produces(401).Produces(404);

            // Unlike its neighbours, this route returns the number of the new ticket, not a sale
            // DTO, so the client must read that ticket separately.
            app.MapPost("crm/ventas/{ticket:int}/nueva", (int ticket, HttpContext http, ICrmEmbudoService embudo, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "abrir otra venta",
                    alias => embudo.AbrirVentaAsync(alias, ticket, ct)))
               .RequireAuthorization("RequireInterno").WithName("CrmVentaNueva").WithTags("CRM - Ventas")
               .WithSummary("Abre otra venta (un ticket nuevo) para el contacto del ticket, con su canal y su origen; devuelve el ticket")
               .Produces<int>(200).Produces(401).Produces(403).Produces(404);

            // The literal "cliente" segment plus a second segment keeps this route apart from
            // "crm/ventas/{ticket:int}", which has only one segment after "ventas".
            app.MapGet("crm/ventas/cliente/{cuenta:int}", (int cuenta, HttpContext http, ICrmEmbudoService embudo, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "leer lo que compró el cliente",
                    alias => embudo.ClienteAsync(alias, cuenta, ct)))
               .RequireAuthorization("RequireInterno").WithName("CrmVentaCliente").WithTags("CRM - Ventas")
               .WithSummary("Lo que la cuenta le compró a la empresa en el año, su última factura, su condición de IVA y su CUIT")
               .Produces<CrmClienteErpDTO>(200).Produces(401);

            // No ticket is in the route, so the whole quote context comes from the body DTO.
            app.MapPost("crm/ventas/precios", ([FromBody] CrmCotizarPreciosPedidoDTO pedido, HttpContext http,
                    ICrmVentasService ventas, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "calcular los precios",
                    alias => ventas.PreciosAsync(alias, pedido, ct)))
               .RequireAuthorization("RequireInterno").WithName("CrmVentasPrecios").WithTags("CRM - Ventas")
               .WithSummary("Precios y stock de los artículos a cotizar, con el comprobante y las reglas de los parámetros del CRM")
               .Produces<List<CrmCotizarPrecioDTO>>(200)
               .Produces(400).Produces(401);

            // The request and response reuse the voucher search DTOs, so clients of that search
            // can parse this answer unchanged.
            app.MapPost("crm/ventas/articulos", ([FromBody] BuscadorArticulosComprobanteRequestDTO pedido,
                    HttpContext http, ICrmVentasService ventas, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "buscar los artículos",
                    alias => ventas.ArticulosAsync(alias, pedido, ct)))
               .RequireAuthorization("RequireInterno").WithName("CrmVentasArticulos").WithTags("CRM - Ventas")
               .WithSummary("Busca artículos para cotizar (los de venta, o los de la etiqueta de los parámetros del CRM); misma respuesta que el buscador de comprobantes")
               .Produces<BuscadorArticulosComprobanteResponseDTO>(200)
               .Produces(400).Produces(401).Produces(403);

            // The route's ticket and the body are passed separately to PresupuestarAsync, which is
            // left to combine them.
            app.MapPost("crm/ventas/{ticket:int}/presupuesto", (int ticket, [FromBody] CrmPresupuestoPedidoDTO pedido,
                    HttpContext http, ICrmVentasService ventas, CancellationToken ct) =>
                CrmComercialMinimalController.EjecutarAsync(http, "grabar el presupuesto",
                    alias => ventas.PresupuestarAsync(alias, ticket, pedido, ct)))
               .RequireAuthorization("RequireInterno").WithName("CrmVentasPresupuesto").WithTags("CRM - Ventas")
               .WithSummary("Graba el presupuesto de la venta, la pasa a Cotizado y le manda el PDF al contacto")
               .Produces<CrmPresupuestoResultadoDTO>(200)
               .Produces(400).Produces(401).Produces(403).Produces(404);
        }
    }
}
