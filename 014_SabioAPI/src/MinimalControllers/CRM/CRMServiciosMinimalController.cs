/*
 * Registers the minimal-API HTTP endpoints for a catalog of CRM services, their versions, and the
 * services contracted by accounts, all under the "RequireInternoOVendedor" authorization policy.
 * Each handler gets an ICRMServiciosService from dependency injection and passes route, query or
 * body values to exactly one service method. It then turns the result into an HTTP response: data
 * results become 200, and boolean results become 200 with an ok/mensaje object or else 400/404.
 * Exceptions from the service call are caught inside each handler and returned as 400 with a fixed
 * Spanish message. The routes exist only after Map has been called on the built WebApplication
 * during startup.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.MinimalControllers.CRM;

public class CRMServiciosMinimalController
{
	/// <summary>
	/// Every registration below chains the same three calls: RequireAuthorization applies the
	/// policy, WithName gives the endpoint name used for link generation, and WithTags groups the
	/// endpoint in OpenAPI output.
	/// </summary>
	public static void Map(WebApplication app)
	{
		// The service result is returned as is with no null check, so the service decides the
		// shape of an empty catalog.
		app.MapGet("crmServicios", async (ICRMServiciosService service) =>
		{
			try
			{
				var servicios = await service.ObtenerServiciosAsync();

				return Results.Ok(servicios);
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudieron obtener los servicios del catálogo.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ObtenerCrmServicios")
			.WithTags("CRM - Servicios");

		// The {id:int} constraint keeps non-numeric ids such as "abc" from matching this route, so
		// the handler only ever sees integers. A null result from the service means not found and
		// gives 404.
		app.MapGet("crmServicios/{id:int}", async (int id, ICRMServiciosService service) =>
		{
			try
			{
				var servicio = await service.ObtenerServicioPorIdAsync(id);

				return servicio is not null
					? Results.Ok(servicio)
					: Results.NotFound("No se encontró el servicio solicitado.");
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudo obtener el servicio.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ObtenerCrmServicioPorId")
			.WithTags("CRM - Servicios");

		// A false return and a thrown exception both end in the same 400 text, so the client
		// cannot tell them apart.
		app.MapPost("crmServicios", async ([FromBody] CrearCrmServicioRequestDTO dto, ICRMServiciosService service) =>
		{
			try
			{
				var creado = await service.CrearServicioAsync(dto);

				return creado
					? Results.Ok(new { ok = true, mensaje = "Servicio creado exitosamente" })
					: Results.BadRequest("No se pudo crear el servicio.");
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudo crear el servicio.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("CrearCrmServicio")
			.WithTags("CRM - Servicios");

		app.MapPut("crmServicios/{id:int}", async (int id, [FromBody] ModificarCrmServicioRequestDTO dto, ICRMServiciosService service) =>
		{
			try
			{
				// The route id must equal the body's Numero before the service is called. For
				// example, PUT crmServicios/5 with Numero 7 gives 400 and modifies nothing.
				if (id != dto.Numero)
				{
					return Results.BadRequest("El ID de la ruta no coincide con el servicio.");
				}

				var modificado = await service.ModificarServicioAsync(dto);

				// A false result from ModificarServicioAsync is read as "no such service" and
				// gives 404, not 400.
				return modificado
					? Results.Ok(new { ok = true, mensaje = "Servicio modificado exitosamente" })
					: Results.NotFound("No se encontró el servicio solicitado.");
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudo modificar el servicio.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ModificarCrmServicio")
			.WithTags("CRM - Servicios");

		app.MapDelete("crmServicios/{id:int}", async (int id, ICRMServiciosService service) =>
		{
			try
			{
				var eliminado = await service.EliminarServicioAsync(id);

				return eliminado
					? Results.Ok(new { ok = true, mensaje = "Servicio eliminado exitosamente" })
					: Results.NotFound("No se encontró el servicio solicitado.");
			}
			catch (InvalidOperationException ex) when (ex.Message.Contains("El registro se encuentra en uso"))
			{
				// This branch is reached only when an InvalidOperationException's message contains
				// this phrase. The filter matches on text, so the same condition with different
				// wording falls through to the generic message below.
				return Results.BadRequest("El registro se encuentra en uso");
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudo eliminar el servicio.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("EliminarCrmServicio")
			.WithTags("CRM - Servicios");

		// Reads versions through the same service as the catalog and has the same error handling
		// as the list endpoint above.
		app.MapGet("crmVersiones", async (ICRMServiciosService service) =>
		{
			try
			{
				var versiones = await service.ObtenerVersionesAsync();

				return Results.Ok(versiones);
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudieron obtener las versiones.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ObtenerCrmVersiones")
			.WithTags("CRM - Servicios");

		// POST is used here so the list of account numbers can travel in the JSON body; the list,
		// even if empty, goes to the service unchanged.
		app.MapPost("serviciosCuenta/planfac/agregados", async ([FromBody] List<int> cuentas, ICRMServiciosService service) =>
		{
			try
			{
				var data = await service.ObtenerAgregadosPlanFacAsync(cuentas);

				return Results.Ok(data);
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudieron obtener los agregados del plan de facturación.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ObtenerAgregadosPlanFac")
			.WithTags("CRM - Servicios Cuenta");

		// Same body shape and flow as the plan-de-facturación aggregate endpoint, but it calls a
		// different service method.
		app.MapPost("serviciosCuenta/agregados", async ([FromBody] List<int> cuentas, ICRMServiciosService service) =>
		{
			try
			{
				var data = await service.ObtenerAgregadosServiciosCuentaAsync(cuentas);

				return Results.Ok(data);
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudieron obtener los agregados de instancias CRM.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ObtenerAgregadosServiciosCuenta")
			.WithTags("CRM - Servicios Cuenta");

		// sucursal is not in the route template, so it binds from the query string and is null
		// when absent; that null is passed to the service.
		app.MapGet("serviciosCuenta/cuenta/{cuenta:int}", async (int cuenta, int? sucursal, ICRMServiciosService service) =>
		{
			try
			{
				var data = await service.ObtenerServiciosDeCuentaAsync(cuenta, sucursal);

				return Results.Ok(data);
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudieron obtener los servicios de la cuenta.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ObtenerServiciosDeCuenta")
			.WithTags("CRM - Servicios Cuenta");

		app.MapGet("serviciosCuenta/planfac/{cuenta:int}", async (int cuenta, ICRMServiciosService service) =>
		{
			try
			{
				var data = await service.ObtenerPlanFacDeCuentaAsync(cuenta);

				return Results.Ok(data);
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudo obtener el plan de facturación de la cuenta.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ObtenerPlanFacDeCuenta")
			.WithTags("CRM - Servicios Cuenta");

		// Unlike the other handlers, this one adds the exception text to the 400 message. It
		// prefers the inner exception's message, so a wrapped error shows its underlying cause.
		app.MapPost("serviciosCuenta/sincronizar/{cuenta:int}", async (int cuenta, ICRMServiciosService service) =>
		{
			try
			{
				var res = await service.SincronizarDesdePlanFacAsync(cuenta);

				return Results.Ok(res);
			}
			catch (Exception ex)
			{
				var msg = ex.InnerException?.Message ?? ex.Message;

				return Results.BadRequest("No se pudo importar el plan de facturación: " + msg);
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("SincronizarServiciosCuentaDesdePlanFac")
			.WithTags("CRM - Servicios Cuenta");

		app.MapPost("serviciosCuenta", async ([FromBody] CrearServicioCuentaRequestDTO dto, ICRMServiciosService service) =>
		{
			try
			{
				var creado = await service.CrearServicioCuentaAsync(dto);

				// The false message tells the user that the likely cause is a duplicate
				// service/account combination.
				return creado
					? Results.Ok(new { ok = true, mensaje = "Servicio contratado exitosamente" })
					: Results.BadRequest("No se pudo contratar el servicio. Verificá que no exista ya la misma combinación.");
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudo contratar el servicio.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("CrearServicioCuenta")
			.WithTags("CRM - Servicios Cuenta");

		app.MapPut("serviciosCuenta", async ([FromBody] ModificarServicioCuentaRequestDTO dto, ICRMServiciosService service) =>
		{
			try
			{
				var modificado = await service.ModificarServicioCuentaAsync(dto);

				// As with catalog edits, false is reported as 404 (contracted service not found).
				return modificado
					? Results.Ok(new { ok = true, mensaje = "Servicio modificado exitosamente" })
					: Results.NotFound("No se encontró el servicio contratado.");
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudo modificar el servicio contratado.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("ModificarServicioCuenta")
			.WithTags("CRM - Servicios Cuenta");

		// DELETE reads its key from a JSON body, not the route, and reuses the in-use message
		// filter from the catalog delete.
		app.MapDelete("serviciosCuenta", async ([FromBody] EliminarServicioCuentaRequestDTO dto, ICRMServiciosService service) =>
		{
			try
			{
				var eliminado = await service.EliminarServicioCuentaAsync(dto);

				return eliminado
					? Results.Ok(new { ok = true, mensaje = "Servicio dado de baja exitosamente" })
					: Results.NotFound("No se encontró el servicio contratado.");
			}
			catch (InvalidOperationException ex) when (ex.Message.Contains("El registro se encuentra en uso"))
			{
				return Results.BadRequest("El registro se encuentra en uso");
			}
			catch (Exception)
			{
				return Results.BadRequest("No se pudo dar de baja el servicio.");
			}
		})
			.RequireAuthorization("RequireInternoOVendedor")
			.WithName("EliminarServicioCuenta")
			.WithTags("CRM - Servicios Cuenta");
	}
}
