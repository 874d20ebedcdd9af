/*
 * Turns preloaded device data (order episodes, stock movements, registry rows and the live state)
 * into timeline segments and event feeds. Tramos builds one day's segments from episodes, stock
 * marks, the live task and outages, sorted by start. Operarios builds one segment per user from
 * the registry rows. MarcasAsync and UltimosAsync build event lists; both fetch movement detail
 * through DetalleMovimientosAsync, turn each movement into an event with MovimientoDe, and parse
 * out-of-stock rows with SinStockDe.
 */
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using SabioDbContext;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.BuhoV2
{
	public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
	{
		/// <summary>
		/// An episode is kept if it starts or ends on the given day, and its start is clipped to
		/// midnight. Example: taken at 23:50 yesterday and finished at 00:10 today, with dia set to
		/// today, it gives a segment from 00:00 to 00:10.
		/// </summary>
		private static List<TramoBuhoDTO> Tramos(Datos datos, EquipoVivoBuhoDTO vivo, DateTime ahora, DateTime dia, Dictionary<int, (string numero, string tienda)>? pedidos = null)
		{
			List<TramoBuhoDTO> tramos = new List<TramoBuhoDTO>();
			foreach (Episodio e in datos.Episodios)
			{
				DateTime? fin = e.Fin(ahora);
				// With no take time, the start falls back to one minute before the end, so the
				// segment is one minute long; with neither value the episode is skipped.
				DateTime? desde = e.Tomado ?? fin?.AddMinutes(-1);
				if (desde == null) continue;

				// Un pedido cuenta para el día en que empezó o para el día en que acabó.
				if (desde.Value.Date != dia && !(fin != null && fin.Value.Date == dia)) continue;

				// A missing order in the lookup yields a default tuple whose fields are null, so
				// the number falls back to the episode's own number and then to "Pedido {id}", and
				// the store is left out.
				string? numero = (pedidos != null ? pedidos.GetValueOrDefault(e.Pedido).numero : null) ?? e.Numero ?? $"Pedido {e.Pedido}";
				string? tienda = pedidos != null ? pedidos.GetValueOrDefault(e.Pedido).tienda : null;

				// A null end marks an open segment. Any state other than terminado or devuelto
				// becomes en-curso, and the duration is appended only when Segundos has a value.
				tramos.Add(new TramoBuhoDTO
				{
					Desde = desde.Value < dia ? dia : desde.Value,
					Hasta = e.Estado == "en-curso" ? null : fin,
					Tipo = e.Estado == "terminado" ? "pedido" : e.Estado == "devuelto" ? "devuelto" : "en-curso",
					Pedido = e.Pedido,
					Texto = $"{numero}{(string.IsNullOrWhiteSpace(tienda) ? "" : " · " + tienda)} · {e.Lineas} {(e.Lineas == 1 ? "línea" : "líneas")}{(e.Segundos is double s ? " · " + BuhoEquiposTextos.Duracion(s) : "")}"
				});
			}

			// Las marcas de stock del día, cada una terminando en su momento de subida.
			foreach (Movimiento m in datos.Movimientos.Where(m => m.Log.Momento.Date == dia))
			{
				// Each stock mark is a segment of fixed length LargoMarcaStock that ends at the
				// moment it was uploaded.
				tramos.Add(new TramoBuhoDTO
				{
					Desde = m.Log.Momento - LargoMarcaStock,
					Hasta = m.Log.Momento,
					Tipo = "stock",
					Texto = $"{NombreMovimiento(m.Origen)} · subido {m.Log.Momento:HH:mm}"
				});
			}

			// Lo que está pasando ahora.
			if (vivo != null && dia == ahora.Date)
			{
				// A live task that is not an order adds an open stock segment.
				if (vivo.Tarea != null && vivo.Tarea.Tipo != "pedido")
					tramos.Add(new TramoBuhoDTO
					{
						Desde = vivo.Tarea.Desde,
						Hasta = null,
						Tipo = "stock",
						Texto = NombreTarea(vivo.Tarea.Tipo) + " en curso"
					});

				// A live order is added only if no en-curso segment for the same order already
				// came from the episodes, which avoids drawing it twice.
				if (vivo.Tarea != null && vivo.Tarea.Tipo == "pedido" && vivo.Tarea.Pedido is int aqui && !tramos.Any(x => x.Pedido == aqui && x.Tipo == "en-curso"))
					tramos.Add(new TramoBuhoDTO
					{
						Desde = vivo.Tarea.Desde,
						Hasta = null,
						Tipo = "en-curso",
						Pedido = aqui,
						Texto = (vivo.Tarea.Numero ?? $"Pedido {aqui}") + " · en curso"
					});

				// Outages keep the type fuera, and any other type becomes sin-senal. When the end
				// is null, the text leaves out the "hasta" part.
				tramos.AddRange(vivo.Cortes.Select(c => new TramoBuhoDTO
				{
					Desde = c.Desde,
					Hasta = c.Hasta,
					Tipo = c.Tipo == "fuera" ? "fuera" : "sin-senal",
					Texto = (c.Tipo == "fuera" ? "Fuera de la app" : "Sin señal") + $" desde {c.Desde:HH:mm}" + (c.Hasta is DateTime fin ? $" hasta {fin:HH:mm}" : "")
				}));
			}

			// OrderBy is stable, so segments with the same start keep the order in which they were
			// added.
			return tramos.OrderBy(t => t.Desde).ToList();
		}

		/// <summary>
		/// Groups registry rows by user and makes one segment from each user's first row to their
		/// last. Unknown users are shown as "Usuario {id}".
		/// </summary>
		private static List<TramoBuhoDTO> Operarios(Datos datos, Dictionary<short, string> nombres, EquipoVivoBuhoDTO? vivo, bool esHoy)
		{
			List<TramoBuhoDTO> tramos = datos.Registros
				.GroupBy(r => r.Usuari)
				.Select(g => new TramoBuhoDTO
				{
					Desde = g.Min(r => r.Momento),
					Hasta = g.Max(r => r.Momento),
					Tipo = "operario",
					Texto = nombres.GetValueOrDefault(g.Key) ?? $"Usuario {g.Key}"
				})
				.OrderBy(t => t.Desde).ToList();

			// Hoy, el último tramo de quien tiene el equipo queda abierto; si aún no
			// tiene tramo, se abre uno desde que está activo.
			if (esHoy)
			{
				// The name comes from the live state only when it has a user, preferring
				// vivo.Operario over the name map.
				string? operario = vivo?.Usuario is short u ? vivo.Operario ?? nombres.GetValueOrDefault(u) : null;
				// Segments are matched by their displayed text, not by user id.
				TramoBuhoDTO ultimo = tramos.LastOrDefault(t => t.Texto == operario);
				if (ultimo != null) ultimo.Hasta = null;
				else if (operario != null) tramos.Add(new TramoBuhoDTO { Desde = vivo.ActivoDesde ?? BuhoEquiposTextos.Ahora, Hasta = null, Tipo = "operario", Texto = operario });
			}
			return tramos;
		}

		/// <summary>
		/// Returns out-of-stock notices, returned episodes that have an end time, and stock
		/// movements, oldest first.
		/// </summary>
		private static async Task<List<EventoEquipoBuhoDTO>> MarcasAsync(SabioDbContext.SabioDbContext db, Datos datos,
			Dictionary<short, string> nombres)
		{
			Dictionary<int, (int articulo, decimal cantidad, string? referencia, string? observ)> detalle = await DetalleMovimientosAsync(db, datos.Movimientos);

			List<EventoEquipoBuhoDTO> marcas = new List<EventoEquipoBuhoDTO>();

			// Los avisos de falta de stock.
			marcas.AddRange(datos.SinStock.Select(r => SinStockDe(r, nombres)));

			// Los pedidos devueltos.
			marcas.AddRange(datos.Episodios
				.Where(e => e.Estado == "devuelto" && e.Hasta != null)
				.Select(e => BuhoEquiposTextos.Devuelto(e.Hasta!.Value, e.EquipoId, null, nombres.GetValueOrDefault(e.Usuario), e.Pedido, e.Numero ?? $"el pedido {e.Pedido}")));
			marcas.AddRange(datos.Movimientos.Select(m => MovimientoDe(m, detalle, nombres)));

			return marcas.OrderBy(m => m.Momento).ToList();
		}

		/// <summary>
		/// Returns at most the 80 newest events, newest first, mixing registry rows, stock
		/// movements and today's live events.
		/// </summary>
		private async Task<List<EventoEquipoBuhoDTO>> UltimosAsync(SabioDbContext.SabioDbContext db, Datos datos,
			Dictionary<short, string> nombres, DateTime hoy)
		{
			List<EventoEquipoBuhoDTO> marcas = new List<EventoEquipoBuhoDTO>();

			// Los episodios cerrados, por usuario, pedido y momento de cierre.
			Dictionary<(short usuario, int pedido, DateTime hasta), Episodio> finales = datos.Episodios
				.Where(e => e.Hasta != null)
				.GroupBy(e => (e.Usuario, e.Pedido, e.Hasta!.Value))
				.ToDictionary(g => g.Key, g => g.Last());//si hay varios, se queda con el último

			foreach (Registro r in datos.Registros)
			{
				string? operario = nombres.GetValueOrDefault(r.Usuari);
				switch (r.Casous)
				{
					// The last argument is group 1 of the Tomo match, parsed with the invariant
					// culture, or null when the observation does not match.
					case "BUHOTOMADO" when r.Pknume is int tomado:
						marcas.Add(BuhoEquiposTextos.Tomado(r.Momento, r.EquipoId, r.EquipoNombre, operario, tomado, NumeroDe(r.Observ) ?? $"el pedido {tomado}",
							// el número del pedido, si viene en la observación
							Tomo.Match(r.Observ ?? string.Empty) is { Success: true } coincide ? int.Parse(coincide.Groups[1].Value, CultureInfo.InvariantCulture) : null));
						break;

					// A finished-order row is reported only if an episode closed by the same user,
					// for the same order, at exactly the same moment. Otherwise the row is
					// dropped, as is any row whose case or guard does not match.
					case "BUHOPEDIDO" when r.Pknume is int solicitado && finales.TryGetValue((r.Usuari, solicitado, r.Momento), out Episodio? fin):
						// El episodio da las líneas recogidas, la duración y lo que quedó aparte.
						marcas.Add(BuhoEquiposTextos.Terminado(r.Momento, r.EquipoId, r.EquipoNombre, operario,
							solicitado, fin.Numero ?? $"el pedido {solicitado}", fin.Lineas, fin.Segundos, fin.QuedaAparte));
						break;

					case "BUHODEVUEL" when r.Pknume is int devuelto:
						marcas.Add(BuhoEquiposTextos.Devuelto(r.Momento, r.EquipoId, r.EquipoNombre, operario, devuelto, NumeroDe(r.Observ) ?? $"el pedido {devuelto}"));
						break;

					case "BUHOSINSTK":
						marcas.Add(SinStockDe(r, nombres));
						break;
				}
			}

			// Los movimientos de stock.
			Dictionary<int, (int articulo, decimal cantidad, string? referencia, string? observ)> detalle = await DetalleMovimientosAsync(db, datos.Movimientos);
			marcas.AddRange(datos.Movimientos
				.Select(m => MovimientoDe(m, detalle, nombres)));

			// Los últimos eventos en vivo de hoy.
			marcas.AddRange(_enVivo.Ultimos(Alias)
				.Where(e => e.Momento.Date == hoy));

			// Everything is sorted newest first before the cap, so older registry rows and
			// movements are the ones cut.
			return marcas.OrderByDescending(e => e.Momento).Take(80).ToList();
		}

		private static EventoEquipoBuhoDTO SinStockDe(Registro r, Dictionary<short, string> nombres)
		{
			// "... sin stock <artículo> en <zona>"
			string observ = r.Observ ?? string.Empty;
			// Example: "Aviso sin stock Tornillo M4 en Zona B" gives the article "Tornillo M4" and
			// the zone "Zona B". The 10 is the length of "sin stock " and the 4 is the length of "
			// en ". Without the marker, the text falls back to Pktext or "un artículo".
			int poste = observ.IndexOf("sin stock ", StringComparison.Ordinal);
			string resto = poste < 0 ? r.Pktext ?? "un artículo" : observ[(poste + 10)..].Trim();
			// LastIndexOf keeps any earlier " en " inside the article name. A match at index 0 is
			// treated as no zone.
			int zona = resto.LastIndexOf(" en ", StringComparison.Ordinal);

			return BuhoEquiposTextos.SinStock(r.Momento, r.EquipoId, r.EquipoNombre, nombres.GetValueOrDefault(r.Usuari), r.Pknume,
				zona > 0 ? resto[..zona].Trim() : resto, zona > 0 ? resto[(zona + 4)..].Trim() : null);
		}

		/// <summary>
		/// When a movement has no detail row, the article and quantity default to 0 and the
		/// reference and observation to null. The Origen prefix picks the event:
		/// reaprovisionamiento gives a restock, conteo gives a count, and anything else gives a
		/// pick.
		/// </summary>
		private static EventoEquipoBuhoDTO MovimientoDe(
			Movimiento m, Dictionary<int, (int articulo, decimal cantidad, string? referencia, string? observ)> detalle, Dictionary<short, string> nombres)
		{
			Registro log = m.Log;
			string operario = nombres.GetValueOrDefault(log.Usuari);
			(int articulo, decimal cantidad, string referencia, string observ) = log.Pknume is int mov && detalle.TryGetValue(mov, out (int articulo, decimal cantidad, string referencia, string observ) d)
				? d
				: (0, 0, null, null);

			if (m.Origen.StartsWith("reaprovisionamiento", StringComparison.Ordinal))
				return BuhoEquiposTextos.Reposicion(log.Momento, log.EquipoId, log.EquipoNombre, operario, referencia, observ, cantidad);
			if (m.Origen.StartsWith("conteo", StringComparison.Ordinal))
				return BuhoEquiposTextos.Conteo(log.Momento, log.EquipoId, log.EquipoNombre, operario, referencia, articulo);

			return BuhoEquiposTextos.Pickeo(log.Momento, log.EquipoId, log.EquipoNombre, operario, articulo, cantidad);
		}
	}
}
