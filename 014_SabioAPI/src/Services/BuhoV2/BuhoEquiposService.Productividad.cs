/*
 * Builds productivity reports for equipment from logged records. The first is a period summary
 * grouped by equipment or by operator, compared with the preceding period of equal length. The
 * second is one equipment's detail for a single day, plus its last seven days. Both methods check
 * the session first, clamp dates to today and open a context from _dbFactory under Alias. They
 * read records, episodes and shortages through LeerAsync and fold them with shared helpers such as
 * Resumir, MinutosActivo and Ritmo. Live state from _enVivo supplies current names and models when
 * it exists, and unexpected exceptions become a failure result instead of propagating.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services;

namespace SabioAPI.Services.BuhoV2;

public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
{
	public async Task<ProductividadEquiposBuhoDTO> ProductividadAsync(DateTime? desde, DateTime? hasta, string por)
	{
		if (SinSesion(out ErrorModelDTO error))
			return new ProductividadEquiposBuhoDTO { Success = false, Error = error };

		DateTime hoy = BuhoEquiposTextos.Ahora.Date;
		// hasta defaults to today, and any future date is clamped to today.
		DateTime fin = hasta.GetValueOrDefault(hoy).Date;
		if (fin > hoy)
			fin = hoy;
		// desde defaults to six days before fin, giving a seven-day inclusive window: fin on the
		// 10th gives inicio on the 4th.
		DateTime inicio = (desde ?? fin.AddDays(-6)).Date;
		if (inicio > fin)
			return Falla<ProductividadEquiposBuhoDTO>("DATO_INVALIDO", "La fecha desde no puede ser posterior a la fecha hasta.", 400);
		// The span is counted inclusively: the 4th to the 10th is 6 days apart plus 1, so 7 days
		// are compared against MaxDiasPeriodo.
		if ((fin - inicio).TotalDays + 1 > MaxDiasPeriodo)
			return Falla<ProductividadEquiposBuhoDTO>("DATO_INVALIDO", $"El período no puede ser de más de {MaxDiasPeriodo} días.", 400);

		// Any value other than "operario" (trimmed, case-insensitive), including null, groups by
		// equipment.
		bool porOperario = string.Equals(por?.Trim(), "operario", StringComparison.OrdinalIgnoreCase);
		try
		{
			DateTime ahora = BuhoEquiposTextos.Ahora;
			await using var db = _dbFactory.CreateDbContext(Alias);

			Datos datos = await LeerAsync(db, inicio, fin);
			int largo = (fin - inicio).Days + 1;
			// The comparison period has the same length and ends the day before inicio: a 7-day
			// window starting on the 8th is compared with the 1st to the 7th.
			Datos anterior = await LeerAsync(db, inicio.AddDays(-largo), inicio.AddDays(-1));
			Dictionary<short, string> nombres = await NombresAsync(db, datos.Registros.Select(r => r.Usuari));
			Dictionary<string, EquipoVivoBuhoDTO> vivos = _enVivo.Todos(Alias).ToDictionary(v => v.Id);
			// An equipment's display name prefers the live name, else the name on the last record
			// of its group.
			Dictionary<string, string> nombresEquipo = datos.Registros
				.GroupBy(r => r.EquipoId)
				.ToDictionary(g => g.Key, g => vivos.GetValueOrDefault(g.Key)?.Nombre ?? g.Last().EquipoNombre);

			var filas = new List<FilaProductividadBuhoDTO>();
			if (porOperario)
			{
				foreach (var g in datos.Registros.GroupBy(r => r.Usuari))
				{
					// Filtrar narrows records, episodes and shortages to this operator, so the row
					// counts only their own work across every equipment they used.
					Datos propios = Filtrar(datos, r => r.Usuari == g.Key, e => e.Usuario == g.Key, f => f.Usuario == g.Key);
					filas.Add(new FilaProductividadBuhoDTO
					{
						Clave = g.Key.ToString(CultureInfo.InvariantCulture),
						Nombre = nombres.GetValueOrDefault(g.Key) ?? $"Usuario {g.Key}",
						Participantes = Participantes<string>(propios, e => e.EquipoId, id => nombresEquipo.GetValueOrDefault(id) ?? id),
						Resumen = Resumir(propios, MinutosActivo(propios, null, ahora), ahora),
						PorHora = PromedioPorHora(propios, ahora)
					});
				}
			}
			else
			{
				foreach (var g in datos.Registros.GroupBy(r => r.EquipoId))
				{
					Datos propios = datos.De(g.Key);
					filas.Add(new FilaProductividadBuhoDTO
					{
						Clave = g.Key,
						Nombre = nombresEquipo.GetValueOrDefault(g.Key) ?? g.Key,
						Detalle = vivos.GetValueOrDefault(g.Key)?.Modelo,
						Participantes = Participantes<short>(propios, e => e.Usuario, u => nombres.GetValueOrDefault(u) ?? $"Usuario {u}"),
						Resumen = Resumir(propios, MinutosActivo(propios, null, ahora), ahora),
						PorHora = PromedioPorHora(propios, ahora)
					});
				}
			}

			// Minutes are summed per equipment, so MinutosActivo sees each equipment's own data
			// rather than the merged set, and no live state is passed.
			double minutos = datos.Registros
				.GroupBy(r => r.EquipoId)
				.Sum(g => MinutosActivo(datos.De(g.Key), null, ahora));
			double minutosAnterior = anterior.Registros
				.GroupBy(r => r.EquipoId)
				.Sum(g => MinutosActivo(anterior.De(g.Key), null, ahora));

			// Rows are ordered by lines descending, then orders descending, then name; Anterior
			// stays null when the previous period has no records.
			var resultado = new ProductividadEquiposBuhoDTO
			{
				Desde = inicio,
				Hasta = fin,
				Por = porOperario ? "operario" : "equipo",
				Filas = filas
					.OrderByDescending(f => f.Resumen.Lineas)
					.ThenByDescending(f => f.Resumen.Pedidos)
					.ThenBy(f => f.Nombre)
					.ToList(),
				Total = Resumir(datos, minutos, ahora),
				Anterior = anterior.Registros.Count > 0 ? Resumir(anterior, minutosAnterior, ahora) : null,
				Dias = Enumerable.Range(0, largo)
					.Select(i => inicio.AddDays(i))
					.Select(dia =>
					{
						// An episode is counted on the day it ended, or on the day it was taken if
						// it has no end; episodes with neither date fall on no day.
						var episodios = datos.Episodios
							.Where(e => (e.Hasta ?? e.Tomado)?.Date == dia)
							.ToList();
						return new DiaProductividadBuhoDTO
						{
							Fecha = dia,
							Pedidos = episodios.Count(e => e.Estado == "terminado"),
							Lineas = episodios.Sum(e => e.Lineas),
							Unidades = episodios.Sum(e => e.Unidades),
							LineasPorHora = Ritmo(episodios)
						};
					})
					.ToList()
			};
			// FaltantesAsync receives the period's shortages together with the limit 10.
			resultado.Faltantes = await FaltantesAsync(datos.Faltantes, 10);
			// Counts distinct calendar dates that have any record, which can be fewer than the
			// days in the window.
			resultado.DiasConActividad = datos.Registros.Select(r => r.Momento.Date).Distinct().Count();
			return resultado;
		}
		catch (Exception ex)
		{
			return FallaInesperada<ProductividadEquiposBuhoDTO>(ex, "Equipos: productividad", "calcular la productividad");
		}
	}

	public async Task<DiaEquipoBuhoDTO> DiaAsync(string id, DateTime? fecha)
	{
		if (SinSesion(out ErrorModelDTO error))
			return new DiaEquipoBuhoDTO { Success = false, Error = error };

		// Ids are compared trimmed and lowercase; a null or blank id is rejected.
		string clave = (id ?? string.Empty).Trim().ToLowerInvariant();
		if (clave.Length == 0)
			return Falla<DiaEquipoBuhoDTO>("DATO_INVALIDO", "Falta el equipo.", 400);

		DateTime ahora = BuhoEquiposTextos.Ahora;
		DateTime hoy = ahora.Date;
		DateTime dia = fecha.GetValueOrDefault(hoy).Date;
		if (dia > hoy)
			dia = hoy;

		try
		{
			await using var db = _dbFactory.CreateDbContext(Alias);

			Dictionary<string, string> uniones = await UnionesAsync(db, false);
			// Canonico maps the id through the unions read by UnionesAsync, so equipment joined
			// under another key resolves to one key before filtering.
			clave = Canonico(uniones, clave);
			Datos delDia = await LeerAsync(db, dia, dia);
			Datos propios = delDia.De(clave);
			// The six days before dia, which together with dia make the seven days listed in
			// Semana.
			Datos semana = await LeerAsync(db, dia.AddDays(-6), dia.AddDays(-1));
			Datos semanaPropia = semana.De(clave);
			// Live state is used only when the requested day is today; past days rely on records
			// alone.
			EquipoVivoBuhoDTO vivo = dia == hoy ? _enVivo.Vivo(Alias, clave) : null;

			// With nothing on the day, the week or live, a 404 is returned only if the history
			// read up to today has no record of this id, so equipment with older activity still
			// gets an empty day.
			if (propios.Registros.Count == 0 && semanaPropia.Registros.Count == 0 && vivo is null)
			{
				Datos historia = await HistoriaAsync(db, hoy);
				if (historia.Registros.All(r => r.EquipoId != clave))
					return Falla<DiaEquipoBuhoDTO>("EQUIPO_INEXISTENTE", "No hay registros de ese equipo en los últimos 30 días.", 404);
			}

			Dictionary<short, string> nombres = await NombresAsync(db, propios.Registros.Select(r => r.Usuari));
			Dictionary<int, (string, string)> pedidos = await PedidosAsync(db, propios.Episodios.Select(e => e.Pedido));
			double minutos = MinutosActivo(propios, vivo, ahora);

			// The name falls back from the live name to the last name seen that day, then that
			// week, then the key itself.
			var resultado = new DiaEquipoBuhoDTO
			{
				Fecha = dia,
				Ahora = ahora,
				Equipo = new EquipoBuhoDTO
				{
					Id = clave,
					Nombre = vivo?.Nombre ?? UltimoNombre(propios.Registros) ?? UltimoNombre(semanaPropia.Registros) ?? clave,
					Modelo = vivo?.Modelo,
					Version = vivo?.Version ?? propios.Registros.LastOrDefault()?.Version,
					Vivo = vivo,
					Hoy = Resumir(propios, minutos, ahora),
					Franja = Tramos(propios, vivo, ahora, dia, null)
				},
				Operarios = Operarios(propios, nombres, vivo, dia == hoy),
				Tramos = Tramos(propios, vivo, ahora, dia, pedidos)
			};
			resultado.Marcas = await MarcasAsync(db, propios, nombres);
			resultado.Pedidos = propios.Episodios
				.OrderByDescending(e => e.Tomado ?? e.Hasta)
				.Select(e =>
				{
					// A missing entry deconstructs to (null, null), so Numero falls back to the
					// episode's own number and then to "Pedido N".
					var (numero, cliente) = pedidos.GetValueOrDefault(e.Pedido);
					// Segundos is the stored duration rounded; for an in-progress episode with a
					// start time it is the elapsed time until ahora, otherwise null.
					return new PedidoEquipoBuhoDTO
					{
						Pedido = e.Pedido,
						Numero = numero ?? e.Numero ?? $"Pedido {e.Pedido}",
						Cliente = cliente,
						Operario = nombres.GetValueOrDefault(e.Usuario),
						Tomado = e.Tomado,
						Hasta = e.Hasta,
						Estado = e.Estado,
						Lineas = e.Lineas,
						Unidades = e.Unidades,
						SinStock = e.SinStock,
						Salteadas = e.Salteadas,
						Segundos = e.Segundos.HasValue
							? (int)Math.Round(e.Segundos.Value)
							: e.Estado == "en-curso" && e.Tomado.HasValue
								? (int)Math.Round((ahora - e.Tomado.Value).TotalSeconds)
								: null,
						QuedaAparte = e.QuedaAparte
					};
				})
				.ToList();
			resultado.LineasPorHora = PorHora(propios.Episodios, ahora).Select(v => Math.Round(v, 1)).ToList();
			// Uses every equipment's episodes of the day rather than only this one's, as a
			// reference rate.
			resultado.RitmoDeposito = Ritmo(delDia.Episodios);

			// i = 0 is dia itself, taken from propios; i = 1 to 6 come from semanaPropia, so
			// Semana lists the days newest first.
			for (int i = 0; i < 7; i++)
			{
				DateTime dia2 = dia.AddDays(-i);
				var episodios = (i == 0 ? propios : semanaPropia).Episodios
					.Where(e => (e.Hasta ?? e.Tomado)?.Date == dia2)
					.ToList();
				resultado.Semana.Add(new DiaProductividadBuhoDTO
				{
					Fecha = dia2,
					Pedidos = episodios.Count(e => e.Estado == "terminado"),
					Lineas = episodios.Sum(e => e.Lineas),
					Unidades = episodios.Sum(e => e.Unidades),
					LineasPorHora = Ritmo(episodios)
				});
			}
			return resultado;
		}
		catch (Exception ex)
		{
			// clave here is already the canonical key if Canonico ran before the failure.
			return FallaInesperada<DiaEquipoBuhoDTO>(ex, "Equipos: día del equipo " + clave, "armar el día del equipo");
		}
	}
}
