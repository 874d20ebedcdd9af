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

namespace SabioAPI.RalbeTia;

public static partial class RalbeTiaMinimalController
{
	public static void Map(WebApplication app)
	{
		RouteGroupBuilder agentesGroup = app.MapGroup(string.Empty)
			.AddEndpointFilter(SoloConPermisoDeSelrovikAsync);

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
				string? reqHost = ctx.Request.Headers["x-proveedor"].ToString();
				string? headerHost = string.IsNullOrEmpty(reqHost)
					? ctx.Request.Host.Host
					: reqHost;
				string? headerOrigen = string.IsNullOrEmpty(headerHost)
					? (string.IsNullOrWhiteSpace(ctx.Request.Host.Value)
						? null
						: $"{(ctx.Request.IsHttps ? "https" : "http")}://{ctx.Request.Host.Value}/")
					: $"{(ctx.Request.IsHttps ? "https" : "http")}://{headerHost}/";
				string fichaBase = RalbeTiaEndpointHandlers.ObtenerBaseEmpresa(empresas, request.DocumentoActivo.Origen, headerOrigen);
				if (!string.IsNullOrWhiteSpace(fichaBase))
				{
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
			return await RalbeTiaEndpointHandlers.ConsultarAsync(
				request, sessionStore, runStore, planStore, optionsResolver, empresas
				, importaciones, adjuntosStore, ctx);
		})
		.WithTags("RalbeTia")
		.WithName("PostRalbeTiaConsultar");

