/*
 * Exposes statistics queries as minimal API endpoints. Each endpoint binds values from the route,
 * query string or body, calls one method of an injected statistics service and turns the service's
 * response envelope into an HTTP result. Map registers every route once at startup; the handlers
 * keep no state and share only the services resolved for each request. Every handler follows the
 * same path: await the service, return 401 when the envelope's error carries status 401, return
 * 400 with the error object for any other failure, and return 200 with the whole envelope on
 * success. The request records at the end define the JSON bodies of the POST endpoints and the
 * defaults used when fields are missing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Estadisticas;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    /// <summary>
    /// Estadísticas operativas: totales por canal, alertas de stock y rankings.
    /// </summary>
    public class EstadisticasMinimalController
    {
        /// <summary>
        /// Call this once, on the built application, before it starts running. A second call would
        /// register each path again, and a request to that path would then match two endpoints.
        /// Registration order does not matter here, because every route template is distinct; for
        /// example, "/estadisticas/pedidos/cliente/{idCliente}" and its "/mensuales" variant differ
        /// in segment count.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapGet("/estadisticas/pedidos/cliente/{idCliente}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromRoute] int idCliente, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service, [Microsoft.AspNetCore.Mvc.FromQuery] TipoFuenteVenta fuente = TipoFuenteVenta.Todos) =>
                {
                    // The client id and the source filter go to the service unchanged. Nothing
                    // here checks their range, so ids such as 0 or negative numbers are left to
                    // the service.
                    var response = await service.ObtenerEstadisticasPedidosClienteAsync(idCliente, fuente);
                    // Only an error whose StatusCode is exactly 401 becomes Unauthorized. A null
                    // Error makes the comparison false, so a failure without error details still
                    // takes the BadRequest branch. Any other code on the error object, such as
                    // 404, is also answered with 400.
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    // The full envelope, including its Success flag, is serialized as the body,
                    // not only the statistics list inside it.
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasPedidosCliente")
                .WithTags("Estadísticas - Pedidos")
                .Produces<EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // This route has the same shape as the client route but is keyed by idVendedor, and
            // its declared 200 payload is again a list of EstadisticasPedidosDTO.
            app.MapGet("/estadisticas/pedidos/vendedor/{idVendedor}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromRoute] int idVendedor, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service, [Microsoft.AspNetCore.Mvc.FromQuery] TipoFuenteVenta fuente = TipoFuenteVenta.Todos) =>
                {
                    // The seller id and fuente pass to the service unchecked, in the same way as
                    // in the client variant.
                    var response = await service.ObtenerEstadisticasVendedorAsync(idVendedor, fuente);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasPedidosVendedor")
                .WithTags("Estadísticas - Pedidos")
                .Produces<EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // limite defaults to 10 only when the query string omits it. An explicit value is
            // passed through as given, so "?limite=5" asks the service for 5 entries, and 0 or a
            // negative number reaches the service unchanged.
            app.MapGet("/estadisticas/ranking/vendedor/{idVendedor}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromRoute] int idVendedor, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service, [Microsoft.AspNetCore.Mvc.FromQuery] int limite = 10, [Microsoft.AspNetCore.Mvc.FromQuery] TipoFuenteVenta fuente = TipoFuenteVenta.Todos) =>
                {
                    // The argument order is id, then limit, then source. Swapping the two int
                    // arguments would still compile, so keep this order when changing the call.
                    var response = await service.ObtenerRankingClientesVendedorAsync(idVendedor, limite, fuente);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerRankingClientesVendedor")
                .WithTags("Estadísticas - Ranking")
                .Produces<EstadisticasResponseDTO<List<RankingClienteDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // The handler binds only fuente and passes no id, so this call has no per-client or
            // per-seller key.
            app.MapGet("/estadisticas/globales",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service, [Microsoft.AspNetCore.Mvc.FromQuery] TipoFuenteVenta fuente = TipoFuenteVenta.Todos) =>
                {
                    // The 200 payload here is a single EstadisticasGlobalesDTO rather than a list,
                    // which is the only difference in handling from the other routes.
                    var response = await service.ObtenerEstadisticasGlobalesAsync(fuente);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasGlobales")
                .WithTags("Estadísticas - Globales")
                .Produces<EstadisticasResponseDTO<EstadisticasGlobalesDTO>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // The "/mensuales" suffix keeps this route distinct from the plain client route, and
            // idCliente must still bind as an int.
            app.MapGet("/estadisticas/pedidos/cliente/{idCliente}/mensuales",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromRoute] int idCliente, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service, [Microsoft.AspNetCore.Mvc.FromQuery] TipoFuenteVenta fuente = TipoFuenteVenta.Todos) =>
                {
                    // Monthly figures come back as a list of EstadisticaMensualDTO. The list order
                    // is whatever the service returns, because nothing here sorts it.
                    var response = await service.ObtenerEstadisticasMensualesClienteAsync(idCliente, fuente);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasMensualesCliente")
                .WithTags("Estadísticas - Mensuales")
                .Produces<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // This is the seller counterpart of the monthly client route, with the same role set
            // and the same default source.
            app.MapGet("/estadisticas/pedidos/vendedor/{idVendedor}/mensuales",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromRoute] int idVendedor, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service, [Microsoft.AspNetCore.Mvc.FromQuery] TipoFuenteVenta fuente = TipoFuenteVenta.Todos) =>
                {
                    var response = await service.ObtenerEstadisticasMensualesVendedorAsync(idVendedor, fuente);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasMensualesVendedor")
                .WithTags("Estadísticas - Mensuales")
                .Produces<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // This is the monthly version of the global route, again with fuente as the only
            // input.
            app.MapGet("/estadisticas/globales/mensuales",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service, [Microsoft.AspNetCore.Mvc.FromQuery] TipoFuenteVenta fuente = TipoFuenteVenta.Todos) =>
                {
                    var response = await service.ObtenerEstadisticasMensualesGlobalesAsync(fuente);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasMensualesGlobales")
                .WithTags("Estadísticas - Mensuales")
                .Produces<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // Endpoints de Estadísticas Dinámicas
            app.MapGet("/estadisticas/compras/resumen",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Http.AsParameters] ResumenComprasFiltrosDTO filtros, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasComprasService service) =>
                {
                    // filtros was built by AsParameters, which binds each public property of
                    // ResumenComprasFiltrosDTO as if it were a separate handler parameter. The
                    // filter fields therefore arrive individually from the request rather than as
                    // one JSON body.
                    var response = await service.ObtenerResumenAsync(filtros);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerResumenCompras")
                .WithTags("Estadísticas - Compras")
                .Produces<EstadisticasResponseDTO<ResumenComprasDTO>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // This route narrows the roles to Interno and Vendedor, so an authenticated Cliente
            // token is refused with 403 before the handler runs. desde, hasta and compExcluidos
            // are all optional, and each arrives as null when absent.
            app.MapGet("/estadisticas/compras/clientes",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromQuery] DateTime? desde, [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? hasta, [Microsoft.AspNetCore.Mvc.FromQuery] string? compExcluidos, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasComprasService service) =>
                {
                    // compExcluidos is forwarded as the raw query string. Any splitting or parsing
                    // of it is left to the service.
                    var response = await service.ObtenerClientesAsync(desde, hasta, compExcluidos);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerClientesCompras")
                .WithTags("Estadísticas - Compras")
                .Produces<EstadisticasResponseDTO<List<ClienteComprasDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // clienteId is optional, and omitting it passes null to the service rather than 0.
            app.MapGet("/estadisticas/compras/cortes",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromQuery] int? clienteId, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasComprasService service) =>
                {
                    var response = await service.ObtenerCortesAsync(clienteId);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerCortesReparto")
                .WithTags("Estadísticas - Compras")
                .Produces<EstadisticasResponseDTO<List<CorteRepartoDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // The JSON body is deserialized into FiltrosVentasRequest. A body that cannot be read
            // is rejected with 400 before the handler runs.
            app.MapPost("/estadisticas/ventas",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromBody] FiltrosVentasRequest request, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service) =>
                {
                    // The record default covers a missing Limite property, and the null-coalescing
                    // covers an explicit null. Either way the service always receives a number:
                    // {"Limite": null} yields 20. Dimension is forwarded as a free string with no
                    // check here.
                    var response = await service.ObtenerEstadisticasVentasAsync(
                        request.Dimension,
                        request.FechaDesde,
                        request.FechaHasta,
                        request.Limite ?? 20);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasVentas")
                .WithTags("Estadísticas - Ventas")
                .Produces<EstadisticasResponseDTO<List<EstadisticasVentasDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // The inventory filters come from a JSON body rather than the query string, and every
            // field of the body is optional.
            app.MapPost("/estadisticas/inventario",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromBody] FiltrosInventarioRequest request, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service) =>
                {
                    // The null-coalescing operators repeat the record defaults for values sent
                    // explicitly as null; Rubro alone stays nullable. For example, a body of
                    // {"SoloAlertas": true} reaches the service as (true, 0, null, 50).
                    var response = await service.ObtenerEstadisticasInventarioAsync(
                        request.SoloAlertas ?? false,
                        request.Deposito ?? 0,
                        request.Rubro,
                        request.Limite ?? 50);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasInventario")
                .WithTags("Estadísticas - Inventario")
                .Produces<EstadisticasResponseDTO<List<EstadisticasInventarioDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // Both dates are required members of the record, while Vendedor may be omitted and
            // then reaches the service as null.
            app.MapPost("/estadisticas/clientes",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromBody] FiltrosClientesRequest request, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service) =>
                {
                    var response = await service.ObtenerEstadisticasClientesAsync(
                        request.FechaDesde,
                        request.FechaHasta,
                        request.Vendedor);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("ObtenerEstadisticasClientes")
                .WithTags("Estadísticas - Clientes")
                .Produces<EstadisticasResponseDTO<List<EstadisticasClientesDTO>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // Endpoint para ejecutar estadísticas dinámicas personalizadas
            app.MapPost("/estadisticas/query",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromBody] EstadisticasDinamicaRequestDTO request, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service) =>
                {
                    // The whole request DTO is forwarded without inspection. The declared 200
                    // payload is a list of string-keyed dictionaries, whose keys depend on the
                    // request.
                    var response = await service.EjecutarEstadisticaDinamicaAsync(request);
                    if (!response.Success)
                        return response.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(response.Error);
                    return Results.Ok(response);
                })
                .WithName("EjecutarEstadisticaDinamica")
                .WithTags("Estadísticas - Query Builder")
                .Produces<EstadisticasResponseDTO<List<Dictionary<string, object>>>>(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status400BadRequest);

            // Only Interno and Vendedor may call this route. patron is a single route segment, so
            // it cannot contain a path separator.
            app.MapDelete("/estadisticas/cache/{patron}",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
                async ([Microsoft.AspNetCore.Mvc.FromRoute] string patron, [Microsoft.AspNetCore.Mvc.FromServices] IEstadisticasService service) =>
                {
                    // Nothing is inspected after this await. An exception thrown by the service
                    // propagates to the pipeline instead of being turned into a 400.
                    await service.InvalidarCacheEstadisticasAsync(patron);
                    // The success message is returned whenever the call completes, and it echoes
                    // patron back. The anonymous object serializes as a single "message" property.
                    return Results.Ok(new { message = $"Caché invalidado con patrón: {patron}" });
                })
                .WithName("InvalidarCacheEstadisticas")
                .WithTags("Estadísticas - Administración")
                .Produces(StatusCodes.Status200OK)
                .Produces(StatusCodes.Status401Unauthorized);
        }

        // Records para requests
        public record FiltrosVentasRequest(
            string Dimension,
            DateTime FechaDesde,
            DateTime FechaHasta,
            int? Limite = 20);

        /// <summary>
        /// Defines the body of the inventory endpoint; each default applies when its property is
        /// absent from the JSON.
        /// </summary>
        public record FiltrosInventarioRequest(
            bool? SoloAlertas = false,
            int? Deposito = 0,
            int? Rubro = null,
            int? Limite = 50);

        /// <summary>
        /// Defines the body of the clients endpoint. FechaDesde and FechaHasta have no default and
        /// reach the service exactly as deserialized.
        /// </summary>
        public record FiltrosClientesRequest(
            DateTime FechaDesde,
            DateTime FechaHasta,
            int? Vendedor = null);
    }
}
