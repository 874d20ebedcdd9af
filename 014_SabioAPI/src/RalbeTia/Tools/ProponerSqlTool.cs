/*
 * Takes the specialist model's final SQL proposal as tool arguments and checks them. It works out
 * the risk and whether the proposal was tested on the server side, saves the result in the shared
 * session, and returns text telling the model how to close its answer. The session passed to the
 * constructor is the shared state: FueProbada reads what was recorded as tested, and Guardar
 * stores the response the agent reads back. Warnings sent by the model are merged with warnings
 * the server generates, then duplicates are removed.
 */
using RalbeTia.Sdk.Tools;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Única forma de devolver la propuesta al cliente: el modelo no produce el JSON,
/// lo entrega por acá y el agente lo lee de vuelta. Que el riesgo y si quedó probada
/// se calculen del lado servidor evita que el modelo las declare sin haberlo hecho.
/// </summary>
public sealed class ProponerSqlTool : IAgentTool
{
    public const string ToolName = "proponer_sql";

    private readonly ConsolaSqlIaSesion _sesion;

    public ProponerSqlTool(ConsolaSqlIaSesion sesion)
    {
        _sesion = sesion;

        // Only `explicacion` is required, so `sql` and `advertencias` may be absent, and the code
        // below handles both cases.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Entrega el resultado del especialista de la consola SQL. Llamala una sola vez, al\r\n" +
                "final: es la única forma de entregar. Es tool del especialista de la consola.\r\n\r\n" +
                "`sql`: la sentencia completa, lista para ejecutar (vacía si la acción no la pide, p.\r\n" +
                "ej. explicar o analizar sin seguimiento). Si es un SELECT, tiene que ser exactamente el\r\n" +
                "que probaste con `probar_select`. DML o DDL van como texto, sin probar.\r\n" +
                "`explicacion`: markdown en castellano, corto: qué hace, qué tablas usa y por qué.\r\n" +
                "`advertencias`: supuestos, columnas dudosas, performance. El riesgo lo calcula el sistema.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["sql"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "SQL propuesta completa en dialecto Firebird. Vacía si no corresponde."
                    },
                    ["explicacion"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Explicación en markdown, en castellano."
                    },
                    ["advertencias"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Advertencias cortas, una por renglón."
                    }
                },
                ["required"] = new JsonArray("explicacion")
            },
            Category = ToolCategory.ReadOnly,
            RequiredCapability = "agent.consola.sql",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(4_000, 10)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Dejando la propuesta de SQL";

    public Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A missing or whitespace-only explanation ends the call with an error before anything is
        // classified or saved to the session.
        var explicacion = (ToolArguments.GetString(arguments, "explicacion") ?? string.Empty).Trim();
        if (explicacion.Length == 0)
            return Task.FromResult(ToolResult.Error("Falta `explicacion`."));

        var sql = ToolArguments.GetString(arguments, "sql")?.Trim();
        // Whitespace-only SQL is turned into null, so the classifier and the summary treat it the
        // same as no SQL at all.
        if (string.IsNullOrWhiteSpace(sql)) sql = null;

        // El riesgo se calcula del lado servidor: el modelo no nos convence de que
        // algo no es destructivo, nosotros sí lo comprobamos.
        var riesgo = ConsolaSqlIaReglas.Clasificar(sql);
        // Only a read can count as tested, and only if the session recorded this exact trimmed
        // text; writes and DDL stay untested.
        var probada = riesgo == "lectura" && _sesion.FueProbada(sql);

        var advertencias = LeerAdvertencias(arguments);

        // Server warnings are appended after the model's own warnings, so the model's warnings
        // keep their order and come first.
        if (riesgo == "lectura" && !probada)
            advertencias.Add("El SELECT no se probó contra la base tal como está.");
        if (riesgo is "escritura" or "ddl")
            advertencias.Add(
                riesgo == "ddl"
                    ? "Cambia la estructura de la base: no se probó. Revisala y hacé backup antes de ejecutarla."
                    : "Escribe datos: no se probó. Revisá el WHERE antes de ejecutarla.");

        // Distinct keeps the first occurrence, so "Falta índice" and "falta índice" collapse into
        // the one that came first.
        advertencias = advertencias
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        _sesion.Guardar(new QuataTia.DTOs.Consola.SqlIaResponseDTO
        {
            Success = true,
            Sql = sql,
            Explicacion = explicacion,
            Riesgo = riesgo,
            Probada = probada,
            Advertencias = advertencias
        });

        // For example, a tested read yields "Riesgo: lectura. Probada: sí.", and a null risk
        // prints "sin SQL".
        var resumen = $"Riesgo: {riesgo ?? "sin SQL"}. Probada: {(probada ? "sí" : "no")}.";

        var aviso = new StringBuilder("Propuesta registrada.\n");
        aviso.Append(
            sql is not null
                ? "Cerrá con `## SQL`, la SQL en un bloque ```sql y la explicación."
                : "Cerrá con `## SQL`, \"sin SQL\" y la explicación.");
        // The summary line is asked back verbatim so the model's closing text shows the
        // server-computed risk and tested flag.
        aviso.Append(" Después, esta línea tal cual:\n").Append(resumen).Append('\n');
        if (advertencias.Count > 0)
        {
            aviso.Append("Y debajo estas advertencias, una por renglón:\n");
            foreach (var a in advertencias)
                aviso.Append("- ").Append(a).Append('\n');
        }

        // The same risk and tested flag also go out as structured metadata next to the instruction
        // text.
        return Task.FromResult(ToolResult.Ok(
            aviso.ToString(),
            new Dictionary<string, object>
            {
                ["riesgo"] = riesgo!,
                ["probada"] = probada
            }));
    }

    /// <summary>
    /// Gemini a veces manda el array serializado como string; hay que tolerarlo acá
    /// porque no se puede reforzar vía prompt que no lo haga.
    /// </summary>
    private static List<string> LeerAdvertencias(JsonElement arguments)
    {
        // A missing property, or arguments that are not a JSON object, give an empty list rather
        // than an error.
        var salida = new List<string>();
        if (arguments.ValueKind != JsonValueKind.Object ||
            !arguments.TryGetProperty("advertencias", out var valor))
            return salida;

        // A string value is first parsed as JSON, so "[\"a\",\"b\"]" is read as a two-item array.
        if (valor.ValueKind == JsonValueKind.String)
        {
            var raw = valor.GetString() ?? string.Empty;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                // Clone is needed because the parsed document is disposed when the try block ends,
                // while the element is still used below.
                valor = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                // When the string is not valid JSON, it is split into one warning per line; "a\n\n
                // b " becomes "a" and "b".
                salida.AddRange(raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                return salida;
            }
        }

        if (valor.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in valor.EnumerateArray())
            {
                // Non-string items are kept as their raw JSON text, so 5 becomes "5"; blank items
                // are dropped.
                var txt = item.ValueKind == JsonValueKind.String
                    ? item.GetString()
                    : item.GetRawText();
                if (!string.IsNullOrWhiteSpace(txt))
                    salida.Add(txt.Trim());
            }
        }

        return salida;
    }
}
