/*
 * Exposes the treasury module's third-party cheque operations as minimal API endpoints under
 * /tesoreria/cheques. Map binds each route to a private static handler. Each handler receives the
 * bound request data, gets a service from dependency injection and forwards the call unchanged.
 * Most handlers turn the service's envelope into HTTP the same way: a successful envelope goes
 * back whole with 200, and a failed one gives 400 carrying only its Error. Printing goes through a
 * separate printing service. The catalog and permission lookups always answer 200 with whatever
 * the service returns.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    /// <summary>
    /// Controlador de Minimal APIs para Cheques de Terceros
    /// </summary>
    public static class TesoreriaChequesMinimalController
    {
        /// <summary>
        /// Call this on the application during startup, before it starts running, so the routes
        /// exist. Each handler is passed as a method group, so the Authorize attribute on each
        /// method becomes endpoint metadata. Callers therefore need a Bearer token with the Interno
        /// role, or the request is rejected before any handler runs.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // Consultar cheques con filtros y paginación
            app.MapPost("/tesoreria/cheques/consultar", ConsultarChequesAsync);

            // Obtener movimientos de un cheque
            app.MapGet("/tesoreria/cheques/{numint:int}/movimientos", ObtenerMovimientosAsync);

            // Modificar cheque (Tesorería + Contabilidad)
            app.MapPost("/tesoreria/cheques/modificar", ModificarChequeAsync);

            // Depositar cheques recibidos
            app.MapPost("/tesoreria/cheques/depositar", DepositarChequesAsync);

            // Anular depósito
            app.MapPost("/tesoreria/cheques/anular-deposito", AnularDepositoAsync);

            // Rechazar cheque
            app.MapPost("/tesoreria/cheques/rechazar", RechazarChequeAsync);

            // Canjear por transferencia
            app.MapPost("/tesoreria/cheques/canjear", CanjearChequesAsync);

            // Eliminar movimiento (solo depositados)
            app.MapPost("/tesoreria/cheques/eliminar-movimiento", EliminarMovimientoAsync);

            // Imprimir / exportar cheques
            app.MapPost("/tesoreria/cheques/imprimir", ImprimirChequesAsync);

            // Obtener catálogos
            app.MapGet("/tesoreria/cheques/catalogos", ObtenerCatalogosAsync);

            // Obtener permisos del usuario
            app.MapGet("/tesoreria/cheques/permisos", ObtenerPermisosAsync);
        }

        /// <summary>
        /// Consulta cheques con filtros y paginación
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> ConsultarChequesAsync(
            [FromBody] ChequesTercerosFiltrosDTO? filtros,
            [FromServices] IChequesTercerosService service)
        {
            // The body parameter is nullable, so a request with no body binds null and
            // ConsultarAsync receives that null as is.
            var response = await service.ConsultarAsync(filtros);
            // On failure the envelope itself is dropped and only its Error is serialized, so
            // callers get paging data only from a 200 response.
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Obtiene los movimientos de un cheque
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> ObtenerMovimientosAsync(
            int numint,
            [FromServices] IChequesTercerosService service)
        {
            // The :int route constraint means a segment such as /tesoreria/cheques/abc/movimientos
            // does not match this route and never reaches this handler. Any integer, including
            // zero or a negative one, is passed straight through.
            var response = await service.ObtenerMovimientosAsync(numint);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Modifica un cheque (Tesorería + Contabilidad)
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> ModificarChequeAsync(
            [FromBody] ModificarChequeRequestDTO? dto,
            [FromServices] IChequesTercerosService service)
        {
            // This has the same nullable-body rule as the query handler: a request with no body
            // reaches ModificarAsync as null.
            var response = await service.ModificarAsync(dto);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Deposita uno o más cheques
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> DepositarChequesAsync(
            [FromBody] DepositarChequesRequestDTO? dto,
            [FromServices] IChequesTercerosService service)
        {
            // The whole request object is forwarded in one call, so a deposit of several cheques
            // is a single service call and gets a single 200 or 400.
            var response = await service.DepositarAsync(dto);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Anula un depósito
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> AnularDepositoAsync(
            [FromBody] AnularDepositoRequestDTO? dto,
            [FromServices] IChequesTercerosService service)
        {
            // A missing body also reaches AnularDepositoAsync as null here.
            var response = await service.AnularDepositoAsync(dto);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Rechaza un cheque
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> RechazarChequeAsync(
            [FromBody] RechazarChequeRequestDTO? dto,
            [FromServices] IChequesTercerosService service)
        {
            var response = await service.RechazarAsync(dto);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Canjea cheques por transferencia
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> CanjearChequesAsync(
            [FromBody] CanjeChequesRequestDTO? dto,
            [FromServices] IChequesTercerosService service)
        {
            var response = await service.CanjearAsync(dto);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Elimina un movimiento (solo depositados)
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> EliminarMovimientoAsync(
            [FromBody] EliminarMovimientoChequeRequestDTO? dto,
            [FromServices] IChequesTercerosService service)
        {
            // This handler checks nothing about the movement's state; any restriction on which
            // movements may be removed is left to EliminarMovimientoAsync.
            var response = await service.EliminarMovimientoAsync(dto);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Imprime reporte de cheques de terceros
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> ImprimirChequesAsync(
            [FromBody] ChequesTercerosFiltrosDTO filtros,
            [FromQuery] string? formato,
            [FromServices] IImpresionTesoreriaService service)
        {
            // filtros is not nullable, so the framework rejects a request with no body before this
            // handler runs. formato comes from the query string, not the body. POST
            // /tesoreria/cheques/imprimir with no formato passes pdf, and any value given in the
            // query passes through unchanged.
            var response = await service.ImprimirChequesTercerosAsync(filtros, formato ?? "pdf");
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        }

        /// <summary>
        /// Obtiene los catálogos para la pantalla
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> ObtenerCatalogosAsync(
            [FromServices] IChequesTercerosService service)
        {
            // Unlike the handlers above, there is no Success check here: whatever
            // ObtenerCatalogosAsync returns is serialized with 200.
            var catalogos = await service.ObtenerCatalogosAsync();
            return Results.Ok(catalogos);
        }

        /// <summary>
        /// Obtiene los permisos del usuario actual
        /// </summary>
        [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        private static async Task<IResult> ObtenerPermisosAsync(
            [FromServices] IChequesTercerosService service)
        {
            // Nothing from the request is passed to ObtenerPermisosAsync. Its result is always
            // returned with 200, with no failure branch.
            var permisos = await service.ObtenerPermisosAsync();
            return Results.Ok(permisos);
        }
    }
}
