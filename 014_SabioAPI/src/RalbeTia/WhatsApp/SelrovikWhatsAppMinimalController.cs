/*
 * Exposes authenticated endpoints under /ralbetia/whatsapp to read the link status, request a link
 * code, and unlink. Each handler first calls Quien, which resolves the session's alias and user id
 * or returns a reason the feature can't be used. GET and POST return that reason inside a 200
 * body, while DELETE returns it as a 400. Link state comes from SelrovikWhatsAppVinculos, keyed by
 * alias and user id. The channel number comes from SelrovikWhatsAppService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>
/// Vinculación del Selrovik del CRM a WhatsApp: el usuario manda un código por WhatsApp al número
/// de la empresa y queda vinculado a su propio usuario y empresa.
/// </summary>
public static class SelrovikWhatsAppMinimalController
{
	public static void Map(WebApplication app)
	{
		// Every route in the group requires authorization through the Bearer scheme.
		var grupo = app.MapGroup("/ralbetia/whatsapp")
			.RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer" })
			.WithTags("RalbeTia");

		grupo.MapGet("", async (
			HttpContext http,
			[FromServices] IConfiguration config,
			[FromServices] IZernioApiClient zernio,
			[FromServices] SelrovikWhatsAppVinculos vinculos,
			[FromServices] SelrovikWhatsAppService servicio,
			CancellationToken ct) =>
		{
			// Quien returns a non-null alias only when motivo is null, so the alias! uses below
			// depend on this check running first.
			var (alias, usuarioId, motivo) = Quien(http, config, zernio);
			if (motivo is not null)
				return Results.Ok(new SelrovikWhatsAppEstadoDTO { Motivo = motivo });

			var vinculo = vinculos.DeUsuario(alias!, usuarioId);
			// Tapar masks the phone when it has 8 or more characters. It keeps all but the last 7,
			// then five dots, then the last 2; "34600123456" becomes "+3460•••••56". Shorter
			// values are returned unchanged.
			return Results.Ok(new SelrovikWhatsAppEstadoDTO
			{
				Disponible = true,
				Vinculado = vinculo is not null,
				Telefono = Tapar(vinculo?.Telefono),
				Desde = vinculo?.Desde,
				NumeroCanal = await servicio.NumeroCanalAsync(alias!, ct),
			});
		}).WithName("GetSelrovikWhatsApp");

		grupo.MapPost("/codigo", async (
			HttpContext http,
			[FromServices] IConfiguration config,
			[FromServices] IZernioApiClient zernio,
			[FromServices] SelrovikWhatsAppVinculos vinculos,
			[FromServices] SelrovikWhatsAppService servicio,
			CancellationToken ct) =>
		{
			var (alias, usuarioId, motivo) = Quien(http, config, zernio);
			if (motivo is not null)
				return Results.Ok(new SelrovikWhatsAppCodigoDTO { Error = motivo });

			var (codigo, vence) = vinculos.NuevoCodigo(alias!, usuarioId);
			var mensaje = $"VINCULAR {codigo}";
			// The wa.me link is built only when a channel number exists. EscapeDataString encodes
			// the space, so "VINCULAR 1234" is sent as "VINCULAR%201234".
			var numero = await servicio.NumeroCanalAsync(alias!, ct);
			return Results.Ok(new SelrovikWhatsAppCodigoDTO
			{
				Codigo = codigo,
				Mensaje = mensaje,
				NumeroCanal = numero,
				Link = numero is null ? null : $"https://wa.me/{numero}?text={Uri.EscapeDataString(mensaje)}",
				VenceUtc = vence,
			});
		}).WithName("PostSelrovikWhatsAppCodigo");

		grupo.MapDelete("", async (
			HttpContext http,
			[FromServices] IConfiguration config,
			[FromServices] IZernioApiClient zernio,
			[FromServices] SelrovikWhatsAppVinculos vinculos,
			[FromServices] ISabioDbContextFactory dbFactory) =>
		{
			var (alias, usuarioId, motivo) = Quien(http, config, zernio);
			if (motivo is not null)
				return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>(motivo));

			// This handler takes no CancellationToken parameter, so the agenda call below uses the
			// request's abort token.
			vinculos.Desvincular(alias!, usuarioId);
			// y deja de recibir los avisos de la Agenda por WhatsApp
			await AgendaServidores.QuitarWhatsAppAsync(dbFactory, alias!, usuarioId, http.RequestAborted);
			return Results.Ok();
		}).WithName("DeleteSelrovikWhatsApp");
	}

	/// <summary>
	/// Checks run in order and the first failure wins. On failure the alias is null and the id is
	/// 0.
	/// </summary>
	private static (string? Alias, short UsuarioId, string? Motivo) Quien(
		HttpContext http, IConfiguration config, IZernioApiClient zernio)
	{
		var alias = http.User.GetAlias();
		var tipo = http.User.FindFirst("TipoUsuario")?.Value;
		// The UserId claim must parse as a short, so larger or non-numeric ids are rejected here.
		if (string.IsNullOrWhiteSpace(alias) || !short.TryParse(http.User.FindFirst("UserId")?.Value, out var usuarioId))
			return (null, 0, "No se identificó el usuario de la sesión.");
		// The claim must hold the enum's integer value as text, not its name.
		if (tipo != ((int)TipoUsuario.Interno).ToString())
			return (null, 0, "Selrovik por WhatsApp es para usuarios internos.");
		if (!CrmWhatsAppCanal.EsAliasDelCanal(config, alias) || !zernio.Habilitado)
			return (null, 0, "Esta empresa no tiene WhatsApp conectado (se configura en el CRM, con Zernio).");
		return (alias, usuarioId, null);
	}

	/// <summary>Para mostrar el teléfono sin exponerlo entero.</summary>
	private static string? Tapar(string? telefono) =>
		!string.IsNullOrEmpty(telefono) && telefono.Length >= 8
			? $"+{telefono[..^7]}•••••{telefono[^2..]}"
			: telefono;
}
