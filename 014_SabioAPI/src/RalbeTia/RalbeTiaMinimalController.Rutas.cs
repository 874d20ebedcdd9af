/*
 * Registers the chat HTTP surface on the application: runs, live events, resuming and cancelling
 * turns, queued messages, feedback, proposal cards, chats, notifications, plans, chunked
 * attachments and profile. Nearly every route hangs off one group that applies a permission filter
 * and the "RalbeTiaPolicy" authorization policy before any handler runs. Draft-card routes bind to
 * methods of a single Endpoints instance, while the rest bind to static handlers of this partial
 * class. Map must run once at startup, before the app starts serving, since routes cannot be added
 * afterwards.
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

namespace SabioAPI.RalbeTia;

public static partial class RalbeTiaMinimalController
{
	/// <summary>
	/// Called at the end of MapRalbeTiaMinimalController, so the /ralbetia/minimal routes and these
	/// share one registration pass; calling it twice would register every route name again.
	/// </summary>
	public static void Map(WebApplication app)
	{
		// The empty prefix leaves each path exactly as written below.
		// SoloConPermisoDeSelrovikAsync runs as an endpoint filter on every route in this group,
		// after the policy has authorized the caller, so handlers here can assume both checks
		// passed.
		RouteGroupBuilder agentesGroup = app.MapGroup(string.Empty)
			.AddEndpointFilter(SoloConPermisoDeSelrovikAsync)
			.RequireAuthorization("RalbeTiaPolicy");
		// Los handlers de Endpoints (los borradores de las tarjetas) son de instancia.
		Endpoints endpoints = new();
		agentesGroup.MapPost("/ralbetia/consultar", Responder)
		.WithTags("RalbeTia")
		.WithName("PostRalbeTiaConsultar");

		agentesGroup.MapGet("/ralbetia/turnos", Corridas)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaTurnos");

		agentesGroup.MapGet("/ralbetia/fondo", TrabajosDeFondo)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaFondo");

		// Inline handler instead of a method group so that a missing alias claim is rejected
		// before EnVivo opens anything for the caller.
		agentesGroup.MapGet("/ralbetia/en-vivo", async ([FromServices] SelrovikEnVivo registry, [FromServices] IConfiguracionEmpresasService empresas, HttpContext ctx, CancellationToken ct) =>
			{
				string? claimBase = ApiUseCaseAuthorization.GetAliasFromClaims(ctx);

				// Whitespace counts as missing here, and the answer is 403 rather than 401 because
				// the caller is already authenticated by the group policy.
				if (string.IsNullOrWhiteSpace(claimBase))
				{
					return Results.StatusCode(StatusCodes.Status403Forbidden);
				}

				return await EnVivo(registry, empresas, ctx, ct);
			})
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaEnVivo");

		// runId is the turn identifier returned when the turn started; the route reattaches a
		// client to that turn's stream.
		agentesGroup.MapGet("/ralbetia/turnos/{runId}/stream", Reanudar)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaTurnoStream");

		// The only group route without tags or a name, so it cannot be addressed by endpoint name
		// from link generation.
		agentesGroup.MapPost("/ralbetia/eleccion/{id}", ResponderEleccion);

		agentesGroup.MapPost("/ralbetia/turnos/{runId}/cancelar", Cancelar)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaCancelarTurno");

		agentesGroup.MapPost("/ralbetia/turnos/{runId}/mensajes", Encolar)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaMensajeEnCola");

		agentesGroup.MapDelete("/ralbetia/turnos/{runId}/mensajes/{id}", QuitarDeLaCola)
			.WithTags("RalbeTia")
			.WithName("DeleteRalbeTiaMensajeEnCola");

		agentesGroup.MapPost("/ralbetia/feedback", Votar)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaFeedback");

		agentesGroup.MapGet("/ralbetia/empresas", EmpresasDeConsulta)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaEmpresas");

		agentesGroup.MapGet("/ralbetia/propuestas/conciliacion/{id}", PropuestaDeConciliacion)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaConciliacion");

		agentesGroup.MapGet("/ralbetia/propuestas/carga-factura/{id}", PropuestaDeCargaFactura)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaCargaFactura");

		// La grabación, la hoja, la respuesta CRM, los informes, los tableros y los archivos de trabajo
		// son las rutas de /ralbetia/minimal (MapRalbeTiaMinimalController).

		agentesGroup.MapGet("/ralbetia/propuestas/comprobantes/{id}", endpoints.ObtenerComprobanteDraft)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaComprobantes");

		// ASP.NET Core routing ranks a literal segment above a parameter, so "ultima" reaches the
		// latest-draft handler rather than being taken as an {id} for the route above, whatever
		// order they are registered in; the same holds for configuracion and maestros.
		agentesGroup.MapGet("/ralbetia/propuestas/comprobantes/ultima", endpoints.UltimoComprobanteDraft)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaComprobantesUltima");

		agentesGroup.MapPost("/ralbetia/propuestas/comprobantes/{id}/aplicar", endpoints.AplicarComprobanteDraft)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarComprobantes");

		agentesGroup.MapGet("/ralbetia/propuestas/configuracion/{id}", endpoints.ObtenerConfiguracionDraft)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaConfiguracion");

		agentesGroup.MapGet("/ralbetia/propuestas/configuracion/ultima", endpoints.UltimoConfiguracionDraft)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaConfiguracionUltima");

		agentesGroup.MapPost("/ralbetia/propuestas/configuracion/{id}/aplicar", endpoints.AplicarConfiguracionDraft)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarConfiguracion");

		agentesGroup.MapGet("/ralbetia/propuestas/maestros/{id}", endpoints.ObtenerMaestroDraft)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaMaestros");

		agentesGroup.MapGet("/ralbetia/propuestas/maestros/ultima", endpoints.UltimoMaestroDraft)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaMaestrosUltima");

		agentesGroup.MapPost("/ralbetia/propuestas/maestros/{id}/aplicar", endpoints.AplicarMaestroDraft)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarMaestros");

		agentesGroup.MapGet("/ralbetia/propuestas/lista-precios/{id}", endpoints.ObtenerListaPreciosDraft)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaListaPrecios");

		agentesGroup.MapPost("/ralbetia/propuestas/lista-precios/{id}/aplicar", endpoints.AplicarListaPreciosDraft)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarListaPrecios");

		agentesGroup.MapGet("/ralbetia/propuestas/usuarios/{id}", endpoints.ObtenerUsuarioDraft)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPropuestaUsuarios");

		// For usuarios the edit (PUT) and apply handlers are static methods of this class, while
		// the read stays on the shared Endpoints instance.
		agentesGroup.MapPut("/ralbetia/propuestas/usuarios/{id}", RetocarBorradorUsuariosAsync)
			.WithTags("RalbeTia")
			.WithName("PutRalbeTiaPropuestaUsuarios");

		agentesGroup.MapPost("/ralbetia/propuestas/usuarios/{id}/aplicar", AplicarBorradorUsuariosAsync)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAplicarUsuarios");

		agentesGroup.MapGet("/ralbetia/chats", ListarChats)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaChats");

		agentesGroup.MapGet("/ralbetia/chats/{id}", ObtenerChat)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaChat");

		agentesGroup.MapPut("/ralbetia/chats/{id}", GuardarChat)
			.WithTags("RalbeTia")
			.WithName("PutRalbeTiaChat");

		agentesGroup.MapGet("/ralbetia/novedades", NovedadesChats)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaNovedades");

		agentesGroup.MapPost("/ralbetia/novedades/leidas", MarcarTodasLeidas)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaNovedadesLeidas");

		agentesGroup.MapPost("/ralbetia/chats/{id}/leida", MarcarChatLeido)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaChatLeida");

		agentesGroup.MapDelete("/ralbetia/chats/{id}", BorrarChat)
			.WithTags("RalbeTia")
			.WithName("DeleteRalbeTiaChat");

		agentesGroup.MapGet("/ralbetia/plan/ultimo", ObtenerPlan)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPlanUltimo");

		agentesGroup.MapGet("/ralbetia/plan/{id}", ObtenerPlanPorId)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPlan");

		// Mapped on app rather than on the group, so neither the permission filter nor
		// RalbeTiaPolicy applies to this route.
		app.MapGet("/ralbetia/config", ObtenerConfig)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaConfig");

		agentesGroup.MapPost("/ralbetia/adjuntos", AbrirAdjunto)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAdjunto");

		// Each PUT carries one piece of an attachment opened by the POST above;
		// DisableRequestSizeLimitAttribute lifts the server's body size cap for this endpoint
		// only. The upload is closed with the "listo" POST below.
		agentesGroup.MapPut("/ralbetia/adjuntos/{id}", AgregarTrozoAdjuntoAsync)
			.WithTags("RalbeTia")
			.WithName("PutRalbeTiaAdjunto")
			.WithMetadata(new DisableRequestSizeLimitAttribute());

		agentesGroup.MapPost("/ralbetia/adjuntos/{id}/listo", CompletarAdjunto)
			.WithTags("RalbeTia")
			.WithName("PostRalbeTiaAdjuntoListo");

		// Like config, mapped directly on app, outside the group's filter and policy.
		app.MapGet("/ralbetia/perfil", ObtenerPerfilAsync)
			.WithTags("RalbeTia")
			.WithName("GetRalbeTiaPerfil");
	}
}
