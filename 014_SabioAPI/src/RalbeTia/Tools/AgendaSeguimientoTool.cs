/*
 * Turns meeting follow-ups sent by the model into agenda tasks. It checks that there are 1 to 15
 * tasks, opens the user's agenda once and, if given, loads the source event. Each titled task gets
 * an owner, date and time and becomes one save request; untitled ones are skipped. All requests
 * are then created in one call, and a single card is emitted for the batch. A person who cannot be
 * resolved leaves the task with the user and adds a note for the reply. A lookup error aborts the
 * whole batch before anything is created.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El pendiente de después de una reunión: de lo que salió de hablar se sacan tareas con
/// responsable y fecha, en lugar de dejarlo en un párrafo.
/// </summary>
public sealed class AgendaSeguimientoTool : IAgentTool
{
    public const string ToolName = "agenda_seguimiento";

    private readonly IAgendaService _agenda;
    private readonly AgendaSelrovikService _selrovik;

    public AgendaSeguimientoTool(IAgendaService agenda, AgendaSelrovikService selrovik)
    {
        _agenda = agenda;
        _selrovik = selrovik;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Convierte lo que quedó de una reunión en tareas con responsable: \"de esta reunión: José manda el\r\n" +
            "presupuesto el jueves, Ana llama al banco y yo reviso el contrato\", o notas / una transcripción\r\n" +
            "pegada. Crea todas de una (graba de verdad, una sola tarjeta con un Deshacer; a cada responsable le\r\n" +
            "llega el aviso a los 10 segundos). Después se siguen desde la agenda (\"lo que mandaste y no hicieron\").\r\n\r\n" +
            "Sacá vos las tareas del texto: una por cosa concreta que alguien tiene que hacer, con verbo\r\n" +
            "(\"Mandar el presupuesto a Ferrán\"). `responsable`: el nombre como lo dijo (vacío o \"yo\" = el\r\n" +
            "usuario); si no es usuario del sistema, la tarea queda para el usuario y se dice. `fecha` como la\r\n" +
            "dijo (\"el jueves\"); sin fecha: el próximo día hábil. Sin hora: 09:00. No preguntes: creálas.\r\n" +
            "`evento`: el # de la reunión de la que salen, si la sabés (las tareas quedan atadas a lo mismo).",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["tareas"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "Las tareas (hasta 15).",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["titulo"] = AgendaToolComun.Campo("string", "Qué hay que hacer, con verbo, corto."),
                            ["responsable"] = AgendaToolComun.Campo("string", "Quién (nombre como lo dijo). Vacío = el usuario."),
                            ["fecha"] = AgendaToolComun.Campo("string", "Para cuándo, como lo dijo o yyyy-MM-dd."),
                            ["hora"] = AgendaToolComun.Campo("string", "HH:mm."),
                            ["notas"] = AgendaToolComun.Campo("string", "Detalle, si hace falta (Markdown liviano).")
                        },
                        ["required"] = new JsonArray("titulo")
                    }
                },
                ["evento"] = AgendaToolComun.Campo("integer", "El # de la reunión de la que salen (opcional)."),
                ["por_mail"] = AgendaToolComun.Campo("boolean", "true = a cada responsable le llega también por mail.")
            },
            ["required"] = new JsonArray("tareas")
        },
        Category = ToolCategory.Lectura,
        RequiredCapability = "agent.agenda",
        Grupo = GruposDeTools.Agenda,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(5000, 90)
    };

    public string DescribeCall(JsonElement arguments) => "Armando el seguimiento";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // This is the same shared check the other agenda tools call, passed true here; any result
        // it returns ends the call.
        if (AgendaToolComun.Cortar(_selrovik, context, true) is { } cortado) return cortado;

        // Rejects missing, non-array or empty task lists before the agenda is touched.
        if (arguments.ValueKind != JsonValueKind.Object ||
            !arguments.TryGetProperty("tareas", out var tareas) || tareas.ValueKind != JsonValueKind.Array ||
            tareas.GetArrayLength() == 0)
            return ToolResult.Error("Faltan las tareas.");
        // A batch of 16 or more is refused as a whole, not trimmed.
        if (tareas.GetArrayLength() > 15)
            return ToolResult.Error("Son muchas de una: hasta 15. Juntá las que van a la misma persona o hacé dos tandas.");

        // The opened agenda supplies the default owner (Usuario) and is the source the person
        // lookup and the reply lines work from.
        var abierta = await _agenda.ObtenerAsync();
        if (!abierta.Success) return ToolResult.Error(abierta.Error?.Detail ?? "No se pudo abrir la agenda.");

        // The lookup runs only when evento is an integer; its result can still be null, and each
        // later use checks for that.
        AgendaItemDTO? evento = ToolArguments.GetInt(arguments, "evento") is { } eventoId
            ? await _agenda.EventoAsync(eventoId) : null;
        var avisoPorMail = ToolArguments.GetBool(arguments, "por_mail") ?? false;

        // El primer día hábil a partir de mañana: "después de la reunión" no es lo mismo que "sin fecha".
        var ahora = AgendaToolComun.Ahora();
        // Example: on Friday, tomorrow is Saturday, the loop skips Saturday and Sunday, and the
        // default lands on Monday.
        var diaHabil = ahora.Date.AddDays(1);
        while (diaHabil.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) diaHabil = diaHabil.AddDays(1);

        var solicitudes = new List<AgendaGuardarRequestDTO>();
        var aQuienesNoSePudo = new List<string>();
        foreach (var tarea in tareas.EnumerateArray())
        {
            var titulo = ToolArguments.GetString(tarea, "titulo")?.Trim();
            // Untitled tasks are dropped silently; only a batch where every task is untitled
            // fails.
            if (string.IsNullOrEmpty(titulo)) continue;

            var responsable = ToolArguments.GetString(tarea, "responsable")?.Trim();
            var propietario = abierta.Usuario;
            if (!string.IsNullOrEmpty(responsable))
            {
                // A lookup error stops the call before any task is created. Adjustment notes are
                // collected for the reply, and anything other than exactly one id keeps the task
                // with the user.
                var (ids, error, ajustes) = AgendaToolComun.Personas(new List<string> { responsable }, abierta);
                if (error != null) return ToolResult.Error($"En «{titulo}»: {error} No se creó ninguna todavía.");
                aQuienesNoSePudo.AddRange(ajustes);
                if (ids.Count == 1) propietario = ids[0];
                else aQuienesNoSePudo.Add($"«{titulo}» quedó para vos");
            }

            // A date that cannot be read falls back to the next business day, and a missing time
            // falls back to 09:00.
            var fecha = AgendaToolComun.FechaDicha(ToolArguments.GetString(tarea, "fecha"), ahora) ?? diaHabil;
            var hora = AgendaToolComun.Hora(ToolArguments.GetString(tarea, "hora")) ?? TimeSpan.FromHours(9);
            // Example: at 10:00 a task for today with no time gives 09:00 ≤ 10:00, so it moves to
            // tomorrow at 09:00. Only one day is ever added.
            if (fecha + hora <= ahora) fecha = fecha.AddDays(1);      // una tarea para ayer ya llega vencida

            // The title is cut to 100 characters and the notes to 400. Without notes, the event
            // title becomes the note. The color comes from the event or is picked at random, and
            // Dias holds only the weekday of the adjusted date.
            var solicitud = new AgendaGuardarRequestDTO
            {
                Titulo = titulo.Length > 100 ? titulo[..100] : titulo,
                FechaHora = fecha + hora,
                Duracion = 30,
                Color = evento?.Color ?? AgendaColores.AlAzar(),
                Dias = [(int)fecha.DayOfWeek],
                Personas = [propietario],
                Notas = ToolArguments.GetString(tarea, "notas")?.Trim() is { Length: > 0 } n
                    ? (n.Length > 400 ? n[..400] : n)
                    : (evento != null ? $"De «{evento.Titulo}»." : null),
                // La tarea hereda a qué está atada la reunión: si no, "qué mandaron después de esta
                // llamada" buscaría en un cable que ya no existe.
                Vinculos = evento?.Vinculos.Where(v => v.Tipo != AgendaVinculo.Ninguno && v.Id > 0).ToList() ?? [],
                PorMail = avisoPorMail,
                MailPersonas = avisoPorMail
            };
            solicitudes.Add(solicitud);
        }
        // This is reached only when every task lacked a title, because person lookup errors return
        // earlier.
        if (solicitudes.Count == 0) return ToolResult.Error("Ninguna tarea tenía título.");

        // All requests go in one call. A null Registro means the batch failed. A non-null Error
        // alongside a Registro reports the items that were not created and is appended to the
        // reply below.
        var resultado = await _selrovik.CrearVariosAsync(solicitudes);
        if (resultado.Registro == null) return ToolResult.Error(resultado.Error ?? "No se pudieron crear.");
        // One card is emitted for the whole batch, titled after the event when there is one.
        await AgendaToolComun.EmitirAsync(context, resultado.Registro,
            evento != null ? $"Seguimiento de {evento.Titulo}" : "Seguimiento", cancellationToken);

        // The count comes from the created items, which can be fewer than the requests sent.
        var cuerpo = new StringBuilder(
            $"Creadas y guardadas {resultado.Items.Count} tareas (hoy es {AgendaToolComun.AhoraTexto()}):\n");
        foreach (var item in resultado.Items)
            cuerpo.Append("- ").Append(AgendaToolComun.Linea(item, abierta.Usuario)).Append('\n');
        if (resultado.Error != null) cuerpo.Append("No se pudieron crear: ").Append(resultado.Error).Append('\n');
        // Distinct removes repeated notes, for example the same adjustment produced for two tasks
        // given to one person.
        if (aQuienesNoSePudo.Count > 0)
            cuerpo.Append("Para decirle al usuario: ").Append(string.Join("; ", aQuienesNoSePudo.Distinct())).Append(".\n");
        // The notice line is added only when the registration names someone to notify; the 10 is a
        // literal number in the text.
        if (resultado.Registro.AvisoA is { } avisan)
            cuerpo.Append($"El aviso a {avisan} sale en {10} segundos.\n");
        cuerpo.Append("\n\nLa tarjeta del portal ya muestra el evento completo, con Deshacer. Tu respuesta: UNA oración en negrita que diga qué quedó hecho, con el día y la hora como los devolvió esta tool (\"mañana, viernes 3/10, a las 10:00\"), y lo que no se pudo, si algo. Sin listas de fecha, hora ni personas, y sin bloques sabio-view.");

        // The metadata count is the number of tasks actually created, not the number requested.
        return ToolResult.Ok(cuerpo.ToString(), new Dictionary<string, object> { ["tareas"] = resultado.Items.Count });
    }
}
