/*
 * Registers three authenticated GET endpoints under /faenas that all follow the same flow: Bearer
 * authentication restricted to the Interno role, then a use-case permission check that can end the
 * request early, then one service call. Each service returns a response DTO, which Responder turns
 * into an HTTP result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace SabioAPI.MinimalControllers.Faenas
{
	// ─── Faenas — Endpoints comunes (contexto, lookups y semanas) ───

	public static class FaenasComunesMinimalController
	{
		/// <summary>
		/// Failed responses are sent as JSON with the error's own status code, or 400 when Error is
		/// null. For example, Success false with StatusCode 404 gives a 404 whose body is the whole
		/// DTO. Successful responses become 200 OK.
		/// </summary>
		internal static IResult Responder<T>(T response) where T : ResponseModelDTO
		{
			if (!response.Success)
				return Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
			return Results.Ok(response);
		}

		public static void Map(WebApplication app)
		{
			// GET /faenas/contexto — contexto del usuario para Faenas.
			app.MapGet("/faenas/contexto", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasContextoService service) =>
			{
				// A non-null result means permission was denied, and it is returned unchanged so
				// the service is never called.
				IResult denegado = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				if (denegado != null) return denegado;
				return Responder(await service.ObtenerContextoAsync());
			});

			// GET /faenas/lookups — catalogos para poblar dropdowns en el front.
			app.MapGet("/faenas/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasContextoService service) =>
			{
				// Same permission gate as the contexto endpoint.
				IResult denegado = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				if (denegado != null) return denegado;
				return Responder(await service.ObtenerLookupsAsync());
			});

			// GET /faenas/semanas — catalogo de semanas.
			app.MapGet("/faenas/semanas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSemanasService service) =>
			{
				// Same permission gate as above.
				IResult denegado = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
				if (denegado != null) return denegado;
				// Unlike the other two endpoints, this one is served by IFaenasSemanasService.
				return Responder(await service.ListarAsync());
			});
		}
	}
}
