using System.Text.Json.Nodes;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Lleva los pedidos de la tienda al ERP: la factura, su cobro con recibo (cupón de tarjeta o transferencia),
/// los ajustes y las notas de crédito, la anotación de la factura en el pedido y el PDF que se le manda al comprador.
/// </summary>
public sealed partial class TiendanubeFacturacion
{
	private readonly ISabioDbContextFactory _dbFactory;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly ISistemaConfigService _config;
	private readonly IComprobantesContablesService _ventas;
	private readonly ICobrosPagosService _cobros;
	private readonly IReportesConDbContextService _reportes;
	private readonly IAgendaMailer _mailer;
	private readonly TiendanubeApp _app;
	private readonly TiendanubePedidosMapa _pedidos;
	private readonly TiendanubeActividad _actividad;
	private readonly TiendanubeMapa _mapa;

	/// <summary>El campo propio de las órdenes de la tienda donde se anota la factura del ERP.</summary>
	public const string CampoFactura = "Factura (MelvaZa)";

	public TiendanubeFacturacion(
		ISabioDbContextFactory dbFactory,
		IHttpContextAccessor httpContextAccessor,
		ISistemaConfigService config,
		IComprobantesContablesService ventas,
		ICobrosPagosService cobros,
		IReportesConDbContextService reportes,
		IAgendaMailer mailer,
		TiendanubeApp app,
		TiendanubePedidosMapa pedidos,
		TiendanubeActividad actividad,
		TiendanubeMapa mapa)
	{
		_dbFactory = dbFactory;
		_httpContextAccessor = httpContextAccessor;
		_config = config;
		_ventas = ventas;
		_cobros = cobros;
		_reportes = reportes;
		_mailer = mailer;
		_app = app;
		_pedidos = pedidos;
		_actividad = actividad;
		_mapa = mapa;
	}

