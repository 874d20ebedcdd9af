/*
 * Applies one of six actions to an existing agenda event, picked by its number, without editing
 * the event's fields. ExecuteAsync first lets AgendaToolComun.Cortar block the call, then loads
 * the event through IAgendaService. It maps `accion` and its Spanish synonyms onto an
 * AgendaAccionRequestDTO, checking the arguments each action needs. The request goes to
 * AgendaSelrovikService.AccionAsync, which performs the action; the resulting record is emitted to
 * the context and summarized for the model. A posponer on an event the user sent by mail can stop
 * first and ask, through IEleccionPendiente, for confirmation about outside addresses.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services.Agenda;
using SabioAPI.RalbeTia.Tools;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El tool del agente que hace lo que la tarjeta hace sobre UN evento, sin cambiarlo:
/// - "hecho": lo marca hecho.
/// - "reabrir": lo vuelve a pendiente.
/// - "posponer": mover fecha y hora (en minutos o al día/hora dichos).
/// - "responder": con texto, a quien lo mandó.
/// - "asistencia": va / no va / tal vez, a lo que le mandaron.
/// - "tildar": una tarea de las NOTAS del evento (una línea "- [ ]").
/// </summary>
public sealed class AgendaAccionTool : IAgentTool
{
    private readonly IAgendaService _agenda;
    /// <summary>
    /// Used both to run the action and for Yo(), whose value is compared with the event's CreadoPor
    /// and passed when formatting the result line.
    /// </summary>
    private readonly AgendaSelrovikService _selrovik;
    /// <summary>
    /// Holds pending confirmation questions; only the posponer branch uses it.
    /// </summary>
    private readonly IEleccionPendiente _elecciones;

    public const string ToolName = "agenda_accion";

    public AgendaAccionTool(IAgendaService agenda, AgendaSelrovikService selrovik, IEleccionPendiente elecciones)
    {
        _agenda = agenda;
        _selrovik = selrovik;
        _elecciones = elecciones;
        // Only numero and accion are required by the schema; every other property is meaningful
        // for one action and is checked by hand in ExecuteAsync.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Lo que se hace con un evento sin cambiarlo: `accion` = hecho | reabrir | posponer | responder |\r\n" +
                          "asistencia | tildar. Lo graba de verdad, con Deshacer en la tarjeta (salvo responder: la respuesta le\r\n" +
                          "llega enseguida a quien lo mandó).\r\n\r\n" +
                          "posponer: `en_minutos` (\"en una hora\" = 60) o `fecha`/`hora` nuevas. Si lo mandó el usuario a varias\r\npersonas, se mueve para todas. responder: `texto`. asistencia: `asistencia` = va | no_va | tal_vez\r\n(sólo para lo que le mandaron). tildar: `tarea` = el texto o el número (1, 2…) de la tarea.\r\n" +
                          "Si lo hecho se repite, pasa al próximo.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = AgendaToolComun.Campo("integer", "El # del evento."),
                    ["accion"] = AgendaToolComun.Campo("string", "hecho | reabrir | posponer | responder | asistencia | tildar."),
                    ["en_minutos"] = AgendaToolComun.Campo("integer", "posponer: dentro de cuántos minutos."),
                    ["fecha"] = AgendaToolComun.Campo("string", "posponer: día nuevo, yyyy-MM-dd."),
                    ["hora"] = AgendaToolComun.Campo("string", "posponer: hora nueva, HH:mm."),
                    ["texto"] = AgendaToolComun.Campo("string", "responder: lo que le contesta a quien lo mandó."),
                    ["asistencia"] = AgendaToolComun.Campo("string", "va | no_va | tal_vez."),
                    ["tarea"] = AgendaToolComun.Campo("string", "tildar: el texto de la tarea o su número (1 = la primera).")
                },
                ["required"] = new JsonArray("numero", "accion")
            },
            Category = ToolCategory.Consulta,
            RequiredCapability = "agent.agenda",
            Grupo = GruposDeTools.Agenda,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(3_000, 30)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Only the canonical names get their own label, so synonyms such as "listo" or "mover", and
    /// reabrir, asistencia and tildar, fall to the generic text.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        AgendaToolComun.Normal(ToolArguments.GetString(arguments, "accion")) switch
        {
            "hecho" => "Marcándolo hecho",
            "posponer" => "Moviéndolo",
            "responder" => "Contestando",
            _ => "Actualizando el evento"
        };

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Runs before any argument is read; a non-null result ends the call as is.
        ToolResult? bloqueo = AgendaToolComun.Cortar(_selrovik, context, true);
        if (bloqueo is not null)
        {
            return bloqueo;
        }

        int? numero = ToolArguments.GetInt(arguments, "numero");
        // A missing or non-integer numero skips the lookup and gets the same error as an event
        // that does not exist or belongs to someone else.
        AgendaItemDTO? evento = numero is not null ? await _agenda.EventoAsync(numero.Value) : null;

        if (evento is null)
        {
            return ToolResult.Error("Ese número de evento no existe o no es de este usuario. Buscalo con agenda_buscar.");
        }

        var pedido = new AgendaAccionRequestDTO();

        // Each case accepts synonyms after normalizing, so "listo" maps to Hecho and "contestar"
        // maps to Responder; anything unmatched ends in the default error.
        switch (AgendaToolComun.Normal(ToolArguments.GetString(arguments, "accion")))
        {
            case "hecho" or "hecha" or "listo":
                pedido.Accion = AgendaAccion.Hecho;
                break;

            case "reabrir" or "pendiente":
                pedido.Accion = AgendaAccion.Reabrir;
                break;

            case "posponer" or "mover":
                pedido.Accion = AgendaAccion.Posponer;

                DateTime ahora = AgendaToolComun.Ahora();
                int? minutos = ToolArguments.GetInt(arguments, "en_minutos");

                // Zero or negative minutes are ignored and the fecha/hora path is used instead.
                if (minutos is > 0)
                {
                    // Seconds are dropped before adding, so with the time at 10:17:45 and
                    // en_minutos 60 the new time is 11:17:00.
                    pedido.Hasta = new DateTime(ahora.Year, ahora.Month, ahora.Day, ahora.Hour, ahora.Minute, 0)
                        .AddMinutes(minutos.Value);
                }
                else
                {
                    DateTime? dia = AgendaToolComun.FechaDicha(ToolArguments.GetString(arguments, "fecha"), ahora);
                    TimeSpan? hora = AgendaToolComun.Hora(ToolArguments.GetString(arguments, "hora"));

                    if (dia is null
                        && hora is null)
                    {
                        return ToolResult.Error("Para posponer: `en_minutos`, o `fecha` y/o `hora`.");
                    }

                    // A missing part is kept from the event. With the event at 09:30, giving only
                    // hora "15:00" keeps its day at 15:00, and giving only fecha moves it to that
                    // day at 09:30.
                    pedido.Hasta = (dia ?? evento.FechaHora.Date)
                        + (hora ?? evento.FechaHora.TimeOfDay);
                }

                // The new time must be strictly later than now; a time equal to now is rejected
                // too.
                if (pedido.Hasta <= ahora)
                {
                    return ToolResult.Error($"Tiene que ser más adelante (ahora es {AgendaToolComun.AhoraTexto()}).");
                }

                // Si lo mandó el usuario por mail, antes de moverlo se confirma con los mails de afuera.
                if (evento.CreadoPor == _selrovik.Yo()
                    && evento.PorMail
                    && evento.Mails.Count > 0)
                {
                    // The agenda configuration is needed so MailsDeAfuera can tell which of the
                    // event's addresses count as outside ones.
                    AgendaDTO config = await _agenda.ObtenerAsync();

                    if (!config.Success)
                    {
                        return ToolResult.Error(config.Error?.Detail ?? "No se pudo abrir la agenda.");
                    }

                    // The key joins the event number and the target time as yyyyMMddHHmm, so a
                    // different target time produces a different key. A non-null result is the
                    // question itself and is returned instead of moving the event.
                    ToolResult? pregunta = AgendaToolComun.ConfirmarMailsDeAfuera(
                        _elecciones, context, ToolName,
                        AgendaToolComun.MailsDeAfuera(evento.Mails, config),
                        evento.Titulo, $"{evento.Numero}|{pedido.Hasta:yyyyMMddHHmm}");

                    if (pregunta is not null)
                    {
                        return pregunta;
                    }
                }

                break;

            case "responder" or "contestar":
                pedido.Accion = AgendaAccion.Responder;
                // Trimmed first, so text made only of spaces becomes empty and is rejected.
                pedido.Texto = ToolArguments.GetString(arguments, "texto")?.Trim();

                if (string.IsNullOrEmpty(pedido.Texto))
                {
                    return ToolResult.Error("Falta `texto`: qué le contesta.");
                }
                break;

            case "asistencia":
                pedido.Accion = AgendaAccion.Asistencia;
                // Spaces become underscores so "no va" and "tal vez" match the underscore forms.
                AgendaAsistencia? asistencia = AgendaToolComun.Normal(ToolArguments.GetString(arguments, "asistencia"))?.Replace(' ', '_') switch
                {
                    "va" or "si" or "voy" => AgendaAsistencia.Va,
                    "no_va" or "no" or "no_voy" => AgendaAsistencia.NoVa,
                    "tal_vez" or "quizas" or "capaz" => AgendaAsistencia.TalVez,
                    _ => null
                };

                if (asistencia is null)
                {
                    return ToolResult.Error("`asistencia`: va | no_va | tal_vez.");
                }

                // The chosen enum value travels as its integer text in Texto, since the request
                // has no separate field for it.
                pedido.Texto = ((int)asistencia.Value).ToString(CultureInfo.InvariantCulture);
                break;

            case "tildar":
                pedido.Accion = AgendaAccion.Tildar;

                // The result is an index over all note lines, not a count of tasks, and it is what
                // AccionAsync receives in Texto.
                int? linea = Linea(evento.Notas, ToolArguments.GetString(arguments, "tarea"));

                if (linea is null)
                {
                    return ToolResult.Error("No encontré esa tarea en el evento. Las tareas son las líneas \"- [ ]\" de las notas.");
                }

                pedido.Texto = linea.Value.ToString(CultureInfo.InvariantCulture);
                break;

            default:
                return ToolResult.Error("`accion`: hecho | reabrir | posponer | responder | asistencia | tildar.");
        }

        AgendaSelrovikService.Resultado resultado = await _selrovik.AccionAsync(evento, pedido);

        // A missing record is treated as a failure even when no error text came back, with a
        // generic message.
        if (resultado.Error is not null
            || resultado.Registro is null)
        {
            return ToolResult.Error(resultado.Error ?? "No se pudo.");
        }

        // The record is emitted before the reply so the portal card can show it with Deshacer.
        await AgendaToolComun.EmitirAsync(context, resultado.Registro, evento.Titulo, cancellationToken);

        // The text gives the saved change and the event line built from the first returned item,
        // then tells the model how to phrase its answer; the event number also goes in the result
        // data.
        return ToolResult.Ok(
            $"Hecho y guardado: {resultado.Registro.Cambio}. {AgendaToolComun.Linea(resultado.Items[0], _selrovik.Yo(), null, false)}." +
            "\n\nLa tarjeta del portal ya muestra el evento completo, con Deshacer. Tu respuesta: UNA oración en negrita que diga qué quedó hecho, con el día y la hora como los devolvió esta tool (\"mañana, viernes 3/10, a las 10:00\"), y lo que no se pudo, si algo. Sin listas de fecha, hora ni personas, y sin bloques sabio-view.",
            new Dictionary<string, object> { ["evento"] = evento.Numero });
    }

    /// <summary>La línea (desde 0) de la tarea que pide: 1, 2… numeradas como se ven en la tarjeta.</summary>
    private static int? Linea(string? notas, string? tarea)
    {
        // CRLF is folded to LF so the returned index matches lines split on '\n' alone.
        string[] lineas = (notas ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        string buscada = AgendaToolComun.Normal(tarea) ?? string.Empty;

        // A positive number selects by position among tasks; any other value, including 0 or a
        // negative, falls back to matching text.
        int numero = int.TryParse(buscada, out int pedido) ? pedido : 0;
        int pasadas = 0;
        bool tildada = false;
        string? texto = null;

        for (int i = 0; i < lineas.Length; i++)
        {
            if (!AgendaReglas.EsTarea(lineas[i], out tildada, out texto))
            {
                continue;
            }

            pasadas++;

            // The first match wins: by position when a number was given, otherwise by normalized
            // substring, so "pan" finds "- [ ] comprar pan".
            if (numero > 0
                ? pasadas == numero
                : (AgendaToolComun.Normal(texto) ?? string.Empty).Contains(buscada, StringComparison.Ordinal))
            {
                return i;
            }
        }

        // Reached when no task text matches or the number exceeds the count of tasks.
        return null;
    }
}
