using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using SabioAPI.Extensions;
using SabioAPI.RalbeTia;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;
namespace SabioAPI.Services.Agenda;

/// <summary>
/// La capa que Selrovik usa para mover la agenda. Guarda lo que hizo como un <see cref="AgendaSelrovikRegistro"/> y arma la tarjeta que lo muestra.
/// También sabe deshacer cada cosa, mandándole a la agenda lo contrario de lo que se hizo.
/// </summary>
public sealed class AgendaSelrovikService : ServiceErrorBase
{
	private readonly IAgendaService _agenda;
	private readonly RalbeTiaPropuestaStore _propuestas;
	private readonly IHttpContextAccessor _http;
	private readonly IConfiguration _configuration;
	private readonly IAgendaVideollamadasService _videollamadas;

	/// <summary>Segundos que se espera antes de avisarles a los demás, para que el «deshacer» alcance a frenar el aviso.</summary>
	public const int SegundosParaDeshacer = 10;

	public AgendaSelrovikService(IAgendaService agenda, RalbeTiaPropuestaStore propuestas, IHttpContextAccessor http,
							  IConfiguration configuration, IAgendaVideollamadasService videollamadas)
	{
		_agenda = agenda;
		_propuestas = propuestas;
		_http = http;
		_videollamadas = videollamadas;
		_configuration = configuration;
	}

	/// <summary>Si la agenda nueva está habilitada para el usuario de la sesión, según su alias y la configuración.</summary>
	public bool Habilitada => AgendaService.Habilitada(_configuration, _http.HttpContext?.User.GetAlias());

	/// <summary>El id del usuario de la sesión.</summary>
	public int Yo()
	{
		var claim = _http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
		// A missing or non-numeric claim gives 0.
		return int.TryParse(claim, out var id) ? id : 0;
	}

	/// <summary>Crea el evento y guarda su registro; a los demás se les avisa pasado el margen para deshacer.</summary>
	public async Task<Resultado> CrearAsync(AgendaGuardarRequestDTO pedido, IReadOnlyList<AgendaVinculoItemDTO>? sugeridos = null)
	{
		var r = await _agenda.GuardarAsync(pedido, new AgendaGuardarOpciones(true, SegundosParaDeshacer, false, false));
		if (!r.Success || r.Item is null)
		{
			return Resultado.Falla(Error(r, "No se pudo crear el evento."));
		}
		// The event is re-read after saving to show it as stored, falling back to what the save
		// returned.
		var item = await _agenda.EventoAsync(r.Item.Numero) ?? r.Item;
		var otros = Otros(item);
		var registro = new AgendaSelrovikRegistro
		{
			Id = NuevoId(item.Numero),
			Hecho = AgendaSelrovikHecho.Creado,
			Numeros = [item.Numero],
			AvisoHasta = otros.Count > 0 ? Ahora().AddSeconds(SegundosParaDeshacer) : null,
			AvisoA = Unir(otros),
			Sugeridos = sugeridos?.ToList() ?? [],
		};
		Guardar(registro);
		return new Resultado(registro, [item], null);
	}

	/// <summary>Varios eventos de una vez, creados de a uno y con un solo registro para todos; los que fallan se cuentan en el error.</summary>
	public async Task<Resultado> CrearVariosAsync(IReadOnlyList<AgendaGuardarRequestDTO> pedidos)
	{
		var items = new List<AgendaItemDTO>();
		var errores = new List<string>();
		foreach (var pedido in pedidos)
		{
			var r = await _agenda.GuardarAsync(pedido, new AgendaGuardarOpciones(true, SegundosParaDeshacer, false, false));
			if (!r.Success || r.Item is null)
			{
				errores.Add($"«{pedido.Titulo}»: {Error(r, "no se pudo crear")}");
				continue;
			}
			items.Add(await _agenda.EventoAsync(r.Item.Numero) ?? r.Item);
		}
		// The call fails only when every request failed. A partial success returns the created
		// events together with the joined errors.
		if (items.Count == 0)
		{
			return Resultado.Falla(string.Join(" ", errores));
		}
		// Names repeated across several created events are counted once.
		var otros = items.SelectMany(Otros).Distinct().ToList();
		var registro = new AgendaSelrovikRegistro
		{
			Id = NuevoId(items[0].Numero),
			Hecho = AgendaSelrovikHecho.Creado,
			Numeros = items.Select(i => i.Numero).ToList(),
			Cambio = $"{items.Count} {(items.Count == 1 ? "tarea" : "tareas")}",
			AvisoHasta = otros.Count > 0 ? Ahora().AddSeconds(SegundosParaDeshacer) : null,
			AvisoA = Unir(otros),
		};
		Guardar(registro);
		return new Resultado(registro, items, errores.Count == 0 ? null : string.Join(" ", errores));
	}

