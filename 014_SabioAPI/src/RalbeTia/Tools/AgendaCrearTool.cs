/*
 * Creates and saves one agenda event from a single agent call, with the date and hour resolved on
 * the server. ExecuteAsync checks the title, hour and date, loads the agenda data, builds a save
 * request with defaults, and lets Completar apply the optional fields. It then resolves people and
 * groups, asks for confirmation of outside mails, and attaches links and a video call before
 * CrearAsync saves the event. Each failed check before that call returns ToolResult.Error without
 * saving. After saving, notices gathered along the way become a reply text for the model.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Agenda;
using SabioAPI.RalbeTia.WhatsApp;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// "agenda_crear": crea y graba un evento, con UNA sola llamada. La fecha y la hora llegan como las
/// dijo el usuario ("el primero", "el jueves") y el servidor las calcula; no se re-pregunta lo que
/// ya se dijo.
/// </summary>
public sealed class AgendaCrearTool : IAgentTool
{
    /// <summary>
    /// Also passed to the outside-mail confirmation, so a pending choice is tied to this tool.
    /// </summary>
    public const string ToolName = "agenda_crear";

    /// <summary>
    /// Used to load the agenda data and, after creation, for links and the attachment.
    /// </summary>
    private readonly IAgendaService agenda;
    /// <summary>
    /// Used both for the early stop check in ExecuteAsync and for the actual create call.
    /// </summary>
    private readonly AgendaSelrovikService selrovik;
    private readonly FichasParque fichas;
    private readonly IAgendaVideollamadasService videollamadas;
    /// <summary>
    /// Supplies the default WhatsApp flag of each new request.
    /// </summary>
    private readonly SelrovikCanalTurno canal;
    private readonly IEleccionPendiente elecciones;

    public AgendaCrearTool(
        IAgendaService agenda,
        AgendaSelrovikService selrovik,
        FichasParque fichas,
        IAgendaVideollamadasService videollamadas,
        SelrovikCanalTurno canal,
        IEleccionPendiente elecciones)
    {
        this.agenda = agenda;
        this.selrovik = selrovik;
        this.fichas = fichas;
        this.videollamadas = videollamadas;
        this.canal = canal;
        this.elecciones = elecciones;
        // Armar is static and reads no instance state, so the descriptor is built once per
        // instance and the fields above are not needed for it.
        Descriptor = Armar();
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Starts from the event fields shared through AgendaToolComun.CamposDelEvento and adds the
    /// three fields only creation has. The schema requires just titulo, which matches the
    /// description's rule of creating with whatever arrives.
    /// </summary>
    private static ToolDescriptor Armar()
    {
        var props = new JsonObject();
        AgendaToolComun.CamposDelEvento(props);
        // Names are kept as dictated; AgendaToolComun.Personas matches them later against the
        // loaded agenda data.
        props["personas"] = AgendaToolComun.Textos(
            "Otros USUARIOS del sistema que también lo tienen, con el nombre como lo dijo (aunque venga mal dictado: el servidor lo encuentra). Ej.: \"también José y Patricia\", \"agendale a José\", \"invitá a Martín Sosa\". Alguien de afuera (el contador, un cliente) no va acá: va en el título.");
        props["grupos"] = AgendaToolComun.Textos(
            "Grupos de usuarios (nombre o número): uno para cada integrante.");
        // When absent, ExecuteAsync treats it as true.
        props["para_mi"] = AgendaToolComun.Campo("boolean",
            "false cuando es SOLO para otros (\"recordale a José que…\"). Default true: el usuario también lo tiene.");

        return new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Crea un evento en la agenda. LO GRABA DE VERDAD, no es borrador: la tarjeta del portal trae
                Editar y Deshacer, y el aviso a las otras personas sale recién a los 10 segundos (si deshace
                antes, no se enteran).

                NUNCA PREGUNTES ANTES DE CREAR. Ni el día, ni la hora, ni para quién, ni "¿confirmás?". Con lo
                que haya, creálo ya: equivocarse cuesta un toque en la tarjeta; preguntar, una vuelta entera y
                un usuario harto. Lo único obligatorio es el título.
                - El pedido suele venir DICTADO POR VOZ, con palabras mal transcriptas y frases cortadas
                  ("Meet con sol ara" puede ser "con Solara"; "Raúl Andrés" puede ser "Raúl Andrade"). Interpretá
                  lo más probable y seguí; si después corrige, cambialo con agenda_modificar.
                - fecha: como la dijo ("el primero", "el jueves", "mañana"); el servidor la calcula. Sin día:
                  hoy si la hora no pasó, si no mañana.
                - hora: sin hora, no la mandes (09:00).
                - Varios eventos distintos = una llamada por evento. Si los dice como días seguidos ("el lunes…,
                  el martes… y el miércoles…"), van en orden: mandá cada `fecha` como yyyy-MM-dd para que ninguno
                  caiga antes que el anterior (si el lunes es el de la semana que viene, el miércoles también).

                PARA QUIÉN: el usuario siempre lo tiene (salvo "recordale a Pedro que…": para_mi false). Los
                nombres de compañeros que quiere que también lo tengan van en `personas` ("también José y
                Patricia", "agendale a José", "que vengan Pablo y Maxi"); no los busques antes con
                agenda_buscar. Si un nombre no es usuario, el evento se crea igual sin esa persona y te lo
                dice; si coincide con varios, te pide `elegir` (lo único que se pregunta). Alguien de afuera
                ("llamada con el contador", "reunión con Ortúzar", "visitar al cliente") no suma personas: va en
                el título.

                Color, repetición, aviso, tareas, link y mail sólo si los pidió o se deducen claro ("todos los
                lunes" = semanal lunes; "en verde" = color verde).
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = props,
                ["required"] = new JsonArray { "titulo" }
            },
            Category = ToolCategory.Catalog,
            RequiredCapability = "agent.agenda",
            Grupo = GruposDeTools.Agenda,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 4000, TimeoutSeconds: 45)
        };
    }

    /// <summary>
    /// A null, empty or whitespace-only title gives the plain "Agendando" label.
    /// </summary>
    public string? DescribeCall(JsonElement arguments)
    {
        var titulo = ToolArguments.GetString(arguments, "titulo")?.Trim();
        return string.IsNullOrEmpty(titulo) ? "Agendando" : $"Agendando «{titulo}»";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // When Cortar returns a result, it is returned as is, before any argument is read.
        var corte = AgendaToolComun.Cortar(this.selrovik, context, true);
        if (corte is not null) return corte;

        var titulo = ToolArguments.GetString(arguments, "titulo")?.Trim();
        if (string.IsNullOrEmpty(titulo))
            return ToolResult.Error("Falta el título: qué es.");

        var ahora = AgendaToolComun.Ahora();
        // The 9:00 fallback only survives when hora is missing or blank, because the next check
        // rejects any non-blank hour that fails to parse. For example, "diez" returns an error,
        // while no hour gives 09:00.
        var hora = AgendaToolComun.Hora(ToolArguments.GetString(arguments, "hora")) ?? TimeSpan.FromHours(9);
        if (!string.IsNullOrWhiteSpace(ToolArguments.GetString(arguments, "hora"))
            && AgendaToolComun.Hora(ToolArguments.GetString(arguments, "hora")) is null)
            return ToolResult.Error($"No entendí la hora «{ToolArguments.GetString(arguments, "hora")}»: mandala como HH:mm (no le preguntes al usuario).");

        // Sin fecha: hoy si la hora no pasó, si no mañana.
        var corrido = (string?)null;
        DateTime dia;
        if (string.IsNullOrWhiteSpace(ToolArguments.GetString(arguments, "fecha")))
        {
            // Example: at 15:00 with hour 09:00, today 09:00 is not later than now, so the day
            // becomes tomorrow; with hour 18:00 it stays today.
            dia = ahora.Date + hora > ahora ? ahora.Date : ahora.Date.AddDays(1);
        }
        else if (AgendaToolComun.FechaDicha(ToolArguments.GetString(arguments, "fecha"), ahora) is { } dicha)
        {
            // Si junto con la fecha dice un día de la semana que no coincide, se devuelve el error.
            if (AgendaToolComun.DiaDeSemanaQueNoCoincide(ToolArguments.GetString(arguments, "fecha"), dicha) is { } choque)
                return ToolResult.Error(choque);
            // A said date is only kept when any weekday named with it agrees.
            dia = dicha;
        }
        else
        {
            return ToolResult.Error($"No entendí el día «{ToolArguments.GetString(arguments, "fecha")}»: mandalo como yyyy-MM-dd, calculado desde hoy ({AgendaToolComun.AhoraTexto()}). No le preguntes al usuario.");
        }

        // Only a said date that resolves to today can reach this branch, since the no-date branch
        // already picks a future moment. The corrido text later becomes the first notice in the
        // reply.
        if (dia == ahora.Date && dia + hora <= ahora)
        {
            // La hora de hoy ya pasó: queda para mañana, y se avisa.
            dia = dia.AddDays(1);
            corrido = "la hora de hoy ya había pasado: quedó para mañana";
        }
        // Loaded only after the date is valid; it provides the user id and the data used to
        // resolve people, groups and outside mails.
        var datos = await agenda.ObtenerAsync();
        if (!datos.Success)
            return ToolResult.Error(datos.Error?.Detail ?? "No se pudo abrir la agenda.");

        // Defaults: 30 minutes, a random color, and Dias set to the chosen day's weekday.
        // Completar may override each of these.
        var pedido = new AgendaGuardarRequestDTO
        {
            Titulo = titulo,
            FechaHora = dia + hora,
            Duracion = 30,
            Color = AgendaColores.AlAzar(),
            Dias = new List<int> { (int)dia.DayOfWeek },
            PorWhatsApp = this.canal.WhatsApp
        };

        // Completar also truncates the title to 100 characters on pedido, while titulo keeps the
        // full text used in the later notices.
        if (Completar(arguments, pedido) is { } motivo)
            return ToolResult.Error(motivo);

        // Un evento sin repetición no se crea en el pasado.
        if (pedido.Repeticion == AgendaRepeticion.Nunca && pedido.FechaHora <= AgendaToolComun.Ahora())
            return ToolResult.Error($"Esa fecha y hora ya pasaron (ahora es {AgendaToolComun.AhoraTexto()}). Revisá el día.");

        // A non-null alerta stops here; malDichos carries softer notes about names that are passed
        // on to the user.
        var (ids, alerta, malDichos) = AgendaToolComun.Personas(AgendaToolComun.Lista(arguments, "personas"), datos);
        if (alerta is not null) return ToolResult.Error(alerta);

        var (grupos, problemaGrupo) = AgendaToolComun.Grupos(AgendaToolComun.Lista(arguments, "grupos"), datos);
        if (problemaGrupo is not null) return ToolResult.Error(problemaGrupo);

        // Para el usuario del portal. "agendale a José" es para otro: si queda más gente, va sin él.
        var paraMi = ToolArguments.GetBool(arguments, "para_mi") ?? true;
        // Example: para_mi false with personas ["José"] removes the user. With para_mi false and
        // no people or groups, the user is still inserted, so the event always has someone.
        // Insert(0) puts the user first.
        if (paraMi || ids.Count == 0 && grupos.Count == 0)
            ids.Insert(0, datos.Usuario);
        else
            ids.Remove(datos.Usuario);

        // Distinct removes the user if they were also named in personas.
        pedido.Personas = ids.Distinct().ToList();
        pedido.Grupos = grupos;

        // Aviso por mail sin direcciones: va al mail de las personas de la agenda.
        if (pedido.PorMail && string.IsNullOrWhiteSpace(pedido.Mails))
            pedido.MailPersonas = true;

        // Mails a direcciones de afuera: se piden confirmar antes de grabar.
        if (pedido.PorMail)
        {
            // The valid addresses are filtered against the agenda data by MailsDeAfuera. If
            // ConfirmarMailsDeAfuera returns a result, it is returned before anything is saved,
            // along with a string joining title, link and notes with '|'.
            var (validos, _) = CuboEnvioAgenda.Destinatarios(pedido.Mails);
            if (AgendaToolComun.ConfirmarMailsDeAfuera(this.elecciones, context, ToolName,
                    AgendaToolComun.MailsDeAfuera(validos, datos), titulo,
                    $"{pedido.Titulo}|{pedido.Link}|{pedido.Notas}") is { } sinConfirmar)
                return sinConfirmar;
        }

        // This is the same list object as malDichos, not a copy, so every notice added below also
        // lands in malDichos.
        var avisosDeVinculo = malDichos;
        // An empty array is passed as the current links because the event does not exist yet.
        var (vinculos, sugeridos, reglasVinculo) = await AgendaToolComun.VinculosAsync(this.agenda, arguments, Array.Empty<AgendaVinculoItemDTO>(), this.fichas.Para(context.Principal));
        pedido.Vinculos = vinculos;

        // When a colleague is found through the client link, they are added once, and the "no hay
        // un cliente" notes are dropped because they would contradict that.
        if (AgendaToolComun.CompaneroEnCliente(arguments, datos, vinculos, sugeridos) is { } cliente)
        {
            if (!pedido.Personas.Contains(cliente)) pedido.Personas.Add(cliente);
            reglasVinculo.RemoveAll(n => n.StartsWith("no hay un cliente", StringComparison.Ordinal));
        }

        avisosDeVinculo.AddRange(reglasVinculo);

        // A video call that could not be set up becomes a notice instead of stopping the creation.
        if (await AgendaToolComun.VideollamadaAsync(this.videollamadas, arguments, pedido) is { } sinMeet)
            avisosDeVinculo.Add(sinMeet);

        // This is the only save; every earlier return leaves the agenda untouched.
        var resultado = await this.selrovik.CrearAsync(pedido, sugeridos);
        if (resultado.Error is not null || resultado.Registro is null)
            return ToolResult.Error(resultado.Error ?? "No se pudo crear.");

        // The first item is taken as the created event; its Numero keys the attachment and the
        // result data.
        var item = resultado.Items[0];

        // Runs after saving, so a problem here is only reported as a notice and the event remains.
        var adjunto = await AgendaToolComun.AdjuntarAsync(this.agenda, item.Numero, arguments, context, true, cancellationToken);
        if (adjunto is not null)
            avisosDeVinculo.Add(adjunto);

        await AgendaToolComun.EmitirAsync(context, resultado.Registro, titulo, cancellationToken);

        // Day and time come from the saved item, not the request, and the time is formatted with
        // AgendaToolComun.Ar.
        var nota = new System.Text.StringBuilder("Creado y guardado para el ").Append(AgendaToolComun.DiaTexto(item.FechaHora))
            .Append(" a las ").Append(item.FechaHora.ToString("HH:mm", AgendaToolComun.Ar))
            .Append(" (hoy es ").Append(AgendaToolComun.AhoraTexto()).Append("). ");
        nota.Append(AgendaToolComun.Linea(item, datos.Usuario)).Append('.');
        nota.Append(" Color ").Append(AgendaToolComun.NombreColor(pedido.Color)).Append('.');
        // Inserted at index 0 so the moved-to-tomorrow notice is told first.
        if (corrido is not null)
            avisosDeVinculo.Insert(0, corrido);
        if (AgendaToolComun.SinMail(item, pedido, datos.Usuario) is { } aviso)
            avisosDeVinculo.Add(aviso);
        if (avisosDeVinculo.Count > 0)
            nota.Append(" Para decirle al usuario en la misma respuesta: ")
                .Append(string.Join("; ", avisosDeVinculo)).Append('.');

        // The 10 seconds matches the delay promised in the tool description.
        if (resultado.Registro.AvisoA is { } hacia)
            nota.Append(" El aviso a ").Append(hacia).Append($" sale en {10} segundos.");

        // Tells the model how to word its reply, since the portal card already shows the details.
        nota.Append("\n\nLa tarjeta del portal ya muestra el evento completo, con Deshacer. Tu respuesta: UNA oración en negrita que diga qué quedó hecho, con el día y la hora como los devolvió esta tool (\"mañana, viernes 3/10, a las 10:00\"), y lo que no se pudo, si algo. Sin listas de fecha, hora ni personas, y sin bloques sabio-view.");

        // personas reports at least 1 even when the saved item lists no team.
        return ToolResult.Ok(nota.ToString(),
            new Dictionary<string, object?> { ["evento"] = item.Numero, ["personas"] = Math.Max(1, item.Equipo.Count) });
    }

    /// <summary>Aplica los campos sueltos de los argumentos sobre un pedido base (fecha/hora ya
    /// calculadas). Devuelve el motivo si algún campo no vale; si no, null.</summary>
    internal static string? Completar(JsonElement a, AgendaGuardarRequestDTO p)
    {
        // A blank title leaves the request unchanged; longer titles are cut at 100 characters.
        if (ToolArguments.GetString(a, "titulo")?.Trim() is { Length: > 0 } t)
            p.Titulo = t.Length > 100 ? t[..100] : t;

        // Example: 5 becomes 15 and 1000 becomes 720.
        if (ToolArguments.GetInt(a, "duracion_minutos") is { } dur)
            p.Duracion = Math.Clamp(dur, 15, 720);
        // An unrecognised color keeps the current one instead of failing.
        if (AgendaToolComun.Tiene(a, "color"))
            p.Color = AgendaToolComun.Color(ToolArguments.GetString(a, "color")) ?? p.Color;
        if (AgendaToolComun.Repeticion(ToolArguments.GetString(a, "repeticion")) is { } rep)
        {
            // A negative enum value is how an unknown repetition word comes back, so it is
            // rejected here.
            if ((int)rep < 0) return "`repeticion` acepta: nunca | diaria | dias_habiles | semanal | mensual | anual.";
            p.Repeticion = rep;
        }
        var dias = AgendaToolComun.Lista(a, "dias");
        // Giving days turns a non-repeating event into a weekly one; for example, "lunes,
        // miércoles" with no repeticion becomes Semanal on those two days.
        if (dias.Count > 0)
        {
            if (AgendaToolComun.Dias(dias) is not { Count: > 0 } d)
                return "`dias` son nombres de días: lunes, martes, miércoles…";
            p.Dias = d;
            if (p.Repeticion == AgendaRepeticion.Nunca) p.Repeticion = AgendaRepeticion.Semanal;
        }
        // Semanal sin días de la semana: el del primer encuentro.
        if (p.Repeticion == AgendaRepeticion.Semanal && p.Dias.Count == 0)
            p.Dias = new List<int> { (int)p.FechaHora.DayOfWeek };
        // Clamped between zero and one week in minutes (10080).
        if (ToolArguments.GetInt(a, "aviso_minutos") is { } aviso)
            p.AvisoPrevio = Math.Clamp(aviso, 0, 60 * 24 * 7);

        // When the key is present it replaces the notes, even with empty text.
        if (AgendaToolComun.Tiene(a, "notas"))
            p.Notas = ToolArguments.GetString(a, "notas")?.Trim();
        // Appended on a new line after the existing notes.
        if (ToolArguments.GetString(a, "agregar_notas")?.Trim() is { Length: > 0 } mas)
            p.Notas = string.IsNullOrWhiteSpace(p.Notas) ? mas : p.Notas.TrimEnd() + "\n" + mas;
        // The 400-character limit is checked after tasks are merged, so notes and tasks count
        // together.
        p.Notas = AgendaToolComun.ConTareas(p.Notas, AgendaToolComun.Lista(a, "tareas"));
        if (p.Notas?.Length > 400)
            return $"Las notas y tareas juntas pueden tener hasta {400} caracteres (quedaban {p.Notas.Length}): resumilas y mandalas enteras en `notas`.";

        // An empty link clears the current one; a non-empty link must pass
        // AgendaReglas.LinkValido.
        if (AgendaToolComun.Tiene(a, "link"))
        {
            var link = ToolArguments.GetString(a, "link")?.Trim();
            if (!string.IsNullOrEmpty(link) && !AgendaReglas.LinkValido(link))
                return "El link tiene que ser una dirección completa (https://…).";
            p.Link = string.IsNullOrEmpty(link) ? null : link;
        }

        if (ToolArguments.GetInt(a, "insistir_minutos") is { } seg)
            p.Insistir = AgendaToolComun.Insistir(seg);

        var mails = AgendaToolComun.Lista(a, "mails");
        if (mails.Count > 0)
        {
            var (validos, _) = CuboEnvioAgenda.Destinatarios(p.Mails);
            p.Mails = string.Join(", ", validos.Concat(mails).Distinct(StringComparer.OrdinalIgnoreCase));
            p.PorMail = true;
        }

        // Read after mails, so por_mail false turns mail off even when addresses were just added.
        if (ToolArguments.GetBool(a, "por_mail") is { } porMail)
        {
            p.PorMail = porMail;
            // Con aviso por mail, también va al mail de las personas de la agenda.
            if (porMail) p.MailPersonas = true;
        }
        // Overrides the default that ExecuteAsync takes from canal.
        if (ToolArguments.GetBool(a, "por_whatsapp") is { } porWhatsapp)
            p.PorWhatsApp = porWhatsapp;

        // Null means every field was accepted.
        return null;
    }
}
