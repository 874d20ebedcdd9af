/*
 * Registers the Selrovik routes (query, live channel, proposals and files) in one route group with
 * an empty prefix, so every path stays absolute and each route passes through
 * SoloConPermisoDeSelrovikAsync before its handler runs. Most routes only bind their parameters
 * and services and forward them to RalbeTiaEndpointHandlers. Two routes make decisions first. The
 * query route picks the company from the request's host, and the live route checks the caller's
 * company against the configured one.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Specialists;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;
using SabioAPI.Services;
using SabioAPI.Services.Diagnostics;
using QuataTia.DTOs.RalbeTia;

// Otro diseño de las rutas de RalbeTiaMinimalController.Rutas.cs (fuera del build; ver su línea en SabioAPI.csproj): la empresa por la
// base URL del pedido y las rutas de propuestas/archivos que RalbeTiaMinimalController.RutasMinimal.cs mapea bajo /ralbetia/minimal.
namespace SabioAPI.RalbeTia;

public static partial class RalbeTiaMinimalController
{
	/// <summary>
	/// Must run during startup on the WebApplication. Calling it twice would map the same route
	/// names again.
	/// </summary>
	public static void MapPorBaseUrl(WebApplication app)
	{
		// The filter is attached to the group, so it applies to every endpoint mapped on
		// agentesGroup below. Routes mapped elsewhere are not covered.
		RouteGroupBuilder agentesGroup = app.MapGroup(string.Empty)
			.AddEndpointFilter(SoloConPermisoDeSelrovikAsync);

		// The route takes the context-aware handler only when all of these hold: there is an
		// active document, a company base can be resolved for it, and the document matches the
		// options of that base. Any other case falls through to the plain ConsultarAsync below.
		agentesGroup.MapPost("/ralbetia/consultar", async (
				AgentTurnRequestDTO request,
				RalbeTiaSessionStore sessionStore,
				RalbeTiaRunStore runStore,
				PlanIAStore planStore,
				IAgentOptionsResolver optionsResolver,
				IConfiguracionEmpresasService empresas,
				ImportacionesExcelStore importaciones,
				AdjuntosSubidosStore adjuntosStore,
				SabioAPI.Interfaces.IPlaygroundService playgroundService,
				HttpContext ctx) =>
		{
			// Auto-corrige el agente si lo mandan con el formato viejo o en mayusculas
			AgentOriginParser.NormalizeAgenteInPlace(request);

			// Cuando mandan ficha del documento activo usamos ese proveedor para
			// que el empresaConfig y la policy se resuelvan en el contexto
			// correcto
			if (request.DocumentoActivo is not null)
			{
				// A missing x-proveedor header yields an empty string, not null, so the
				// IsNullOrEmpty test decides whether the header was sent.
				string? reqHost = ctx.Request.Headers["x-proveedor"].ToString();
				// Falls back to Request.Host.Host, which has no port. For example, "api:5000"
				// becomes "api".
				string? headerHost = string.IsNullOrEmpty(reqHost)
					? ctx.Request.Host.Host
					: reqHost;
				string? headerOrigen = string.IsNullOrEmpty(headerHost)
					? (string.IsNullOrWhiteSpace(ctx.Request.Host.Value)
						? null
						: $"{(ctx.Request.IsHttps ? "https" : "http")}://{ctx.Request.Host.Value}/")
					: $"{(ctx.Request.IsHttps ? "https" : "http")}://{headerHost}/";
				// An empty or whitespace base means no company was found for the document, and the
				// request goes to the generic handler.
				string fichaBase = RalbeTiaEndpointHandlers.ObtenerBaseEmpresa(empresas, request.DocumentoActivo.Origen, headerOrigen);
				if (!string.IsNullOrWhiteSpace(fichaBase))
				{
					// Resolves the options for the document's own base, which may differ from the
					// caller's company, and uses them only to check whether the active document
					// belongs to them.
					AgentOptions opcionesPorFicha = optionsResolver.Resolve(fichaBase);
					if (await AgentOriginParser.DocumentoActivoCoincideConOpcionesAsync(
						request.DocumentoActivo.Origen,
						opcionesPorFicha,
						playgroundService,
						ctx.RequestAborted))
					{
						return await RalbeTiaEndpointHandlers.ConsultarConContextoAsync(
							request, sessionStore, runStore, planStore, optionsResolver, empresas
							, importaciones, adjuntosStore, ctx);
					}
				}
			}
			// This is the fallback for requests with no active document, with no resolvable base,
			// or with a document that does not match.
			return await RalbeTiaEndpointHandlers.ConsultarAsync(
				request, sessionStore, runStore, planStore, optionsResolver, empresas
				, importaciones, adjuntosStore, ctx);
		})
		.WithTags("RalbeTia")
		.WithName("PostRalbeTiaConsultar");

		// Authorizes the live channel by company before opening it.
		agentesGroup.MapGet("/ralbetia/en-vivo", async (SelrovikEnVivo registry, IConfiguracionEmpresasService empresas, HttpContext ctx, CancellationToken ct) =>
			{
				// A base URL claim on the user takes precedence over anything derived from the
				// request.
				string? claimBase = ctx.User.FindFirst("baseUrl")?.Value;
				string? reqHost = ctx.Request.Headers["x-proveedor"].ToString();
				string? reqOrigen = !string.IsNullOrWhiteSpace(reqHost)
					? ctx.Request.Headers["origin"].ToString() is { Length: > 0 } hostOrigen
						? hostOrigen
						: $"{(ctx.Request.IsHttps ? "https" : "http")}://{reqHost}/"
					: string.IsNullOrWhiteSpace(ctx.Request.Host.Value)
						? null
						: $"{(ctx.Request.IsHttps ? "https" : "http")}://{ctx.Request.Host.Value}/";

				// The base is resolved from the origin only when there is no claim; otherwise the
				// claim is used as is.
				string baseAgente = string.IsNullOrWhiteSpace(claimBase) && !string.IsNullOrWhiteSpace(reqOrigen)
					? empresas.ResolverBaseActual(reqOrigen)
					: claimBase!;
				// The configured company base; empty when ObtenerAsync returns null or has no
				// BaseUrl.
				string baseMost = (await empresas.ObtenerAsync())?.BaseUrl ?? string.Empty;

				// Returns 403 when neither a claim nor an origin-derived base identifies the
				// company.
				if (string.IsNullOrWhiteSpace(baseAgente) && string.IsNullOrWhiteSpace(claimBase))
				{
					return Results.StatusCode(StatusCodes.Status403Forbidden);
				}

				// The comparison is skipped when the company has no configured base.
				if (!string.IsNullOrWhiteSpace(baseMost))
				{
					bool autorizado = string.Equals(claimBase, baseMost, StringComparison.OrdinalIgnoreCase)
						|| (string.IsNullOrWhiteSpace(claimBase) && !string.IsNullOrWhiteSpace(reqOrigen)
							&& string.Equals(empresas.ResolverBaseActual(reqOrigen), baseMost, StringComparison.OrdinalIgnoreCase));
					if (!autorizado)
					{
						return Results.StatusCode(StatusCodes.Status403Forbidden);
					}
				}

				// Only callers that passed both checks reach the channel.
				return await RalbeTiaEndpointHandlers.EnVivo(registry, empresas, ctx, ct);
			})
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaEnVivo");

		agentesGroup.MapPost("/ralbetia/propuestas/carga-factura/{id}/grabar", async (
				string id,
				CargaFacturaGrabarRequest request,
				RalbeTiaRunStore runStore,
				RalbeTiaPropuestaStore propuestaStore,
				SabioAPI.Interfaces.IPedidoDesdeBorradorVenComService pedidoDesdeComprobanteService,
				SabioAPI.Interfaces.IGrabacionVenComPantallaService grabacionVenComService,
				HttpContext ctx) =>
			{
				// The result is returned unchanged, so the status codes come only from
				// GrabarCargaFactura.
				IResult resultado = await RalbeTiaEndpointHandlers.GrabarCargaFactura(
					id, request, runStore, propuestaStore, pedidoDesdeComprobanteService, grabacionVenComService, ctx);
				return resultado;
			})
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaPropuestaCargaFacturaGrabar");

		// baseUrl is an optional query value passed straight to the handler; no check is made
		// here.
		agentesGroup.MapGet("/ralbetia/propuestas/carga-factura/{id}/hoja", async (
				string id,
				string? baseUrl,
				RalbeTiaPropuestaStore propuestaStore,
				SabioAPI.Interfaces.IHojaBorradorVenComService hojaService,
				HttpContext ctx) =>
			await RalbeTiaEndpointHandlers.ObtenerHojaCargaFactura(
				id, baseUrl, propuestaStore, hojaService, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaCargaFacturaHoja");

		agentesGroup.MapPost("/ralbetia/propuestas/carga-factura/{id}/hoja/cambios", async (
				string id,
				CargaFacturaHojaCambioRequest request,
				RalbeTiaRunStore runStore,
				RalbeTiaPropuestaStore propuestaStore,
				SabioAPI.Interfaces.IHojaBorradorVenComService hojaService,
				HttpContext ctx) =>
			await RalbeTiaEndpointHandlers.EditarHojaCargaFactura(
				id, request, runStore, propuestaStore, hojaService, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaPropuestaCargaFacturaHojaCambios");

		// filtro binds as a required query value. posicion and baseUrl may be absent and arrive as
		// null.
		agentesGroup.MapGet("/ralbetia/propuestas/carga-factura/{id}/hoja/buscar", async (
				string id,
				string filtro,
				string? posicion,
				string? baseUrl,
				RalbeTiaPropuestaStore propuestaStore,
				SabioAPI.Interfaces.IHojaBorradorVenComService hojaService,
				HttpContext ctx) =>
			await RalbeTiaEndpointHandlers.BuscarFilasHojaCargaFactura(
				id, filtro, posicion, baseUrl, propuestaStore, hojaService, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaCargaFacturaHojaBuscar");

		// A synchronous handler; unlike its neighbours, nothing is awaited here.
		agentesGroup.MapGet("/ralbetia/propuestas/crm-respuesta/{id}", (string id, RalbeTiaPropuestaStore store, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.ObtenerPropuestaCrmRespuesta(id, store, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaCrmRespuesta");

		agentesGroup.MapGet("/ralbetia/propuestas/informe/{id}", async (string id, RalbeTiaPropuestaStore store, HttpContext ctx) =>
				await RalbeTiaEndpointHandlers.ObtenerPropuestaInforme(id, store, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaInforme");

		agentesGroup.MapPost("/ralbetia/propuestas/informe/{id}/publicar", async (string id, RalbeTiaPropuestaStore store, HttpContext ctx) =>
				await RalbeTiaEndpointHandlers.PublicarInforme(id, store, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaPublicarInforme");

		agentesGroup.MapGet("/ralbetia/propuestas/tablero/{id}", async (string id, RalbeTiaPropuestaStore store, HttpContext ctx) =>
				await RalbeTiaEndpointHandlers.ObtenerPropuestaTablero(id, store, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaTablero");

		agentesGroup.MapPost("/ralbetia/propuestas/tablero/{id}/publicar", async (string id, RalbeTiaPropuestaStore store, HttpContext ctx) =>
				await RalbeTiaEndpointHandlers.PublicarTablero(id, store, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaPublicarTablero");

		agentesGroup.MapGet("/ralbetia/archivos/{id}", (string id, ArchivosSelrovikStore store, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.DescargarArchivo(id, store, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaArchivo");

		// objeto, limiteFilas, hoja and offsetFilas are optional query values. They are forwarded
		// without range checks, so any limits live in DescargarPlanillaArchivo.
		agentesGroup.MapGet("/ralbetia/archivos/{id}/planilla", (string id, string? objeto, int? limiteFilas, int? hoja, int? offsetFilas, ArchivosSelrovikStore store, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.DescargarPlanillaArchivo(id, objeto, limiteFilas, hoja, offsetFilas, store, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaArchivoPlanilla");

		// This route uses the chat's file store, ArchivosDeLaCharla, not the ArchivosSelrovikStore
		// that the two download routes read.
		agentesGroup.MapPost("/ralbetia/archivos/de-adjunto", (QuataTia.DTOs.RalbeTia.SelrovikArchivoDeAdjuntoRequestDTO request, ArchivosDeLaCharla store, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.CrearArchivoDeAdjunto(request, store, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaArchivoDeAdjunto");

	}
}