	/// <summary>Cambia un evento de la agenda. Si lo creó otra persona, solo se lo puede mover; si no, se guarda el pedido entero.
	/// La foto de cómo estaba queda en el registro para poder volver atrás.</summary>
	public async Task<Resultado> ModificarAsync(AgendaItemDTO item, AgendaGuardarRequestDTO pedido,
		IReadOnlyList<AgendaVinculoItemDTO>? sugeridos = null)
	{
		if (item.Origen != AgendaOrigen.Recordatorio)
		{
			return Resultado.Falla("Las alertas del CRM se manejan desde el CRM: de acá sólo se pueden mover o marcar hechas.");
		}
		var yo = Yo();
		var antes = AgendaReglas.Pedido(item, null);
		// Si el pedido cambia a quiénes va, la foto lleva el equipo de ahora para poder compararlo y volver.
		if (pedido.CambiarPersonas)
		{
			// The people in the snapshot are the current team, or the single recipient when there
			// is no team.
			antes.Personas = item.Equipo.Count > 0 ? item.Equipo.Select(d => d.Usuario).ToList() : [item.Para];
			antes.CambiarPersonas = true;
		}
		var cambio = Cambios(antes, pedido);
		// When there is nothing to change but there are suggestions, a record is still saved so
		// the card can offer them. It can't be undone because nothing was changed.
		if (cambio is null && sugeridos is { Count: > 0 })
		{
			// Nada que cambiar, pero sí algo para atar: la tarjeta lo ofrece.
			var sugerido = new AgendaSelrovikRegistro
			{
				Id = NuevoId(item.Numero),
				Hecho = AgendaSelrovikHecho.Accion,
				Numeros = [item.Numero],
				SinDeshacer = true,
				Sugeridos = [.. sugeridos],
			};
			Guardar(sugerido);
			return new Resultado(sugerido, [item], null);
		}
		if (cambio is null)
		{
			return Resultado.Falla("No hay nada para cambiar: el evento ya está así.");
		}
		// Si no es nuestro, Selrovik no lo edita: solo lo mueve.
		var mover = item.CreadoPor != yo;
		// Someone else's event may change only in time and duration. Any other difference in the
		// request is refused.
		if (mover && !SoloCambiaCuando(antes, pedido))
		{
			return Resultado.Falla($"Ese evento te lo mandó {item.CreadoPorNombre ?? "otra persona"}: lo podés mover, marcar hecho o contestar. El resto lo cambia quien lo creó.");
		}
		AgendaRespuestaDTO r;
		if (mover)
		{
			// La duración solo viaja si cambió.
			r = await _agenda.AccionAsync(item.Numero, new AgendaAccionRequestDTO
			{
				Accion = AgendaAccion.Posponer,
				Hasta = pedido.FechaHora,
				Duracion = pedido.Duracion == antes.Duracion ? null : pedido.Duracion,
			}, new AgendaGuardarOpciones(true, 0, false, false));
		}
		else
		{
			// Saving goes through the representing destination. The snapshot gets the same number,
			// so undo writes back to the same target.
			pedido.Numero = Representante(item, yo);
			antes.Numero = pedido.Numero;
			r = await _agenda.GuardarAsync(pedido, new AgendaGuardarOpciones(true, SegundosParaDeshacer, false, false));
		}
		if (!r.Success)
		{
			return Resultado.Falla(Error(r, "No se pudo cambiar el evento."));
		}
		var despues = await _agenda.EventoAsync(item.Numero);
		if (despues is null)
		{
			// If the original number no longer resolves, for example after the people change, the
			// number returned by the save is read instead. The event as it was given is the last
			// resort.
			despues = (r.Item is null ? null : await _agenda.EventoAsync(r.Item.Numero)) ?? r.Item ?? item;
		}
		var cambioFechaHora = antes.FechaHora != pedido.FechaHora ||
			!string.Equals(antes.Titulo.Trim(), pedido.Titulo.Trim(), StringComparison.Ordinal);
		// Moving someone else's event notifies nobody. Only the owner's saved changes schedule a
		// notice.
		var otros = mover ? [] : Otros(despues);
		var registro = new AgendaSelrovikRegistro
		{
			Id = NuevoId(item.Numero),
			Hecho = AgendaSelrovikHecho.Modificado,
			Numeros = [despues.Numero],
			Antes = [new AgendaSelrovikFoto { Pedido = antes, Mover = mover }],
			Cambio = cambio,
			AvisoHasta = (cambioFechaHora || pedido.CambiarPersonas) && otros.Count > 0 ? Ahora().AddSeconds(SegundosParaDeshacer) : null,
			AvisoA = Unir(otros),
			Sugeridos = sugeridos?.ToList() ?? [],
		};
		Guardar(registro);
		return new Resultado(registro, [despues], null);
	}

