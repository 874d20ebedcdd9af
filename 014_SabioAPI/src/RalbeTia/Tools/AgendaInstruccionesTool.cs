/*
 * Manages the user's standing agenda instructions as an agent tool, and only edits them; it does
 * not inject them into turns. Each call loads the user's current list, applies one action to that
 * in-memory copy (view, add, remove or replace), then saves the whole list back unless the action
 * was a view. The reply always ends with the full numbered list. The numbers the model sends back
 * for removing or replacing refer to that printed numbering, which starts at 1.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Agenda;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Las instrucciones permanentes del usuario, como tool. Aparecen solas en cada turno,
/// así que esta es solo la escritura: guardar, quitar, reemplazar, listar.
/// </summary>
public sealed class AgendaInstruccionesTool : IAgentTool
{
    /// <summary>
    /// Also used as the descriptor's Name, so the tool registers under exactly this string.
    /// </summary>
    public const string ToolName = "agenda_instrucciones";

    private readonly IAgendaService _agenda;
    private readonly AgendaSelrovikService _selrovik;

    public AgendaInstruccionesTool(IAgendaService agenda, AgendaSelrovikService selrovik)
    {
        _agenda = agenda;
        _selrovik = selrovik;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Las instrucciones permanentes del usuario para su agenda: preferencias que se respetan siempre\r\n" +
            "(\"nunca me pongas nada antes de las 9\", \"mis reuniones duran media hora\", \"DLN es Distribuidora del\r\n" +
            "Norte\", \"los viernes no agendes nada después de las 14\"). Aparecen solas en cada turno.\r\n\r\n" +
            "Guardá una cuando lo pida (\"acordate que…\", \"de ahora en más…\", \"siempre…\", \"nunca…\"): corta,\r\n" +
            "clara, como regla (\"No agendar nada antes de las 9:00\"). Sin confirmar: hacelo y decí en una línea\r\n" +
            "que quedó. `accion`: ver | agregar (texto) | quitar (numero, el de la lista) | reemplazar (numero y\r\n" +
            "texto). Hasta 20, de hasta 200 caracteres.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = AgendaToolComun.Campo("string", "ver | agregar | quitar | reemplazar."),
                ["texto"] = AgendaToolComun.Campo("string", "La instrucción (agregar, reemplazar)."),
                ["numero"] = AgendaToolComun.Campo("integer", "Cuál (quitar, reemplazar): el número de la lista, desde 1.")
            },
            ["required"] = new JsonArray("accion")
        },
        Category = ToolCategory.Lectura,
        RequiredCapability = "agent.agenda",
        Grupo = GruposDeTools.Agenda,
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(4000, 20)
    };

    /// <summary>
    /// Only "ver" gives the reading label; every other value, including aliases and unknown
    /// actions, shows the saving label.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        AgendaToolComun.Normal(ToolArguments.GetString(arguments, "accion")) == "ver"
            ? "Mirando tus instrucciones"
            : "Guardando tu instrucción";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // When the shared agenda check returns a result, that result is returned as is and the
        // list is never loaded.
        if (AgendaToolComun.Cortar(_selrovik, context, false) is { } cortado) return cortado;

        // The list is loaded before the action is known, so views and invalid actions also read
        // it. Every edit below changes only this copy until the save further down.
        var lista = await _agenda.MisInstruccionesAsync();   // siempre la del usuario que pregunta
        var texto = ToolArguments.GetString(arguments, "texto")?.Trim();
        // A missing or non-integer number becomes 0, which fails the 1-based range checks, so
        // removing or replacing without a number always errors.
        var indice = ToolArguments.GetInt(arguments, "numero") ?? 0;

        string hecho;
        // Marks the view path so the save step is skipped and nothing is written back.
        var leeNada = false;
        switch (AgendaToolComun.Normal(ToolArguments.GetString(arguments, "accion")))
        {
            case "ver":
                hecho = lista.Count == 0 ? "No tiene instrucciones guardadas." : "Sus instrucciones:";
                leeNada = true;
                break;
            case "agregar":
                if (string.IsNullOrEmpty(texto)) return ToolResult.Error("Falta el texto de la instrucción.");
                lista.Add(texto);
                hecho = "Guardada.";
                break;
            case "quitar" or "borrar" or "sacar":
                // Example: with 3 instructions, numero 4 returns "No hay una instrucción 4: tiene
                // 3", while numero 2 removes lista[1].
                if (indice < 1 || indice > lista.Count)
                    return ToolResult.Error($"No hay una instrucción {indice}: tiene {lista.Count}. Mirá la lista con accion ver.");
                lista.RemoveAt(indice - 1);
                hecho = "Sacada.";
                break;
            case "cambiar" or "reemplazar":
                if (indice < 1 || indice > lista.Count || string.IsNullOrEmpty(texto))
                    return ToolResult.Error("Para reemplazar: el número de la lista y el texto nuevo.");
                lista[indice - 1] = texto;
                hecho = "Cambiada.";
                break;
            default:
                return ToolResult.Error("`accion`: ver | agregar | quitar | reemplazar.");
        }

        // The whole list is rewritten in one call. A non-null string from the save is treated as
        // its error message, and the success reply is then never built.
        if (!leeNada && await _agenda.GuardarInstruccionesAsync(lista) is { } error) return ToolResult.Error(error);

        var txt = new StringBuilder(hecho).Append('\n');
        // Numbering is i + 1, the same scale the remove and replace checks expect. After a
        // removal, later items shift down by one, so the reply shows the new numbers.
        for (var i = 0; i < lista.Count; i++) txt.Append(i + 1).Append(". ").Append(lista[i]).Append('\n');
        txt.Append("\nContestá en una línea (y la lista, si la pidió). Se aplican desde ya, en este y en los próximos turnos.");
        // The metadata carries only the resulting count, for example 0 after removing the last
        // instruction.
        return ToolResult.Ok(txt.ToString(), new Dictionary<string, object> { ["instrucciones"] = lista.Count });
    }
}
