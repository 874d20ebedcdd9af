/*
 * Takes the complete task list the model sends, normalizes it, stores it in the turn's task list,
 * publishes it to the user as a fact, and returns a checkbox-style summary. ExecuteAsync reads the
 * `tareas` argument, either as a JSON array or as a string holding one. It keeps at most the first
 * 20 items, skips blank texts, maps state synonyms onto four canonical states and cuts long text.
 * Only when at least one task survives does it replace `context.Tareas` and emit the `TaskList`
 * fact, so a rejected call leaves the previous list in place.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static RalbeTia.Sdk.Core.TurnTaskList;
using RalbeTia.Sdk.Events;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>
/// La lista de tareas del trabajo en curso (grupo 12). El modelo manda la lista entera
/// cada vez que actualiza; se guarda en el <c>ITurnTaskList</c> del turno (por trabajo,
/// para que un segundo trabajo a la par en el mismo padre no se la pise) y se emite un
/// hecho <c>TaskList</c> para que el BFF la pinte como un panel fijo, sin burbuja.
/// Lo escribe el cerebro diseñado: es liviana, nunca pasa por el specialist.
/// Solo reemplaza el estado entero; el código no decide qué tarea viene.
/// </summary>
public sealed class TareasTool : IAgentTool
{
    /// <summary>
    /// Used both as the tool name and as the name of the array argument, in the schema and in the
    /// emitted payload.
    /// </summary>
    public const string ToolName = "tareas";

    /// <summary>
    /// MaxTareas caps how many raw array items are read, and MaxTexto caps the length of each task
    /// text and of `objetivo`; both limits are applied silently.
    /// </summary>
    private const int MaxTareas = 20;
    private const int MaxTexto = 160;

    /// <summary>
    /// The schema requires only the array, so `objetivo` is optional; its enum lists the four
    /// canonical states, but ExecuteAsync also accepts synonyms.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Tu lista de tareas para este trabajo. Usala en un trabajo largo: más de tres entregables, o uno\r\n" +
            "que reparte entre varios oficios (armar algo grande, investigar varias cosas). No para un encargo\r\n" +
            "a un solo oficio, ni para un cambio de configuración de una o dos llamadas, ni para una pregunta.\r\n" +
            "Al empezar, escribí los pasos; a medida que avanzás, actualizala. Mandala en la misma vuelta que\r\n" +
            "la próxima herramienta (o que llamar_specialist), nunca sola en una vuelta, y no la cierres en una\r\n" +
            "vuelta aparte. Mandá siempre la lista ENTERA. Estados: `pendiente`,\r\n" +
            "`en_curso` (una sola a la vez), `hecha` (recién cuando verificaste el\r\n" +
            "resultado, no cuando lo lanzaste) y `descartada` (no va; decí por qué en la respuesta).\r\n" +
            "Si aparece algo nuevo en el camino, agregalo. El usuario la ve mientras trabajás.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["objetivo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Qué estás haciendo, en una línea para el usuario (\"Armando la demo de Distribuidora Ejemplar\"). Va de título arriba de la lista."
                },
                [ToolName] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["texto"] = new JsonObject { ["type"] = "string", ["description"] = "Qué hay que hacer, en una línea." },
                            ["estado"] = new JsonObject
                            {
                                ["type"] = "string",
                                ["enum"] = new JsonArray("pendiente", "en_curso", "hecha", "descartada")
                            }
                        },
                        ["required"] = new JsonArray("texto", "estado")
                    }
                }
            },
            ["required"] = new JsonArray(ToolName)
        },
        Category = ToolCategory.Lectura,
        RequiredCapability = "agent.usar",
        Transversal = true,
        Limits = new ToolLimits(3000, 5)
    };

    /// <summary>
    /// The label is fixed and does not depend on the arguments.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Ordenando las tareas";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Checked before any parsing, so a turn without a task list fails even when the arguments
        // are valid.
        if (context.Tareas is null)
        {
            return ToolResult.Error("Este trabajo no tiene lista de tareas.");
        }

        var tareas = new List<Tarea>();
        if (arguments.ValueKind == JsonValueKind.Object &&
            arguments.TryGetProperty(ToolName, out var seccion))
        {
            // El gateway de OpenAI a veces serializa el array como string antes de mandarlo.
            if (seccion.ValueKind == JsonValueKind.String &&
                seccion.GetString() is { } json)
            {
                try
                {
                    // If the string parses to something other than an array, the array branch
                    // below is skipped and the call ends in the empty-list error.
                    seccion = JsonDocument.Parse(json).RootElement;
                }
                catch (JsonException)
                {
                    return ToolResult.Error("`tareas` tiene que ser una lista de objetos {texto, estado}.");
                }
            }

            if (seccion.ValueKind == JsonValueKind.Array)
            {
                // Take runs before blank items are skipped, so blank entries still count toward
                // the 20; for example, 25 items where 3 of the first 20 are blank keep 17 tasks.
                foreach (var item in seccion.EnumerateArray().Take(MaxTareas))
                {
                    var texto = ToolArguments.GetString(item, "texto")?.Trim();
                    if (string.IsNullOrEmpty(texto))
                    {
                        continue;
                    }

                    // A missing or unknown state becomes `pendiente`. For example, " Hecho " is
                    // trimmed and lower-cased to "hecho" and mapped to "hecha".
                    var estado = (ToolArguments.GetString(item, "estado")?.Trim().ToLowerInvariant()) switch
                    {
                        "en_curso" or "en curso" => "en_curso",
                        "hecha" or "hecho" or "completada" => "hecha",
                        "descartada" or "descartado" => "descartada",
                        _ => "pendiente"
                    };
                    // A 200-character text is cut to its first 160 characters.
                    tareas.Add(new Tarea(
                        texto.Length > MaxTexto ? texto[..MaxTexto] : texto,
                        estado));
                }
            }
        }

        // Reached when the arguments are not an object, the property is missing, the value is not
        // an array, or every text is blank; nothing has been stored yet.
        if (tareas.Count == 0)
        {
            return ToolResult.Error("Mandá la lista entera: `tareas` con al menos una {texto, estado}.");
        }

        // The list is stored before the event is emitted, so what the user sees matches the stored
        // state.
        context.Tareas.Reemplazar(tareas);

        var objetivo = ToolArguments.GetString(arguments, "objetivo")?.Trim();
        // An empty or whitespace-only `objetivo` is sent as null; otherwise it is capped at
        // MaxTexto like each task text.
        await context.Emitter.EmitFactAsync(AgentEventType.TaskList, new Dictionary<string, object?>
        {
            ["objetivo"] = string.IsNullOrEmpty(objetivo) ? null : objetivo.Length > MaxTexto ? objetivo[..MaxTexto] : objetivo,
            [ToolName] = tareas.Select(t => new Dictionary<string, object?>
            {
                ["texto"] = t.Texto,
                ["estado"] = t.Estado
            }).ToList(),
            ["perfil"] = context.Perfil
        }, cancellationToken, AgentEventAudience.User).ConfigureAwait(false);

        var resumen = new StringBuilder();
        foreach (var t in tareas)
        {
            // For example, tasks hecha A, en_curso B and pendiente C give "[x] A", "[>] B" and "[
            // ] C", each followed by a newline.
            resumen.Append(t.Estado switch
            {
                "hecha" => "[x] ",
                "en_curso" => "[>] ",
                "descartada" => "[-] ",
                _ => "[ ] "
            }).Append(t.Texto).Append('\n');
        }
        // Open means `pendiente` or `en_curso`; `hecha` and `descartada` are not counted. In the
        // example above, this gives "Quedan 2 abiertas."
        var abiertas = tareas.Count(t => t.Estado is "pendiente" or "en_curso");
        resumen.Append(abiertas == 0 ? "No queda nada abierto." : $"Quedan {abiertas} abiertas.");

        // The structured data repeats the open and total counts, so callers need not parse the
        // summary text.
        return ToolResult.Ok(resumen.ToString(),
            new Dictionary<string, object?>
            {
                ["abiertas"] = abiertas,
                ["total"] = tareas.Count
            },
            truncated: false);
    }
}