	/// <summary>Una acción sobre un evento (hecho, pendiente, mover, responder, asistir, tarea), con su registro para la tarjeta.</summary>
	public async Task<Resultado> AccionAsync(AgendaItemDTO item, AgendaAccionRequestDTO pedido)
	{
		var yo = Yo();
		// Mover lo propio va por el destino que representa al evento.
		var numero = pedido.Accion == AgendaAccion.Posponer && item.CreadoPor == yo ? Representante(item, yo) : item.Numero;
		var r = await _agenda.AccionAsync(numero, pedido, new AgendaGuardarOpciones(true, SegundosParaDeshacer, false, false));
		if (!r.Success)
		{
			return Resultado.Falla(Error(r, "No se pudo actualizar el evento."));
		}
		var despues = await _agenda.EventoAsync(item.Numero) ?? r.Item ?? item;
		// Only the owner's move notifies others. The other actions schedule no notice.
		var otros = pedido.Accion == AgendaAccion.Posponer && item.CreadoPor == yo ? Otros(despues) : [];
		var cambio = pedido.Accion switch
		{
			AgendaAccion.Hecho => despues.FechaHora != item.FechaHora ? $"Hecho. El próximo: {Corta(despues.FechaHora)}" : "Marcado hecho",
			AgendaAccion.Reabrir => "Vuelve a estar pendiente",
			AgendaAccion.Posponer => $"{Corta(item.FechaHora)} → {Corta(despues.FechaHora)}",
			AgendaAccion.Responder => "Respuesta enviada",
			AgendaAccion.Asistencia => "Asistencia: " + NombreAsistencia(despues.Asistencia).ToLowerInvariant(),
			AgendaAccion.Tildar => "Tarea actualizada",
			_ => r.Mensaje,
		};
		var registro = new AgendaSelrovikRegistro
		{
			Id = NuevoId(item.Numero),
			Hecho = AgendaSelrovikHecho.Accion,
			Numeros = [item.Numero],
			Accion = pedido.Accion,
			FechaAntes = item.FechaHora,
			AsistenciaAntes = item.Asistencia,
			Tarea = pedido.Accion is AgendaAccion.Tildar ? pedido.Texto : null,
			Cambio = cambio,
			SinDeshacer = pedido.Accion == AgendaAccion.Responder,
			AvisoHasta = otros.Count > 0 ? Ahora().AddSeconds(SegundosParaDeshacer) : null,
			AvisoA = Unir(otros),
		};
		Guardar(registro);
		return new Resultado(registro, [despues], null);
	}

	/// <summary>Los borra de a uno y, al final, guarda un solo registro con todos: una tarjeta, un «Deshacer». Si alguno
	/// no se puede —es del CRM o de alguien más—, se corta ahí y avisa por qué.</summary>
	public async Task<Resultado> BorrarAsync(IReadOnlyList<AgendaItemDTO> items)
	{
		// With an empty list the id is built from 0. NumeroDe rejects 0, so a missing card never
		// falls back to an event.
		var reg = new AgendaSelrovikRegistro { Id = NuevoId(items.FirstOrDefault()?.Numero ?? 0), Hecho = AgendaSelrovikHecho.Borrado };
		var error = await BorrarEnAsync(reg, items);
		// Deletion stops at the first event that can't be deleted. The ones already deleted before
		// it are still saved in the record and can be undone. An empty list reaches here with
		// nothing in Antes.
		if (reg.Antes.Count == 0)
		{
			return Resultado.Falla(error ?? "No se borró nada.");
		}
		Guardar(reg);
		return new Resultado(reg, [], error);
	}

	/// <summary>Borra los eventos y apunta en el registro la foto de cada uno para poder volver a crearlo. Devuelve el error, o null.</summary>
	private async Task<string?> BorrarEnAsync(AgendaSelrovikRegistro reg, IReadOnlyList<AgendaItemDTO> items)
	{
		var yo = Yo();
		var sinArchivos = false;
		var sinReunion = false;
		reg.Hecho = AgendaSelrovikHecho.Borrado;
		reg.Antes = [];
		reg.Accion = null;
		reg.SinDeshacer = false;
		foreach (var item in items)
		{
			if (item.Origen != AgendaOrigen.Recordatorio)
			{
				// Stops at the first CRM alert. The events deleted earlier in the loop stay in
				// reg.Antes.
				return $"«{item.Titulo}» es una alerta del CRM: se maneja desde el CRM.";
			}
			if (item.CreadoPor != yo)
			{
				return $"«{item.Titulo}» te lo mandó {item.CreadoPorNombre ?? "otra persona"}: lo borra quien lo creó.";
			}
			// La foto para volver a crearlo: sin número, con su equipo y sin el link de una videollamada que se va con el evento.
			var foto = AgendaReglas.Pedido(item, null);
			// Number 0 makes saving the snapshot create a new event rather than edit the deleted
			// one.
			foto.Numero = 0;
			foto.Personas = item.Equipo.Count > 0 ? item.Equipo.Select(d => d.Usuario).ToList() : [item.Para];
			if (item.ConReunion)
			{
				foto.Link = null;
			}
			// Se borra por el destino que representa al evento.
			var r = await _agenda.EliminarAsync(Representante(item, yo));
			if (!r.Success)
			{
				return $"«{item.Titulo}»: {Error(r, "no se pudo borrar.")}";
			}
			reg.Antes.Add(new AgendaSelrovikFoto { Pedido = foto, Numero = item.Numero, ParaNombres = Unir(Otros(item)) });
			// These flags collect across all deleted events so one closing sentence covers them
			// all.
			sinArchivos |= item.Archivos.Count > 0;
			sinReunion |= item.ConReunion;
		}
		reg.Numeros = [];
		// For example, two deleted events where only one had files read "2 borrados. Si lo
		// deshacés, vuelve sin los archivos."
		reg.Cambio = (reg.Antes.Count == 1 ? "Borrado" : $"{reg.Antes.Count} borrados") + (sinArchivos | sinReunion ? ". Si lo deshacés, vuelve sin " + (sinArchivos & sinReunion ? "los archivos ni la videollamada" : sinArchivos ? "los archivos" : "la videollamada") + "." : string.Empty);
		reg.Deshecho = false;
		// A deletion has nothing to notify, so any earlier scheduled notice on a reused record is
		// cleared.
		reg.AvisoHasta = null;
		return null;
	}

