/*
 * Handles one stored alert row per call, moving it through stages recorded in its Leido value: a
 * pending delivery held in Pa, the advance notice Av minutes before the event, the on-time notice,
 * and then either repeated insistence or a move to the next repetition. Each send is preceded by a
 * claim on the row and is skipped if that claim fails. When a step is not yet due, its time goes
 * to Aplazar and the call stops. EscribirDestino builds the payload written to each destination
 * row.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using SabioDbContext;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda;

/// <summary>Sigue y avisa por turno lo que ya pasó y nadie atendió o avisó todavía.</summary>
public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
	private async ValueTask Procesar(string alias, SabioDbContext.AlertasModel fila, DateTime AhoraLocal, DateTime HastaLocal,
		Func<DateTime, short, bool, DateTime> DemoraDb, Action<DateTime> Aplazar, CancellationToken _ct)
	{
		Payload? payload = LeerPayload(fila.Detall);
		if (payload == null) return;
		DateTime cuando = FechaHora(fila);
		bool atendido = fila.Leido != null && fila.Leido != 0;
		// Leido 2 means the on-time step is done; Leido 1 also counts as done when there is no
		// advance notice (Av <= 0).
		bool pendiente = fila.Leido >= 2 || (fila.Leido == 1 && payload.Av <= 0);
		if (payload.Pa != null)
		{
			int pv = payload.Pv;
			int pi = payload.Pi;
			DateTime? aviso = payload.Pa;
			DateTime mejora = DemoraDb(aviso.GetValueOrDefault(), fila.Usuari, false);
			if (mejora > AhoraLocal)
			{
				Aplazar(mejora);
			}
			else
			{
				if (await ReservarPendienteAsync(alias, fila, payload, _ct))
				{
					if (pv > 0)
					{
						await AvisarDestinosAsync(alias, [fila], fila.Propie, pv == 2);
					}
					if (pi > 0)
					{
						await InvitacionesAsync(alias, fila, pi == 2 ? payload : null, pi == 2, true);
					}
				}
			}
			// Rows whose event lies beyond HastaLocal only get the pending delivery on this pass.
			if (cuando > HastaLocal)
			{
				return;
			}
		}
		if (!atendido)
		{
			DateTime previo = cuando.AddMinutes(-payload.Av);
			DateTime aplazado = DemoraDb(previo, fila.Usuari, payload.Pw);
			if (aplazado > AhoraLocal)
			{
				Aplazar(aplazado);
				return;
			}
			// If the event time has also passed, the claim moves Leido straight to 2, so no
			// separate on-time notice follows.
			bool aEnHoraReservado = cuando <= AhoraLocal;
			if (!await DispararAhora(alias, fila, 0, aEnHoraReservado ? (short)2 : (short)1, _ct))
			{
				return;
			}
			// Past VentanaAviso the notice is stale, so only a note is recorded, but the row still
			// counts as handled.
			if (AhoraLocal - previo > VentanaAviso)
			{
				await AnotarResultadoAsync(alias, fila.Numero, $"No se avisó el {previo:dd/MM HH:mm}: el servidor estuvo apagado.", _ct);
			}
			else
			{
				var resultado = await AvisarAsync(alias, fila, false, _ct);
				await AnotarResultadoAsync(alias, fila.Numero, resultado.Item2, _ct);
			}
			pendiente = aEnHoraReservado;
			atendido = true;
		}
		if (atendido && !pendiente)
		{
			DateTime cuandoH = DemoraDb(cuando, fila.Usuari, payload.Pw);
			if (cuandoH > AhoraLocal)
			{
				Aplazar(cuandoH);
				return;
			}
			if (!await DispararAhora(alias, fila, (short)1, (short)2, _ct))
			{
				return;
			}
			if (AhoraLocal - cuando <= VentanaAviso)
			{
				await AvisarEnHoraAsync(alias, fila, payload, _ct);
			}
			pendiente = true;
		}
		if (pendiente && payload.R == AgendaRepeticion.Nunca && payload.In > 0 && cuando <= AhoraLocal && payload.Ic < 5)
		{
			DateTime? ultima = payload.It;
			// Example: an event at 10:00 with In 15 and no earlier insistence gives 10:15; after
			// an insistence at 10:15, the next is 10:30.
			DateTime siguiente = (ultima != null ? ultima.GetValueOrDefault() : cuando).AddMinutes(payload.In);
			DateTime aplazadaDemora = DemoraDb(siguiente, fila.Usuari, payload.Pw);
			if (aplazadaDemora > AhoraLocal)
			{
				Aplazar(aplazadaDemora);
				return;
			}
			bool corta = AhoraLocal - siguiente <= VentanaAviso;
			// If requeueing fails, no insistence is sent on this pass.
			if (corta && !await ReencolarRepetitiva(alias, fila, payload, AhoraLocal, _ct))
			{
				corta = false;
			}
			if (corta)
			{
				await InsistirAsync(alias, fila, payload, _ct);
				// Ic counts earlier insistences, so no further wake-up is scheduled once five
				// would be reached.
				if (payload.Ic + 1 < 5)
				{
					Aplazar(AhoraLocal.AddMinutes(payload.In));
				}
			}
			return;
		}
		if (pendiente && payload.R != AgendaRepeticion.Nunca)
		{
			if (cuando > AhoraLocal)
			{
				Aplazar(cuando);
				return;
			}
			// The search starts from the later of now and the event time.
			DateTime? proxima = AgendaReglas.Proxima(payload.R, payload.D, payload.A, cuando < AhoraLocal ? AhoraLocal : cuando);
			if (proxima != null && await PasarAlProximoAsync(alias, fila, proxima.Value, _ct))
			{
				// Waking Av minutes early leaves room for the advance notice of the new date.
				Aplazar(proxima.Value.AddMinutes(-payload.Av));
			}
		}
	}

	private static void EscribirDestino(int primero, SabioDbContext.AlertasModel fila, List<short> destinos, Payload payload, int usuario, bool invitacionDiferida, int diferir, AgendaGuardarRequestDTO request, DateTime cuando)
	{
		// Lo links rows to the first row only when there are several destinations.
		payload.Lo = destinos.Count > 1 ? primero : 0;
		Payload salida = ((fila.Usuari == usuario) && payload.Pa != null) ? SinPendiente(payload) : payload;
		// Only the first row gets the deferred invitation, due diferir seconds from now, with Pi
		// set to 1.
		if (invitacionDiferida && fila.Numero == primero)
		{
			salida = CopiaPayload(salida);
			salida.Pa = Ahora().AddSeconds(diferir);
			salida.Pi = 1;
		}
		Escribir(fila, request.Titulo, salida, cuando, true);
	}
}