	/// <summary>
	/// Las reglas de comprobantes del ERP: las de todos los parámetros <c>REGLACOMPR</c>, separadas por <c>;</c> en Texto1, sin repetir.
	/// </summary>
	public static async Task<List<string>> ReglasAsync(SabioDbContext.SabioDbContext db, CancellationToken ct = default)
	{
		List<string> todas = await db.Parametros.AsNoTracking()
			.Where(p => p.Codigo == "REGLACOMPR")
			.Select(p => p.Texto1)
			.ToListAsync(ct);
		// Null texts count as empty. Entries are trimmed, and duplicates are dropped ignoring
		// case.
		return todas
			.SelectMany(t => (t ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>Si el ERP sabe traducir un comprobante de <paramref name="origen"/> a <paramref name="destino"/> por su cuenta.</summary>
	public static bool HayRegla(IEnumerable<string> reglas, string origen, string destino) =>
		reglas.Contains(origen.Trim() + "->" + destino.Trim(), StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Pasa el descuento general a las líneas (prorrateado sobre los productos si así se llega a lo cobrado) y después afina
	/// el descuento de una línea, de a poco, hasta que el total del ERP coincide con lo cobrado.
	/// </summary>
	private async Task<decimal?> AjustarAlCobradoAsync(GrabarVenComRequest pedido, TiendanubeReglasDTO reglas, decimal? cobrado)
	{
		var productos = pedido.Lineas.Where(l => !string.Equals(l.Codart.Trim(), reglas.ArticuloFlete?.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
		if (pedido.Cabecera.Pordes > decimal.Zero)
		{
			decimal general = pedido.Cabecera.Pordes;
			// The header discount is cleared before the total is recalculated, so the total comes
			// out without it. Once it is on the lines, keeping it in the header too would apply it
			// twice.
			pedido.Cabecera.Pordes = decimal.Zero;
			pedido.Cabecera.Strdes = null;
			// The charged amount is spread over the products only when the ERP total is above it
			// and the products' gross amount can absorb the gap. Example: total 1000, charged 900,
			// products 800 gives 100 / 800 = 12.5% more discount on each product line.
			if (await _ventas.CalcularTotalVentaAsync(pedido) is var c && cobrado is {} x && c is {} e && e > x && productos.Sum(Importe) is var importeSobreIva && importeSobreIva > e - x)
			{
				foreach (GrabarVenComLineaDTO linea in productos)
				{
					// The extra percentage is compounded with each line's own discount, not added
					// to it. Freight lines are left out of the spread.
					linea.Descue = Compuesto(linea.Descue, Math.Round((e - x) / importeSobreIva * 100, 6));
				}
			}
			else
			{
				// Otherwise the store's general percentage goes on every line, freight included.
				foreach (GrabarVenComLineaDTO linea in pedido.Lineas)
				{
					linea.Descue = Compuesto(linea.Descue, general);
				}
			}
		}
		decimal? total = await _ventas.CalcularTotalVentaAsync(pedido);
		// With no charged amount, or no total, nothing is tuned.
		if (total == null || cobrado is not {} objetivo)
		{
			return total;
		}
		// Only one line is tuned: the cheapest product that already has a discount. If no line
		// qualifies, the total is returned as it stands.
		GrabarVenComLineaDTO? ajustable = productos.Where(l => l.Descue > decimal.Zero && Importe(l) > decimal.Zero).OrderBy(Importe).FirstOrDefault();
		// The loop only fine-tunes rounding gaps of at most 1, for at most 12 rounds. Larger
		// differences are returned untouched for the caller to handle.
		for (int vuelta = 0; vuelta < 12 && ajustable is not null && total.Value != objetivo && Math.Abs(total.Value - objetivo) <= decimal.One; vuelta++)
		{
			ajustable.Descue += TiendanubePedidosErp.PasoDeDescuento(total.Value - objetivo, Importe(ajustable));
			// If a recalculation gives null, the previous total is kept so the loop can still
			// compare it.
			total = await _ventas.CalcularTotalVentaAsync(pedido) ?? total;
		}
		return total;
	}

	/// <summary>
	/// Gross amount of a line. IVA is added only when the line discriminates it, and a negative
	/// rate counts as zero. Example: 2 × 100 at 21% gives 242.
	/// </summary>
	static decimal Importe(GrabarVenComLineaDTO l) => l.Cantid * (l.DiscriminaIva ? l.Preuni * (decimal.One + Math.Max(decimal.Zero, l.Iva) / 100m) : l.Preuni);

	/// <summary>
	/// Chains two percentage discounts. Example: 10 and 20 gives 100 - 90 * 80 / 100 = 28, not 30.
	/// </summary>
	static decimal Compuesto(decimal uno, decimal otro) => Math.Round(100m - ((100m - uno) * (100m - otro) / 100m), 6);

	/// <summary>El cupón de tarjeta del cobro, si en las reglas hay tarjeta y algún tipo de pago (el elegido o el primero del ERP).</summary>
	private static async Task<CuponTarjetaLineaDTO?> CuponAsync(SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, JsonObject orden, TiendanubePedidoErp registro, decimal total, CancellationToken ct)
	{
		if (reglas.TarjetaCobro is not {} tarjeta)
		{
			return null;
		}
		// With no payment type chosen, the lowest-numbered one in the ERP is used.
		short? tipoPago = reglas.TipoPagoCobro ?? await db.Tipo_Pago.AsNoTracking().OrderBy(t => t.Numero).Select(t => (short?)t.Numero).FirstOrDefaultAsync(ct);
		if (tipoPago is not {} tipo)
		{
			return null;
		}
		string comprador = TiendanubePedidosErp.Comprador(orden);
		return new CuponTarjetaLineaDTO
		{
			Tarjeta = tarjeta,
			NumeroCupon = registro.Numero.ToString(System.Globalization.CultureInfo.InvariantCulture),
			Titular = comprador.Length > 40 ? comprador[..40] : comprador,
			TipoPago = tipo,
			Monto = total,
			IdWeb = registro.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
		};
	}

	/// <summary>Si el pedido se pagó por una pasarela en línea (no a convenir, sin informar ni con un medio propio).</summary>
	internal static bool PagoEnLinea(JsonObject orden)
	{
		string? gateway = TiendanubeApp.Texto(orden["gateway"]);
		// "offline", "not-provided", "custom" and a missing gateway all count as not paid online.
		return gateway is { Length: > 0 } && gateway is not ("offline" or "not-provided" or "custom");
	}

	/// <summary>
	/// El recibo de la factura: con el cupón de tarjeta si lo hay y si no con una transferencia al banco elegido,
	/// en el turno abierto de la caja de cobro cuando hay caja. Devuelve el motivo si no salió.
	/// </summary>
	private async Task<string?> CobrarAsync(string alias, TiendanubeReglasDTO reglas, string recibo, short? banco, CuponTarjetaLineaDTO? cupon, TiendanubePedidoErp registro, string factura, int cuenta, decimal total, DateTime fecha, CancellationToken ct)
	{
		if (cupon == null && banco == null)
		{
			return "falta elegir en Ajustes a dónde entra lo que cobra la tienda.";
		}
		if (cupon != null)
		{
			// The coupon always carries the final invoice total, whatever amount it was built
			// with.
			cupon.Monto = total;
		}
		// A configured cash box must have an open shift. Zero means none, which is rejected below.
		// Without a cash box, shift 0 is sent as is.
		int turno = reglas.CajaCobro is short caja ? await _cobros.ObtenerTurnoCajaAbiertaAsync(caja) : 0;
		if (reglas.CajaCobro is short cajaSinTurno && turno == 0)
		{
			return $"la caja {cajaSinTurno} no tiene un turno abierto (o el usuario no la puede usar): abrilo en Cajas y tocá Facturar de nuevo.";
		}
		ComprobanteContableRequestDTO pedido = new ComprobanteContableRequestDTO
		{
			CodigoComprobante = recibo,
			TurnoCaja = turno,
			IdempotencyKey = $"tiendanube-cobro-{registro.Id}",
			Fecha = DateTime.Today,
			Cuenta = cuenta,
			MontoTotal = total,
			Obsolmedorn = $"Cobro de Tiendanube del pedido #{registro.Numero} ({registro.Factura})",
			CuponesTarjeta = cupon == null ? null : new List<CuponTarjetaLineaDTO> { cupon },
			Transferencias = cupon != null ? null : new List<TransferenciaLineaDTO>
			{
				new TransferenciaLineaDTO
				{
					// Cannot be null here: a missing coupon means a bank was chosen, or the method
					// already returned above.
					NumeroCuentaBanco = banco!.Value,
					Fecha = fecha,
					Monto = total,
					Pesos = total,
					Obsolmedorn = $"Tiendanube #{registro.Numero}",
				},
			},
		};
		// The whole receipt is applied to the invoice through its accounting entry and voucher.
		pedido.Aplicaciones = new List<AplicacionLineaDTO>
		{
			new AplicacionLineaDTO { Asient = registro.FacturaAsiento, Aplica = total, Compro = factura },
		};
		GrabarComprobanteContableResponseDTO respuesta = await _cobros.GrabarComprobanteCobroPagoAsync(pedido);
		// A reply without a positive entry number counts as a failure, even if it reports success.
		if (!respuesta.Success || respuesta.NumeroAsiento <= 0)
		{
			return respuesta.Error?.Detail ?? "el ERP no aceptó el recibo.";
		}
		registro.ReciboAsiento = respuesta.NumeroAsiento;
		// The saved receipt number is what marks the invoice as paid for this class.
		registro.Recibo = (recibo + " " + TiendanubeVistaErp.Nrocom(respuesta.NroComprobante)).Trim();
		await _pedidos.GuardarAsync(alias, registro, ct);
		return null;
	}

	/// <summary>El texto que se anota en el pedido de la tienda: la factura y lo que le pasó (anulada, cobrada, de contado, ajustada).</summary>
	private static string Anotacion(TiendanubePedidoErp registro)
	{
		// Priority order: credit note, then receipt, then cash sale, then the bare invoice.
		string texto = registro.NotaCredito != null ? registro.Factura + " · anulada con " + registro.NotaCredito
			: registro.Recibo != null ? registro.Factura + " · cobrada con " + registro.Recibo
			: registro.FacturaContado ? registro.Factura + " · de contado"
			: registro.Factura ?? string.Empty;
		// Adjustments are listed only while the invoice is not voided.
		return texto + (registro.Ajustes.Count > 0 && registro.NotaCredito == null ? " · ajustada con " + string.Join(", ", registro.Ajustes.Select(a => a.Comprobante)) : string.Empty);
	}

	/// <summary>
	/// An invoice counts as paid when it was cash or a receipt entry exists.
	/// </summary>
	private static bool Cobrada(TiendanubePedidoErp registro) => registro.FacturaContado || registro.ReciboAsiento > 0;

	/// <summary>Si la cuenta discrimina IVA: régimen 1, o el régimen de la cuenta lo dice.</summary>
	private static async Task<bool> DiscriminaAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct)
	{
		// A missing account reads as regime 0. A regime with no Disiva value counts as not
		// discriminating.
		short regiva = await db.Cuentas.AsNoTracking().Where(c => c.Numint == cuenta).Select(c => c.Regiva).FirstOrDefaultAsync(ct);
		return regiva == 1
			|| (await db.Regiva.AsNoTracking().Where(r => r.Numero == regiva).Select(r => r.Disiva).FirstOrDefaultAsync(ct)).GetValueOrDefault();
	}

	/// <summary>Anota la factura en el campo propio del pedido de la tienda (lo crea si no existe), sin tocar los demás valores del pedido.</summary>
	private static async Task AnotarEnLaTiendaAsync(TiendanubeApiTienda api, long pedidoId, string texto, CancellationToken ct)
	{
		try
		{
			// The field is looked up by its exact name, so renaming CampoFactura creates a second
			// field in the store.
			JsonObject? campo = (await api.LeerAsync("orders/custom-fields", ct) as JsonArray)?.OfType<JsonObject>().FirstOrDefault(c => TiendanubeApp.Texto(c["name"]) == CampoFactura);
			string? id = TiendanubeApp.Texto(campo?["id"]);
			if (id == null)
			{
				JsonNode? creado = await api.CrearAsync("orders/custom-fields", new
				{
					name = CampoFactura,
					description = "La factura del ERP (la completa MelvaZa).",
					type = "text",
					visible_to_buyer = true,
				}, ct);
				id = TiendanubeApp.Texto((creado as JsonObject)?["id"]);
			}
			if (id == null)
			{
				// If the field can be neither found nor created, the order is left without the
				// note.
				return;
			}

			IEnumerable<JsonObject> deLaOrden = await api.LeerAsync($"orders/{pedidoId}/custom-fields", ct) is JsonArray valoresOrden ? valoresOrden.OfType<JsonObject>() : Enumerable.Empty<JsonObject>();
			// The other non-empty values of the order are sent back together with ours, so they
			// keep their values. Our own previous value is dropped and replaced.
			var otros = deLaOrden
				.Where(c => TiendanubeApp.Texto(c["id"]) != id && TiendanubeApp.Texto(c["value"]) is { Length: > 0 })
				.Select(c => new { id = TiendanubeApp.Texto(c["id"]), value = TiendanubeApp.Texto(c["value"]) })
				.ToList();
			otros.Add(new { id = (string?)id, value = (string?)texto });
			await api.CambiarAsync($"orders/{pedidoId}/custom-fields/values", otros, ct);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TiendanubeApiException)
		{
			MyLogger.logger.Warning(ex, "Tiendanube: no se pudo anotar la factura en el pedido {Pedido}", pedidoId);
		}
	}

	/// <summary>Le manda al comprador el PDF de la factura desde el correo de la empresa y deja anotado cómo salió.</summary>
	private async Task MandarPdfAsync(string alias, TiendanubeConexion conexion, TiendanubePedidoErp registro, string mail, CancellationToken ct)
	{
		// A non-null notice means company mail is not set up. This is logged as skipped and
		// nothing is saved on the record.
		string? aviso = await _mailer.AvisoConfiguracionAsync(alias);
		if (aviso != null)
		{
			_actividad.Registrar(alias, new TiendanubeActividadDTO
			{
				Sentido = TiendanubeSentido.Salida,
				Resultado = TiendanubeResultado.Omitido,
				Que = "Factura del pedido #" + registro.Numero,
				Detalle = "No se le mandó el PDF al comprador: la empresa no tiene el correo listo.",
				QueHacer = aviso,
				Evento = "order/factura-mail",
				Recurso = registro.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
			});
			return;
		}

		try
		{
			byte[] pdf = await _reportes.ImprimirComprobante(alias, registro.FacturaAsiento, true, 0);
			string html = "<p>¡Gracias por tu compra en " + System.Net.WebUtility.HtmlEncode(conexion.Tienda.Nombre) + "!</p><p>Te mandamos la factura de tu pedido #" + registro.Numero + ".</p>";
			string? causa = await _mailer.EnviarComoEmpresaAsync(alias, mail, null, "Factura de tu pedido #" + registro.Numero, html, [new AgendaAdjunto("Factura " + registro.Factura + ".pdf", pdf, "application/pdf")], ct);
			_actividad.Registrar(alias, new TiendanubeActividadDTO
			{
				Sentido = TiendanubeSentido.Salida,
				Resultado = causa == null ? TiendanubeResultado.Ok : TiendanubeResultado.Error,
				Que = "Factura del pedido #" + registro.Numero,
				Detalle = causa == null ? "Se le mandó el PDF a " + mail + "." : "No salió el mail a " + mail + ": " + causa,
				Evento = "order/factura-mail",
				Recurso = registro.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
			});
			// Address and date are stored only after a successful send. After a failure,
			// FacturaMail keeps its previous value.
			if (causa == null)
			{
				registro.FacturaMail = mail;
				registro.FacturaMailFecha = DateTime.Now;
				await _pedidos.GuardarAsync(alias, registro, ct);
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			MyLogger.logger.Error(ex, "Tiendanube: no se pudo mandar la factura del pedido {Pedido} de {Alias}", registro.Numero, alias);
		}
	}
}