	/// <summary>Vuelve atrás lo que dice el registro. Si el aviso a los demás todavía no salió, se lo frena.
	/// Devuelve el error, o null si salió bien.</summary>
	public async Task<string?> DeshacerAsync(AgendaSelrovikRegistro reg)
	{
		if (reg.Deshecho)
		{
			return "Ya estaba deshecho.";
		}
		if (reg.SinDeshacer)
		{
			return "Esto no se puede deshacer: la respuesta ya le llegó.";
		}
		// A null AvisoHasta makes this comparison false, so a record with no scheduled notice
		// always counts as having no pending notice.
		var avisoPendiente = reg.AvisoHasta > Ahora();
		// These options are passed to every undo step except re-creating deleted events. The delay
		// argument is zero here, while creation passes SegundosParaDeshacer in that position. The
		// third argument carries whether the notice was still pending.
		var silencio = new AgendaGuardarOpciones(true, 0, avisoPendiente, true);
		string? error = null;
		switch (reg.Hecho)
		{
			case AgendaSelrovikHecho.Creado:
			{
				foreach (var numero in reg.Numeros)
				{
					var r = await _agenda.EliminarAsync(numero, silencio);
					if (!r.Success && error is null)
					{
						error = Error(r, "No se pudo deshacer.");
					}
				}
				break;
			}
			case AgendaSelrovikHecho.Modificado:
			{
				foreach (var foto in reg.Antes)
				{
					// Changing who the event goes to can change the destination that represents
					// it. The target is re-read from the current event before the snapshot is
					// saved back over it.
					if (foto.Pedido.CambiarPersonas && await _agenda.EventoAsync(reg.Numeros.FirstOrDefault()) is { } actual)
					{
						foto.Pedido.Numero = Representante(actual, Yo());
					}
					var r = foto.Mover
						? await _agenda.AccionAsync(reg.Numeros.FirstOrDefault(), new AgendaAccionRequestDTO
						{
							Accion = AgendaAccion.Posponer,
							Hasta = foto.Pedido.FechaHora,
							Duracion = foto.Pedido.Duracion,
						}, silencio)
						: await _agenda.GuardarAsync(foto.Pedido, silencio);
					if (!r.Success)
					{
						error ??= Error(r, "No se pudo volver atrás.");
					}
					else if (foto.Pedido.CambiarPersonas && r.Item is not null)
					{
						// After restoring people, the event may carry a new number. The record
						// follows it so the card and any later undo point at the right one.
						reg.Numeros = [r.Item.Numero];
					}
				}
				break;
			}
			case AgendaSelrovikHecho.Accion:
			{
				var numero = reg.Numeros.FirstOrDefault();
				if (await _agenda.EventoAsync(numero) is not { } item)
				{
					return "Ese evento ya no existe.";
				}
				if (reg.Accion is not (AgendaAccion.Hecho or AgendaAccion.Reabrir or AgendaAccion.Posponer or AgendaAccion.Asistencia or AgendaAccion.Tildar))
				{
					return "Esto no se puede deshacer.";
				}
				(AgendaAccion Accion, DateTime? Hasta, string? Texto) vuelta = reg.Accion switch
				{
					AgendaAccion.Hecho => item.FechaHora != reg.FechaAntes
						? (AgendaAccion.Posponer, reg.FechaAntes, null)
						: (AgendaAccion.Reabrir, null, null),
					AgendaAccion.Reabrir => (AgendaAccion.Hecho, null, null),
					AgendaAccion.Posponer => (AgendaAccion.Posponer, reg.FechaAntes, null),
					AgendaAccion.Asistencia => (AgendaAccion.Asistencia, null, ((int)reg.AsistenciaAntes).ToString(CultureInfo.InvariantCulture)),
					_ => (AgendaAccion.Tildar, null, reg.Tarea),
				};
				// Moving back to a time that has already passed is refused, not attempted.
				if (vuelta.Accion == AgendaAccion.Posponer && vuelta.Hasta is { } volverA && volverA <= Ahora())
				{
					return $"No se puede volver al {Corta(volverA)}: esa hora ya pasó. Movelo a mano si hace falta.";
				}
				var destino = vuelta.Accion == AgendaAccion.Posponer && item.CreadoPor == Yo() ? Representante(item, Yo()) : numero;
				var r = await _agenda.AccionAsync(destino, new AgendaAccionRequestDTO
				{
					Accion = vuelta.Accion,
					Hasta = vuelta.Hasta,
					Texto = vuelta.Texto,
				}, silencio);
				if (!r.Success)
				{
					error = Error(r, "No se pudo deshacer.");
				}
				break;
			}
			case AgendaSelrovikHecho.Borrado:
			{
				var nuevos = new List<int>();
				foreach (var foto in reg.Antes)
				{
					// A one-off event whose time has passed cannot come back. A repeating one is
					// re-created, because it still has future occurrences.
					if (foto.Pedido.Repeticion == AgendaRepeticion.Nunca && foto.Pedido.FechaHora <= Ahora())
					{
						error ??= $"«{foto.Pedido.Titulo}» era para una hora que ya pasó: no se puede volver a crear.";
						continue;
					}
					// Re-creation uses zero delay but not the quiet options, so a re-created event
					// is saved like a normal new one.
					var r = await _agenda.GuardarAsync(foto.Pedido, new AgendaGuardarOpciones(true, 0, false, false));
					if (!r.Success || r.Item is null)
					{
						error ??= Error(r, "No se pudo volver a crear.");
					}
					else
					{
						nuevos.Add(r.Item.Numero);
					}
				}
				reg.Numeros = nuevos;
				break;
			}
		}
		// A partly failed undo of a deletion is still marked undone and saved, so the events that
		// did come back are not re-created a second time. Any other kind of record returns early
		// and stays undoable.
		if (error is not null && reg.Hecho != AgendaSelrovikHecho.Borrado)
		{
			return error;
		}
		reg.Deshecho = true;
		reg.AvisoHasta = null;
		Guardar(reg);
		return error;
	}

