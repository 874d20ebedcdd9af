/*
 * Maps the cart HTTP endpoints onto a WebApplication. Each handler passes its route, query or body
 * values to ICarritoService and turns the result into 200, 400 or 404. Every route requires a
 * Bearer token with the Interno, Cliente or Vendedor role. The stream route keeps the response
 * open and registers the caller with CarritoEnVivo. It then writes one JSON object per line for
 * each event read from its channel, sends a "latido" event after 25 seconds with no event, and
 * always releases the registration when it ends.
 */
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using QuataTia.DTOs.ComprobantesNoCon;
using System.Security.Claims;


namespace SabioAPI.MinimalControllers.SabioWeb
{


	public class CarritoMinimalController
	{
		// Cada cuánto se envía un evento vacío para que no se corten las conexiones inactivas.
		private static readonly TimeSpan Latido = TimeSpan.FromSeconds(25);
		/// <summary>
		/// Web defaults write camelCase names, so a Tipo of "listo" is sent as {"tipo":"listo"}.
		/// </summary>
		private static readonly JsonSerializerOptions JsonEventos = new(JsonSerializerDefaults.Web);

		public static void Map(WebApplication app)
		{
			app.MapGet("carrito/resumen/{nrocuenta}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
				async (int nrocuenta, [FromServices] ICarritoService carritoService) =>
				{
					var result = await carritoService.ObtenerResumenAsync(nrocuenta);

					return result.Success
						? Results.Ok(result)
						: Results.BadRequest(result.Error);
				})
			   .WithName("ObtenerResumenCarrito")
			   .WithSummary("Artículos y cantidades del carrito de la cuenta, sin precios");

			app.MapGet("carrito/stream/{nrocuenta}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
				async (int nrocuenta, HttpContext http, [FromServices] ICarritoService carritoService,
					[FromServices] CarritoEnVivo vivo, CancellationToken ct) =>
				{
					// Without an Alias claim the request gets 401 before any header or body is
					// written; the value is used in lowercase from here on.
					var alias = http.User.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
					if (string.IsNullOrEmpty(alias))
						return Results.Unauthorized();

					// A resolved account of zero or less gives 400, and no channel is opened.
					var cuenta = carritoService.CuentaDeLaSesion(nrocuenta);
					if (cuenta <= 0)
						return Results.BadRequest();

					// Each event ends with a newline, as ndjson requires, and is flushed at once
					// so the client sees it without waiting for a buffer to fill; ct aborts the
					// write if the client disconnects.
					async Task Enviar(CarritoEventoDTO e)
					{
						await http.Response.WriteAsync(JsonSerializer.Serialize(e, JsonEventos) + "\n", ct);
						await http.Response.Body.FlushAsync(ct);
					}

					// These headers must be set before the first write. They mark the body as
					// ndjson, forbid caching, ask an nginx-style proxy not to buffer and turn off
					// server buffering, so events are not held back on their way to the client.
					http.Response.ContentType = "application/x-ndjson";
					http.Response.Headers.CacheControl = "no-cache, no-store";
					http.Response.Headers["X-Accel-Buffering"] = "no";
					http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

					// The id returned here identifies this connection and must be given back to
					// Cerrar.
					var (id, lector) = vivo.Abrir(alias, cuenta);
					try
					{
						// El evento "listo" confirma la apertura del canal.
						await Enviar(new CarritoEventoDTO { Tipo = "listo" });

						// The pending read survives heartbeat rounds. A timeout does not cancel
						// it, so the same task is awaited again and no event is lost. A new read
						// starts only after the previous one has completed.
						var leer = lector.ReadAsync(ct).AsTask();
						while (!ct.IsCancellationRequested)
						{
							// This linked source lets the delay be cancelled once the race is
							// decided, so a long connection does not pile up 25-second timers.
							using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
							// For example, an event at 10 s wins the race: it is sent and a new
							// read begins. With silence for 25 s the delay wins, "latido" is sent,
							// and the same read is awaited next round.
							var terminado = await Task.WhenAny(leer, Task.Delay(Latido, espera.Token));
							var llego = terminado == leer;
							await espera.CancelAsync();

							if (llego)
							{
								// Awaiting a failed read rethrows its error, such as
								// ChannelClosedException when the channel is completed, and the
								// catch below ends the loop.
								await Enviar(await leer);
								leer = lector.ReadAsync(ct).AsTask();
							}
							else
							{
								await Enviar(new CarritoEventoDTO { Tipo = "latido" });
							}
						}
					}
					catch (Exception ex) when (ex is OperationCanceledException or ChannelClosedException or IOException)
					{
						// El cliente cerró la conexión o el canal se cerró: no es un error.
					}
					finally
					{
						// Runs on every exit path, including exceptions not handled by the catch
						// above, so the registration in CarritoEnVivo is always removed.
						vivo.Cerrar(alias, cuenta, id);
					}

					// The body has already been written directly, so this result adds nothing to
					// it.
					return Results.Empty;
				})
			   .WithName("CarritoEnVivo")
			   .WithSummary("Canal en vivo del carrito de la cuenta (ndjson)");

			app.MapPost("carrito/comprobante-no-contable", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async ([FromBody] Dictionary<string, object> filtros, [FromServices] ICarritoService carritoService) =>
			{
				var result = await carritoService.ObtenerComprobanteNoConEnCarrito(filtros);

				if (result.Success)
					return Results.Ok(result);
				// Only a service error carrying status 404 becomes NotFound; any other failure is
				// 400.
				if (result.Error?.StatusCode == 404)
					return Results.NotFound(result.Error);
				return Results.BadRequest(result.Error);
			})
			.WithName("ObtenerComprobanteNoConEnCarrito")
			.WithSummary("Obtiene el estado de un comprobante no contable en curso de carga en carrito");

			app.MapPost("/carrito/post/{codart}/{cantidad}/{nrocuenta}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
				[FromRoute] string codart,
				[FromRoute] int cantidad,
				[FromRoute] int nrocuenta,
				[FromServices] ICarritoService carritoService) =>
				{
					// codart is unescaped once more, so percent-encoding left in the route value
					// reaches the service in plain form.
					var result = await carritoService.AgregarProductosAlCarritoAsync(Uri.UnescapeDataString(codart), cantidad, nrocuenta);
					return result.Ok ? Results.Ok() : Results.BadRequest(result.Motivo ?? "Error al agregar productos al carrito");
				}
			);