		agentesGroup.MapGet("/ralbetia/turnos", (string? baseUrl, RalbeTiaRunStore runStore, PlanIAStore planStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.ListarTurnos(runStore, planStore, empresas, ctx, baseUrl))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaTurnos");

		agentesGroup.MapGet("/ralbetia/fondo", (string documento, RalbeTiaRunStore runStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.Fondo(documento, runStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaFondo");

		agentesGroup.MapGet("/ralbetia/en-vivo", async (SelrovikEnVivo registry, IConfiguracionEmpresasService empresas, HttpContext ctx, CancellationToken ct) =>
			{
				string? claimBase = ctx.User.FindFirst("baseUrl")?.Value;
				string? reqHost = ctx.Request.Headers["x-proveedor"].ToString();
				string? reqOrigen = !string.IsNullOrWhiteSpace(reqHost)
					? ctx.Request.Headers["origin"].ToString() is { Length: > 0 } hostOrigen
						? hostOrigen
						: $"{(ctx.Request.IsHttps ? "https" : "http")}://{reqHost}/"
					: string.IsNullOrWhiteSpace(ctx.Request.Host.Value)
						? null
						: $"{(ctx.Request.IsHttps ? "https" : "http")}://{ctx.Request.Host.Value}/";

				string baseAgente = string.IsNullOrWhiteSpace(claimBase) && !string.IsNullOrWhiteSpace(reqOrigen)
					? empresas.ResolverBaseActual(reqOrigen)
					: claimBase!;
				string baseMost = (await empresas.ObtenerAsync())?.BaseUrl ?? string.Empty;

				if (string.IsNullOrWhiteSpace(baseAgente) && string.IsNullOrWhiteSpace(claimBase))
				{
					return Results.StatusCode(StatusCodes.Status403Forbidden);
				}

				if (!string.IsNullOrWhiteSpace(baseMost))
				{
					bool autorizado = string.Equals(claimBase, baseMost, StringComparison.OrdinalIgnoreCase)
						|| (!string.IsNullOrWhiteSpace(reqOrigen)
							&& string.Equals(empresas.ResolverBaseActual(reqOrigen), baseMost, StringComparison.OrdinalIgnoreCase));
					if (!autorizado)
					{
						return Results.StatusCode(StatusCodes.Status403Forbidden);
					}
				}

				return await RalbeTiaEndpointHandlers.EnVivo(registry, empresas, ctx, ct);
			})
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaEnVivo");

		agentesGroup.MapGet("/ralbetia/turnos/{runId}/stream", (string runId, int? cursor, RalbeTiaRunStore runStore, PlanIAStore planStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.TurnoStream(runId, cursor, runStore, planStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaTurnoStream");

		agentesGroup.MapPost("/ralbetia/eleccion/{id}", (string id, EleccionRespuesta respuesta, IEleccionPendiente? eleccionPendiente, HttpContext ctx) =>
			RalbeTiaEndpointHandlers.ResponderEleccion(id, respuesta, eleccionPendiente, ctx));

		agentesGroup.MapPost("/ralbetia/turnos/{runId}/cancelar", (string runId, RalbeTiaRunStore runStore, PlanIAStore planStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.CancelarTurno(runId, runStore, planStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaCancelarTurno");

		agentesGroup.MapPost("/ralbetia/turnos/{runId}/mensajes", (string runId, AgentMensajeEnColaDTO mensaje, RalbeTiaRunStore runStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.EncolarMensaje(runId, mensaje, runStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaMensajeEnCola");

		agentesGroup.MapDelete("/ralbetia/turnos/{runId}/mensajes/{id}", (string runId, string id, RalbeTiaRunStore runStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.QuitarMensajeEnCola(runId, id, runStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("DeleteRalbeTiaMensajeEnCola");

		agentesGroup.MapPost("/ralbetia/feedback", (
				AgentFeedbackDTO feedback,
				RalbeTiaFeedbackStore feedbackStore,
				IConfiguracionEmpresasService empresas,
				EventosEnLogs eventos,
				RalbeTiaRunStore runStore,
				HttpContext ctx) =>
				RalbeTiaEndpointHandlers.RegistrarFeedback(
					feedback, feedbackStore, empresas, eventos, runStore, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaFeedback");

		agentesGroup.MapGet("/ralbetia/empresas", (IConfiguracionEmpresasService empresas, SabioAPI.Interfaces.IPlaygroundService playgroundService, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.ListarEmpresas(empresas, playgroundService, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaEmpresas");

		agentesGroup.MapGet("/ralbetia/propuestas/conciliacion/{id}", (string id, RalbeTiaPropuestaStore store, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.ObtenerPropuestaConciliacion(id, store, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaConciliacion");

		agentesGroup.MapGet("/ralbetia/propuestas/carga-factura/{id}", (string id, RalbeTiaPropuestaStore store, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.ObtenerPropuestaCargaFactura(id, store, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaCargaFactura");

		agentesGroup.MapPost("/ralbetia/propuestas/carga-factura/{id}/grabar", async (
				string id,
				CargaFacturaGrabarRequest request,
				RalbeTiaRunStore runStore,
				RalbeTiaPropuestaStore propuestaStore,
				SabioAPI.Interfaces.IPedidoDesdeBorradorVenComService pedidoDesdeComprobanteService,
				SabioAPI.Interfaces.IGrabacionVenComPantallaService grabacionVenComService,
				HttpContext ctx) =>
			{
				IResult resultado = await RalbeTiaEndpointHandlers.GrabarCargaFactura(
					id, request, runStore, propuestaStore, pedidoDesdeComprobanteService, grabacionVenComService, ctx);
				return resultado;
			})
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaPropuestaCargaFacturaGrabar");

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

		agentesGroup.MapGet("/ralbetia/archivos/{id}/planilla", (string id, string? objeto, int? limiteFilas, int? hoja, int? offsetFilas, ArchivosSelrovikStore store, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.DescargarPlanillaArchivo(id, objeto, limiteFilas, hoja, offsetFilas, store, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaArchivoPlanilla");

		agentesGroup.MapPost("/ralbetia/archivos/de-adjunto", (QuataTia.DTOs.RalbeTia.SelrovikArchivoDeAdjuntoRequestDTO request, ArchivosDeLaCharla store, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.CrearArchivoDeAdjunto(request, store, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaArchivoDeAdjunto");

		agentesGroup.MapGet("/ralbetia/propuestas/comprobantes/{id}", async (string id, ISistemaConfigService sistemaConfig, HttpContext ctx) =>
				await ComprobantesEndpointHandlers.ObtenerEstado(
					id, sistemaConfig, ctx.User.FindFirst("baseUrl")?.Value, ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaComprobantes");

		agentesGroup.MapGet("/ralbetia/propuestas/comprobantes/ultima", async (
				SabioAPI.Interfaces.IComprobantesIAService comprobantesService,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
				await ComprobantesEndpointHandlers.ObtenerUltimaPropuesta(
					comprobantesService,
					sistemaConfig,
					ctx.User.FindFirst("baseUrl")?.Value,
					ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaComprobantesUltima");

		agentesGroup.MapPost("/ralbetia/propuestas/comprobantes/{id}/aplicar", async (
				string id,
				RalbeTiaRunStore runStore,
				PlanIAStore planStore,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			{
				ClaimsPrincipal usuario = ctx.User;
				string? userIdStr = usuario.FindFirst(ClaimTypes.NameIdentifier)?.Value
					?? usuario.FindFirst("sub")?.Value
					?? usuario.FindFirst("Id")?.Value;
				string? nombreUsuario = usuario.FindFirst("Nombre")?.Value;
				string? apellidoUsuario = usuario.FindFirst("Apellido")?.Value;
				string? usuarioAuthBaseUrl = usuario.FindFirst("baseUrl")?.Value;

				return await ComprobantesEndpointHandlers.Aplicar(
					id,
					sistemaConfig,
					runStore,
					planStore,
					int.TryParse(userIdStr, out int userId) ? userId : 0,
					nombreUsuario,
					apellidoUsuario,
					empresaBaseUrl: usuarioAuthBaseUrl,
					cancellationToken: ctx.RequestAborted);
			})
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarComprobantes");

		agentesGroup.MapGet("/ralbetia/propuestas/configuracion/{id}", async (
				string id,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			await ConfiguracionIAEndpointHandlers.ObtenerEstado(
				id, sistemaConfig, ctx.User.FindFirst("baseUrl")?.Value, ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaConfiguracion");

		agentesGroup.MapGet("/ralbetia/propuestas/configuracion/ultima", async (
				SabioAPI.Services.Domain.ConfiguracionIAService configuracionService,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			await ConfiguracionIAEndpointHandlers.ObtenerUltimaPropuesta(
				configuracionService, sistemaConfig, ctx.User.FindFirst("baseUrl")?.Value, ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaConfiguracionUltima");

		agentesGroup.MapPost("/ralbetia/propuestas/configuracion/{id}/aplicar", async (
				string id,
				RalbeTiaRunStore runStore,
				PlanIAStore planStore,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			{
				ClaimsPrincipal usuario = ctx.User;
				string? userIdStr = usuario.FindFirst(ClaimTypes.NameIdentifier)?.Value
					?? usuario.FindFirst("sub")?.Value
					?? usuario.FindFirst("Id")?.Value;
				string? usuarioAuthBaseUrl = usuario.FindFirst("baseUrl")?.Value;

				return await ConfiguracionIAEndpointHandlers.Aplicar(
					id,
					sistemaConfig,
					runStore,
					planStore,
					int.TryParse(userIdStr, out int userId) ? userId : 0,
					usuarioAuthBaseUrl,
					ctx.RequestAborted);
			})
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarConfiguracion");

		agentesGroup.MapGet("/ralbetia/propuestas/maestros/{id}", async (
				string id,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			await MaestrosEndpointHandlers.ObtenerEstado(
				id, sistemaConfig, ctx.User.FindFirst("baseUrl")?.Value, ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaMaestros");

		agentesGroup.MapGet("/ralbetia/propuestas/maestros/ultima", async (
				SabioAPI.Interfaces.IMaestrosIAService maestrosService,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			await MaestrosEndpointHandlers.ObtenerUltimaPropuesta(
				maestrosService, sistemaConfig, ctx.User.FindFirst("baseUrl")?.Value, ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaMaestrosUltima");

		agentesGroup.MapPost("/ralbetia/propuestas/maestros/{id}/aplicar", async (
				string id,
				RalbeTiaRunStore runStore,
				PlanIAStore planStore,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			{
				ClaimsPrincipal usuario = ctx.User;
				string? userIdStr = usuario.FindFirst(ClaimTypes.NameIdentifier)?.Value
					?? usuario.FindFirst("sub")?.Value
					?? usuario.FindFirst("Id")?.Value;
				string? usuarioAuthBaseUrl = usuario.FindFirst("baseUrl")?.Value;

				return await MaestrosEndpointHandlers.Aplicar(
					id,
					sistemaConfig,
					runStore,
					planStore,
					int.TryParse(userIdStr, out int userId) ? userId : 0,
					usuarioAuthBaseUrl,
					ctx.RequestAborted);
			})
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarMaestros");

		agentesGroup.MapGet("/ralbetia/propuestas/lista-precios/{id}", async (
				string id,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			await ListaPreciosEndpointHandlers.ObtenerEstado(
				id, sistemaConfig, ctx.User.FindFirst("baseUrl")?.Value, ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaListaPrecios");

		agentesGroup.MapPost("/ralbetia/propuestas/lista-precios/{id}/aplicar", async (
				string id,
				ListaPreciosAceptarDTO request,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			{
				ClaimsPrincipal usuario = ctx.User;
				string? usuarioAuthBaseUrl = usuario.FindFirst("baseUrl")?.Value;

				return await ListaPreciosEndpointHandlers.Aplicar(
					id,
					request,
					sistemaConfig,
					usuarioAuthBaseUrl,
					ctx.RequestAborted);
			})
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarListaPrecios");

		agentesGroup.MapGet("/ralbetia/propuestas/usuarios/{id}", async (
				string id,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			await UsuariosEndpointHandlers.ObtenerEstado(
				id, sistemaConfig, ctx.User.FindFirst("baseUrl")?.Value, ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaUsuarios");

		agentesGroup.MapPut("/ralbetia/propuestas/usuarios/{id}", async (
				string id,
				UsuarioPreviaPropuestaDTO edicion,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			await UsuariosEndpointHandlers.ActualizarVistaPrevia(
				id, edicion, sistemaConfig, ctx.User.FindFirst("baseUrl")?.Value, ctx.RequestAborted))
			.WithTags("RalbeTia")
			.WithName("PutRalbeTiaPropuestaUsuarios");

		agentesGroup.MapPost("/ralbetia/propuestas/usuarios/{id}/aplicar", async (
				string id,
				UsuarioPreviaPropuestaDTO? edicion,
				RalbeTiaRunStore runStore,
				PlanIAStore planStore,
				ISistemaConfigService sistemaConfig,
				HttpContext ctx) =>
			{
				ClaimsPrincipal usuario = ctx.User;
				string? usuarioAuthBaseUrl = usuario.FindFirst("baseUrl")?.Value;

				return await UsuariosEndpointHandlers.Aplicar(
					id,
					edicion,
					sistemaConfig,
					runStore,
					planStore,
					usuarioAuthBaseUrl,
					ctx.RequestAborted);
			})
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarUsuarios");

		agentesGroup.MapGet("/ralbetia/chats", (RalbeTiaChatHistorialStore chatStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.ListarChats(chatStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaChats");

		agentesGroup.MapGet("/ralbetia/chats/{id}", (string id, RalbeTiaChatHistorialStore chatStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.ObtenerChat(id, chatStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaChat");

		agentesGroup.MapPut("/ralbetia/chats/{id}", (string id, AgentChatDocumentoDTO chat, RalbeTiaChatHistorialStore chatStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.GuardarChat(id, chat, chatStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("PutRalbeTiaChat");

		agentesGroup.MapGet("/ralbetia/novedades", (RalbeTiaChatHistorialStore chatStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.Novedades(chatStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaNovedades");

		agentesGroup.MapPost("/ralbetia/novedades/leidas", (RalbeTiaChatHistorialStore chatStore, SelrovikEnVivo registry, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.MarcarNovedadesLeidas(chatStore, registry, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaNovedadesLeidas");

		agentesGroup.MapPost("/ralbetia/chats/{id}/leida", (string id, RalbeTiaChatHistorialStore chatStore, SelrovikEnVivo registry, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.MarcarChatLeido(id, chatStore, registry, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaChatLeida");

		agentesGroup.MapDelete("/ralbetia/chats/{id}", (string id, RalbeTiaChatHistorialStore chatStore, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.BorrarChat(id, chatStore, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("DeleteRalbeTiaChat");

		agentesGroup.MapGet("/ralbetia/plan/ultimo", (string? baseUrl, PlanIAStore planStore, PlanIAComposer planComposer, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.PlanUltimo(baseUrl, planStore, planComposer, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPlanUltimo");

		agentesGroup.MapGet("/ralbetia/plan/{id}", (string id, string? baseUrl, PlanIAStore planStore, PlanIAComposer planComposer, IConfiguracionEmpresasService empresas, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.PlanPorId(id, baseUrl, planStore, planComposer, empresas, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPlan");

		app.MapGet("/ralbetia/config", (IOptions<RalbeTiaOptions> options, HttpContext ctx) =>
				RalbeTiaEndpointHandlers.ObtenerConfig(options, ctx))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaConfig");

		agentesGroup.MapPost("/ralbetia/adjuntos", (
				string sesionId,
				string nombreArchivo,
				long tamanoBytes,
				HttpContext ctx,
				IConfiguracionEmpresasService empresas,
				AdjuntosSubidosStore adjuntosStore,
				IOptions<RalbeTiaOptions> options) =>
				RalbeTiaEndpointHandlers.IniciarAdjunto(
					sesionId, nombreArchivo, tamanoBytes, ctx, empresas, adjuntosStore, options))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAdjunto");

		agentesGroup.MapPut("/ralbetia/adjuntos/{id}", async (
				string id,
				long offset,
				HttpContext ctx,
				IConfiguracionEmpresasService empresas,
				AdjuntosSubidosStore adjuntosStore) =>
				await RalbeTiaEndpointHandlers.SubirBloqueAdjunto(
					id, offset, ctx, empresas, adjuntosStore))
			.WithTags("RalbeTia")
			.WithName("PutRalbeTiaAdjunto")
			.WithMetadata(new DisableRequestSizeLimitAttribute());

		agentesGroup.MapPost("/ralbetia/adjuntos/{id}/listo", (
				string id,
				HttpContext ctx,
				IConfiguracionEmpresasService empresas,
				AdjuntosSubidosStore adjuntosStore) =>
				RalbeTiaEndpointHandlers.MarcarAdjuntoListo(id, ctx, empresas, adjuntosStore))
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAdjuntoListo");

		app.MapGet("/ralbetia/perfil",
			(IAgentOptionsResolver optionsResolver, IConfiguracionEmpresasService empresas, IAgentCapabilityPolicy? policy, AgentToolRegistry? registry,
			 SpecialistRegistry? specialistRegistry, IUseCaseCatalog? useCaseCatalog, PaseDeLaCentral paseDeLaCentral,
			 SabioAPI.SabioIA.Services.Empresas.IaEmpresaConfig iaEmpresaConfig, HttpContext ctx, CancellationToken cancellationToken) =>
				RalbeTiaEndpointHandlers.ObtenerPerfil(optionsResolver, empresas, policy, registry,
					specialistRegistry, useCaseCatalog, paseDeLaCentral, iaEmpresaConfig, ctx, cancellationToken))
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPerfil");
	}
}