	/// <summary>La tarjeta de un registro: los eventos como están, lo que cambió, cuánto falta para el aviso y si se puede deshacer.</summary>
	public async Task<AgendaSelrovikTarjetaDTO> TarjetaAsync(string id, string? mensaje = null)
	{
		var dto = new AgendaSelrovikTarjetaDTO { Id = id, Usuario = Yo(), Mensaje = mensaje };
		var reg = Recuperar(id);
		if (reg is null)
		{
			// Sin registro, si el id trae el número del evento se muestra el evento como está.
			if (NumeroDe(id) is { } numero && await _agenda.EventoAsync(numero) is { } evento)
			{
				dto.Items = [evento];
				return dto;
			}
			return Falla(dto, "Esta tarjeta ya no está. Mirá el evento en la agenda.");
		}
		dto.Hecho = reg.Hecho;
		dto.Cambio = reg.Cambio;
		dto.Deshecho = reg.Deshecho;
		foreach (var numero in reg.Numeros)
		{
			if (await _agenda.EventoAsync(numero) is { } item)
			{
				dto.Items.Add(item);
			}
		}
		if (reg.Hecho == AgendaSelrovikHecho.Borrado && !reg.Deshecho)
		{
			// A deletion that hasn't been undone shows the saved snapshots, since the deleted
			// numbers no longer resolve to events.
			dto.Items = reg.Antes.Select(ComoEra).ToList();
		}
		// Seconds left are rounded up, so the card never shows 0 while the notice is still held.
		// For example, 3.2 seconds left shows as 4.
		var falta = reg.AvisoHasta is { } hasta && !reg.Deshecho ? (int)Math.Ceiling((hasta - Ahora()).TotalSeconds) : 0;
		dto.AvisoEnSegundos = Math.Max(0, falta);
		dto.AvisoA = dto.AvisoEnSegundos > 0 ? reg.AvisoA : null;
		dto.PuedeDeshacer = !reg.Deshecho && !reg.SinDeshacer
			&& (reg.Hecho == AgendaSelrovikHecho.Borrado || dto.Items.Count > 0);
		// Numero > 0 leaves out the snapshots ComoEra builds for deleted events, which have no
		// links to compare against.
		if (dto.Items.Count == 1 && dto.Items[0].Numero > 0 && !reg.Deshecho)
		{
			// No se vuelve a ofrecer lo que el evento ya tiene atado de ese tipo.
			dto.Sugeridos = reg.Sugeridos.Where(s => dto.Items[0].Vinculos.All(v => v.Tipo != s.Tipo)).ToList();
		}
		return dto;
	}

