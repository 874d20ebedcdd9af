/*
 * Lets an agent either list the Planner stages (columns) of task types or replace one type's stage
 * list, with confirmation from the user before anything is saved. ExecuteAsync loads the catalogs,
 * resolves the type and, without a non-empty "etapas" array, only returns the Listar text.
 * Otherwise it builds one save request: each entry is matched to an existing stage by number or
 * normalized name, then "borrar" entries are resolved and checked. Any current stage that is
 * neither kept nor deleted, or a deleted stage with tasks and no destination, stops the call with
 * nothing saved. The request is then hashed into a confirmation key, and only after confirmation
 * is it saved and the new state listed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QuataTia.DTOs.CRM;
using SabioAPI.Interfaces.CRM;
using static SabioAPI.Services.CRM.CrmComercialToolComun;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// tipo sin etapas → las etapas del tipo con sus contadores. tipo + etapas → queda exactamente esa
/// lista en ese orden; lo que no viene de las que están se borra con `borrar`.
/// </summary>
public sealed class PlannerEtapasTool : IAgentTool
{
    public const string ToolName = "planner_etapas";

    private readonly ICrmComercialService _comercial;
    private readonly IEleccionPendiente _elecciones;

    public PlannerEtapasTool(ICrmComercialService comercial, IEleccionPendiente elecciones)
    {
        _comercial = comercial;
        _elecciones = elecciones;
        // The descriptor is built once per instance; its description and schema are all the
        // calling model learns about the two modes, and the limits cap a result at 20000
        // characters and 90 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Las etapas (columnas) del Planner de un tipo de tarea. Sin etapas, lista los tipos con sus etapas en orden\r\n(número, momento, color y cuántas tareas tiene cada una). Con etapas, deja las del tipo exactamente así, en\r\nese orden: las existentes por nombre o número (se pueden renombrar con nombre_nuevo), las nuevas sólo con\r\nnombre. Una etapa existente que no viene en la lista se borra, y si tiene tareas hay que decir a cuál pasan\r\nen borrar[].mover_a. Pide la confirmación del usuario. Hace falta dirigir todos los planes.\r\n- momento: arranque, en curso o cierre (cierre completa la tarea al llegar ahí). color: #RRGGBB.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["tipo"] = new JsonObject { ["type"] = "string", ["description"] = "Tipo de tarea, por nombre o número. Sin etapas y sin tipo: todos." },
                    ["etapas"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "Todas las etapas que quedan en el tipo, en el orden del tablero.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["etapa"] = new JsonObject { ["type"] = "string", ["description"] = "Existente: nombre o número. Nueva: su nombre." },
                                ["nombre_nuevo"] = new JsonObject { ["type"] = "string", ["description"] = "Para renombrar una existente." },
                                ["momento"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("arranque", "en curso", "cierre") },
                                ["color"] = new JsonObject { ["type"] = "string", ["description"] = "#RRGGBB" }
                            },
                            ["required"] = new JsonArray("etapa")
                        }
                    },
                    ["borrar"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["description"] = "Etapas que se borran y a cuál pasan sus tareas.",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["etapa"] = new JsonObject { ["type"] = "string" },
                                ["mover_a"] = new JsonObject { ["type"] = "string", ["description"] = "Etapa que queda (nombre o número)." }
                            },
                            ["required"] = new JsonArray("etapa")
                        }
                    }
                }
            },
            Category = ToolCategory.Write,
            RequiredCapability = "agent.planner",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 20000, TimeoutSeconds: 90)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The same alias is used both to read the catalogs and to save, so the edit applies to the
        // data that was validated.
        var alias = context.Principal.AliasDatos;
        try
        {
            var catalogos = await _comercial.ObtenerCatalogosAsync(alias, cancellationToken);
            // Type names are stripped of their prefix here, so matching the "tipo" argument, the
            // error options and the confirmation summary all use the bare names.
            var tipos = catalogos.Tipos.Select(t => (t.Numero, Nombre: CrmEtapas.SinPrefijo(t.Nombre))).ToList();
            // A resolve error stops the call; a null number without error means no type was given,
            // which lists every type or, when editing, is rejected below.
            var (tipo, error) = Resolver("tipo", ToolArguments.GetString(arguments, "tipo"), tipos);
            if (error != null) return ToolResult.Error(error);

            // An "etapas" array that is missing, not an array or empty falls back to listing, so
            // the tool cannot be used to clear every stage of a type.
            var quiereEditar = arguments.ValueKind == JsonValueKind.Object
                               && arguments.TryGetProperty("etapas", out var etapas)
                               && etapas.ValueKind == JsonValueKind.Array
                               && etapas.GetArrayLength() > 0;

            if (!quiereEditar)
                return ToolResult.Ok(Listar(catalogos, tipo));

            if (tipo is null)
                return ToolResult.Error("Falta el tipo cuyas etapas se cambian. Opciones: " + Opciones(tipos) + ".");

            // The (number, label) pairs are the candidates that "borrar" entries and their mover_a
            // are resolved against.
            var actuales = CrmEtapas.DelTipo(catalogos, tipo.Value);
            var actualesVistos = actuales.Select(e => (e.Numero, e.Etiqueta)).ToList();

            // Stages are added in argument order, and that order is the board order that gets
            // saved.
            var pedido = new CrmPlannerEtapasGuardarDTO();
            foreach (var e in arguments.GetProperty("etapas").EnumerateArray())
            {
                var referencia = ToolArguments.GetString(e, "etapa")?.Trim();
                if (string.IsNullOrEmpty(referencia))
                    return ToolResult.Error("Hay una etapa sin nombre.");

                // A null match marks a new stage; it is saved with Numero 0.
                var existente = Existente(referencia, actuales);
                // Null means no momento was given and the stage keeps or derives one; -1 means
                // text that is not a known moment.
                var momento = Momento(ToolArguments.GetString(e, "momento"));
                if (momento == -1)
                    return ToolResult.Error($"«{referencia}»: el momento es arranque, en curso o cierre.");

                // An explicit value always wins, then the existing stage's value. For example,
                // {"etapa":"3"} matching stage 3 "Propuesta" keeps number 3, that label, its color
                // and its momento. A new stage takes the reference as its name and a momento
                // derived from that name.
                pedido.Etapas.Add(new CrmPlannerEtapaEdicionDTO
                {
                    Numero = existente?.Numero ?? 0,
                    Nombre = ToolArguments.GetString(e, "nombre_nuevo")?.Trim() is { Length: > 0 } nuevo ? nuevo : existente?.Etiqueta ?? referencia,
                    Color = ToolArguments.GetString(e, "color")?.Trim() is { Length: > 0 } color ? color : existente?.Color,
                    Momento = momento ?? existente?.Momento ?? CrmEtapas.MomentoDe(referencia)
                });
            }

            // Only existing stages count as kept; new ones have number 0 and never appear here.
            var quedan = pedido.Etapas.Where(e => e.Numero > 0).Select(e => e.Numero).ToHashSet();
            // A missing or non-array "borrar" is treated as no deletions.
            var lista = arguments.TryGetProperty("borrar", out var borrar) && borrar.ValueKind == JsonValueKind.Array
                ? borrar.EnumerateArray().ToList() : new List<JsonElement>();
            foreach (var b in lista)
            {
                var refEtapa = ToolArguments.GetString(b, "etapa") ?? string.Empty;
                // The stage to delete is resolved against all current stages; an empty reference
                // is an error.
                var (numero, errorEtapa) = Resolver("etapa", refEtapa, actualesVistos);
                if (errorEtapa != null || !numero.HasValue) return ToolResult.Error(errorEtapa ?? "Falta qué etapa se borra.");
                // A stage listed both to stay and to be deleted is rejected rather than guessed.
                if (quedan.Contains(numero.Value))
                    return ToolResult.Error($"«{refEtapa}» está en la lista de las que quedan y en las que se borran.");
                // The destination is resolved only among existing stages that stay, so tasks
                // cannot be sent to another deleted stage or to a new one.
                var (moverA, errorDestino) = Resolver("etapa", ToolArguments.GetString(b, "mover_a"),
                    actualesVistos.Where(e => quedan.Contains(e.Numero)));
                if (errorDestino != null) return ToolResult.Error($"mover_a de «{refEtapa}»: {errorDestino}");
                // MoverA 0 means no destination was given.
                pedido.Borradas.Add(new CrmPlannerEtapaBorradaDTO { Numero = numero.Value, MoverA = moverA ?? 0 });
            }

            // Every current stage must be either kept or deleted. With current stages A(1), B(2)
            // and C(3), etapas [A, C] and no borrar, B is reported with its task count and nothing
            // is saved.
            var faltan = actuales.Where(e => !quedan.Contains(e.Numero) && pedido.Borradas.All(x => x.Numero != e.Numero)).ToList();
            if (faltan.Count > 0)
                return ToolResult.Error("Faltan etapas que hoy existen: " + string.Join(", ", faltan.Select(e => $"{e.Etiqueta} ({e.Tareas} tareas)")) + ". Ponelas en etapas para que queden o en borrar (con mover_a si tienen tareas). No grabé nada.");
            // A deleted stage may lack a destination only if it has no tasks.
            var sinDestino = pedido.Borradas.Where(x => x.MoverA == 0 && actuales.First(e => e.Numero == x.Numero).Tareas > 0).ToList();
            if (sinDestino.Count > 0)
                return ToolResult.Error("Estas etapas tienen tareas y falta a cuál pasan (mover_a): " + string.Join(", ", sinDestino.Select(x => actuales.First(e => e.Numero == x.Numero).Etiqueta)) + ". No grabé nada.");

            var etiquetaTipo = tipos.First(t => t.Numero == tipo).Nombre;
            // This text is what the user confirms: the final order joined by arrows, then each
            // deleted stage and where its tasks go.
            var resumen = $"dejar las etapas de {etiquetaTipo} así: "
                          + string.Join(" → ", pedido.Etapas.Select(e => e.Nombre))
                          + (pedido.Borradas.Count > 0
                                ? ". Se borran: " + string.Join(", ", pedido.Borradas.Select(x => actuales.First(e => e.Numero == x.Numero).Etiqueta
                                                                                                  + (x.MoverA > 0 ? " (sus tareas pasan a " + actuales.First(e => e.Numero == x.MoverA).Etiqueta + ")" : string.Empty)))
                                : string.Empty);
            // The key is the first 10 hex characters of the SHA-256 of the type and the serialized
            // request. Repeating the same request gives the same key, while any change in names,
            // order, colors or deletions gives a different one, so an earlier confirmation does
            // not carry over to a changed request.
            var firma = $"{tipo}|{JsonSerializer.Serialize(pedido)}";
            var pendiente = ConfirmacionHumana.Exigir(_elecciones, context, "planner_etapas:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(firma))).Substring(0, 10), resumen);
            // A non-null result from the confirmation helper is returned as is, and nothing is
            // saved on this call.
            if (pendiente is not null) return pendiente;
            // The save returns the updated catalogs, which are listed only for the edited type.
            var catalogosQueda = await _comercial.GuardarEtapasAsync(alias, tipo.Value, pedido, cancellationToken);
            return ToolResult.Ok("Listo.\n" + Listar(catalogosQueda, tipo));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // Only these three exception types become tool errors carrying their message; any
            // other exception propagates.
            return ToolResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Text that parses as an integer, with an optional leading '#', is tried as a stage number
    /// first; "#4" looks for stage 4. If no stage has that number, the text is matched by its
    /// normalized, prefix-stripped name against the normalized labels.
    /// </summary>
    private static CrmEtapaDTO? Existente(string texto, List<CrmEtapaDTO> actuales)
    {
        if (int.TryParse(texto.TrimStart('#'), out var numero)
            && actuales.FirstOrDefault(e => e.Numero == numero) is { } porNumero) return porNumero;
        var buscado = McpPlanner.Normalizar(CrmEtapas.SinPrefijo(texto));
        return actuales.FirstOrDefault(e => McpPlanner.Normalizar(e.Etiqueta) == buscado);
    }

    /// <summary>
    /// Text that normalizes to empty gives null, so the current or derived momento is kept; several
    /// spellings map to 0, 1 and 2, and anything else gives -1, which ExecuteAsync rejects.
    /// </summary>
    private static int? Momento(string? texto) => McpPlanner.Normalizar(texto) switch
    {
        "" => null,
        "arranque" or "inicio" => 0,
        "en curso" or "encurso" or "curso" => 1,
        "cierre" or "cerrada" or "fin" => 2,
        _ => -1
    };

    /// <summary>
    /// With a type number only that type is listed, and without one every type is. Any momento
    /// other than 0 or 2 prints as "en curso", and stages with Tipo 0 are marked as belonging to
    /// all types.
    /// </summary>
    internal static string Listar(CrmComercialCatalogosDTO catalogos, int? tipo)
    {
        var texto = new System.Text.StringBuilder("# Etapas del Planner\n");
        foreach (var t in catalogos.Tipos.Where(t => !tipo.HasValue || t.Numero == tipo))
        {
            texto.Append("\n## ").Append(CrmEtapas.SinPrefijo(t.Nombre)).Append(" (tipo ").Append(t.Numero).Append(")\n");
            foreach (var e in CrmEtapas.DelTipo(catalogos, t.Numero))
                texto.Append("- ").Append(e.Etiqueta).Append(" (").Append(e.Numero).Append(") · ")
                    .Append(e.Momento switch { 0 => "arranque", 2 => "cierre", _ => "en curso" })
                    .Append(e.Color is not null ? " · " + e.Color : string.Empty)
                    .Append(e.Tipo == 0 ? " · de todos los tipos" : string.Empty)
                    .Append(" · ").Append(e.Tareas).Append(" tareas\n");
        }
        return texto.ToString();
    }
}
