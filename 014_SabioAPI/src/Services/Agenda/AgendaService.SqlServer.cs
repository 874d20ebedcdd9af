/*
 * Works out which change notices to send for an agenda and gathers the tracking, link and
 * recipient data that goes with them, reading from SQL Server through Entity Framework and a
 * stored procedure. SetMailsAsignados takes the time of the agenda's latest mail record as a
 * cutoff. It then compares the hours, activity and priority history before and after that cutoff
 * and turns the differences into HTML-joined message text. GenerarVinculosLinksAndMails branches
 * on the link kind and fills a DTO from GetUserIds, GetDepartamentoIds and the QRSabioUtils
 * tracking helpers. Each public method opens and disposes its own database context.
 */
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using System.IO.Compression;
using SkiaSharp;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SabioAPI.Services.Agenda;

public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
{
    /// <summary>
    /// Returns the DTO with all flags false and all texts empty when the agenda has no mail record
    /// yet, so the first mail never lists any changes.
    /// </summary>
    public async Task<AgendaMailsDTO> SetMailsAsignados(int agendaId)
    {
        AgendaMailsDTO dto = new()
        {
            AgendaId = agendaId,
            AumentarHorasMail = false,
            ActividadesHorasMail = "",
            ActividadCorreoMail = false,
            ActividadesEstadoMail = "",
            PrioridadCorreoMail = false,
            PrioridadMail = ""
        };

        using SabioDbContext.SabioDbContext db = new();
        {
            // Tracking is switched off because the method only reads, and most queries below also
            // use AsNoTracking.
            db.ChangeTracker.AutoDetectChangesEnabled = false;

            // The newest mail record's created_at becomes the cutoff ts. Each history section
            // compares the value at or before ts with the newest value.
            AgendaMailsModel? rub = await db.AgendaMails
            .Where(x => x.agenda_id == agendaId)
            .OrderByDescending(x => x.created_at)
            .FirstOrDefaultAsync();

            DateTime? ts = rub?.created_at;
            if (ts == null)
            {
                return dto;
            }

            bool aumentarHoras = false;
            List<string> actividadesHoras = [];

            // AUMENTO EN LAS HORAS
            HistorialHorasAsignadasModel? ultimoHorasRegistro = await db.HistorialHorasAsignadas
            .AsNoTracking()
            .Where(x => x.agenda_id == agendaId)
            .OrderByDescending(x => x.fecha)
            .FirstOrDefaultAsync();

            if (ultimoHorasRegistro != null)
            {
                // Holds every hours record after the cutoff in ascending date order, so each one
                // can be compared with the record just before it.
                List<HistorialHorasAsignadasModel> registrosRecientesHoras = await db.HistorialHorasAsignadas
                   .AsNoTracking()
                   .Where(x => x.agenda_id == agendaId && x.fecha > ts)
                   .OrderBy(x => x.fecha)
                   .ToListAsync();

                HistorialHorasAsignadasModel? ultimoRegistroHorasAnterior = await db.HistorialHorasAsignadas
                    .AsNoTracking()
                    .Where(x => x.agenda_id == agendaId && x.fecha <= ts)
                    .OrderByDescending(x => x.fecha)
                    .FirstOrDefaultAsync();

                // -1 marks that no record exists at or before the cutoff, and the agenda's current
                // cantidad is used instead. A stored quantity of exactly -1 would also take this
                // fallback.
                decimal valorHorasAnterior = ultimoRegistroHorasAnterior?.cantidad ?? -1;
                if (valorHorasAnterior == -1)
                {
                    AgendaModel? agenda = await db.Agendas
                        .AsNoTracking()
                        .Where(x => x.id == agendaId)
                        .FirstOrDefaultAsync();
                    if (agenda != null) valorHorasAnterior = agenda.cantidad;
                }

                // The flag is set whenever the newest quantity differs from the baseline, even if
                // every step is a decrease and no message line is added.
                if (valorHorasAnterior != ultimoHorasRegistro.cantidad)
                {
                    aumentarHoras = true;
                    decimal cantidadHoras;
                    for (int i = 0; i < registrosRecientesHoras.Count; i++)
                    {
                        HistorialHorasAsignadasModel registroHora = registrosRecientesHoras[i];
                        // The first step is measured against the baseline, later ones against the
                        // previous record. For example, baseline 2.0 and records 3.5, 3.0, 4.25
                        // give steps 1.5, -0.5 and 1.25. Only the positive steps, 1.5 and 1.25,
                        // produce lines.
                        cantidadHoras = i == 0
                            ? registroHora.cantidad - valorHorasAnterior
                            : registroHora.cantidad - registrosRecientesHoras[i - 1].cantidad;

                        if (cantidadHoras > 0)
                        {
                            // Converting to whole seconds drops fractions of a second. TotalHours
                            // is truncated and Minutes is the remainder, so 1.25 gives 4500
                            // seconds, shown as 1h 15m.
                            int cantidad_segundos = (int)(cantidadHoras * 3600);
                            System.TimeSpan timeSpan = System.TimeSpan.FromSeconds(cantidad_segundos);

                            int horas = (int)timeSpan.TotalHours;
                            int minutos = timeSpan.Minutes;

                            actividadesHoras.Add($"Se ha añadido {horas}h {minutos}m de a la agenda el día {registroHora.fecha.ToString("dd/MM/yyyy")}.");
                        }
                    }
                }
            }

            //CAMBIOS EN LA ACTIVIDAD
            bool actividadCorreo = false;
            List<string> actividadesCambiosEstado = [];

            HistorialActividadesModel? ultimoRegistrotActividad = await db.HistorialActividades
            .AsNoTracking()
            .Where(x => x.agenda_id == agendaId)
            .OrderByDescending(x => x.fecha)
            .FirstOrDefaultAsync();

            if (ultimoRegistrotActividad != null)
            {
                // Activity records after the cutoff, oldest first. Only the first of them is read
                // below.
                List<HistorialActividadesModel> registrosRecientesActividad = await db.HistorialActividades
                    .AsNoTracking()
                    .Where(x => x.agenda_id == agendaId && x.fecha > ts)
                    .OrderBy(x => x.fecha)
                    .ToListAsync();

                HistorialActividadesModel? ultimoRegistroActividadAnterior = await db.HistorialActividades
                    .AsNoTracking()
                    .Where(x => x.agenda_id == agendaId && x.fecha <= ts)
                    .OrderByDescending(x => x.fecha)
                    .FirstOrDefaultAsync();

                // Same -1 fallback as for hours, using the agenda's current actividad_id when no
                // record exists at or before the cutoff.
                int valorActividadAnterior = ultimoRegistroActividadAnterior?.actividad_id ?? -1;
                if (valorActividadAnterior == -1)
                {
                    AgendaModel? agenda = await db.Agendas
                        .AsNoTracking()
                        .Where(x => x.id == agendaId)
                        .FirstOrDefaultAsync();
                    if (agenda != null) valorActividadAnterior = agenda.actividad_id;
                }

                // A change is detected by comparing activity ids, while the wording comes from
                // actividad_estado.
                if (valorActividadAnterior != ultimoRegistrotActividad.actividad_id)
                {
                    // Takes the state of the earliest record after the cutoff. When that list is
                    // empty the state is null and the default branch adds nothing.
                    int? estado = registrosRecientesActividad?.FirstOrDefault()?.actividad_estado;
                    // Only states 1 and 2 raise actividadCorreo. States 0 and 3 add text but leave
                    // the flag false, and any other value adds neither.
                    switch (estado)
                    {
                        case 0:
                            actividadesCambiosEstado.Add($"Agregada.");
                            break;
                        case 1:
                            actividadCorreo = true;
                            actividadesCambiosEstado.Add($"Iniciada.");
                            break;
                        case 2:
                            actividadCorreo = true;
                            actividadesCambiosEstado.Add($"Pausada.");
                            break;
                        case 3:
                            actividadesCambiosEstado.Add($"Finalizada.");
                            break;
                        default:
                            break;
                    }
                }
            }

            // CAMBIOS PRIORIDAD
            bool prioridadCorreo = false;
            string texto = "";

            // Priority uses only the newest record and the baseline, with no list of intermediate
            // changes.
            HistorialPrioridadTareaModel? ultimoRegistroPrioridad = await db.HistorialPrioridadTarea
            .AsNoTracking()
            .Where(x => x.agenda_id == agendaId)
            .OrderByDescending(x => x.fecha)
            .FirstOrDefaultAsync();

            if (ultimoRegistroPrioridad != null)
            {
                HistorialPrioridadTareaModel? ultimoRegistroPrioridadAnterior = await db.HistorialPrioridadTarea
                .AsNoTracking()
                .Where(x => x.agenda_id == agendaId && x.fecha <= ts)
                .OrderByDescending(x => x.fecha)
                .FirstOrDefaultAsync();

                int valorPrioridadAnterior = ultimoRegistroPrioridadAnterior?.prioridad_id ?? -1;
                if (valorPrioridadAnterior == -1)
                {
                    AgendaModel? agenda = await db.Agendas
                        .AsNoTracking()
                        .Where(x => x.id == agendaId)
                        .FirstOrDefaultAsync();
                    if (agenda != null) valorPrioridadAnterior = agenda.prioridad_id;
                }

                // A priority that changed after the cutoff and then changed back to its old value
                // counts as no change.
                if (valorPrioridadAnterior != ultimoRegistroPrioridad.prioridad_id)
                {
                    prioridadCorreo = true;
                    // Ids outside 0–3 still set prioridadCorreo but leave the text empty.
                    texto = ultimoRegistroPrioridad.prioridad_id switch
                    {
                        0 => "Baja.",
                        1 => "Media.",
                        2 => "Alta.",
                        3 => "Urgente.",
                        _ => "",
                    };
                }
            }

            dto.AumentarHorasMail = aumentarHoras;
            // Lines are joined with HTML breaks, so an empty list gives an empty string.
            dto.ActividadesHorasMail = string.Join("<br>", actividadesHoras);
            dto.ActividadCorreoMail = actividadCorreo;
            dto.ActividadesEstadoMail = string.Join("<br>", actividadesCambiosEstado);
            dto.PrioridadCorreoMail = prioridadCorreo;
            dto.PrioridadMail = texto;
            return dto;
        }
    }

    /// <summary>
    /// Fills only the fields that belong to the given kind. Every other field keeps the empty
    /// defaults set below, and the default branch returns those defaults unchanged.
    /// </summary>
    public async Task<AgendaVinculosDTO> GenerarVinculosLinksAndMails(AgendaVinculo tipo, int tipoId, string texto)
    {
        AgendaVinculosDTO dto = new AgendaVinculosDTO()
        {
           TrackingLink = "",
           TrackingActivo = false,
           TrackingInactivoRazon = "",
           MailMessageID = "",
        };

        using SabioDbContext.SabioDbContext db = new();
        {
            int generadalogs = 0;
            bool activo = false;
            string logsLink = "";

            switch (tipo)
            {
                case AgendaVinculo.Departamento:
                    // The stored procedure must return exactly one row, because Single throws when
                    // it returns none or several. The tipo value 0, 1 or 2 is passed the same way
                    // to EsTrackingActivo.
                    generadalogs = (await db.QueryAsync<int>(
                        "dbo.SP__SeleccionarLogCambiosDTO",
                        new { tipo = 0, agendaId = tipoId, obtenerCambiosDataActual = false })).Single();

                    logsLink = await GenerarLink(tipo, tipoId, generadalogs);

                    // The outer context is passed in, while GetDepartamentoIds and GetUserIds each
                    // open a context of their own.
                    activo = await QRSabioUtils.EsTrackingActivo(db, tipoId, 0);

                    // In this branch only department ids are loaded. The user and board branches
                    // load user pairs instead.
                    dto.ActingDtIds = await GetDepartamentoIds(tipoId);
                    dto.TrackingLink = logsLink;
                    dto.TrackingActivo = activo;

                    break;
               case AgendaVinculo.Usuario:
                    generadalogs = (await db.QueryAsync<int>(
                        "dbo.SP__SeleccionarLogCambiosDTO",
                        new { tipo = 1, agendaId = tipoId, obtenerCambiosDataActual = false })).Single();
                    logsLink = await GenerarLink(tipo, tipoId, generadalogs);
                    activo = await QRSabioUtils.EsTrackingActivo(db, tipoId, 1);

                    dto.ActingUserIds = await GetUserIds(tipoId);
                    dto.TrackingLink = logsLink;
                    dto.TrackingActivo = activo;

                    break;
                case AgendaVinculo.TareaBoard:
                    generadalogs = (await db.QueryAsync<int>(
                        "dbo.SP__SeleccionarLogCambiosDTO",
                        new { tipo = 2, agendaId = tipoId, obtenerCambiosDataActual = false })).Single();
                    logsLink = await GenerarLink(tipo, tipoId, generadalogs);
                    activo = await QRSabioUtils.EsTrackingActivo(db, tipoId, 2);

                    dto.ActingUserIds = await GetUserIds(tipoId);
                    dto.TrackingLink = logsLink;
                    dto.TrackingActivo = activo;

                    break;
                // Skips the log procedure. Here texto is passed to the click-tracking helper, and
                // tipoId is used only to look up recipients.
                case AgendaVinculo.Mail:

                    // Builds a new unique value on each call, wrapped in angle brackets in the
                    // form a mail Message-ID header uses.
                    string mailMessageId = "<" + Guid.NewGuid() + "@mail.example>";

                    // Both tracking links are created before the recipient lookup, so they exist
                    // even if that lookup throws.
                    string linkTracking = await QRSabioUtils.InsertarClickTrackingAsync(texto);
                    string linkUnsubscribe = await QRSabioUtils.InsertarClickTrackingUnsubscribeAsync();

                    dto.ActingUserIds = await GetUserIds(tipoId);
                    dto.TrackingEmailLink = linkTracking;
                    dto.UnsubscribeLink = linkUnsubscribe;
                    dto.MailMessageID = mailMessageId;


                    break;
                default:
                    break;
            }
        }
        return dto;
    }

    /// <summary>
    /// Returns only departments whose link row is enabled for this agenda. When none match, the
    /// list is empty, not null.
    /// </summary>
    public async Task<List<int>?> GetDepartamentoIds(int agendaId)
    {
        using SabioDbContext.SabioDbContext db = new();
        {
            db.ChangeTracker.AutoDetectChangesEnabled = false;

            List<int>? list = await db.DepartamentosActings.Where(x => x.agendaId == agendaId && x.habilitado).Select(x => x.departamentoId).ToListAsync();

            return list;
        }
    }

    /// <summary>
    /// Unlike departments, user rows are not filtered by an enabled flag.
    /// </summary>
    public async Task<List<it<int,string>>?> GetUserIds(int agendaId)
    {
        using SabioDbContext.SabioDbContext db = new();
        {
            db.ChangeTracker.AutoDetectChangesEnabled = false;

            // Item1 takes the row's own id and Item2 takes acting_id, so Item1 is not a user id.
            List<it<int, string>>? list = await db.UserActings.Where(x => x.agenda_id == agendaId).Select(x => new it<int, string>() { Item1 = x.id, Item2 = x.acting_id}).ToListAsync();

            return list;
        }
    }

    private Task<string> GenerarLink(AgendaVinculo tipo, int tipoId, int numeroLog)
    {
        return Task.FromResult("");
    }

    /// <summary>
    /// Opens a context only for the tracking check and passes tipo through unchanged, so callers
    /// use the same 0, 1 and 2 codes as above.
    /// </summary>
    public async Task<bool> PuedeCompartirA(int tipoId, int tipo)
    {
        using SabioDbContext.SabioDbContext db = new();
        {
            return await QRSabioUtils.EsTrackingActivo(db, tipoId, tipo);
        }
    }
}