	/// <summary>Lo que se toca en una tarjeta: deshacer, marcar hecho o pendiente, mover, color, mail, link, atar o borrar.</summary>
	public async Task<AgendaSelrovikTarjetaDTO> TarjetaAccionAsync(string id, AgendaSelrovikAccionRequestDTO pedido)
	{
		var reg = Recuperar(id);
		if (reg is null)
		{
			return Falla(new AgendaSelrovikTarjetaDTO { Id = id }, "Esta tarjeta ya no está. Mirá el evento en la agenda.");
		}
		if (pedido.Accion == AgendaSelrovikAccion.Deshacer)
		{
			var error = await DeshacerAsync(reg);
			var dto = await TarjetaAsync(id, error is null ? DeshechoTexto(reg.Hecho) : null);
			return error is null ? dto : Falla(dto, error);
		}
		// No se toca ningún evento que la tarjeta no está mirando: el número del pedido puede venir de otra tarjeta.
		if (!reg.Numeros.Contains(pedido.Numero) || await _agenda.EventoAsync(pedido.Numero) is not { } item)
		{
			return Falla(await TarjetaAsync(id), "Ese evento ya no existe.");
		}
		var yo = Yo();
		// Suyo: lo creó quien mira y es de la agenda, no del CRM.
		var suyo = item.CreadoPor == yo && item.Origen == AgendaOrigen.Recordatorio;
		AgendaRespuestaDTO? r = null;
		string? mensaje = null;
		switch (pedido.Accion)
		{
			case AgendaSelrovikAccion.Hecho or AgendaSelrovikAccion.Reabrir:
			r = await _agenda.AccionAsync(item.Numero,
				new AgendaAccionRequestDTO { Accion = pedido.Accion == AgendaSelrovikAccion.Hecho ? AgendaAccion.Hecho : AgendaAccion.Reabrir });

			break;

			case AgendaSelrovikAccion.Mover:
			if (pedido.Hasta is not { } hasta)
			{
				return Falla(await TarjetaAsync(id), "Elegí para cuándo.");
			}

			r = await _agenda.AccionAsync(suyo ? Representante(item, yo) : item.Numero, new AgendaAccionRequestDTO { Accion = AgendaAccion.Posponer, Hasta = hasta });
			break;

			case AgendaSelrovikAccion.Color or AgendaSelrovikAccion.Mail:
			if (!suyo)
			{
				return Falla(await TarjetaAsync(id), "Lo cambia quien lo creó.");
			}

			var pedidoCambio = AgendaReglas.Pedido(item, null);
			pedidoCambio.Numero = Representante(item, yo);
			if (pedido.Accion == AgendaSelrovikAccion.Color)
			{
				var color = AgendaColores.Valido(pedido.Color);
				if (color is null)
				{
					return Falla(await TarjetaAsync(id), "Ese color no es de la paleta.");
				}

				pedidoCambio.Color = color;
			}
			else
			{
				pedidoCambio.PorMail = true;
				pedidoCambio.MailPersonas = true;
				mensaje = "Listo: el aviso llega también por mail.";
			}
			r = await _agenda.GuardarAsync(pedidoCambio);
			break;

			case AgendaSelrovikAccion.Videollamada or AgendaSelrovikAccion.Link:
			if (!suyo)
			{
				return Falla(await TarjetaAsync(id), "Lo cambia quien lo creó.");
			}

			var link = pedido.Link?.Trim();
			AgendaVideoReunionDTO? creada = null;
			if (pedido.Accion == AgendaSelrovikAccion.Videollamada)
			{
				creada = await _videollamadas.CrearReunionAsync(pedido.Plataforma ?? string.Empty, item.Titulo, item.FechaHora, item.Duracion);
				if (!creada.Success)
				{
					return Falla(await TarjetaAsync(id), creada.Error?.Detail ?? "No se pudo crear la reunión.");
				}
				link = creada.Link;
			}
			if (!AgendaReglas.LinkValido(link))
			{
				return Falla(await TarjetaAsync(id), "Pegá la dirección completa de la reunión (https://…).");
			}

			var pedidoLink = AgendaReglas.Pedido(item, null);
			pedidoLink.Numero = Representante(item, yo);
			pedidoLink.Link = link;
			pedidoLink.ReunionId = creada?.ReunionId;
			pedidoLink.ReunionPlataforma = creada?.Plataforma;
			r = await _agenda.GuardarAsync(pedidoLink, new AgendaGuardarOpciones(true, 0, false, false));
			mensaje = "Listo: el link de la reunión queda en el evento, para todos.";
			break;

			case AgendaSelrovikAccion.Vincular:

			if (!suyo)
			{
				return Falla(await TarjetaAsync(id), "Lo cambia quien lo creó.");
			}

			var vinculo = pedido.Vinculo;
			if (vinculo is null || vinculo.Id <= 0 || reg.Sugeridos.All(x => x.Tipo != vinculo.Tipo || x.Id != vinculo.Id))
			{
				return Falla(await TarjetaAsync(id), "Eso no está entre lo que se sugirió atar.");
			}
			var pedidoVinculo = AgendaReglas.Pedido(item, null);
			pedidoVinculo.Numero = Representante(item, yo);
			// This keeps at most one link per type, with the new one replacing any of the same
			// type, and caps the list at five.
			pedidoVinculo.Vinculos = pedidoVinculo.Vinculos.Where(x => x.Tipo != vinculo.Tipo).Append(vinculo).Take(5).ToList();
			r = await _agenda.GuardarAsync(pedidoVinculo, new AgendaGuardarOpciones(true, 0, false, false));
			if (r.Success)
			{
				// Once a type is linked, every other suggestion of that type is dropped, matching
				// what TarjetaAsync already hides.
				reg.Sugeridos.RemoveAll(x => x.Tipo == vinculo.Tipo);
				Guardar(reg);
				mensaje = $"Atado a {vinculo.Texto}.";
			}
			break;

			case AgendaSelrovikAccion.Borrar:
			// BorrarEnAsync rewrites this same record into a deletion of this one event. From then
			// on the card shows the deleted event and undo re-creates it.
			if (await BorrarEnAsync(reg, [item]) is { } falta)
			{
				return Falla(await TarjetaAsync(id), falta);
			}
			Guardar(reg);
			return await TarjetaAsync(id, "Borrado. Lo podés deshacer.");
		}
		if (r is not null && !r.Success)
		{
			return Falla(await TarjetaAsync(id), Error(r, "No se pudo."));
		}
		return await TarjetaAsync(id, mensaje ?? r?.Mensaje);
	}

