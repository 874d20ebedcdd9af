/*
 * Builds a per-user calendar subscription link and applies agenda actions (done, reopen, postpone,
 * reply, attendance, ticking a task line) to alert rows. Each public operation first resolves the
 * company alias and user through Contexto, opens a database context for that alias, and returns
 * its DTO with an error attached through Fallar on any failure. The link's key is an HMAC over
 * alias, user and a version number kept in Numer1 of a Parametros row, so regenerating bumps the
 * version and retires the old link. AccionAsync edits rows and their serialized payloads, saves
 * once, and only then notifies people, moves meetings, publishes changes and wakes the agenda
 * worker.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using SabioAPI.RalbeTia.WhatsApp;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{

    public AgendaService(ISabioDbContextFactory dbFactory
        , Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor
        , ISistemaConfigService sistemaConfig
        , ICrmWebPushService webPush
        , IAgendaMailer mailer
        , ISelrovikWhatsAppAvisos whatsApp
        , IAgendaRedactor redactor
        , IAgendaVideollamadasService videollamadas
        , IConfiguration configuration
        , ICrmPlannerAccesoService plannerAcceso)
    {
        this.dbFactory = dbFactory;
        this.httpContextAccessor = httpContextAccessor;
        config = sistemaConfig;
        this.webPush = webPush;
        this.mailer = mailer;
        selrovik = whatsApp;
        this.redactor = redactor;
        this.videollamadas = videollamadas;
        this.configuration = configuration;
        this.plannerAcceso = plannerAcceso;
    }

    /// <summary>La agenda corre solo si esta encendida en la configuracion y habilitada para la empresa.</summary>
    public static bool Habilitada(IConfiguration configuration, string alias)
        => configuration.GetValue("Settings:Agenda:Enabled", false) && FuncionesEmpresaHelper.Habilitada(configuration, "Agenda", alias);

    /// <summary>Enlace del calendario. La clave es un HMAC del usuario con una llave que nunca
    /// viaja: adivinar la URL de otro da lo mismo, y el link deja de servir solo cuando el
    /// parametro AGICS cambia de valor.</summary>
    public async Task<AgendaCalendarioDTO> CalendarioAsync(string urlApi, bool regenerar = false)
    {
        // Created before the try so the catch can return the same instance carrying the error.
        var dto = new AgendaCalendarioDTO();
        try
        {
            var (alias, usuario) = Contexto();
            if (alias == null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));

            using var db = dbFactory.CreateDbContext(alias);
            // The format pads to at least five digits: user 42 gives PrefijoIcs + "00042", while
            // 123456 stays "123456".
            var codigo = PrefijoIcs + usuario.ToString("00000");
            var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo);

            if (regenerar)
            {
                if (fila == null)
                {
                    // A new row takes the number of the first company found, or 1 if the table is
                    // empty.
                    var empres = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync() ?? 1;
                    fila = new ParametrosModel { Empres = empres, Codigo = codigo, Descri = "Agenda: link del calendario", Numer1 = 0 };
                    db.Parametros.Add(fila);
                }
                // Numer1 is the link version; a freshly created row starts at 0, so the first
                // regeneration yields version 1 and the previous key no longer matches.
                fila.Numer1 = (fila.Numer1 ?? 0) + 1;
                await db.SaveChangesAsync();
            }

            // With no row and no regeneration the version is 0, so the link stays stable until the
            // first regeneration.
            var version = (int)(fila?.Numer1 ?? 0);
            // Trimming the trailing slash avoids "//agenda" when urlApi ends in '/'; the alias is
            // escaped because it is a path segment.
            var url = $"{urlApi.TrimEnd('/')}/agenda/ical/{Uri.EscapeDataString(alias)}/{usuario}/{Clave(alias, usuario, version)}.ics";
            dto.Url = url;
            dto.Webcal = "webcal://" + url[(url.IndexOf("://", StringComparison.Ordinal) + 3)..];
            dto.Google = "https://calendar.google.com/calendar/r?cid=" + Uri.EscapeDataString(dto.Webcal);
            // Google receives the escaped webcal address, Outlook the plain http(s) address plus a
            // display name.
            dto.Outlook = "https://outlook.live.com/calendar/0/addfromweb?url=" + Uri.EscapeDataString(url) + "&name=" + Uri.EscapeDataString("Agenda de Sabio");
            return dto;
        }
        catch (Exception ex)
        {
            Registrar(ex, "armar el link del calendario");
            return Fallar(dto, CreateGenericError("No se pudo armar el link del calendario. Si vuelve a pasar, avisale al administrador.", ex, 500));
        }
    }

    private string Clave(string alias, int usuario, int version)
    {
        // The HMAC key is the SHA-256 of a fixed prefix joined with Settings:Llave, which counts
        // as empty when the setting is absent.
        var llave = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("sabio-agenda-ical|" + (configuration["Settings:Llave"] ?? string.Empty)));
        // The alias is lowercased, so different casings of the same company produce the same key.
        var mac = System.Security.Cryptography.HMACSHA256.HashData(llave, System.Text.Encoding.UTF8.GetBytes($"{alias.ToLowerInvariant()}|{usuario}|{version}"));
        // Only the first 18 of the 32 MAC bytes are kept; 18 is divisible by 3, so Base64 gives
        // exactly 24 characters with no '=' padding, and '+' and '/' are swapped for characters
        // that need no escaping in a URL path.
        return Convert.ToBase64String(mac, 0, 18).Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Serializa el payload del detalle; lo que queda por encima de U+00FF va escapado.</summary>
    internal static string Serializar(Payload p)
    {
        // Todo caracter mayor a U+00FF se escribe como \uxxxx (hex en minusculas).
        var raw = JsonSerializer.Serialize(p, Json);
        // The raw length is only the starting capacity; every escaped character grows the output
        // by five characters.
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            if (c <= 0xFF) sb.Append(c);
            else sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Colapsa los recordatorios de un mismo lote creado por el usuario: los
    /// representa el que es para el mismo usuario o, si no hay, el de menor numero, y el
    /// resto queda como su equipo.</summary>
    private static void JuntarLotes(List<QuataTia.DTOs.Agenda.AgendaItemDTO> items, int usuario)
    {
        // Only reminders created by the current user with a positive batch number are grouped, and
        // only batches of two or more rows; ToList is needed because the loop removes entries from
        // items.
        foreach (var g in items.Where(i => i.Origen == QuataTia.DTOs.Agenda.AgendaOrigen.Recordatorio && i.Lote > 0 && i.CreadoPor == usuario).GroupBy(i => i.Lote).Where(g => g.Count() > 1).ToList())
        {
            // Ordering by Numero makes grupo[0] the lowest-numbered row, the fallback
            // representative.
            var grupo = g.OrderBy(i => i.Numero).ToList();
            var aMi = grupo.FirstOrDefault(i => i.Para == usuario);
            var primero = aMi ?? grupo[0];
            // The team includes every row of the batch, the representative too; the current user
            // comes first as "Vos", then the rest by name ignoring case, with "Usuario N" when a
            // name is missing.
            primero.Equipo = grupo.Select(i => new QuataTia.DTOs.Agenda.AgendaPersonaDTO { Numero = i.Numero, Usuario = i.Para, Nombre = i.Para == usuario ? "Vos" : (i.ParaNombre ?? $"Usuario {i.Para}"), Mail = i.ParaMail, Hecho = i.Hecho, Respuesta = i.Respuesta, Asistencia = i.Asistencia })
                .OrderBy(d => d.Usuario == usuario ? 0 : 1).ThenBy(d => d.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
            // When the user is not among the recipients the representative summarizes the batch:
            // done only if every row is done, named by count (three rows give "3 personas"), and
            // with no single response.
            if (aMi == null)
            {
                primero.Hecho = grupo.All(i => i.Hecho);
                primero.ParaNombre = $"{grupo.Count} personas";
                primero.Respuesta = null;
            }
            foreach (var o in grupo.Where(i => !ReferenceEquals(i, primero))) items.Remove(o);
        }
    }

    public async Task<AgendaRespuestaDTO> AccionAsync(int numero, AgendaAccionRequestDTO request, AgendaGuardarOpciones? opciones = null)
    {
        var dto = new AgendaRespuestaDTO();
        try
        {
            var (alias, usuario) = Contexto();
            if (alias == null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
            using var db = dbFactory.CreateDbContext(alias);
            // A missing row and a row outside the agenda both report not found; the CRM flag of
            // the company affects which rows EsDeLaAgenda accepts.
            var fila = await db.Alertas.FirstOrDefaultAsync(f => f.Numero == numero);
            if (fila == null || !EsDeLaAgenda(fila.Priori, UsaCrm(alias))) return Fallar(dto, CreateNotFoundError("Ese evento ya no existe."));
            // Only the recipient (Usuari) or the creator (Propie) may act on the row.
            if (fila.Usuari != usuario && fila.Propie != usuario) return Fallar(dto, CreateUnauthorizedError("Ese evento no es tuyo."));
            // Only rows marked with Marca carry a payload; without it, repetition, attendance and
            // task lines are unavailable.
            var payload = fila.Priori == Marca ? LeerPayload(fila.Detall) : null;
            List<SabioDbContext.AlertasModel>? avisarMovido = null;
            string? avisarCreador = null;
            // Rows touched by the action, later used for meeting moves, invitations and
            // publishing; postponing a batch replaces it with the whole batch.
            var tocadas = new List<SabioDbContext.AlertasModel> { fila };
            var invitacionDeshecha = false;
            switch (request.Accion)
            {
                case AgendaAccion.Hecho:
                {
                    // A repeating event is moved to its next occurrence after its current date and
                    // time instead of closing; when Proxima finds none, the row closes.
                    if (payload != null && payload.R != AgendaRepeticion.Nunca
                        && AgendaReglas.Proxima(payload.R, payload.D, payload.A, FechaHora(fila)) is DateTime proxima)
                    {
                        MoverA(fila, proxima);
                        dto.Mensaje = $"Listo. El próximo es el {proxima:dd/MM HH:mm}.";
                    }
                    else
                    {
                        fila.Comple = 100;
                        fila.Leido = 2;
                        dto.Mensaje = "Marcado como hecho.";
                    }
                    // The creator is told in both branches, but only later and only when someone
                    // other than the creator acted.
                    avisarCreador = "lo marcó hecho";
                    break;
                }
                case AgendaAccion.Reabrir:
                {
                    // Reopening resets the progress only; Leido keeps its value.
                    fila.Comple = 0;
                    dto.Mensaje = "Vuelve a estar pendiente.";
                    break;
                }
                case AgendaAccion.Posponer:
                {
                    // The new time must be strictly in the future, and a given duration must lie
                    // within 15 to 720 minutes inclusive.
                    if (request.Hasta is not DateTime hasta || hasta <= Ahora())
                        return Fallar(dto, CreateParameterError("Elegí para cuándo, más adelante."));
                    if (request.Duracion is int pedida && (pedida < 15 || pedida > 720))
                        return Fallar(dto, CreateParameterError("La duración tiene que ser de 15 minutos a 12 horas."));
                    // The creator moves every row of the batch; a recipient moves only their own
                    // row.
                    var lote = fila.Priori == Marca && fila.Propie == usuario
                        ? await FilasDelLoteAsync(db, fila)
                        : new List<SabioDbContext.AlertasModel> { fila };
                    tocadas = lote;
                    // Notices are deferred only when options exist, the action is not silent and a
                    // positive delay is given.
                    var diferir = opciones != null && !opciones.Silencioso && opciones.DiferirAvisosSegundos > 0 ? opciones.DiferirAvisosSegundos : 0;
                    foreach (var z in lote)
                    {
                        // Every row is moved to the same minute and reopened; rows without Marca
                        // or with an unreadable payload skip the payload updates.
                        MoverA(z, SinSegundos(hasta));
                        z.Comple = 0;
                        if (z.Priori != Marca) continue;
                        var p = LeerPayload(z.Detall);
                        if (p == null) continue;
                        // The pending time before this change is kept so an invitation already
                        // waiting can retain its original schedule.
                        var pendienteAntes = p.Pa;
                        if (opciones != null)
                        {
                            p.Ia |= opciones.PorSelrovik;
                            // Silent moves cancel any pending notice; deferred moves schedule one
                            // for other recipients' rows, keeping Pv at 1 if it was already 1 and
                            // setting 2 otherwise.
                            if (opciones.Silencioso)
                            {
                                p.Pa = null;
                                p.Pv = 0;
                            }
                            else if (diferir > 0 && z.Usuari != usuario)
                            {
                                p.Pa = Ahora().AddSeconds(diferir);
                                p.Pv = p.Pv == 1 ? 1 : 2;
                            }
                        }
                        // Invitation state is handled only on the creator's own rows that head the
                        // batch (Lo not set, or equal to the row's number).
                        if (z.Propie == usuario && (p.Lo <= 0 || z.Numero == p.Lo))
                        {
                            // Undoing a pending invitation in state 2 cancels it and later stops
                            // InvitacionesAsync from sending it again.
                            if ((opciones?.Deshacer ?? false) && p.Pi == 2)
                            {
                                p.Pi = 0;
                                invitacionDeshecha = true;
                            }
                            else if (diferir > 0 && SaleInvitacion(p, p, true))
                            {
                                p.Pa = Ahora().AddSeconds(diferir);
                                // A deferred invitation keeps state 1 if it already had it or if
                                // Iv is false; otherwise it becomes 2.
                                p.Pi = p.Pi == 1 || !p.Iv ? 1 : 2;
                            }
                            else if (p.Pi > 0 && p.Pa == null)
                            {
                                p.Pa = pendienteAntes ?? Ahora();
                            }
                        }
                        // With neither notice nor invitation pending, no pending time is kept.
                        if (p.Pv == 0 && p.Pi == 0) p.Pa = null;
                        // A duration of 30 is stored as 0, so 0 stands for the 30-minute default
                        // also used when moving the meeting below; 45 is stored as 45.
                        if (request.Duracion is int duracion) p.Du = duracion == 30 ? 0 : duracion;
                        p.Ic = 0;
                        p.It = null;
                        // Mv marks a row moved by its recipient rather than by its creator; Sq
                        // grows by one with every move.
                        p.Mv = z.Usuari == usuario && z.Propie != usuario;
                        p.Sq++;
                        z.Detall = Serializar(p);
                    }
                    // Recipients are told right away only when notices are neither deferred nor
                    // silenced.
                    if (lote.Any(f => f.Usuari != usuario) && diferir == 0 && opciones?.Silencioso != true)
                        avisarMovido = lote;
                    // A recipient moving the creator's event tells the creator the new day and
                    // time, formatted with the Ar culture.
                    if (fila.Usuari == usuario && fila.Propie != usuario)
                        avisarCreador = "lo movió al " + SinSegundos(hasta).ToString("dddd d/M 'a las' HH:mm", Ar);
                    dto.Mensaje = lote.Count > 1 ? $"Movido al {hasta:dd/MM HH:mm} para las {lote.Count} personas." : $"Movido al {hasta:dd/MM HH:mm}.";
                    break;
                }
                case AgendaAccion.Responder:
                {
                    // Only the recipient may reply; the text is cut to 500 characters and
                    // sanitized, and a blank reply notifies nobody.
                    if (fila.Usuari != usuario) return Fallar(dto, CreateUnauthorizedError("Responde quien lo recibió."));
                    fila.Respue = FirebirdIso88591Text.Sanear(Limpiar(request.Texto, 500) ?? string.Empty);
                    dto.Mensaje = "Respuesta guardada.";
                    avisarCreador = string.IsNullOrWhiteSpace(fila.Respue) ? null : "respondió: " + fila.Respue.Trim();
                    break;
                }
                case AgendaAccion.Asistencia:
                {
                    if (fila.Usuari != usuario || payload == null) return Fallar(dto, CreateUnauthorizedError("Dice si va quien lo recibió."));
                    // The text must be the number of a defined attendance value; anything else is
                    // rejected before the payload changes.
                    if (!int.TryParse(request.Texto, out var asistencia) || !Enum.IsDefined((AgendaAsistencia)asistencia))
                        return Fallar(dto, CreateParameterError("Elegí si vas, si no vas o si tal vez."));
                    payload.As = asistencia;
                    fila.Detall = Serializar(payload);
                    dto.Mensaje = (AgendaAsistencia)asistencia switch
                    {
                        AgendaAsistencia.Va => "Listo: le avisamos que vas.",
                        AgendaAsistencia.NoVa => "Listo: le avisamos que no vas.",
                        AgendaAsistencia.TalVez => "Listo: le avisamos que tal vez.",
                        _ => "Listo.",
                    };
                    avisarCreador = (AgendaAsistencia)asistencia switch
                    {
                        AgendaAsistencia.Va => "va",
                        AgendaAsistencia.NoVa => "no va",
                        AgendaAsistencia.TalVez => "tal vez va",
                        _ => null,
                    };
                    break;
                }
                case AgendaAccion.Tildar:
                {
                    // The text is the line to toggle; AlternarTarea returns null when that line is
                    // not a task, and a non-null result means the payload was present.
                    var notas = payload != null && int.TryParse(request.Texto, out var linea) ? AgendaReglas.AlternarTarea(payload.N, linea) : null;
                    if (notas == null) return Fallar(dto, CreateParameterError("Esa línea ya no es una tarea: recargá la agenda."));
                    payload!.N = notas;
                    fila.Detall = Serializar(payload);
                    dto.Mensaje = null;
                    break;
                }
                default:
                    return Fallar(dto, CreateParameterError("Acción desconocida."));
            }
            // Changes are saved before any notice, meeting move or publish, so an exception in
            // those later steps returns an error even though the rows were already stored.
            await db.SaveChangesAsync();
            if (avisarMovido != null) await AvisarDestinosAsync(alias, avisarMovido, usuario, true);
            // The creator is notified only for payload rows where someone else acted.
            if (avisarCreador != null && fila.Priori == Marca && fila.Propie != usuario) await AvisarCreadorAsync(alias, fila, usuario, avisarCreador);
            if (request.Accion == AgendaAccion.Posponer && fila.Priori == Marca && fila.Propie == usuario)
            {
                // The first touched row with a meeting id supplies the meeting to move, using the
                // row's new time and a 30-minute default length.
                var conReunion = tocadas.Select(f => LeerPayload(f.Detall)).FirstOrDefault(p => p?.Ri != null);
                if (conReunion != null)
                {
                    var error = await videollamadas.MoverReunionAsync(conReunion.Rp ?? string.Empty, conReunion.Ri, fila.Asunto?.Trim() ?? string.Empty, FechaHora(fila), conReunion.Du > 0 ? conReunion.Du : 30);
                    // A failed meeting move only adds a warning to the message; the postponement
                    // stands.
                    if (error != null) dto.Mensaje += " Ojo: la reunión no se movió (" + error + "): avisá el cambio o creá otra.";
                }
                // Invitations are rerun for every touched row, except that an undone pending
                // invitation passes false.
                foreach (var f in tocadas) await InvitacionesAsync(alias, f, LeerPayload(f.Detall), !invitacionDeshecha, true);
            }
            Publicar(alias, tocadas, usuario);
            // The returned item is mapped from the saved row, and its links are filled in
            // afterwards.
            dto.Item = Mapear(fila, usuario, alias);
            if (dto.Item != null) await CompletarVinculosAsync(db, [dto.Item]);
            AgendaWorker.Despertar(alias);
            return dto;
        }
        catch (Exception ex)
        {
            // The action is logged with request?.Accion, so a null request still produces a log
            // entry.
            Registrar(ex, $"{request?.Accion} del recordatorio N° {numero}");
            return Fallar(dto, CreateGenericError("No se pudo actualizar el evento. Si vuelve a pasar, avisale al administrador.", ex, 500));
        }
    }
}
