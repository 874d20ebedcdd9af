/*
 * Exposes account endpoints over HTTP: listings and lookups, current-account movement queries and
 * printouts, and account maintenance for accounts, images, addresses and IIBB registry rows. Every
 * handler gets its services from dependency injection for each request and passes the bound route,
 * query or body values to ICuentasService, IMovimientosCtaCteService or IConsultaCtaCteService. It
 * then turns the service outcome into 200, 201, 400 or 404. Maintenance routes first call one of
 * the private Sin* helpers, which return null to allow the request or a ready IResult to deny it,
 * so a denied request never reaches the service.
 */
using System.Net;
using Comunes.Models.Cuentas;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.OpenApi;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.BuhoPicking
{

	/// <summary>
	/// Static holder for the route table and its permission helpers. It keeps no state between
	/// requests; each helper rebuilds everything it needs from the HttpContext it is given.
	/// </summary>
	public static class CuentasMinimalController
	{
		/// <summary>
		/// Registers every route on the given app, so it must run once during startup before the
		/// app starts serving. Each lambda is an independent endpoint: the Authorize attribute
		/// filters by bearer scheme and role before the body runs. The Sin* checks inside some
		/// bodies then add the per-company permission layer on top of the role check.
		/// </summary>
		public static void Map(WebApplication app)
		{
	app.MapGet("/cuenta/get", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService) =>
		{
			// The service result is a wrapper with Success and Error, so a null wrapper is handled
			// apart from a failed one.
			var response = await cuentasService.ObtenerCuentasAsync();

			// A null result gives a bare 400 with no body, while a failed result gives a 400
			// carrying the service's Error.
			if (response == null)
			{
				return Results.BadRequest();
			}

			return response.Success ?
				 Results.Ok(response) :
				 Results.BadRequest(response.Error);
		});
		
		// Unlike /cuenta/get, this route also admits the Proveedor role.
		app.MapGet("/cuentas/get", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor,Proveedor")] async (
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService) =>
		{
			var response = await cuentasService.ObtenerClientesAsync();

			// An empty list is reported as 404 rather than as an empty 200, so callers must read
			// 404 here as "no clients".
			return response.Count > 0 ?
				 Results.Ok(response) :
				 Results.NotFound();
		});

		// Lista de cuentas de un tipo específico (tipcue). Lo usa el frontend para precargar el combo Cliente
		// desde el cache offline.
		app.MapGet("/cuentas/get-por-tipo", [Authorize(AuthenticationSchemes = "Bearer")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] short tipcue,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService) =>
		{
			// Only authentication is required, with no role list. The result is always returned as
			// 200, even when it is empty.
			var response = await cuentasService.ObtenerCuentasPorTipoAsync(tipcue);
			return Results.Ok(response);
		});

		// The {id:int} constraint makes a non-numeric id fail to match this route at all, instead
		// of reaching the handler.
		app.MapGet("/cliente/get/{id:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			int id,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService) =>
		{
			var response = await cuentasService.ObtenerClienteByIdAsync(id);
			// A null client maps to 404; any non-null object is returned as is.
			return response != null ?
				 Results.Ok(response) :
				 Results.NotFound();
		});
		
		// POST is used for a read so the filter object can travel in the body. When the body is
		// absent, filtros arrives as null and is passed on to the service unchanged.
		app.MapPost("/movctasctes/get/{nrocta}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			int nrocta,
			[Microsoft.AspNetCore.Mvc.FromBody] FiltroCtaCtesModel? filtros,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService) =>
		{
			// nrocta comes from the route and filtros from the body, and both go to the service as
			// they are.
			var result = await cuentasService.ObtenerMovCtasAsync(filtros, nrocta);

			// As with /cuentas/get, no movements means 404, not an empty list.
			return result.Count > 0 ?
				 Results.Ok(result) :
				 Results.NotFound();
		});
		
		// Consulta de movimientos de cuenta corriente (MovimientosCtaCteService).
		app.MapPost("/cuentas/movctacte/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] MovimientosCtaCteFiltrosDTO filtros,
			[Microsoft.AspNetCore.Mvc.FromServices] IMovimientosCtaCteService service) =>
		{
			// The service result is returned as 200 without any Success check.
			var result = await service.ConsultarAsync(filtros);
			return Results.Ok(result);
		});
		
		// Imprimir movimientos: replica `/cuentas/movctacte/consultar` y devuelve PDF/Excel base64.
		app.MapPost("/cuentas/movctacte/imprimir", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] MovimientosCtaCteFiltrosDTO filtros,
			[Microsoft.AspNetCore.Mvc.FromQuery] string? formato,
			[Microsoft.AspNetCore.Mvc.FromServices] IMovimientosCtaCteService service) =>
		{
			// When the formato query value is missing, "pdf" is used; any other text is forwarded
			// unchanged for the service to interpret.
			var result = await service.ImprimirAsync(filtros, formato ?? "pdf");
			// A failed print becomes 400 carrying only the Error, not the whole result object.
			return result.Success
				? Results.Ok(result)
				: Results.BadRequest(result.Error);
		});
		
		// Cabecera de la consulta de movimientos de la cuenta (MovimientosCtaCteService).
		app.MapGet("/cuentas/movctacte/config/{nrocta:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			int nrocta,
			[Microsoft.AspNetCore.Mvc.FromQuery] int diasVence,
			[Microsoft.AspNetCore.Mvc.FromQuery] bool conNetos,
			[Microsoft.AspNetCore.Mvc.FromQuery] bool inviertoSigno,
			[Microsoft.AspNetCore.Mvc.FromQuery] string? subTit,
			[Microsoft.AspNetCore.Mvc.FromServices] IMovimientosCtaCteService service) =>
		{
			// diasVence, conNetos and inviertoSigno are non-nullable query values; a missing
			// subTit is sent to the service as an empty string.
			var result = await service.ObtenerConfigAsync(nrocta, diasVence, conNetos, inviertoSigno, subTit ?? "");
			// A null configuration from the service is the only case that yields 404.
			return result != null
				? Results.Ok(result)
				: Results.NotFound();
		});

		// Entrypoint del doble-click de la grilla de Movimientos Cta Cte: resuelve el comprobante
		// por (tipo, presup) y el tipo de cuenta.
		app.MapGet("/cuentas/movctacte/comprobante/{nrocta:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			int nrocta,
			[Microsoft.AspNetCore.Mvc.FromQuery] int tipo,
			[Microsoft.AspNetCore.Mvc.FromQuery] bool presup,
			[Microsoft.AspNetCore.Mvc.FromQuery] short? tipoCuenta,
			[Microsoft.AspNetCore.Mvc.FromServices] IMovimientosCtaCteService service) =>
		{
			// A missing tipoCuenta is sent as 0. The resolved result is always returned as 200,
			// whatever it contains.
			var result = await service.ResolverComprobanteAsync(nrocta, tipo, presup, tipoCuenta ?? (short)0);
			return Results.Ok(result);
		});

		// Cabecera de la consulta de Cta Cte; sin moneda se usa la 2.
		app.MapGet("/cuentas/ctacte/config", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] short? monedaOpcional,
			[Microsoft.AspNetCore.Mvc.FromServices] IConsultaCtaCteService service) =>
		{
			var result = await service.ObtenerConfigAsync(monedaOpcional ?? (short)2);
			// A null configuration gives 404, the same rule as the movements config route.
			return result != null ? Results.Ok(result) : Results.NotFound();
		});

		// Consulta de Cuentas Corrientes.
		app.MapPost("/cuentas/ctacte/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] ConsultaCtaCteFiltrosDTO filtros,
			[Microsoft.AspNetCore.Mvc.FromServices] IConsultaCtaCteService service) =>
		{
			// The filter DTO is required from the body, and the result is returned as 200
			// unchecked.
			var result = await service.ConsultarAsync(filtros);
			return Results.Ok(result);
		});

		// Imprimir Cuentas Corrientes: replica la consulta y devuelve PDF/Excel base64.
		app.MapPost("/cuentas/ctacte/imprimir", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] ConsultaCtaCteFiltrosDTO filtros,
			[Microsoft.AspNetCore.Mvc.FromQuery] string? formato,
			[Microsoft.AspNetCore.Mvc.FromServices] IConsultaCtaCteService service) =>
		{
			// Same defaulting and error mapping as the movements print route, but served by
			// IConsultaCtaCteService.
			var result = await service.ImprimirAsync(filtros, formato ?? "pdf");
			return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
		});

		// Indica si el comprobante tiene vista de detalle.
		app.MapGet("/cuentas/movctacte/puede-detalle/{compro}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			string compro,
			[Microsoft.AspNetCore.Mvc.FromServices] IMovimientosCtaCteService service) =>
		{
			// compro is a free route segment with no constraint, so any string reaches the
			// service.
			var result = await service.PuedeVerDetalleAsync(compro);
			// The boolean is wrapped in an anonymous object, so the client reads a puedeVerDetalle
			// property instead of a bare true or false.
			return Results.Ok(new { puedeVerDetalle = result });
		});

		// Mirrors /cuenta/get: a null wrapper gives a bare 400 and a failed one gives a 400 with
		// its Error.
		app.MapGet("/cuenta/get/{id:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
			int id,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService) =>
		{
			// The route id goes straight to the service with no permission guard, only the role
			// check.
			var response = await cuentasService.ObtenerCuentaAsync(id);

			if (response == null)
			{
				return Results.BadRequest();
			}

			return response.Success ?
				 Results.Ok(response) :
				 Results.BadRequest(response.Error);
		});
		
		// Only the Interno role may create. The per-company write check then runs against the use
		// case tied to the account type in the body.
		app.MapPost("/cuenta/post", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] CuentaDTO? cuenta,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Alta → use case del tipo de cuenta, prefijo ALTA.
			var bloqueadoEsc = await SinEscrituraAsync(context, guard, db, (short)(cuenta?.TIPO ?? 0), "ALTA", "dar de alta cuentas");
			// Returning early here keeps RegistrarCuentaAsync from running at all when the write
			// is denied or the type is missing. For example, a null body gives TIPO 0, which is
			// answered with 400 "Falta el tipo de cuenta.".
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// The cuenta object can still be null here only when the check above let it through,
			// and it is passed to the service as is.
			var response = await cuentasService.RegistrarCuentaAsync(cuenta);

			// A successful create answers 201 with the fixed location "/post" and the service
			// response as the body.
			return response.Success ?
				 Results.Created("/post", response) :
				 Results.BadRequest(response.Error);
		});
		
		// Modification follows the same guard path as creation, differing only in the MODI prefix
		// and the action text shown in a denial.
		app.MapPut("/cuenta/put", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] CuentaDTO cuentaNueva,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Modificación → use case del tipo de cuenta, prefijo MODI.
			var bloqueadoEsc = await SinEscrituraAsync(context, guard, db, (short)(cuentaNueva?.TIPO ?? 0), "MODI", "modificar cuentas");
			// A denial stops the request before ModificarCuentaAsync is called.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			var response = await cuentasService.ModificarCuentaAsync(cuentaNueva);

			return response.Success ?
				 Results.Ok(response) :
				 Results.BadRequest(response.Error);
		});
		
		// The body carries no type here, so the guard looks up the account by its id to find the
		// use case. An id of 0 or below gives 400, and an unknown id gives 404.
		app.MapDelete("/cuenta/delete/{id:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			int id,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Baja → use case del tipo de cuenta, prefijo ELIM.
			var bloqueadoEsc = await SinEscrituraDeCuentaAsync(context, guard, db, id, "ELIM", "eliminar cuentas");
			// An unknown account is answered with 404 from the guard itself, before
			// BorrarCuentaAsync is reached.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			var response = await cuentasService.BorrarCuentaAsync(id);

			return response.Success ?
				 Results.Ok(response) : Results.BadRequest(response.Error);
		});

		// Listado ABM de cuentas. Se pasa el body por POST para reusar CuentaABMFiltrosDTO.
		app.MapPost("/cuenta/abm/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] CuentaABMFiltrosDTO filtros,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Listado del maestro → permiso de Lectura en alguno de los use cases.
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// Reading only needs the Lectura permission in any one of the account use cases, so it
			// does not depend on an account type.
			if (bloqueadoLec != null) return bloqueadoLec;

			// Filters travel in the body even though this is a read, and a failed result gives 400
			// with Error.
			var response = await cuentasService.ConsultarABMAsync(filtros);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		// Detalle de una cuenta.
		app.MapGet("/cuenta/abm/detalle/{numInt:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			int numInt,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Detalle → Lectura en alguno.
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// The read guard runs before the detail lookup, so a user without read permission gets
			// the denial even for an account that does not exist.
			if (bloqueadoLec != null) return bloqueadoLec;

			var response = await cuentasService.ObtenerDetalleABMAsync(numInt);
			// A null detail maps to 404.
			return response != null ? Results.Ok(response) : Results.NotFound();
		});

		// Lookups (combos) del ABM.
		app.MapGet("/cuenta/abm/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Lookups de los combos del ABM → Lectura en alguno (igual que el listado).
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// The combo lookups use the same read rule as the listing.
			if (bloqueadoLec != null) return bloqueadoLec;

			// The lookups are returned as 200 with no Success check.
			var response = await cuentasService.ObtenerLookupsABMAsync();
			return Results.Ok(response);
		});

		// Grabar alta o modificacion del ABM.
		app.MapPost("/cuenta/abm/grabar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] CuentaABMGrabarRequestDTO request,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// ALTA vs MODI según el estado ("A" = alta, otro = modificación) → use case del tipo de cuenta.
			var esAlta = string.Equals((request?.Estado ?? "M").Trim(), "A", System.StringComparison.OrdinalIgnoreCase);
			// The type comes from the nested Cuenta, so a missing request or Cuenta gives 0, and
			// the guard then answers 400 before anything is saved.
			var tipo = request?.Cuenta?.TIPO ?? 0;
			// The same call serves both branches; only the prefix and the action text passed to
			// the guard change with esAlta.
			var bloqueadoEsc = await SinEscrituraAsync(context, guard, db, tipo, esAlta ? "ALTA" : "MODI",
				esAlta ? "dar de alta cuentas" : "modificar cuentas");
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// The whole request, including Estado, goes to the service; the create or modify
			// choice above only affects the permission check.
			var response = await cuentasService.GrabarABMAsync(request);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		// Eliminar cuenta del ABM.
		app.MapDelete("/cuenta/abm/{numInt:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			int numInt,
			[Microsoft.AspNetCore.Mvc.FromQuery] string? useCaseElim,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Baja del ABM → use case del tipo de cuenta, prefijo ELIM.
			var bloqueadoEsc = await SinEscrituraDeCuentaAsync(context, guard, db, numInt, "ELIM", "eliminar cuentas");
			// The permission is checked against the type of the stored account numInt, not against
			// the useCaseElim query value.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// A missing useCaseElim is sent as an empty string.
			var response = await cuentasService.EliminarABMAsync(numInt, useCaseElim ?? "");
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		// Detección de CUIT duplicado.
		app.MapGet("/cuenta/abm/validar-cuit", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] string? cuit,
			[Microsoft.AspNetCore.Mvc.FromQuery] short tipo,
			[Microsoft.AspNetCore.Mvc.FromQuery] int excluir,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Detección de CUIT duplicado (paso del grabar) → Lectura en alguno.
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// The duplicate check is treated as a read step, so Lectura in any use case is enough.
			if (bloqueadoLec != null) return bloqueadoLec;

			// cuit defaults to an empty string; tipo and excluir are passed through unchanged.
			// Only the returned number is sent back, wrapped as numIntDuplicado.
			var numInt = await cuentasService.ValidarCuitDuplicadoABMAsync(cuit ?? "", tipo, excluir);
			return Results.Ok(new { numIntDuplicado = numInt });
		});

		// Inscripción en AFIP.
		app.MapGet("/cuenta/abm/inscripcion-afip", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] string? cuit,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Consulta AFIP → Lectura en alguno de los use cases.
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// The registration lookup from the maintenance screen needs only read permission.
			if (bloqueadoLec != null) return bloqueadoLec;

			// This calls the same service method as /cuenta/alta-rapida/arca, which instead needs
			// the ALTA write permission for a given type.
			var response = await cuentasService.ConsultarInscripcionAfipABMAsync(cuit ?? "");
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});
		
		// Alta rápida: datos del tipo de cuenta.
		app.MapGet("/cuenta/alta-rapida/datos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] short tipcue,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService) =>
		{
			// There is no permission guard here beyond the Interno role; tipcue goes straight to
			// the service.
			var response = await cuentasService.ObtenerDatosAltaRapidaAsync(tipcue);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		// Alta por CUIT: consulta de inscripción en ARCA/AFIP para la vista previa del alta.
		app.MapGet("/cuenta/alta-rapida/arca", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] string? cuit,
			[Microsoft.AspNetCore.Mvc.FromQuery] short tipo,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Alta rápida por CUIT → use case del tipo, prefijo ALTA.
			var bloqueadoEsc = await SinEscrituraAsync(context, guard, db, tipo, "ALTA", "dar de alta cuentas");
			// The lookup is gated as a create, so a user who cannot create accounts of this tipo
			// cannot use it. A tipo of 0 or below gives 400.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// A missing cuit is sent as an empty string.
			var response = await cuentasService.ConsultarInscripcionAfipABMAsync(cuit ?? "");
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		// Alta por DNI: búsqueda de la persona en ARCA.
		app.MapGet("/cuenta/alta-rapida/arca-dni", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] string? dni,
			[Microsoft.AspNetCore.Mvc.FromQuery] string? sexo,
			[Microsoft.AspNetCore.Mvc.FromQuery] short tipo,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Alta rápida por DNI → use case del tipo, prefijo ALTA.
			var bloqueadoEsc = await SinEscrituraAsync(context, guard, db, tipo, "ALTA", "dar de alta cuentas");
			// Gated the same way as the CUIT quick create, by the ALTA permission for tipo.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// dni defaults to an empty string, while sexo may reach the service as null.
			var response = await cuentasService.BuscarDniEnArcaAsync(dni ?? "", sexo);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		// Alta rápida. Si la cuenta ya existe (NumIntExistente > 0) también responde Ok.
		app.MapPost("/cuenta/alta-rapida", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] CuentaAltaRapidaRequestDTO request,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Alta rápida → use case del tipo de cuenta, prefijo ALTA.
			var bloqueadoEsc = await SinEscrituraAsync(context, guard, db, request?.Tipo ?? 0, "ALTA", "dar de alta cuentas");
			// The type for the check comes from request.Tipo, with a null request falling to 0 and
			// therefore to 400.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			var response = await cuentasService.AltaRapidaAsync(request);
			// A failed create still answers 200 when the service reports an existing account. For
			// example, Success false with NumIntExistente 57 gives 200, but with NumIntExistente 0
			// or null it gives 400 with Error, because "is > 0" is false for null.
			return response.Success || (response.NumIntExistente is > 0)
				? Results.Ok(response)
				: Results.BadRequest(response.Error);
		});

		// Próximo número correlativo para un tipo de cuenta.
		app.MapGet("/cuenta/abm/proximo-numero", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] short tipo,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Próximo correlativo → Lectura en alguno.
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// Getting the next number counts as a read.
			if (bloqueadoLec != null) return bloqueadoLec;

			// The number is returned wrapped as proximoNumero, with no Success check.
			var numInt = await cuentasService.ObtenerProximoNumeroABMAsync(tipo);
			return Results.Ok(new { proximoNumero = numInt });
		});
		
		// Imagen de la cuenta.
		app.MapGet("/cuenta/abm/imagen/{numInt:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			int numInt,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Imagen de la cuenta → Lectura en alguno.
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// The image read uses the same read rule as the other maintenance lookups.
			if (bloqueadoLec != null) return bloqueadoLec;

			var response = await cuentasService.ObtenerImagenCuentaABMAsync(numInt);
			// Unlike most routes, a failure here returns the service's Mensaje wrapped as {
			// mensaje } rather than Error.
			return response.Success ? Results.Ok(response) : Results.BadRequest(new { mensaje = response.Mensaje });
		});

		app.MapPost("/cuenta/abm/imagen", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] CuentaABMImagenDTO dto,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Grabar imagen de la cuenta → tratada como Modificación.
			var bloqueadoEsc = await SinEscrituraDeCuentaAsync(context, guard, db, dto?.NumInt ?? 0, "MODI", "modificar cuentas");
			// Saving an image counts as a modification of the account dto.NumInt. A null dto gives
			// 0, which is answered with 400 "Falta la cuenta.".
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// The dto reaches the service only after the owning account has been found and the
			// MODI permission granted.
			var response = await cuentasService.GuardarImagenCuentaABMAsync(dto);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		app.MapDelete("/cuenta/abm/imagen/{numInt:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			int numInt,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Borrar imagen de la cuenta → tratada como Modificación.
			var bloqueadoEsc = await SinEscrituraDeCuentaAsync(context, guard, db, numInt, "MODI", "modificar cuentas");
			// Deleting an image is also checked as MODI on the owning account, not as ELIM.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// The route numInt selects the account whose image is removed.
			var response = await cuentasService.EliminarImagenCuentaABMAsync(numInt);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});
		
		// Domicilios de una cuenta.
		app.MapGet("/cuenta/abm/domicilios/{numInt:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			int numInt,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Domicilios de la cuenta → Lectura en alguno.
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// Addresses are listed after the read check and returned as 200 unchecked.
			if (bloqueadoLec != null) return bloqueadoLec;

			var items = await cuentasService.ObtenerDomiciliosCuentaABMAsync(numInt);
			return Results.Ok(items);
		});

		// Grabar domicilio.
		app.MapPost("/cuenta/abm/domicilios/{numInt:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			int numInt,
			[Microsoft.AspNetCore.Mvc.FromBody] CuentaABMDomicilioItemDTO item,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Grabar domicilio (tratado como Modificación) → use case del tipo.
			var bloqueadoEsc = await SinEscrituraDeCuentaAsync(context, guard, db, numInt, "MODI", "modificar cuentas");
			// The permission follows the type of the account numInt in the route, not any value
			// inside the body item.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// The route numInt and the body item are passed separately, so the account chosen by
			// the route is the one that was permission-checked.
			var response = await cuentasService.GrabarDomicilioCuentaABMAsync(numInt, item);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		// Eliminar domicilio.
		app.MapDelete("/cuenta/abm/domicilios/{numInt:int}/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			int numInt,
			int numero,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			[Microsoft.AspNetCore.Mvc.FromServices] ISabioDbContextFactory db,
			HttpContext context) =>
		{
			// Eliminar domicilio (tratado como Modificación) → use case del tipo.
			var bloqueadoEsc = await SinEscrituraDeCuentaAsync(context, guard, db, numInt, "MODI", "modificar cuentas");
			// Only the account numInt is checked; the address numero is not verified before the
			// service is called.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// Both route values go to the service, which decides what happens for a numero that
			// does not exist.
			var response = await cuentasService.EliminarDomicilioCuentaABMAsync(numInt, numero);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});
		
		// Padrón IIBB: GET = listado por CUIT; POST = alta/modificación; DELETE = baja.
		app.MapGet("/cuenta/abm/padron-iibb", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] string? cuit,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Padrón IIBB por CUIT → Lectura en alguno.
			var bloqueadoLec = await SinLecturaAsync(context, guard);
			// The listing is keyed by cuit rather than by account, so only the read rule in any
			// use case applies.
			if (bloqueadoLec != null) return bloqueadoLec;

			// A missing cuit is sent as an empty string, and the items are returned as 200.
			var items = await cuentasService.ObtenerPadronIibbPorCuitABMAsync(cuit ?? "");
			return Results.Ok(items);
		});

		app.MapPost("/cuenta/abm/padron-iibb", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromBody] CuentaABMPadronIibbItemDTO item,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Grabar jurisdicción IIBB → Modificación con escritura en alguno de los use cases.
			var bloqueadoEsc = await SinEscrituraEnAlgunoAsync(context, guard, "MODI", "modificar datos de cuentas");
			// These rows are keyed by CUIT and not by one account, so there is no account type to
			// look up. Write permission in any one use case is enough.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// The item goes to the service only after at least one use case grants MODI.
			var response = await cuentasService.GrabarPadronIibbCuentaABMAsync(item);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});

		app.MapDelete("/cuenta/abm/padron-iibb", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
			[Microsoft.AspNetCore.Mvc.FromQuery] int jurisd,
			[Microsoft.AspNetCore.Mvc.FromQuery] string? cuit,
			[Microsoft.AspNetCore.Mvc.FromQuery] System.DateTime vigdsd,
			[Microsoft.AspNetCore.Mvc.FromServices] ICuentasService cuentasService,
			[Microsoft.AspNetCore.Mvc.FromServices] IAbmPermisoGuard guard,
			HttpContext context) =>
		{
			// Eliminar jurisdicción IIBB → Modificación con escritura en alguno de los use cases.
			var bloqueadoEsc = await SinEscrituraEnAlgunoAsync(context, guard, "MODI", "modificar datos de cuentas");
			// The same any-use-case rule as the IIBB save applies to deleting a row.
			if (bloqueadoEsc != null) return bloqueadoEsc;

			// The row is identified by jurisd, cuit and vigdsd together; cuit defaults to an empty
			// string.
			var response = await cuentasService.EliminarPadronIibbCuentaABMAsync(jurisd, cuit ?? "", vigdsd);
			return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
		});
	}
		
		/// <summary>Lecturas del maestro de Cuentas.</summary>
		private static async Task<IResult?> SinLecturaAsync(HttpContext context, IAbmPermisoGuard guard)
		{
			// The company alias comes from the request's claims. Without it there is no company to
			// check permissions against, so the request is refused at once.
			var alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
			if (string.IsNullOrEmpty(alias))
				return AbmPermisoRespuestas.SinEmpresa();

			// All account use cases are passed together, so the guard decides read access across
			// the whole set. A null reason means access is allowed.
			var motivo = await guard.MotivoSinLecturaAsync(alias, "el maestro de cuentas", CuentasAbmPermisos.Todos);
			// Returning null tells the calling handler to go on, while any reason becomes a
			// forbidden response.
			return motivo == null ? null : AbmPermisoRespuestas.Prohibido(motivo);
		}

		/// <summary>ALTA/MODI/ELIM de cuentas cuyo tipo se conoce en el body.
		/// Resuelve el use case por el tipo de cuenta (DbContext del alias del token).</summary>
		private static async Task<IResult?> SinEscrituraAsync(HttpContext context, IAbmPermisoGuard guard,
			ISabioDbContextFactory factory, short tipo, string prefijo, string accion)
		{
			// The alias is needed both to check permission and to choose which company database to
			// open.
			var alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
			if (string.IsNullOrEmpty(alias))
				return AbmPermisoRespuestas.SinEmpresa();
			// A tipo of 0 or below is how the handlers signal a missing body or type, so it is
			// answered with 400 before any database work.
			if (tipo <= 0)
				return Results.BadRequest(new { success = false, mensaje = "Falta el tipo de cuenta." });

			// A fresh context for the alias is opened for this single lookup and disposed
			// asynchronously when the method returns.
			await using var db = factory.CreateDbContext(alias);
			// The request's abort token lets the type lookup stop if the client disconnects.
			var useCase = await CuentasAbmPermisos.DeTipoAsync(db, tipo, context.RequestAborted);
			// The use case found for the type, plus the ALTA, MODI or ELIM prefix, decide the
			// write check; accion is the text used in the denial reason.
			var motivo = await guard.MotivoSinEscrituraAsync(alias, useCase, prefijo, accion);
			return motivo == null ? null : AbmPermisoRespuestas.Prohibido(motivo);
		}

		/// <summary>Mutaciones de cuenta cuyo tipo solo se resuelve por número: se busca la cuenta
		/// y se chequea el use case de ese tipo. Sin cuenta no hay nada que mutar → 404.</summary>
		private static async Task<IResult?> SinEscrituraDeCuentaAsync(HttpContext context, IAbmPermisoGuard guard,
			ISabioDbContextFactory factory, int numInt, string prefijo, string accion)
		{
			// Same alias rule as the other helpers: no alias means no company and an immediate
			// refusal.
			var alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
			if (string.IsNullOrEmpty(alias))
				return AbmPermisoRespuestas.SinEmpresa();
			// A numInt of 0 or below comes from a missing body or route value and gets 400 without
			// a database lookup.
			if (numInt <= 0)
				return Results.BadRequest(new { success = false, mensaje = "Falta la cuenta." });

			// Each call opens its own context for the alias and disposes it at the end of the
			// method.
			await using var db = factory.CreateDbContext(alias);
			// The use case is derived from the stored account, so the permission follows the
			// account's real type and not anything the client sends.
			var useCase = await CuentasAbmPermisos.DeCuentaAsync(db, numInt, context.RequestAborted);
			// A null use case means the account was not found, which is answered with 404 before
			// any permission check.
			if (useCase == null)
				return Results.NotFound(new { success = false, mensaje = "No se encontró la cuenta." });

			// A null reason lets the caller go on to the service; otherwise the reason is wrapped
			// as a forbidden response.
			var motivo = await guard.MotivoSinEscrituraAsync(alias, useCase, prefijo, accion);
			return motivo == null ? null : AbmPermisoRespuestas.Prohibido(motivo);
		}

		/// <summary>Escritura con permiso en alguno de los use cases del maestro (no en todos):
		/// con uno alcanza; si ninguno lo permite se devuelve el último motivo.</summary>
		private static async Task<IResult?> SinEscrituraEnAlgunoAsync(HttpContext context, IAbmPermisoGuard guard,
			string prefijo, string accion)
		{
			// The alias check comes before the loop, so a missing company is refused without
			// querying any use case.
			var alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
			if (string.IsNullOrEmpty(alias))
				return AbmPermisoRespuestas.SinEmpresa();

			// This holds the reason from the use case checked last, so that a refusal can explain
			// itself.
			string? motivoUltimo = null;
			foreach (var useCase in CuentasAbmPermisos.Todos)
			{
				var motivo = await guard.MotivoSinEscrituraAsync(alias, useCase, prefijo, accion);
				// Each reason overwrites the previous one, so when every use case denies, the
				// reply carries only the last use case's reason.
				motivoUltimo = motivo;
				if (motivo == null) return null;
			}
			return AbmPermisoRespuestas.Prohibido(motivoUltimo!);
		}
	}
}