			app.MapPost("/carrito/put/{codart}/{cantidad}/{nrocuenta}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
				[FromRoute] string codart,
				[FromRoute] int cantidad,
				[FromRoute] int nrocuenta,
				[FromServices] ICarritoService carritoService) =>
				{
					var result = await carritoService.ActualizarProductoEnCarritoAsync(Uri.UnescapeDataString(codart), cantidad, nrocuenta);
					return result.Ok ? Results.Ok() : Results.BadRequest(result.Motivo ?? "Error al actualizar productos en el carrito");
				});

			app.MapDelete("/carrito/delete/{nroCuenta}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
				int nroCuenta,
				[FromServices] ICarritoService svc) =>
				await svc.EliminarProductoDelCarritoAsync("", nroCuenta)
					? Results.Ok()
					: Results.BadRequest());

			app.MapDelete("/carrito/delete/{nroCuenta}/{codart}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
				int nroCuenta, string codart,
				[FromServices] ICarritoService svc) =>
				await svc.EliminarProductoDelCarritoAsync(Uri.UnescapeDataString(codart), nroCuenta)
					? Results.Ok()
					: Results.BadRequest());

			app.MapPost("/carrito/finalizar/{compro}/{nrocuenta}/{observ}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
				[FromRoute] string compro,
				[FromRoute] int nrocuenta,
				[FromRoute] string observ,
				[FromQuery] string? titula,
				[FromServices] ICarritoService carritoService) =>
				{
					var result = await carritoService.FinalizarPedidoDelCarrito(compro, nrocuenta, observ, titula ?? "");
					// Success means the service returned exactly "OK"; any other string becomes
					// the 400 body.
					return result == "OK" ? Results.Ok(result) : Results.BadRequest(result);
				});


			app.MapPost("/carrito/finalizar/{compro}/{nrocuenta}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
				[FromRoute] string compro,
				[FromRoute] int nrocuenta,
				[FromQuery] string? titula,
				[FromServices] ICarritoService carritoService) =>
				{
					// Same as the route above, with an empty observation.
					var result = await carritoService.FinalizarPedidoDelCarrito(compro, nrocuenta, "", titula ?? "");
					return result == "OK" ? Results.Ok(result) : Results.BadRequest(result);
				});

			// Variante con detalle: devuelve los ajustes de cantidad por stock disponible.
			app.MapPost("/carrito/finalizar-detalle/{compro}/{nrocuenta}",
				[Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
				[FromRoute] string compro,
				[FromRoute] int nrocuenta,
				[FromQuery] string? observ,
				[FromQuery] string? titula,
				[FromQuery] bool validaStock,
				[FromQuery] bool? retiraMostrador,
				[FromServices] ICarritoService carritoService) =>
				{
					// Null observ and titula become empty strings; retiraMostrador stays nullable
					// and validaStock defaults to false when absent.
					var result = await carritoService.FinalizarPedidoDelCarritoConDetalle(compro, nrocuenta, observ ?? "", titula ?? "", validaStock, retiraMostrador);
					return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
				})
			.WithName("FinalizarPedidoDelCarritoConDetalle")
			.WithSummary("Finaliza el pedido del carrito devolviendo los ajustes de cantidad por stock disponible");
		}
	}
}
