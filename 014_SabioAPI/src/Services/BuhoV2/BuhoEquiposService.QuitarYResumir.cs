/*
 * Removes a device from the Búho teams panel, records that a device now goes by a new id, and
 * turns a device's episodes, stock movements and records into summary figures. QuitarAsync and
 * UnirAsync each open a database context for the session's company (Alias), write a pending log
 * entry through _logs, save it, and then refresh the live cache _enVivo. The cached history in
 * Historias is shared between HistoriaAsync and UnirAsync, and is keyed by Alias. The static
 * helpers are pure calculations: Quitado compares a device's removal moment with its later
 * activity, and the others derive rates, medians, hourly splits and active minutes.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using QuataTia.Tools;
using SabioDbContext;
using System.Collections.Concurrent;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// El panel de actividad de los equipos Búho: la línea de tiempo del día, las horas, el ritmo de cada uno. Siempre para la empresa
/// de la sesión.
/// </summary>
public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
{
	public async Task<ResponseModelDTO> QuitarAsync(string id)
	{
		if (SinSesion(out var error)) return new ResponseModelDTO { Success = false, Error = error };

		// A null id counts as empty, so it gets the same 400 answer as a blank one.
		string clave = (id ?? string.Empty).Trim();
		if (clave.Length == 0) return Falla<ResponseModelDTO>("DATO_INVALIDO", "Falta el equipo.", 400);

		try
		{
			var equipoVivo = _enVivo.Vivo(Alias, clave);
			// The live check runs before any database work, so a connected device is refused with
			// 422 without opening a context.
			if (equipoVivo?.Conectado == true)
				return Falla<ResponseModelDTO>("EQUIPO_CONECTADO", $"{equipoVivo.Nombre ?? clave} está conectado ahora. Si no se usa más, cerrá la sesión de Búho en ese equipo y después quitalo del panel.", 422);

			DateTime hoy = BuhoEquiposTextos.Ahora.Date;
			SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
			try
			{
				// Today's records are searched before the cached 30-day history, and the last
				// matching record in each list is used.
				var datosHoy = await LeerAsync(db, hoy, hoy);
				var historia = await HistoriaAsync(db, hoy);
				var registro = datosHoy.Registros.LastOrDefault(r => r.EquipoId == clave)
						 ?? historia.Registros.LastOrDefault(r => r.EquipoId == clave);
				// A device is only unknown when it is neither in the live cache nor in any record
				// from today or the previous 30 days.
				if (equipoVivo == null && registro == null)
					return Falla<ResponseModelDTO>("EQUIPO_INEXISTENTE", "Ese equipo no está en el panel.", 404);

				// The name falls back from the live value to the record's name to the raw id.
				var equipo = new BuhoEquipoCabecera(clave, equipoVivo?.Nombre ?? registro?.EquipoNombre ?? clave, equipoVivo?.Modelo, equipoVivo?.Version ?? registro?.Version, null, null, null, null, null, null, null);

				// Removal is written only as a log entry under CasoUsoQuitado; no equipment row is
				// deleted here.
				await _logs.AgregarPendientesAsync(db, Usuario, CasoUsoQuitado, [new($"Equipo {equipo.Nombre} quitado del panel de Equipos Búho", null, null, equipo.Winnet, equipo.Winuse)]);
				// Saving comes before the cache changes, so if the save throws, the catch answers
				// and the live cache keeps the device.
				await db.SaveChangesAsync();
				_enVivo.Quitar(Alias, clave);
				_enVivo.Recargar(Alias);
				return new();
			}
			finally { if (db != null) await db.DisposeAsync(); }
		}
		catch (Exception error1) { return FallaInesperada<ResponseModelDTO>(error1, "Equipos: quitar", "quitar el equipo del panel"); }
	}

	/// <summary>
	/// Registra que un equipo pasó a identificarse por otro id: lo que había dejado con el id anterior sigue bajo el nuevo.
	/// </summary>
	public async Task UnirAsync(BuhoEquipoCabecera equipo)
	{
		// Errors never reach the caller: a missing previous id or session returns at once, and
		// exceptions are only logged as warnings.
		if (equipo.Antes == null || SinSesion(out _)) return;
		try
		{
			SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(Alias);
			try
			{
				var uniones = await UnionesAsync(db, true);
				// When the old id already has a union, no second log entry is written.
				if (!uniones.ContainsKey(equipo.Antes))
				{
					var anterior = new BuhoEquipoCabecera(equipo.Antes, equipo.Nombre, equipo.Modelo, equipo.Version, null, null, null, null, null, null, null);
					await _logs.AgregarPendientesAsync(db, Usuario, CasoUsoUnion, [new($"El equipo {equipo.Nombre} de Búho pasó a identificarse por el aparato: lo hecho con el id {equipo.Antes} sigue con el {equipo.Id}.", null, equipo.Id, anterior.Winnet, CasoUsoUnion)]);
					await db.SaveChangesAsync();
					// The return value is discarded; the call is repeated after saving only for
					// its effect.
					await UnionesAsync(db, true);
				}
				// Dropping the cached history makes the next HistoriaAsync call reread the 30
				// days.
				Historias.TryRemove(Alias, out _);
				_enVivo.Recargar(Alias);
			}
			finally { if (db != null) await db.DisposeAsync(); }
		}
		catch (Exception error) { MyLogger.logger.Warning(error, "BuhoV2: no se pudo unir el equipo {Antes} con {Equipo}", equipo.Antes, equipo.Id); }
	}

	private static string Canonico(Dictionary<string, string> uniones, string id)
	{
		// Follows the union chain for at most four hops, which also stops cycles. For example,
		// with A→B and B→C, A resolves to C.
		for (int salto = 0; salto < 4 && uniones.TryGetValue(id, out string? destino); salto++) id = destino;
		return id;
	}

	/// <summary>
	/// Un equipo se deja de mostrar si se lo quitó y no volvió a tener actividad después: ni registros ni contacto en vivo
	/// posteriores a la baja.
	/// </summary>
	private static bool Quitado(string id, Datos hoy, Datos historia, EquipoVivoBuhoDTO? vivo)
	{
		// A removal moment found today takes precedence over one found in the history.
		DateTime? desde = hoy.Quitados.TryGetValue(id, out var d) ? d : (historia.Quitados.TryGetValue(id, out var h) ? h : null);
		if (desde == null) return false;

		// The latest activity is the newer of the device's last record and its last live contact;
		// Max skips nulls.
		DateTime? hasta = new[]
		{
			hoy.Registros.Concat(historia.Registros).Where(r => r.EquipoId == id).Max(r => (DateTime?)r.Momento),
			vivo?.UltimoContacto
		}.Max();
		// Activity at exactly the removal moment does not bring the device back.
		return hasta == null || hasta <= desde;
	}

	/// <summary>
	/// La historia del comparativo cambia de a un día y solo depende de la base: se reusa un momento en vez de releer 30 días vivos.
	/// </summary>
	private async Task<Datos> HistoriaAsync(SabioDbContext.SabioDbContext db, DateTime hoy)
	{
		// The cached copy is reused only for the same day, and only while it is younger than
		// VidaHistoria.
		if (Historias.TryGetValue(Alias, out var guardada) && guardada.Hoy == hoy && BuhoEquiposTextos.Ahora - guardada.Calculada < VidaHistoria)
			return guardada.Datos;

		// The window runs from 30 days back to yesterday, so today is never part of the history.
		var datos = await LeerAsync(db, hoy.AddDays(-30), hoy.AddDays(-1));
		Historias[Alias] = new Historia { Calculada = BuhoEquiposTextos.Ahora, Hoy = hoy, Datos = datos };
		return datos;
	}

	private static int? Ctrcom(string? observ)
	{
		// Reads the integer that follows the "CTRCOM:" marker. "x CTRCOM: 123abc" gives 123, while
		// no digits or a number that overflows an int gives null.
		int inicio = (observ ?? string.Empty).IndexOf("CTRCOM:", StringComparison.Ordinal);
		if (inicio < 0) return null;
		// The offset 7 skips the marker itself.
		string resto = observ![(inicio + 7)..].TrimStart();
		string digitos = new string(resto.TakeWhile(char.IsDigit).ToArray());
		return int.TryParse(digitos, out int numero) ? numero : null;
	}

	private static ResumenEquipoBuhoDTO Resumir(Datos datos, double minutosActivo, DateTime ahora)
	{
		var terminados = datos.Episodios.Where(e => e.Estado == "terminado").ToList();
		// Measured episodes count their seconds. Episodes still in progress count the time elapsed
		// since they were taken, but only up to DuracionMaxima; longer ones count zero.
		double preparando = datos.Episodios.Sum(e => e.Segundos is double segundos ? segundos / 60d
			: e.Estado == "en-curso" && e.Tomado is DateTime tomado && ahora - tomado <= DuracionMaxima ? (ahora - tomado).TotalMinutes : 0d);
		int lineas = datos.Episodios.Sum(e => e.Lineas);
		int sinStock = datos.Episodios.Sum(e => e.SinStock);
		// The times are sorted for the median below. [40, 60, 90] gives 60, and [40, 60, 90, 100]
		// gives 75.
		var tiempos = terminados.Where(e => e.Segundos.HasValue).Select(e => e.Segundos!.Value).OrderBy(s => s).ToList();

		// Uso needs at least 5 active minutes and is clamped to 0–1. SinStockParte with 3
		// out-of-stock items and 27 lines gives 3/30 = 0.1.
		return new ResumenEquipoBuhoDTO
		{
			Pedidos = terminados.Count,
			Lineas = lineas,
			Unidades = datos.Episodios.Sum(e => e.Unidades),
			SinStock = sinStock,
			Salteadas = datos.Episodios.Sum(e => e.Salteadas),
			Devueltos = datos.Episodios.Count(e => e.Estado == "devuelto"),
			Reposiciones = datos.Movimientos.Count(m => m.Origen.StartsWith("reaprovisionamiento", StringComparison.Ordinal)),
			Conteos = datos.Movimientos.Count(m => m.Origen.StartsWith("conteo", StringComparison.Ordinal)),
			Pickeos = datos.Movimientos.Count(m => m.Origen.StartsWith("pickeo", StringComparison.Ordinal)),
			MinutosPreparando = Math.Round(preparando, 1),
			MinutosActivo = Math.Round(minutosActivo, 1),
			LineasPorHora = Ritmo(datos.Episodios),
			SegundosPorPedido = tiempos.Count == 0 ? null : Math.Round(tiempos.Count % 2 == 1 ? tiempos[tiempos.Count / 2] : (tiempos[tiempos.Count / 2 - 1] + tiempos[tiempos.Count / 2]) / 2d),
			LineasPorPedido = terminados.Count == 0 ? null : Math.Round((double)terminados.Sum(e => e.Lineas) / terminados.Count, 1),
			Uso = minutosActivo >= 5d ? Math.Round(Math.Clamp(preparando / minutosActivo, 0d, 1d), 3) : null,
			SinStockParte = lineas + sinStock == 0 ? null : Math.Round((double)sinStock / (lineas + sinStock), 4)
		};
	}

	private static double? Ritmo(IEnumerable<Episodio> episodios)
	{
		// Only episodes with measured seconds count. With 120 lines over 3600 seconds, the rate is
		// 120.0 lines per hour, and less than 5 measured minutes gives null.
		var medidos = episodios.Where(e => e.Segundos.HasValue).ToList();
		double horas = medidos.Sum(e => e.Segundos!.Value) / 3600d;
		if (!(horas >= 5d / 60d)) return null;
		return Math.Round(medidos.Sum(e => e.Lineas) / horas, 1);
	}

	private static double? RitmoVentana(IEnumerable<Episodio> episodios, DateTime desde, DateTime hasta)
	{
		double lineas = 0d;
		double minutos = 0d;
		// Each episode's lines are prorated by its overlap with the window. A 40-line episode from
		// 10:00 to 10:20, against a window from 10:10 to 11:00, adds 10 minutes and 20 lines.
		foreach (var episodio in episodios)
		{
			if (episodio.Tomado is not DateTime inicio || episodio.Fin(hasta) is not DateTime fin) continue;
			// Episodes with zero or negative length, or longer than DuracionMaxima, are skipped.
			if (fin <= inicio || fin - inicio > DuracionMaxima) continue;
			DateTime desdeVentana = inicio > desde ? inicio : desde;
			DateTime hastaVentana = fin < hasta ? fin : hasta;
			if (hastaVentana <= desdeVentana) continue;
			double dentro = (hastaVentana - desdeVentana).TotalMinutes;
			minutos += dentro;
			lineas += episodio.Lineas * dentro / (fin - inicio).TotalMinutes;
		}
		// Less than 5 minutes of overlap in total yields null rather than a noisy rate.
		if (!(minutos >= 5d)) return null;
		return Math.Round(lineas / (minutos / 60d), 1);
	}

	private static double[] PorHora(IEnumerable<Episodio> episodios, DateTime ahora)
	{
		var horas = new double[24];
		foreach (var episodio in episodios)
		{
			if (episodio.Lineas == 0) continue;
			DateTime? fin = episodio.Fin(ahora);
			// A valid span is split across clock hours. For 60 lines from 9:30 to 10:30, hour 9
			// gets 30 and hour 10 gets 30.
			if (episodio.Tomado is DateTime inicio && fin is DateTime cierre && cierre > inicio && cierre - inicio <= DuracionMaxima)
			{
				double total = (cierre - inicio).TotalMinutes;
				DateTime tramo = inicio;
				while (tramo < cierre)
				{
					// Date.AddHours moves past midnight correctly, and the hour index wraps back
					// to 0.
					DateTime proxima = tramo.Date.AddHours(tramo.Hour + 1);
					horas[tramo.Hour] += episodio.Lineas * ((proxima < cierre ? proxima : cierre) - tramo).TotalMinutes / total;
					tramo = proxima;
				}
				continue;
			}
			// Episodes without a usable span put all their lines on the hour of their end, if they
			// have one.
			if (fin is DateTime momento) horas[momento.Hour] += episodio.Lineas;
		}
		return horas;
	}

	private static List<double> PromedioPorHora(Datos datos, DateTime ahora)
	{
		// The day count comes from distinct record dates, with a minimum of 1 to avoid dividing by
		// zero.
		int dias = Math.Max(1, datos.Registros.Select(r => r.Momento.Date).Distinct().Count());
		return PorHora(datos.Episodios, ahora).Select(v => Math.Round(v / dias, 1)).ToList();
	}

	private static double MinutosActivo(Datos datos, EquipoVivoBuhoDTO? vivo, DateTime ahora)
	{
		// Active minutes for each calendar day run from the first moment to the last, and the days
		// are summed. Records at 8:00 and 12:30 on the same day give 270 minutes.
		var momentos = datos.Registros.Select(r => r.Momento).ToList();
		// An episode taken today and still in progress stretches today's span to now.
		if (datos.Episodios.Any(e => e.Estado == "en-curso" && e.Tomado?.Date == ahora.Date)) momentos.Add(ahora);
		if (vivo != null && vivo.ActivoDesde?.Date == ahora.Date)
		{
			momentos.Add(vivo.ActivoDesde.Value);
			bool trabajando = BuhoEquipoEstado.Trabajando(BuhoEquipoEstado.Calcular(vivo, true, ahora).Item1);
			// A live device counts until now when it is working or holds a task; otherwise it
			// counts until its last contact today.
			if (trabajando || vivo.Tarea != null) momentos.Add(ahora);
			else if (vivo.UltimoContacto is DateTime ultimo && ultimo.Date == ahora.Date) momentos.Add(ultimo);
		}
		return momentos.GroupBy(m => m.Date).Sum(g => (g.Max() - g.Min()).TotalMinutes);
	}
}