	/// <summary>El número del primer destino del equipo que no es de <paramref name="yo"/>; sin equipo, el del evento.</summary>
	public static int Representante(AgendaItemDTO item, int yo)
		=> item.Equipo.FirstOrDefault(d => d.Usuario != yo)?.Numero ?? item.Numero;

	/// <summary>Los nombres de a quiénes va el evento, sin quien lo creó.</summary>
	public static List<string> Otros(AgendaItemDTO item)
		=> item.Equipo.Count == 0
			? (item.Para == item.CreadoPor ? [] : [item.ParaNombre ?? "otra persona"])
			: item.Equipo.Where(d => d.Nombre != "Vos" && d.Usuario != item.CreadoPor).Select(d => d.Nombre).ToList();

	/// <summary>
	/// With more than three names, the first two are shown and the rest counted. For example, four
	/// names give "A, B y 2 más". Only first names are used.
	/// </summary>
	public static string? Unir(IReadOnlyList<string> nombres)
		=> nombres.Count switch
		{
			0 => null,
			1 => Primer(nombres[0]),
			2 => Primer(nombres[0]) + " y " + Primer(nombres[1]),
			3 => $"{Primer(nombres[0])}, {Primer(nombres[1])} y {Primer(nombres[2])}",
			_ => $"{Primer(nombres[0])}, {Primer(nombres[1])} y {nombres.Count - 2} más",
		};

	// Solo el primer nombre, para que la tarjeta no se llene.
	private static string Primer(string nombre) => nombre.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? nombre;
	private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
	/// <summary>
	/// Periods are removed from the es-AR abbreviated day, giving something like "lun 3/2 14:05".
	/// </summary>
	public static string Corta(DateTime d) => d.ToString("ddd d/M HH:mm", Ar).Replace(".", string.Empty);

	/// <summary>Lo que, comparando la foto con el pedido, se le cambió: la línea que se muestra en la tarjeta. Si no hay nada, devuelve null.</summary>
	public static string? Cambios(AgendaGuardarRequestDTO antes, AgendaGuardarRequestDTO despues)
	{
		// Links with Id ≤ 0 are ignored, and the key is sorted, so order alone never counts as a
		// change. For example, "2:7,1:3" becomes "1:3,2:7".
		string Clave(IEnumerable<AgendaVinculoItemDTO> v) => string.Join(",", v.Where(x => x.Id > 0).Select(x => $"{(int)x.Tipo}:{x.Id}").Order());
		var partes = new List<string>();
		if (antes.FechaHora != despues.FechaHora)
		{
			partes.Add($"{Corta(antes.FechaHora)} → {Corta(despues.FechaHora)}");
		}
		if (!string.Equals(antes.Titulo.Trim(), despues.Titulo.Trim(), StringComparison.Ordinal))
		{
			partes.Add($"«{antes.Titulo.Trim()}» → «{despues.Titulo.Trim()}»");
		}
		if (antes.Duracion != despues.Duracion)
		{
			partes.Add($"dura {AgendaReglas.NombreDuracion(despues.Duracion)}");
		}
		// Los días solo se comparan cuando el evento se repite cada semana.
		if (antes.Repeticion != despues.Repeticion || despues.Repeticion == AgendaRepeticion.Semanal && !antes.Dias.Order().SequenceEqual(despues.Dias.Order()))
		{
			partes.Add(despues.Repeticion == AgendaRepeticion.Nunca ? "ya no se repite" : AgendaReglas.Descripcion(despues.Repeticion, despues.Dias, despues.FechaHora).ToLowerInvariant());
		}
		if (antes.AvisoPrevio != despues.AvisoPrevio)
		{
			partes.Add("aviso " + AgendaReglas.NombreAviso(despues.AvisoPrevio).ToLowerInvariant());
		}
		if (!string.Equals(antes.Color, despues.Color, StringComparison.OrdinalIgnoreCase))
		{
			partes.Add("color");
		}
		if (!string.Equals(antes.Notas?.Trim() ?? string.Empty, despues.Notas?.Trim() ?? string.Empty, StringComparison.Ordinal))
		{
			partes.Add("notas");
		}
		if (!string.Equals(antes.Link?.Trim() ?? string.Empty, despues.Link?.Trim() ?? string.Empty, StringComparison.Ordinal))
		{
			partes.Add(string.IsNullOrWhiteSpace(despues.Link) ? "sin link" : "link");
		}
		if (antes.Insistir != despues.Insistir)
		{
			partes.Add(despues.Insistir > 0 ? "insiste " + AgendaReglas.NombreInsistir(despues.Insistir).ToLowerInvariant() : "no insiste");
		}
		if (antes.PorMail != despues.PorMail || !string.Equals(antes.Mails ?? string.Empty, despues.Mails ?? string.Empty, StringComparison.OrdinalIgnoreCase))
		{
			partes.Add(despues.PorMail ? "aviso por mail" : "sin mail");
		}
		if (antes.PorWhatsApp != despues.PorWhatsApp)
		{
			partes.Add(despues.PorWhatsApp ? "aviso por WhatsApp" : "sin WhatsApp");
		}
		// Solo si el pedido fija a quiénes va: un pedido sin personas las conserva.
		if (despues.CambiarPersonas && !antes.Personas.Distinct().Order().SequenceEqual(despues.Personas.Distinct().Order()))
		{
			partes.Add("a quiénes va");
		}
		if (Clave(antes.Vinculos) != Clave(despues.Vinculos))
		{
			partes.Add(despues.Vinculos.Count > 0 ? "atado a " + (AgendaReglas.TextoVinculos(despues.Vinculos) ?? "otra cosa") : "sin atar");
		}
		return partes.Count == 0 ? null : string.Join(" · ", partes);
	}

