/*
 * Creates or edits an agenda event, stored as one Alertas row per recipient, with the event
 * settings serialized into a compact Payload in each row's Detall column. The request is first
 * checked against the caller's company and user, the validation rules and the delegation
 * permission. It is then turned into a Payload, and the start is moved to the next occurrence when
 * needed. For an edit, every row of the existing batch is rewritten, and recipients may be added
 * or removed; for a new event, one row is inserted per destination. Afterwards it sends notices
 * and invitations, publishes the rows and wakes AgendaWorker, and any exception becomes a generic
 * 500 error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Helpers;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.Tableros;
using SabioDbContext;

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        /// <summary>Crea o cambia el evento: una fila por destinatario.</summary>
        public async Task<AgendaRespuestaDTO> GuardarAsync(AgendaGuardarRequestDTO request, AgendaGuardarOpciones opciones = null)
        {
            // Created before the try so the catch block can still return it through Fallar.
            var respuesta = new AgendaRespuestaDTO();
            try
            {
                // recordatoriData is null when the company or user cannot be resolved; usuariosAux
                // is the caller's user number, used as owner in all checks below.
                var (recordatoriData, usuariosAux) = Contexto();
                if (recordatoriData == null) return Fallar<AgendaRespuestaDTO>(respuesta, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
                if (request == null) return Fallar<AgendaRespuestaDTO>(respuesta, CreateParameterError("Faltan los datos del evento."));
                var errorGuardar = AgendaReglas.Validar(request);
                if (errorGuardar != null) return Fallar<AgendaRespuestaDTO>(respuesta, CreateParameterError(errorGuardar));
                using var context = dbFactory.CreateDbContext(recordatoriData);
                var puedeDelegar = await PuedeDelegarAsync(recordatoriData);
                // Free addresses are taken only when mail delivery is requested; only the entries
                // that Destinatarios reports as valid are kept.
                var abanicoLibre = request.PorMail ? CuboEnvioAgenda.Destinatarios(request.Mails).Validos : new List<string>();
                // Merges the list with the single Grupo field and keeps ids from 1 to
                // short.MaxValue, matching the short casts used on insert; e.g. Grupos [3,3] with
                // Grupo 0 gives [3].
                var grupos = (request.Grupos ?? new List<int>()).Append(request.Grupo).Where(g => g > 0 && g <= short.MaxValue).Distinct().ToList();
                var personas = (request.Personas ?? new List<int>()).Append(request.Para).Where(x => x > 0 && x <= short.MaxValue).Distinct().ToList();
                if (!puedeDelegar)
                {
                    // Without delegation, the caller may only target themselves, and any group at
                    // all is refused.
                    if (personas.Any(x => x != usuariosAux) || grupos.Count > 0)
                        return Fallar<AgendaRespuestaDTO>(respuesta, CreateUnauthorizedError("Para mandarle eventos a otros hace falta el permiso «Agenda: recordar a otros y otros mails»."));
                    // The caller's own email is read only when a free address was given, since it
                    // is needed only for the comparison below.
                    var mailDeClave = abanicoLibre.Count == 0 ? null : MailValido(await context.Usuarios.AsNoTracking().Where(x => x.Numero == usuariosAux).Select(x => x.Email).FirstOrDefaultAsync());
                    // One address equal to the caller's email (ignoring case) passes; two
                    // addresses fail even if one of them is the caller's.
                    if (abanicoLibre.Count > 1 || (abanicoLibre.Count == 1 && !string.Equals(abanicoLibre[0], mailDeClave, StringComparison.OrdinalIgnoreCase)))
                        return Fallar<AgendaRespuestaDTO>(respuesta, CreateUnauthorizedError("Sin el permiso «Agenda: recordar a otros y otros mails» el aviso va a un solo mail: el tuyo."));
                }
                // Weekly days are limited to 0–6, deduplicated and sorted, e.g. [5,1,1,9] becomes
                // [1,5]. Pm holds only if there is somewhere to mail. A duration of 30 is stored
                // as 0, and zero is read back as 30 when a meeting is moved.
                var payload = new Payload { R = request.Repeticion, D = request.Repeticion == AgendaRepeticion.Semanal ? request.Dias.Where(d => d >= 0 && d <= 6).Distinct().OrderBy(d => d).ToList() : null,
                    A = SinSegundos(request.FechaHora), Av = request.AvisoPrevio, Pm = request.PorMail && (abanicoLibre.Count > 0 || request.MailPersonas), M = abanicoLibre.Count > 0 ? abanicoLibre : null, Pw = request.PorWhatsApp, N = Limpiar(request.Notas, 400), V = VinculosJson(request.Vinculos), Du = request.Duracion == 30 ? 0 : request.Duracion, C = AgendaColores.Valido(request.Color),
                    W = AgendaReglas.LinkValido(request.Link) ? request.Link.Trim() : null, Mu = request.PorMail && request.MailPersonas, In = request.Insistir, Ia = opciones?.PorSelrovik ?? false };
                // A meeting id and platform are kept only with a valid link and a recognized
                // platform.
                var lugar = IdExterno(request.ReunionId);
                if (payload.W != null && lugar != null)
                {
                    var video = AgendaVideo.Plataforma(request.ReunionPlataforma);
                    if (video != null) { payload.Ri = lugar; payload.Rp = video.Clave; }
                }
                var buzon = IdExterno(request.SeguimientoBuzon);
                // The follow-up mailbox and conversation are stored only as a pair; either one
                // missing drops both.
                if (buzon != null) { var conversacion = IdExterno(request.SeguimientoConversacion); if (conversacion != null) { payload.Sb = buzon; payload.Sc = conversacion; } }
                // Deferral seconds apply only with options that are not silent and have a positive
                // delay; otherwise notices go out immediately.
                var diferir = opciones != null && !opciones.Silencioso && opciones.DiferirAvisosSegundos > 0 ? opciones.DiferirAvisosSegundos : 0;
                // For edits, the links already stored on the row are passed to validation; a new
                // event starts with none.
                var vinculosAntes = request.Numero > 0 ? LeerVinculos(LeerPayload(await context.Alertas.AsNoTracking().Where(a => a.Numero == request.Numero).Select(a => a.Detall).FirstOrDefaultAsync()) ?? new Payload()) : new List<AgendaVinculoItemDTO>();
                var vinculosNuevos = await VinculoInvalidoAsync(context, recordatoriData, request, vinculosAntes);
                // A non-null result is the error message to return.
                if (vinculosNuevos != null) return Fallar<AgendaRespuestaDTO>(respuesta, CreateParameterError(vinculosNuevos));
                var cuando = payload.A;
                // A repeating event whose start is not on a matching day, or is already past,
                // moves to the next occurrence after now; if Proxima finds none, the computed
                // start stays.
                if (payload.R != AgendaRepeticion.Nunca && (!AgendaReglas.TocaElDia(payload.R, payload.D, payload.A, cuando.Date) || cuando <= Ahora())) cuando = AgendaReglas.Proxima(payload.R, payload.D, payload.A, Ahora()) ?? cuando;
                // Only new one-time events are refused, with a one-minute grace; edits may keep a
                // past time.
                if (request.Numero <= 0 && payload.R == AgendaRepeticion.Nunca && cuando <= Ahora().AddMinutes(-1)) return Fallar<AgendaRespuestaDTO>(respuesta, CreateParameterError("Esa fecha y hora ya pasaron. Elegí un momento más adelante."));
                // The serialized payload must fit in 1024 characters; the same limit is checked
                // again for each rewritten row.
                if (Serializar(payload).Length > 1024) return Fallar<AgendaRespuestaDTO>(respuesta, CreateParameterError(MsgNoEntra(payload)));
                if (request.Numero > 0)
                {
                    // The row must be an agenda row (Priori equal to Marca) and belong to the
                    // caller.
                    var grabado = await context.Alertas.FirstOrDefaultAsync(a => a.Numero == request.Numero);
                    if (grabado == null || grabado.Priori != Marca) return Fallar<AgendaRespuestaDTO>(respuesta, CreateNotFoundError("Ese evento ya no existe."));
                    if (grabado.Propie != usuariosAux) return Fallar<AgendaRespuestaDTO>(respuesta, CreateUnauthorizedError("Lo puede cambiar quien lo creó."));
                    var filas = await FilasDelLoteAsync(context, grabado);
                    List<short> agregar = new();
                    List<AlertasModel> sacar = new();
                    // Recipients are recomputed only on request; otherwise agregar and sacar stay
                    // empty and every batch row remains.
                    if (request.CambiarPersonas)
                    {
                        var (destinos, errorDestino) = await DestinosAsync(context, grupos, personas, usuariosAux);
                        if (errorDestino != null) return Fallar<AgendaRespuestaDTO>(respuesta, CreateParameterError(errorDestino));
                        // E.g. rows for users 1, 2 and 3 with destinations 2, 3 and 4: user 4 is
                        // added and the row of user 1 is removed.
                        agregar = destinos.Where(d => filas.All(f => f.Usuari != d)).ToList();
                        sacar = filas.Where(f => !destinos.Contains(f.Usuari)).ToList();
                    }
                    var quedan = filas.Except(sacar).ToList();
                    var delPedido = LeerPayload(grabado.Detall);
                    var lote = delPedido?.Lo ?? 0;
                    // One recipient left means no batch (0). If no remaining row was rescheduled
                    // by its recipient (Mv), the batch id becomes the lowest remaining row number;
                    // otherwise the stored Lo is kept.
                    if (quedan.Count + agregar.Count <= 1) lote = 0;
                    else if (quedan.All(f => LeerPayload(f.Detall)?.Mv != true)) lote = quedan.Count > 0 ? quedan.Min(f => f.Numero) : 0;
                    // The old date comes from the first row not moved by its recipient, starting
                    // with the edited row, and otherwise from the stored payload.
                    var marca = (new[] { grabado }.Concat(quedan)).FirstOrDefault(f => LeerPayload(f.Detall)?.Mv != true);
                    var fechaVieja = marca != null ? FechaHora(marca) : delPedido?.A;
                    var cambiaFecha = fechaVieja != cuando;
                    var cambia = cambiaFecha | !string.Equals(grabado.Asunto?.Trim(), request.Titulo.Trim(), StringComparison.Ordinal);
                    var invitados = quedan.Any(f => f.Usuari != usuariosAux) || agregar.Any(d => d != usuariosAux);
                    // The existing provider meeting is carried over only when no new meeting id
                    // came in and the link is unchanged.
                    var sigueReunion = payload.Ri == null && string.Equals(delPedido?.W, payload.W, StringComparison.Ordinal) ? delPedido : null;
                    var actualizaReunion = sigueReunion?.Ri != null && (cambia || sigueReunion.Du != payload.Du);
                    var cambioInvitacion = cambia || payload.Du != delPedido?.Du || !string.Equals(delPedido?.W, payload.W, StringComparison.Ordinal);
                    var anteriores = new Dictionary<int, Payload>();
                    var primeraVieja = delPedido != null && delPedido.Lo > 0 ? delPedido.Lo : grabado.Numero;
                    var datosPrimera = LeerPayload(filas.FirstOrDefault(f => f.Numero == primeraVieja)?.Detall);
                    var invitacionDeshecha = new HashSet<int>(); // a los que se les quitó una invitación ya mandada
                    foreach (var a in quedan)
                    {
                        var pedido = LeerPayload(a.Detall);
                        // Each row starts from the new payload and keeps its own per-recipient
                        // state: follow-up, group, batch, and so on. Sq counts the saves of that
                        // row.
                        var siguiendo = CopiaPayload(payload);
                        if (sigueReunion != null) { siguiendo.Ri = sigueReunion.Ri; siguiendo.Rp = sigueReunion.Rp; } // la reunión ya está hecha: se mueve esa
                        if (siguiendo.Sc == null) { siguiendo.Sb = pedido?.Sb; siguiendo.Sc = pedido?.Sc; }
                        siguiendo.Iv = pedido?.Iv ?? false;
                        siguiendo.G = pedido?.G ?? 0; siguiendo.U = pedido?.U; siguiendo.Lo = lote;
                        siguiendo.F = pedido?.F ?? 0; siguiendo.As = pedido?.As ?? 0; siguiendo.Ia = payload.Ia || (pedido?.Ia ?? false);
                        siguiendo.Sq = (pedido?.Sq ?? 0) + 1;
                        // A row keeps its own time only if its recipient rescheduled it, that
                        // recipient is not the owner, and the owner did not change the date.
                        var fechaExact = pedido?.Mv == true && a.Usuari != usuariosAux && !cambiaFecha; // vino reprogramado: su hora la puso él
                        siguiendo.Mv = fechaExact;
                        var fechaUsa = fechaExact ? FechaHora(a) : cuando;
                        // Reminder progress (Ic, It) survives only when both the time and the
                        // advance notice are unchanged.
                        var igual = FechaHora(a) == fechaUsa && pedido?.Av == payload.Av;
                        if (igual) { siguiendo.Ic = pedido?.Ic ?? 0; siguiendo.It = pedido?.It; }
                        // Silent saves clear the pending-notice fields; other saves keep them from
                        // the stored row.
                        if (!(opciones?.Silencioso ?? false)) { siguiendo.Pa = pedido?.Pa; siguiendo.Pv = pedido?.Pv ?? 0; }
                        else { siguiendo.Pa = null; siguiendo.Pv = 0; }
                        // When deferred, a changed event shared with others gets a pending notice
                        // on the guests' rows; Pv 1 is kept, and anything else becomes 2.
                        if (diferir > 0 && cambia && invitados && a.Usuari != usuariosAux) { siguiendo.Pa = Ahora().AddSeconds(diferir); siguiendo.Pv = siguiendo.Pv == 1 ? 1 : 2; }
                        anteriores[a.Numero] = siguiendo;
                        if (Serializar(siguiendo).Length > 1024)
                            return Fallar<AgendaRespuestaDTO>(respuesta, CreateParameterError(MsgNoEntra(siguiendo)));
                        Escribir(a, request.Titulo, siguiendo, fechaUsa, !igual);
                    }
                    // Removals and rewrites are saved together before new rows are inserted.
                    context.Alertas.RemoveRange(sacar);
                    await context.SaveChangesAsync();
                    var primero = new List<AlertasModel>();
                    if (agregar.Count > 0)
                    {
                        var nuevos = await InsertarAsync(context, agregar, (short)usuariosAux, (uid, f) => {
                            var p = new Payload { R = payload.R, D = payload.D, A = payload.A, Av = payload.Av, N = payload.N, V = payload.V, Du = payload.Du, C = payload.C, W = payload.W, Mu = payload.Mu, In = payload.In, G = f.Idprod != 736 ? f.Idprod : 0, U = f.Ipuser != null ? Limpiar(f.Ipuser, 45) : null, Lo = lote, Ia = payload.Ia, Pm = payload.Pm, M = payload.M, Pw = payload.Pw };
                            var invitar = f.Usuari != usuariosAux;
                            // Only guest rows carry the meeting id and platform; the owner's row
                            // does not.
                            if (invitar) { p.Ri = payload.Ri; p.Rp = payload.Rp; }
                            Escribir(f, request.Titulo, p, cuando);
                        });
                        primero = nuevos;
                    }
                    if (opciones?.Silencioso != true)
                    {
                        // Remaining rows are told about a change and new rows get a creation
                        // notice, each only without deferral; removed rows are told of their
                        // removal whenever the save is not silent.
                        if (cambia && diferir == 0) await AvisarDestinosAsync(recordatoriData, quedan, usuariosAux, true);
                        if (diferir == 0) await AvisarDestinosAsync(recordatoriData, primero, usuariosAux, false);
                        await AvisarBajaAsync(recordatoriData, sacar, usuariosAux, true, false);
                    }
                    foreach (var a in quedan.Concat(primero))
                        await InvitacionesAsync(recordatoriData, a, anteriores.GetValueOrDefault(a.Numero), cambioInvitacion && !invitacionDeshecha.Contains(a.Numero), !invitacionDeshecha.Contains(a.Numero));
                    Publicar(recordatoriData, quedan.Concat(sacar).Concat(primero), usuariosAux);
                    // If the edited row was removed, the result is the caller's own row if it
                    // remains, otherwise the lowest-numbered row.
                    var principalNuevo = sacar.Contains(grabado) ? quedan.Concat(primero).OrderBy(f => f.Usuari == usuariosAux ? 0 : 1).ThenBy(f => f.Numero).First() : grabado;
                    respuesta.Item = Mapear(principalNuevo, usuariosAux, recordatoriData);
                    if (respuesta.Item != null) await CompletarVinculosAsync(context, new[] { respuesta.Item });
                    var cambiados = quedan.Count + primero.Count;
                    respuesta.Mensaje = cambiados > 1 ? $"Cambiado para las {cambiados} personas." : "Evento guardado.";
                    // La reunión ya hecha: si cambió la fecha, el nombre o la duración, se mueve también en el proveedor
                    if (actualizaReunion)
                    {
                        // A non-null result is an error text; the save still succeeds, and the
                        // text is appended to the message as a warning.
                        var movido = await videollamadas.MoverReunionAsync(sigueReunion.Rp ?? string.Empty, sigueReunion.Ri!, request.Titulo, cuando, payload.Du > 0 ? payload.Du : 30);
                        if (movido != null) respuesta.Mensaje += " Ojo: la reunión no se movió (" + movido + "): avisá el cambio o creá otra.";
                    }
                }
                else
                {
                    var (destinos, errorDestino) = await DestinosAsync(context, grupos, personas, usuariosAux);
                    if (errorDestino != null) return Fallar<AgendaRespuestaDTO>(respuesta, CreateParameterError(errorDestino));
                    // New events record the first group, or 0 when there is none.
                    payload.G = grupos.FirstOrDefault();
                    // Con aviso diferido, los avisos salen cuando se cumplen los segundos, no ahora.
                    var diferirCreado = diferir > 0 && destinos.Any(d => d != usuariosAux);
                    // Deferral applies only when someone besides the owner receives the event; Pv
                    // 1 marks a notice deferred at creation.
                    if (diferirCreado) { payload.Pa = Ahora().AddSeconds(diferir); payload.Pv = 1; }
                    var invitacionDiferida = diferir > 0 && SaleInvitacion(payload, null, false);
                    var primero = await InsertarAsync(context, destinos, (short)usuariosAux, (uid, f) => EscribirDestino(uid, f, destinos, payload, usuariosAux, invitacionDiferida, diferir, request, cuando));
                    // The response maps the first inserted row, while Numeros lists every inserted
                    // row.
                    respuesta.Item = Mapear(primero[0], usuariosAux, recordatoriData);
                    if (respuesta.Item != null) await CompletarVinculosAsync(context, new[] { respuesta.Item });
                    if (!diferirCreado && opciones?.Silencioso != true) await AvisarDestinosAsync(recordatoriData, primero, usuariosAux, false);
                    foreach (var f in primero) await InvitacionesAsync(recordatoriData, f, null, false, true);
                    Publicar(recordatoriData, primero, usuariosAux);
                    respuesta.Numeros = primero.Select(x => x.Numero).ToList();
                    respuesta.Mensaje = destinos.Count > 1 ? $"Evento creado para {destinos.Count} personas." : "Evento creado.";
                }
                // Runs after both paths so the worker picks up the new or changed times.
                AgendaWorker.Despertar(recordatoriData);
                return respuesta;
            }
            catch (Exception ex) { Registrar(ex, "guardar un recordatorio"); return Fallar<AgendaRespuestaDTO>(respuesta, CreateGenericError("No se pudo guardar el evento. Si vuelve a pasar, avisale al administrador.", ex, 500)); }
        }
    }
}
