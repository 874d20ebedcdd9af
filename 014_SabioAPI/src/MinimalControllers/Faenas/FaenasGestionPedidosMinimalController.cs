/*
 * Registers the HTTP endpoints for weekly pedidos, their PDF and report, global config, per-boca
 * data, cronogramas, and faena weeks and their origenes. Every handler follows the same two-gate
 * pattern. First, the Authorize attribute requires a Bearer token in the "Interno" role. Then an
 * ApiUseCaseAuthorization check runs: GET routes use RequireUseCaseContextPermissionAsync, while
 * POST and DELETE routes use RequireFaenasGrabarAsync. A non-null result from that check is
 * returned as is. Otherwise the service call's result is turned into an HTTP response by
 * FaenasComunesMinimalController.Responder, so success and error bodies share one shape across
 * routes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Pedidos;

namespace SabioAPI.MinimalControllers.Faenas
{
	/// <summary>
	/// Holds no state; its only member adds routes to the application passed in.
	/// </summary>
	public static class FaenasGestionPedidosMinimalController
	{
		/// <summary>
		/// Must run while the app is being configured, before it starts serving, because routes are
		/// added straight onto the WebApplication. Calling it twice on the same app would register
		/// every route twice.
		/// </summary>
		public static void Map(WebApplication app)
		{
			// Both query parameters are nullable, so either can be omitted and the service
			// receives null for it; a value that cannot be parsed as a date or integer fails
			// binding instead.
			app.MapGet("/faenas/pedidos/pantalla", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service,
				DateTime? semana, int? cuenta) =>
			{
				// Runs after the Authorize attribute has passed, so it adds a use-case permission
				// check on top of the role requirement.
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				// Because the right side of ?? is evaluated only when the left is null, the
				// service is never called for a request the check rejected.
				return autorizacion ?? FaenasComunesMinimalController.Responder(
					await service.ObtenerPantallaAsync(semana, cuenta));
			});
			// The body is bound from JSON into PedidoGuardarRequestDTO; writes use the stricter
			// RequireFaenasGrabarAsync check instead of the context check used by reads.
			app.MapPost("/faenas/pedidos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service,
				[FromBody] PedidoGuardarRequestDTO request) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.GuardarPedidoAsync(request));
			});
			// Unlike the other routes, a successful result here is binary content rather than a
			// JSON body, so it cannot go through Responder directly.
			app.MapGet("/faenas/pedidos/pdf", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service, DateTime? semana, int? cuenta) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				// An explicit early return is needed because the success path below builds a file
				// result, not a value that ?? could chain.
				if (autorizacion != null) return autorizacion;
				PedidoPdfArchivo archivo = await service.GenerarPdfPedidoAsync(semana, cuenta);
				// On success, Results.File sends the bytes as application/pdf with NombreArchivo
				// as the download name; on failure, the embedded Respuesta goes through Responder
				// so the client gets the usual error shape and no file.
				return archivo.Respuesta.Success
					? Results.File(archivo.Contenido, "application/pdf", archivo.NombreArchivo)
					: FaenasComunesMinimalController.Responder(archivo.Respuesta);
			});
			// Takes only an optional week and no cuenta, unlike the pantalla and pdf routes.
			app.MapGet("/faenas/pedidos/informe", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service, DateTime? semana) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.ObtenerInformeAsync(semana));
			});
			// GET and POST share this path and are told apart only by HTTP verb.
			app.MapGet("/faenas/pedidos/config", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.ObtenerGlobalAsync());
			});
			app.MapPost("/faenas/pedidos/config", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service,
				[FromBody] PedidoConfigGlobalDTO request) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.GuardarGlobalAsync(request));
			});
			// Saves data for a single boca, using the same write check as the other POST routes.
			app.MapPost("/faenas/pedidos/boca", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service,
				[FromBody] PedidoBocaGuardarRequestDTO request) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.GuardarBocaAsync(request));
			});
			app.MapGet("/faenas/pedidos/cronograma", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(
					await service.ObtenerCronogramaPantallaAsync());
			});
			// cuenta is a non-nullable int, so it is required: a request without it, or with a
			// non-integer value, fails binding before the handler body runs.
			app.MapGet("/faenas/pedidos/cronograma/boca", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service,
				int cuenta) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(
					await service.ObtenerCronogramaBocaAsync(cuenta));
			});
			// Shares its path with the cronograma GET above; the verb chooses between reading the
			// screen data and saving one boca's cronograma.
			app.MapPost("/faenas/pedidos/cronograma", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service,
				[FromBody] CronogramaBocaGuardarRequestDTO request) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(
					await service.GuardarCronogramaBocaAsync(request));
			});
			// Copying is a write, so it needs the grabar permission even though it only takes a
			// request DTO describing source and target.
			app.MapPost("/faenas/pedidos/cronograma/copiar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasGestionPedidosService service,
				[FromBody] CronogramaBocaCopiarRequestDTO request) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(
					await service.CopiarCronogramaBocaAsync(request));
			});
			// From here on, handlers use IFaenasSemanasService in place of the pedidos service,
			// while the permission checks and Responder wrapping stay the same.
			app.MapGet("/faenas/pedidos/semanas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSemanasService service) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.ListarExistentesAsync());
			});
			// The :int constraint means only numeric segments match, so "/semanas/estado" can
			// never reach this route as a week number.
			app.MapGet("/faenas/pedidos/semanas/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSemanasService service, int numero) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.ObtenerCabeceraAsync(numero));
			});
			// Saving a week header is a POST on the collection path, with no number in the route;
			// any week number travels inside the body.
			app.MapPost("/faenas/pedidos/semanas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSemanasService service,
				[FromBody] FaenaSemanaGuardarRequestDTO request) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.GuardarSemanaAsync(request));
			});
			// Changing state is its own POST path, kept separate from the general save.
			app.MapPost("/faenas/pedidos/semanas/estado", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSemanasService service,
				[FromBody] FaenaSemanaEstadoRequestDTO request) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.CambiarEstadoAsync(request));
			});
			// Deletion is gated by the same grabar check as the saves; the week number comes only
			// from the route segment.
			app.MapDelete("/faenas/pedidos/semanas/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSemanasService service, int numero) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.EliminarSemanaAsync(numero));
			});
			// Reads origenes for one week by route number, while the matching save below takes the
			// week inside the JSON body instead.
			app.MapGet("/faenas/pedidos/semanas/{numero:int}/origenes", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSemanasService service, int numero) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.ObtenerOrigenesFaenaAsync(numero));
			});
			// Saves origenes with the grabar check, which completes the read/write pairing used
			// throughout this mapping.
			app.MapPost("/faenas/pedidos/semanas/origenes", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
			async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSemanasService service,
				[FromBody] FaenaOrigenesGuardarRequestDTO request) =>
			{
				var autorizacion = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
				return autorizacion ?? FaenasComunesMinimalController.Responder(await service.GuardarOrigenesFaenaAsync(request));
			});
		}
	}
}