	/// <summary>
	/// Copies the new request with the old time and duration, then compares. Null means nothing
	/// besides time and duration differs.
	/// </summary>
	private static bool SoloCambiaCuando(AgendaGuardarRequestDTO a, AgendaGuardarRequestDTO b)
	{
		// The copy keeps the caller's request from being altered.
		var copia = AgendaSelrovikFoto.Copia(b);
		copia.FechaHora = a.FechaHora;
		copia.Duracion = a.Duracion;
		return Cambios(a, copia) is null;
	}

	private static string NombreAsistencia(AgendaAsistencia a) => a switch
	{
		AgendaAsistencia.Va => "Va",
		AgendaAsistencia.NoVa => "No va",
		AgendaAsistencia.TalVez => "Tal vez",
		_ => "Sin respuesta",
	};

	private static string DeshechoTexto(AgendaSelrovikHecho hecho) => hecho switch
	{
		AgendaSelrovikHecho.Creado => "Deshecho: no quedó nada.",
		AgendaSelrovikHecho.Borrado => "Listo, volvió.",
		_ => "Listo, quedó como estaba.",
	};

	/// <summary>El evento tal como era antes de borrarlo, para que la tarjeta lo siga mostrando.</summary>
	/// <remarks>El número queda en cero: no es un evento del calendario, es el recuerdo de cómo era.</remarks>
	private static AgendaItemDTO ComoEra(AgendaSelrovikFoto f) => new()
	{
		Numero = 0,
		Titulo = f.Pedido.Titulo,
		Notas = f.Pedido.Notas,
		FechaHora = f.Pedido.FechaHora,
		Repeticion = f.Pedido.Repeticion,
		Dias = f.Pedido.Dias,
		AvisoPrevio = f.Pedido.AvisoPrevio,
		Duracion = f.Pedido.Duracion,
		Color = f.Pedido.Color,
		Link = f.Pedido.Link,
		ParaNombre = f.ParaNombres,
	};

	private static DateTime Ahora() => CubosService.AhoraArgentina(DateTime.UtcNow);

	/// <summary>El detalle del error, o el texto por defecto si no vino ninguno.</summary>
	private static string Error(ResponseModelDTO r, string porDefecto)
		=> r.Error?.Detail is { Length: > 0 } detalle ? detalle : porDefecto;

	private static T Falla<T>(T dto, string error) where T : ResponseModelDTO
	{
		dto.Success = false;
		dto.Error = new ErrorModelDTO { Detail = error };
		return dto;
	}

	/// <summary>
	/// The id starts with the event number so NumeroDe can recover it when the record is gone.
	/// </summary>
	private static string NuevoId(int numero) => $"e{numero}-{Guid.NewGuid().ToString("N")[..SegundosParaDeshacer]}";

	private (string Alias, string UserId)? Clave()
	{
		var user = _http.HttpContext?.User;
		var alias = user?.GetAlias();
		var uid = user?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
		return !string.IsNullOrWhiteSpace(alias) && !string.IsNullOrWhiteSpace(uid)
			? (alias, uid) : null;
	}

	private void Guardar(AgendaSelrovikRegistro reg)
	{
		// Without both an alias and a "User" claim, nothing is stored. Recuperar then returns
		// null, and the card reports itself as gone.
		if (Clave() is var (alias, uid))
		{
			_propuestas.Guardar(alias, uid, "evento", reg, reg.Id);
		}
	}

	private AgendaSelrovikRegistro? Recuperar(string id)
		=> Clave() is var (alias, uid) ? _propuestas.Recuperar<AgendaSelrovikRegistro>(alias, uid, "evento", id) : null;

	/// <summary>El número que <see cref="NuevoId"/> le puso al id: lo que va entre la «e» y el guion.</summary>
	private static int? NumeroDe(string id)
	{
		var guion = id.IndexOf('-');
		// For example, "e123-ab" gives 123. guion > 1 requires at least one character between the
		// "e" and the hyphen, and zero or negative numbers give null.
		return id.StartsWith('e') && guion > 1 && int.TryParse(id[1..guion], out var n) && n > 0 ? n : null;
	}

	/// <summary>Lo que queda de una operación: el registro guardado, los eventos para mostrar y el error, si hubo.</summary>
	public sealed record Resultado(AgendaSelrovikRegistro? Registro, IReadOnlyList<AgendaItemDTO> Items, string? Error)
	{
		public static Resultado Falla(string error) => new(null, [], error);
	}
}
