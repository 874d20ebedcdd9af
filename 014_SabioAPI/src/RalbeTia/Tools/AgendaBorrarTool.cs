/*
 * Deletes agenda events chosen by their # numbers, as a tool the agent can call. ExecuteAsync
 * first lets AgendaToolComun.Cortar end the call. It then cleans the numbers, and above three it
 * only continues when ConfirmacionHumana.Exigir returns nothing pending. Every event is loaded
 * through the agenda service before anything is deleted, and the whole list goes in one
 * BorrarAsync call. The resulting record is emitted to the context for the card, and the reply
 * text tells the model how to answer.
 */
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.Agenda;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Borra de verdad eventos que creó el usuario (lo que mandó a varias personas, para todas),
/// con Deshacer en su tarjeta. Más de tres piden el clic del usuario en una tarjeta de `elegir`.</summary>
public sealed class AgendaBorrarTool : IAgentTool
{
    public const string ToolName = "agenda_borrar";

    private IAgendaService agendaService;
    private AgendaSelrovikService selrovikService;
    private IEleccionPendiente eleccionPendiente;

    public ToolDescriptor Descriptor { get; }

    public AgendaBorrarTool(IAgendaService agenda, AgendaSelrovikService selrovik, IEleccionPendiente elecciones)
    {
        agendaService = agenda;
        selrovikService = selrovik;
        eleccionPendiente = elecciones;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = """
                Borra eventos que creó el usuario (lo que mandó a varias personas, para todas). Lo hace de verdad,
                con Deshacer en la tarjeta (vuelve igual, sin los archivos adjuntos). Hasta 3, sin preguntar. Más de 3:
                la tool te rechaza y te dice qué pasarle a `elegir` ("Borrar los N" / "Cancelar"): sólo con el
                clic real del usuario en esa tarjeta borra, decirlo vos no alcanza. Lo que le mandaron otros
                no se borra: se marca hecho (agenda_accion).
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numeros"] = AgendaToolComun.Campo("array", "Los # de los eventos.", new JsonObject { ["type"] = "integer" })
                },
                ["required"] = new JsonArray("numeros")
            },
            Category = ToolCategory.ReadUser,
            RequiredCapability = "agent.agenda",
            Grupo = GruposDeTools.Agenda,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(3000, 60)
        };
    }

    /// <summary>
    /// The count must be strictly above this to need confirmation: three numbers delete at once,
    /// four open the `elegir` card.
    /// </summary>
    private const int SinConfirmar = 3;

    /// <summary>Clave de la confirmación: los números ordenados, así el mismo pedido da la misma clave.</summary>
    private static string ClaveBorrar(IEnumerable<int> numeros) =>
        "agenda_borrar:" + string.Join(",", numeros.OrderBy(n => n));

    public string DescribeCall(JsonElement arguments) => "Borrando";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        ToolResult corte = AgendaToolComun.Cortar(selrovikService, context, true);
        if (corte != null) return corte;

        // Each entry loses a leading '#', and anything that does not parse becomes 0 and is
        // dropped, as are zero and negatives. Duplicates are removed, so ["#3", "3"] gives [3] and
        // counts as one toward the threshold.
        List<int> numeros = AgendaToolComun.Lista(arguments, "numeros")
            .Select(x => int.TryParse(x.TrimStart('#'), out int n) ? n : 0)
            .Where(n => n > 0).Distinct().ToList();
        if (numeros.Count == 0) return ToolResult.Error("Pasá los números (#) de los eventos a borrar.");

        // El modelo no puede decir "El usuario confirmó": la confirmación la da su clic en la
        // tarjeta de `elegir`. Hasta tres entran solos; más abren esa tarjeta.
        if (numeros.Count > SinConfirmar)
        {
            // The key comes from the sorted numbers, so the same set asked for in another order
            // reaches the same pending confirmation. A non-null result is returned as is and
            // nothing is deleted.
            var pendiente = ConfirmacionHumana.Exigir(eleccionPendiente, context, ClaveBorrar(numeros), $"borrar {numeros.Count} eventos");
            if (pendiente != null) return pendiente;
        }

        var items = new List<AgendaItemDTO>();
        foreach (int numero in numeros)
        {
            // The lookups finish before the delete, so a single unknown or foreign number rejects
            // the whole batch with nothing removed.
            var item = await agendaService.EventoAsync(numero);
            if (item == null) return ToolResult.Error($"El #{numero} no existe o no es de este usuario.");
            items.Add(item);
        }

        var r = await selrovikService.BorrarAsync(items);
        // A null record means nothing was deleted. An error next to a record is a partial delete
        // and is added to the text below.
        if (r.Registro == null) return ToolResult.Error(r.Error ?? "No se borró nada.");

        // The card label is the event title for a single event and "N eventos" otherwise.
        await AgendaToolComun.EmitirAsync(context, r.Registro, items.Count == 1 ? items[0].Titulo : $"{items.Count} eventos", cancellationToken);
        string texto = $"Borrado: {r.Registro.Cambio}";
        if (r.Error != null) texto += $" Pero no todo: {r.Error}";

        // The "borrados" count comes from the record's Antes list, not from items, so after a
        // partial delete it can be lower than the numbers asked for.
        return ToolResult.Ok(texto +
            "\n\nLa tarjeta del portal ya muestra el evento completo, con Deshacer. Tu respuesta: UNA " +
            "oración en negrita que diga qué quedó hecho, con el día y la hora como los devolvió esta " +
            "tool (\"mañana, viernes 3/10, a las 10:00\"), y lo que no se pudo, si algo. Sin listas de " +
            "fecha, hora ni personas, y sin bloques sabio-view.",
            new Dictionary<string, object> { ["borrados"] = r.Registro.Antes.Count });
    }
}
