/*
 * Edits one existing agenda event from an agent tool call, changing only the fields the call
 * sends. It checks the caller and loads the event by its number, then builds a save request from
 * the stored event. It overlays the date, time and other fields, resolves users added or removed,
 * and asks for confirmation of outside mail recipients before anything is written. It saves
 * through `selrovik`, then adds any attachment, emits the stored change and returns a text for the
 * model. The descriptor is built once in the constructor; a call's steps run in a fixed order so
 * that nothing is saved while a confirmation is still pending.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services.Agenda;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Cambia un evento: sólo lo que se dijo, lo demás queda igual. Mismas
/// guardas que crear, y además los mails de afuera se confirman antes de
/// guardar.
/// </summary>
public sealed class AgendaModificarTool : IAgentTool
{
    /// <summary>
    /// Used as the descriptor name and passed to the outside-mail confirmation, tying a pending
    /// choice to this tool.
    /// </summary>
    public const string ToolName = "agenda_modificar";

    private readonly IAgendaService agenda;
    /// <summary>
    /// Used for the entry guard, for the save itself and for `Yo()` when the result line is
    /// written.
    /// </summary>
    private readonly AgendaSelrovikService selrovik;
    private readonly FichasParque fichas;
    private readonly IAgendaVideollamadasService videollamadas;
    private readonly IEleccionPendiente elecciones;

    public AgendaModificarTool(IAgendaService agenda, AgendaSelrovikService selrovik,
        FichasParque fichas,
        IAgendaVideollamadasService videollamadas,
        IEleccionPendiente elecciones)
    {
        this.agenda = agenda;
        this.selrovik = selrovik;
        this.fichas = fichas;
        this.videollamadas = videollamadas;
        this.elecciones = elecciones;
        // `Armar` is static and uses no injected service, so every instance gets an identical
        // descriptor.
        Descriptor = Armar();
    }

    public ToolDescriptor Descriptor { get; }

    private static ToolDescriptor Armar()
    {
        // Only `numero` is required; the event fields and the two people lists are added to this
        // same object, so every one of them is optional.
        JsonObject cabo = new JsonObject
        {
            ["numero"] = AgendaToolComun.Campo("integer", "El # del evento (de agenda_buscar).", null),
        };
        AgendaToolComun.CamposDelEvento(cabo);
        cabo["sumar_personas"] = AgendaToolComun.Textos(
            "USUARIOS del sistema que se suman al evento, con el nombre como lo dijo (\"sumá a Ana\"). Les llega que los agendaron.");
        cabo["sacar_personas"] = AgendaToolComun.Textos(
            "USUARIOS del sistema que ya no van (\"sacá a José\"; \"yo\" = el usuario). Les llega que los sacaron.");
        return new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Cambia un evento: pasás el número y SÓLO lo que cambia (lo demás queda igual). Lo graba de verdad,\r\n"
                + "con Revertir en la tarjeta; si cambia el día o el título de algo que va a otras personas, se\r\n"
                + "enteran a los 10 segundos. No pidas confirmación.\r\n\r\n"
                + "\"Pasalo al viernes\" = sólo `fecha` (la hora queda). \"A las 11\" = sólo `hora`. Si lo creó otra\r\n"
                + "persona, sólo se puede mover (fecha, hora y duración). Sumar o sacar compañeros: `sumar_personas` /\r\n"
                + "`sacar_personas` (sólo quien lo creó). Para marcarlo hecho, posponerlo \"una hora\" o contestar: agenda_accion.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = cabo,
                ["required"] = new JsonArray("numero"),
            },
            Category = ToolCategory.Internal,
            RequiredCapability = "agent.agenda",
            Grupo = GruposDeTools.Agenda,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(4000, 45),
        };
    }

    /// <summary>
    /// The label is fixed and does not depend on the arguments.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Cambiando el evento";

    public async System.Threading.Tasks.Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context,
        System.Threading.CancellationToken cancellationToken)
    {
        // The guard runs before any argument is read; any result it returns ends the call as is.
        ToolResult? mal = AgendaToolComun.Cortar(selrovik, context, true);
        if (mal != null) return mal;
        int numero = 0;
        int? pide = ToolArguments.GetInt(arguments, "numero");
        if (pide.HasValue)
            numero = pide.Value;
        // A missing or non-integer `numero` gets the same message as an unknown event, so `numero`
        // is never used while it is still 0.
        if (pide == null)
            return ToolResult.Error("Ese número de evento no existe o no es de este usuario. Buscalo con agenda_buscar.");
        AgendaItemDTO? item = await agenda.EventoAsync(numero);
        if (item == null)
            return ToolResult.Error("Ese número de evento no existe o no es de este usuario. Buscalo con agenda_buscar.");
        // Everything below changes this request; the loaded `item` is kept unchanged for
        // comparisons and for the save.
        AgendaGuardarRequestDTO pedido = AgendaReglas.Pedido(item, null);

        // Lo que se pide, antes de buscar el equipo o los mails.
        System.DateTime? cuandoDicho = AgendaToolComun.FechaDicha(
            ToolArguments.GetString(arguments, "fecha"), AgendaToolComun.Ahora());
        System.TimeSpan? horaDicha = AgendaToolComun.Hora(
            ToolArguments.GetString(arguments, "hora"));
        // `Tiene` separates a `fecha` that was sent but not parsed, which is an error, from one
        // that was not sent, which keeps the stored day.
        if (AgendaToolComun.Tiene(arguments, "fecha") && cuandoDicho == null)
            return ToolResult.Error("No entendí el día: mandalo como yyyy-MM-dd (no le preguntes al usuario).");
        // The weekday check runs only when a date was parsed.
        if (cuandoDicho is { } dicha)
        {
            string? diaMal = AgendaToolComun.DiaDeSemanaQueNoCoincide(
                ToolArguments.GetString(arguments, "fecha"), dicha);
            if (diaMal != null) return ToolResult.Error(diaMal);
        }
        if (AgendaToolComun.Tiene(arguments, "hora") && horaDicha == null)
            return ToolResult.Error("La hora va como HH:mm.");

        // Date and time are taken separately: if the stored event is at 09:30 and only `hora`
        // "11:00" is sent, it keeps its day at 11:00; if only `fecha` is sent, the new day keeps
        // 09:30.
        pedido.FechaHora = (cuandoDicho ?? item.FechaHora.Date) + (horaDicha ?? item.FechaHora.TimeOfDay);

        // Semanal en un solo día: si cambia la fecha y no dijo ni
        // repetición ni días, pasa al día nuevo.
        if (cuandoDicho != null && item.Repeticion == AgendaRepeticion.Semanal
            && ToolArguments.GetString(arguments, "repeticion") == null
            && AgendaToolComun.Lista(arguments, "dias").Count == 0
            && item.Dias.Count == 1)
            pedido.Dias = new List<int> { (int)pedido.FechaHora.DayOfWeek };

        // Reuses the create tool's filling of the remaining fields; a non-null text names what is
        // missing or wrong.
        string? falta = AgendaCrearTool.Completar(arguments, pedido);
        if (falta != null) return ToolResult.Error(falta);
        // Only one-off events are rejected for a past time, and only when the time actually
        // changed, so other edits to a past event still save.
        if (pedido.Repeticion == AgendaRepeticion.Nunca
            && pedido.FechaHora <= AgendaToolComun.Ahora()
            && pedido.FechaHora != item.FechaHora)
            return ToolResult.Error("Esa fecha y hora ya pasaron (ahora es " + AgendaToolComun.AhoraTexto() + ").");
        (List<AgendaVinculoItemDTO> vinculos, List<AgendaVinculoItemDTO> sugeridos, List<string> notas) =
            await AgendaToolComun.VinculosAsync(agenda, arguments, pedido.Vinculos, fichas.Para(context.Principal));
        pedido.Vinculos = vinculos;

        // Sumados / sacados: el cliente manda el equipo entero, así que
        // cambiarlo es leer el evento, tocar la lista y volver a guardarlo.
        List<string> sumar = AgendaToolComun.Lista(arguments, "sumar_personas");
        List<string> sacar = AgendaToolComun.Lista(arguments, "sacar_personas");
        // Los mails que ya había y los de ahora.
        List<string> mailsAntes = item.PorMail ? item.Mails : new List<string>();
        List<string> mailsAhora = pedido.PorMail
            ? CuboEnvioAgenda.Destinatarios(pedido.Mails).Item1 : new List<string>();
        AgendaDTO? sesion = null;
        // The agenda session is loaded only when people or mail addresses need resolving against
        // it.
        if (sumar.Count > 0 || sacar.Count > 0 || mailsAhora.Count > 0)
        {
            sesion = await agenda.ObtenerAsync();
            if (!sesion.Success)
                return ToolResult.Error(sesion.Error?.Detail ?? "No se pudo abrir la agenda.");
        }
        if (sesion != null && sumar.Count + sacar.Count > 0)
        {
            (List<int> ids, string? sinResolver, List<string> nombres) = AgendaToolComun.Personas(sumar, sesion);
            if (sinResolver != null) return ToolResult.Error(sinResolver);
            (List<int> sacadosIds, string? noEsta, _) = AgendaToolComun.Personas(sacar, sesion);
            if (noEsta != null) return ToolResult.Error(noEsta);
            // An event with no team counts its single `Para` user as the team. Team {5, 7}, add 9,
            // remove 5 gives [7, 9].
            List<int> equipo = item.Equipo.Count > 0
                ? item.Equipo.Select(d => d.Usuario).ToList() : new List<int> { item.Para };
            pedido.Personas = equipo.Concat(ids).Except(sacadosIds).Distinct().ToList();
            pedido.CambiarPersonas = true;
            notas.AddRange(nombres);
        }
        if (sesion != null)
        {
            // Los de AFUERA (ni usuarios ni correos del sistema): se
            // confirman antes de guardar. Si no cambia el mensaje, sólo se
            // preguntan los mails que no estaban antes.
            List<string> afuera = AgendaToolComun.MailsDeAfuera(mailsAhora, sesion);
            // If any text or time field changes, every outside address is asked again; otherwise
            // only addresses that are new, compared without case, are asked.
            bool cambioMsg = pedido.Titulo != item.Titulo || pedido.Link != item.Link
                || pedido.Notas != item.Notas || pedido.FechaHora != item.FechaHora
                || pedido.Duracion != item.Duracion;
            List<string> pedirOk = cambioMsg
                ? afuera
                : afuera.Where(m => !mailsAntes.Contains(m, System.StringComparer.OrdinalIgnoreCase)).ToList();
            // The final argument joins number, title, link and notes with '|'. A non-null result
            // ends the call before saving.
            ToolResult? cerrado = AgendaToolComun.ConfirmarMailsDeAfuera(elecciones, context, ToolName, pedirOk,
                pedido.Titulo,
                item.Numero + "|" + pedido.Titulo + "|" + pedido.Link + "|" + pedido.Notas);
            if (cerrado != null) return cerrado;
        }

        // The video call step runs only after confirmations pass and before the save, so its
        // changes to the request are stored.
        string? notaVideo = await AgendaToolComun.VideollamadaAsync(
            videollamadas, arguments, pedido);
        if (notaVideo != null) notas.Add(notaVideo);
        // The save receives both the stored event and the request; an error or a missing record
        // stops here.
        AgendaSelrovikService.Resultado res = await selrovik.ModificarAsync(item, pedido, sugeridos);
        if (res.Error != null || res.Registro == null)
            return ToolResult.Error(res.Error ?? "No se pudo cambiar.");

        // Después de saber que el evento se guardó.
        string? conAdjunto = await AgendaToolComun.AdjuntarAsync(
            agenda, res.Items[0].Numero, arguments, context, false, cancellationToken);
        if (conAdjunto != null) notas.Add(conAdjunto);
        // The saved record is emitted before the result text is built.
        await AgendaToolComun.EmitirAsync(context, res.Registro, pedido.Titulo, cancellationToken);
        // A null `Cambio` means the save recorded no difference, and the text says so.
        System.Text.StringBuilder lo = new System.Text.StringBuilder()
            .Append(res.Registro.Cambio == null
                ? "No cambió nada todavía. "
                : "Cambiado y guardado: " + res.Registro.Cambio + ". ")
            .Append("Ahora: ")
            .Append(AgendaToolComun.Linea(res.Items[0], selrovik.Yo(), null, false))
            .Append(" (hoy es ")
            .Append(AgendaToolComun.AhoraTexto())
            .Append(").");
        // All collected notes go in one sentence, separated by semicolons.
        if (notas.Count > 0)
            lo.Append(" Para decirle al usuario en la misma respuesta: ").Append(string.Join("; ", notas)).Append('.');
        // Si alguien se va a enterar del cambio, cuándo le sale el aviso.
        string? paraQuien = res.Registro.AvisoA;
        // `AvisoA` is set only when someone else will be told about the change.
        if (paraQuien != null)
            lo.Append(" El aviso a ").Append(paraQuien).Append(" sale en 10 segundos.");
        // These instructions tell the model how to word its reply to the user.
        lo.Append("\n\nLa tarjeta del portal ya muestra el evento completo, con Deshacer. Tu respuesta: UNA oración en negrita que diga qué quedó hecho, con el día y la hora como los devolvió esta tool (\"mañana, viernes 3/10, a las 10:00\"), y lo que no se pudo, si algo. Sin listas de fecha, hora ni personas, y sin bloques sabio-view.");

        // The metadata carries the event number as it was loaded, not the one read back after
        // saving.
        return ToolResult.Ok(lo.ToString(), new Dictionary<string, object?>
        {
            ["evento"] = item.Numero,
        }, false);
    }
}
