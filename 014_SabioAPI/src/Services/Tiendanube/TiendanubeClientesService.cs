using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Services.Agenda;
using SabioDbContext;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Tiendanube
{
	/// <summary>
	/// Los carritos y los compradores de Tiendanube.
	///
	/// Cada carrito abandonado de la tienda tiene una dirección de pago que le devuelve al
	/// cliente el carrito ya armado. La recuperación entonces no arma nada: le crea un cupón
	/// —un descuento o el envío— y le manda por mail ese mismo link de la tienda.
	/// </summary>
	public sealed class TiendanubeClientesService : TiendanubeServicioBase, ITiendanubeClientesService
	{
		/// <summary>
		/// Dates and percentages in the mail use Argentine formatting, e.g. "12,5" and "05/03".
		/// </summary>
		private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

		private readonly ISabioDbContextFactory dbFactory;
		private readonly TiendanubeApp app;
		private readonly TiendanubeCalculo calculo;
		private readonly TiendanubePedidosMapa pedidos;
		private readonly TiendanubeActividad actividad;
		private readonly IAgendaMailer mailer;

		/// <summary>
		/// Los carritos y los compradores se leen de a esta cantidad por página.
		/// </summary>
		private const int PorPagina = 50;

		public TiendanubeClientesService(
			IHttpContextAccessor httpContextAccessor,
			ISabioDbContextFactory dbFactory,
			TiendanubeApp app,
			TiendanubeConexiones conexiones,
			TiendanubeCalculo calculo,
			TiendanubePedidosMapa pedidos,
			TiendanubeActividad actividad,
			IAgendaMailer mailer)
			: base(httpContextAccessor, conexiones)
		{
			this.dbFactory = dbFactory;
			this.app = app;
			this.calculo = calculo;
			this.pedidos = pedidos;
			this.actividad = actividad;
			this.mailer = mailer;
		}

		/// <summary>
		/// Los carritos abandonados de la tienda, con lo que quedó registrado de su recuperación
		/// y si terminaron en compra.
		/// </summary>
		public async Task<TiendanubeCarritosDTO> CarritosAsync(CancellationToken ct = default)
		{
			var dto = new TiendanubeCarritosDTO();

			var (alias, conexion, fallo) = await TiendaAsync(ct);

			if (fallo != null)
			{
				return Fallar(dto, fallo);
			}

			try
			{
				var api = app.Api(conexion!.TiendaId, conexion.Token);

				var respuesta = await api.LeerAsync($"checkouts?per_page={PorPagina}&page=1", ct);

				var nodos = (respuesta as JsonArray)?.OfType<JsonObject>().ToList()
					?? new List<JsonObject>();

				var envios = await LeerEnviosAsync(alias, ct);

				dto.Carritos = nodos
					.Select(n => Carrito(n, envios))
					.OrderByDescending(c => c.Fecha)
					.ToList();

				// Y lo que de ellos se compró. La tienda no enlaza los pedidos hechos desde un
				// carrito, así que juntamos los pedidos del período y cruzamos por mail.
				if (dto.Carritos.Count > 0)
				{
					// Los pedidos se leen desde el día del carrito más viejo.
					var menor = dto.Carritos.Min(c => c.Fecha);
					// Orders are read from midnight of the oldest cart's day. A purchase made on
					// that day just after the cart still falls inside the range.
					var desde = menor.Date;
					// This reads a single page of up to 200 orders.
					var pedido = await api.LeerAsync($"orders?created_at_min={TiendanubeApp.Momento(desde)}&per_page=200", ct);
					var ventas = (pedido as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();

					// Carts with no mail cannot be matched to an order, so they keep Compro false.
					foreach (var carrito in dto.Carritos.Where(c => !string.IsNullOrWhiteSpace(c.Mail)))
					{
						// Cuenta el primer pedido del mismo mail hecho después del carrito.
						var venta = ventas
							.Where(o => string.Equals(TiendanubeApp.Texto(o["contact_email"]), carrito.Mail, StringComparison.OrdinalIgnoreCase)
								&& TiendanubePedidosErp.Fecha(o["created_at"]) >= carrito.Fecha)
							.OrderBy(o => TiendanubePedidosErp.Fecha(o["created_at"]))
							.FirstOrDefault();

						if (venta != null)
						{
							carrito.Compro = true;
							carrito.PedidoNumero = TiendanubeMapa.Entero(venta["number"]);
						}
					}
				}

				// The month starts at midnight on day one in local time, so a recovery counts for
				// this month only if its mail went out on or after that moment.
				var mes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

				// A cart counts as recovered only when it both ended in a purchase and has a
				// recorded send. A purchase with no mail from here does not count.
				dto.RecuperadosMes = dto.Carritos.Count(c => c.Compro && c.Mandado >= mes);

				// Lo que el cliente dejó se muestra sin tocarlo; solo se le agrega el stock del ERP
				// de cada producto.
				var skus = dto.Carritos
					.SelectMany(c => c.Productos)
					.Select(p => p.Sku)
					.Where(s => s != null)
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToList();

				if (skus.Count > 0)
				{
					await using var db = dbFactory.CreateDbContext(alias);

					var reglas = await Conexiones.LeerReglasAsync(alias, ct);
					var precios = await calculo.CalcularAsync(db, reglas, skus, ct, false, pedidos.Reservados(alias));

					foreach (var producto in dto.Carritos.SelectMany(c => c.Productos).Where(p => p.Sku != null))
					{
						// A SKU that the calculation returns nothing for leaves StockErp null, not
						// zero.
						producto.StockErp = precios.GetValueOrDefault(producto.Sku!)?.StockTotal;
					}
				}

				// Si el mail no está configurado, se avisa y no se ofrece mandarlo.
				dto.AvisoMail = await mailer.AvisoConfiguracionAsync(alias);
				// Sending is offered only when the mailer reports no configuration warning.
				dto.PuedeMandarMail = dto.AvisoMail == null;

				return dto;
			}
			catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
			{
				Comunes.MyLogger.logger.Warning(e, "Tiendanube: no se pudieron leer los carritos de {Alias}", alias);
				return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudieron leer los carritos de la tienda. Probá de nuevo en un rato."));
			}
		}

		/// <summary>
		/// Recupera un carrito: le crea un cupón y le manda por mail el link de la tienda para
		/// terminar la compra.
		/// </summary>
		public async Task<TiendanubeRecuperarCarritoDTO> RecuperarAsync(long id, TiendanubeRecuperarCarritoRequestDTO pedido, CancellationToken ct = default)
		{
			var dto = new TiendanubeRecuperarCarritoDTO();

			var (alias, conexion, fallo) = await TiendaAsync(ct);

			if (fallo != null)
			{
				return Fallar(dto, fallo);
			}

			try
			{
				var api = app.Api(conexion!.TiendaId, conexion.Token);

				var respuesta = await api.LeerAsync($"checkouts?per_page={PorPagina}&page=1", ct);

				// Recovery needs only the cart itself, so the saved send history is not read here.
				// The result's Mandado, Canal and Cupon stay empty.
				var sinEnvios = new Dictionary<long, Envio>();

				var carrito = (respuesta as JsonArray)?.OfType<JsonObject>()
					.Select(n => Carrito(n, sinEnvios))
					.FirstOrDefault(c => c.Id == id);

				if (carrito == null)
				{
					return Fallar(dto, ServiceErrorBase.CreateParameterError("No encontramos ese carrito. Puede que alguien ya lo haya terminado de comprar."));
				}

				if (string.IsNullOrWhiteSpace(carrito.Url))
				{
					return Fallar(dto, ServiceErrorBase.CreateParameterError("Ese carrito no tiene un link para terminar la compra."));
				}

				// Validity counts from today's date, not from now, so a value of 0 makes the
				// coupon end today.
				var vence = DateTime.Today.AddHours(pedido.Horas);

				var cupon = await CrearCuponAsync(api, carrito, pedido, vence, ct);

				// El mail lleva el link que el carrito ya trae, sin tocarlo.
				dto.Cupon = cupon;
				dto.Mensaje = Mensaje(carrito.Nombre ?? carrito.Mail ?? string.Empty, conexion.Tienda.Nombre, carrito.Url!, cupon, pedido, vence);

				// Sale por mail sólo si el carrito trae uno; si no, el mensaje queda para copiar.
				var causa = carrito.Mail == null ? "el carrito no tiene mail"
					: await mailer.EnviarComoEmpresaAsync(alias, carrito.Mail, null, "Tu carrito en " + conexion.Tienda.Nombre,
						System.Net.WebUtility.HtmlEncode(dto.Mensaje).Replace("\n", "<br>"), [], ct);

				dto.Resultado = causa == null ? carrito.Mail : null;

				if (dto.Resultado != null)
				{
					// The send is recorded only once the mail actually went out. Cupon may be null
					// if no coupon was created.
					await GuardarEnvioAsync(alias, id, new Envio { Fecha = DateTime.Now, Canal = "mail", Cupon = cupon }, ct);
				}

				return dto;
			}
			catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
			{
				Comunes.MyLogger.logger.Warning(e, "Tiendanube: no se pudo recuperar el carrito {Id} de {Alias}", id, alias);
				return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo armar la recuperación de ese carrito. Probá de nuevo en un rato."));
			}
		}

		/// <summary>
		/// Crea el descuento o el envío gratis con el que se cobra la recuperación. Si el código
		/// ya estaba usado se prueba con otro antes de rendirse.
		/// </summary>
		private static async Task<string?> CrearCuponAsync(TiendanubeApiTienda api, TiendanubeCarritoDTO carrito, TiendanubeRecuperarCarritoRequestDTO pedido, DateTime vence, CancellationToken ct)
		{
			// The first word of the name is used, then the part of the mail before '@', and "VOS"
			// only when both are null.
			var nombre = carrito.Nombre?.Split(' ').FirstOrDefault()
				?? carrito.Mail?.Split('@')[0]
				?? "VOS";

			// Un código leíble, en vez de uno de letras y números sueltos. Solo necesita ser único,
			// y se comprueba al crearlo: si ya estaba usado se prueba con el que sigue.
			var prefijo = new string(nombre.Normalize(System.Text.NormalizationForm.FormD)
				.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();

			// The prefix is capped at 12 characters, so the code stays within "VUELVE" + 12 + 2
			// digits = 20 characters.
			if (prefijo.Length > 12)
			{
				prefijo = prefijo[..12];
			}

			// El cupón se limita a los productos del carrito.
			var productos = carrito.Productos.Select(p => p.ProductoId).Where(p => p > 0).Distinct().ToList();

			// There are at most four tries. The first code has no suffix, and later ones add a
			// random two-digit number from 10 to 98, e.g. "VUELVEJOSE" and then "VUELVEJOSE47".
			for (var intento = 0; intento < 4; intento++)
			{
				var code = intento == 0 ? "VUELVE" + prefijo : $"VUELVE{prefijo}{Random.Shared.Next(10, 99)}";

				var datos = new Dictionary<string, object?>
				{
					["code"] = code,
					["type"] = pedido.Cupon == "envio" ? "shipping" : "percentage",
					["max_uses"] = 1,
					["start_date"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
					["end_date"] = vence.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
					["valid"] = true
				};

				if (pedido.Cupon != "envio")
				{
					// A percentage is forced into 1..90, e.g. 0 becomes 1 and 150 becomes 90. It
					// is sent with a dot decimal separator, e.g. "12.5".
					datos["value"] = Math.Clamp(pedido.Valor, 1, 90).ToString("0.##", CultureInfo.InvariantCulture);
				}

				if (productos.Count > 0)
				{
					datos["products"] = productos;
				}

				try
				{
					await api.CrearAsync("coupons", datos, ct);
					return code;
				}
				catch (TiendanubeApiException e) when (e.Estado == 422 && intento < 3 && e.Message.Contains("code", StringComparison.OrdinalIgnoreCase))
				{
					// Ya estaba usado: se prueba con el que sigue.
				}
			}

			return null;
		}

		private static string Mensaje(string nombre, string tienda, string url, string? cupon, TiendanubeRecuperarCarritoRequestDTO pedido, DateTime vence)
		{
			var saludo = string.IsNullOrWhiteSpace(nombre) ? "Hola" : $"Hola {nombre}";

			var descuento = cupon == null
				? string.Empty
				: pedido.Cupon == "envio"
					? $" Si lo terminás antes del {vence.ToString("dd/MM", Ar)}, con el cupón {cupon} el envío es gratis."
					: $" Si lo terminás antes del {vence.ToString("dd/MM", Ar)}, con el cupón {cupon} tenés {Math.Clamp(pedido.Valor, 1, 90).ToString("0.##", Ar)} % de descuento.";

			return $"{saludo}, te guardamos el carrito en {tienda}.{descuento}\nTerminalo acá: {url}";
		}

		/// <summary>
		/// Un carrito desde el nodo que manda la API, con lo que quedó registrado de su
		/// recuperación. De lo cotizado solo viaja el total, y de cada producto su precio.
		/// </summary>
		private static TiendanubeCarritoDTO Carrito(JsonObject n, Dictionary<long, Envio> envios)
		{
			// A cart whose id cannot be parsed gets 0, which can never match a real id in
			// RecuperarAsync.
			var id = long.TryParse(TiendanubeApp.Texto(n["id"]), out var i) ? i : 0;
			var envio = envios.GetValueOrDefault(id);

			// The cart date is the last update, then creation, then DateTime.MinValue. A cart with
			// neither therefore sorts last and widens the order range in CarritosAsync.
			return new TiendanubeCarritoDTO
			{
				Id = id,
				Nombre = TiendanubeApp.Texto(n["contact_name"]) is { Length: > 0 } nombre ? nombre : TiendanubeApp.Texto(n["billing_name"]),
				Mail = TiendanubeApp.Texto(n["contact_email"]),
				Telefono = TiendanubeApp.Texto(n["contact_phone"]) is { Length: > 0 } telefono ? telefono : TiendanubeApp.Texto(n["shipping_phone"]),
				Total = TiendanubeMapa.Numero(n["total"]) ?? 0m,
				Fecha = TiendanubePedidosErp.Fecha(n["updated_at"]) ?? TiendanubePedidosErp.Fecha(n["created_at"]) ?? DateTime.MinValue,
				Url = TiendanubeApp.Texto(n["abandoned_checkout_url"]),
				Productos = (n["products"] as JsonArray)?.OfType<JsonObject>().Select(p => new TiendanubeCarritoProductoDTO
				{
					ProductoId = long.TryParse(TiendanubeApp.Texto(p["product_id"]), out var idProducto) ? idProducto : 0,
					Nombre = TiendanubeApp.Texto(p["name"]) ?? "Producto",
					Sku = TiendanubeMapa.Clave(TiendanubeApp.Texto(p["sku"])),
					Cantidad = TiendanubeMapa.Numero(p["quantity"]) ?? 1m,
					Precio = TiendanubeMapa.Numero(p["price"]) ?? 0m,
					Foto = TiendanubeApp.Texto(p["image"]?["src"])
				}).ToList() ?? new List<TiendanubeCarritoProductoDTO>(),

				Mandado = envio?.Fecha,
				Canal = envio?.Canal,
				Cupon = envio?.Cupon
			};
		}

		/// <summary>
		/// Los compradores de la tienda, de a una página, cruzados con las cuentas del ERP por
		/// documento o, si no hay, por mail.
		/// </summary>
		public async Task<TiendanubeCompradoresDTO> CompradoresAsync(string? buscar, int pagina, CancellationToken ct = default)
		{
			var dto = new TiendanubeCompradoresDTO();

			var (alias, conexion, fallo) = await TiendaAsync(ct);

			if (fallo != null)
			{
				return Fallar(dto, fallo);
			}

			try
			{
				var api = app.Api(conexion!.TiendaId, conexion.Token);

				// La búsqueda libre la resuelve la tienda.
				var filtro = string.IsNullOrWhiteSpace(buscar) ? string.Empty : "&q=" + Uri.EscapeDataString(buscar.Trim());

				// Pages below 1 are treated as page 1.
				var respuesta = await api.LeerAsync($"customers?per_page={PorPagina}&page={Math.Max(1, pagina)}{filtro}", ct);

				var nodos = (respuesta as JsonArray)?.OfType<JsonObject>().ToList()
					?? new List<JsonObject>();

				// The total uses the same search filter as the page. With no search, it asks for
				// "customers?" alone.
				dto.Total = await api.ContarAsync("customers?" + filtro.TrimStart('&'), ct);
				// A full page is taken to mean more may follow. When the total is an exact
				// multiple of 50, the next page comes back empty.
				dto.HayMas = nodos.Count == PorPagina;

				dto.Compradores = nodos.Select(c => new TiendanubeCompradorDTO
				{
					Id = long.TryParse(TiendanubeApp.Texto(c["id"]), out var id) ? id : 0,
					Nombre = TiendanubeApp.Texto(c["name"]) ?? "Sin nombre",
					Mail = TiendanubeApp.Texto(c["email"]),
					Telefono = TiendanubeApp.Texto(c["phone"]),
					Documento = TiendanubeApp.Texto(c["identification"]),
					Gastado = TiendanubeMapa.Numero(c["total_spent"]) ?? 0m,
					Alta = TiendanubePedidosErp.Fecha(c["created_at"])
				}).ToList();

				await CruzarConErpAsync(alias, dto.Compradores, ct);

				return dto;
			}
			catch (Exception e) when ((e is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
			{
				Comunes.MyLogger.logger.Warning(e, "Tiendanube: no se pudieron leer los compradores de {Alias}", alias);
				return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudieron leer los compradores de la tienda. Probá de nuevo en un rato."));
			}
		}

		private async Task CruzarConErpAsync(string alias, List<TiendanubeCompradorDTO> compradores, CancellationToken ct)
		{
			if (compradores.Count == 0)
			{
				return;
			}

			await using var db = dbFactory.CreateDbContext(alias);

			// Solo las cuentas de clientes.
			var cuentas = db.Cuentas.AsNoTracking().Where(c => c.Tipo == 1);

			// Los documentos se buscan en una sola consulta, tanto limpios como, si tienen 11
			// dígitos, con el formato de CUIT (xx-xxxxxxxx-x).
			var documentos = compradores
				.Select(c => new string((c.Documento ?? string.Empty).Where(char.IsDigit).ToArray()))
				.Where(d => d.Length >= 7)
				.SelectMany(d => d.Length == 11 ? new[] { d, $"{d[..2]}-{d[2..10]}-{d[10..]}" } : new[] { d })
				.Distinct()
				.ToList();

			// With no usable documents, the database is not queried and the candidate list is
			// empty.
			var candidatas = documentos.Count == 0
				? Enumerable.Repeat(new { Numero = (int?)0, Nombre = string.Empty, Cuit = string.Empty }, 0).ToList()
				: await cuentas.Where(c => c.Cuit != null && documentos.Contains(c.Cuit))
					.Select(c => new { c.Numero, c.Nombre, c.Cuit })
					.ToListAsync(ct);

			foreach (var comprador in compradores)
			{
				// El cruce se hace contra el cuil limpio de cada cuenta.
				var digitos = new string((comprador.Documento ?? string.Empty).Where(char.IsDigit).ToArray());

				// Matching compares digits only, so an account stored with or without dashes
				// matches either way.
				var cuenta = digitos.Length >= 7
					? candidatas.FirstOrDefault(c => new string((c.Cuit ?? string.Empty).Where(char.IsDigit).ToArray()) == digitos)
					: null;

				// El mail se usa solo si el documento no encontró cuenta.
				if (cuenta == null && !string.IsNullOrWhiteSpace(comprador.Mail))
				{
					var mail = comprador.Mail.Trim().ToUpperInvariant();

					// The mail field can hold several addresses; the buyer's mail must equal one of
					// them, ignoring case. When several accounts match, the lowest account number
					// wins. It runs one query per buyer without a document match.
					cuenta = (await cuentas.Where(c => c.Mail != null && c.Mail.ToUpper().Contains(mail))
						.OrderBy(c => c.Numero)
						.Select(c => new { c.Numero, c.Nombre, c.Cuit, c.Mail })
						.ToListAsync(ct))
						.Where(c => c.Mail!.ToUpperInvariant().Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Contains(mail))
						.Select(c => new { c.Numero, c.Nombre, c.Cuit })
						.FirstOrDefault();
				}

				if (cuenta != null)
				{
					comprador.CuentaNumero = cuenta.Numero ?? 0;
					comprador.CuentaErp = $"{cuenta.Numero} · {cuenta.Nombre.Trim()}";
				}
			}
		}

		/// <summary>
		/// Lo que se registró del último envío de la recuperación de un carrito: cuándo, por qué
		/// canal y con qué cupón. Se guarda en un archivo por comercio.
		/// </summary>
		private sealed class Envio
		{
			public DateTime Fecha { get; set; }
			public string Canal { get; set; } = string.Empty;
			public string? Cupon { get; set; }
		}

		private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

		/// <summary>
		/// Un turno por comercio, para que dos guardados a la vez no pisen el historial.
		/// </summary>
		private static readonly ConcurrentDictionary<string, SemaphoreSlim> Turnos = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Se llama al cambiar de tienda: lo anotado de la tienda anterior no vale para la nueva.
		/// </summary>
		internal static void Olvidar(string alias)
		{
			try
			{
				// File.Delete does not throw when the file is missing, so forgetting a store that
				// never saved anything is a no-op.
				File.Delete(Archivo(alias));
			}
			catch (IOException e)
			{
				Comunes.MyLogger.logger.Error(e, "Tiendanube: no se pudo borrar lo guardado de la tienda anterior de {Alias}", alias);
			}
		}

		private static string Archivo(string alias) => Path.Combine(Comunes.FuncionesComunes.PUBLIC_PATH, "tiendanube", "carritos", TiendanubeActividad.NombreSeguro(alias) + ".json");

		private static async Task<Dictionary<long, Envio>> LeerEnviosAsync(string alias, CancellationToken ct)
		{
			try
			{
				var archivo = Archivo(alias);

				// A missing file means no sends yet. An unreadable or malformed file is logged and
				// also treated as empty.
				return File.Exists(archivo)
					? JsonSerializer.Deserialize<Dictionary<long, Envio>>(await File.ReadAllTextAsync(archivo, ct), Json) ?? new Dictionary<long, Envio>()
					: new Dictionary<long, Envio>();
			}
			catch (Exception e) when (e is IOException or JsonException)
			{
				Comunes.MyLogger.logger.Error(e, "Tiendanube: no se pudieron leer los carritos recuperados de {Alias}", alias);
				return new Dictionary<long, Envio>();
			}
		}

		private static async Task GuardarEnvioAsync(string alias, long id, Envio envio, CancellationToken ct)
		{
			// One semaphore per alias, with case-insensitive keys. It serializes writers only
			// within this process.
			var turno = Turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));

			await turno.WaitAsync(ct);

			try
			{
				// The history is read again inside the lock, so a send saved by another request
				// just before this one is kept.
				var historial = await LeerEnviosAsync(alias, ct);

				historial[id] = envio;

				// El historial se recorta a 60 días.
				foreach (var viejo in historial.Where(e => e.Value.Fecha < DateTime.Now.AddDays(-60)).Select(e => e.Key).ToList())
				{
					historial.Remove(viejo);
				}

				var archivo = Archivo(alias);

				// The folder is created on first write, since nothing else creates it.
				Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
				await File.WriteAllTextAsync(archivo, JsonSerializer.Serialize(historial, Json), ct);
			}
			catch (IOException e)
			{
				Comunes.MyLogger.logger.Error(e, "Tiendanube: no se pudo anotar el carrito recuperado {Id} de {Alias}", id, alias);
			}
			finally
			{
				turno.Release();
			}
		}
	}
}
