/*
 * Exposes to the agent a write tool that applies chosen corrections to a demo through
 * IPlaygroundService.PulirAsync. The constructor builds one fixed descriptor: a schema that
 * requires a demo and a list of actions drawn from three allowed values, plus the Write category,
 * capability and company-scope flags, and limits of 3000 result characters and 360 seconds.
 * ExecuteAsync checks access, collects the actions, resolves the demo alias, calls the service and
 * turns the outcome into either the lines of work done or an error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

public sealed class PlaygroundPulirTool : IAgentTool
{
    private readonly IPlaygroundService playground;
    private readonly IConfiguration configuracion;

    public const string ToolName = "playground_pulir";

    public PlaygroundPulirTool(IPlaygroundService playground, IConfiguration configuracion)
    {
        this.playground = playground;
        this.configuracion = configuracion;
        // The description is the text the agent reads to decide when and how to call the tool, so
        // changes to the actions it lists should follow the enum in the schema below.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Corrige una demo (en el momento, tarda segundos o un par de minutos con los nombres). `acciones`:
                - `nombres`: clientes, proveedores, vendedores y artículos de relleno pasan a
                  nombres de fantasía creíbles del rubro (con mail, domicilio, teléfono y CUIT de fantasía); los
                  clientes sin CUIT reciben uno.
                - `precios`: mueve precios y costos (distinto en cada artículo) para que no
                  sean los del cliente de origen.
                - `claves`: todos los usuarios con la clave de las demos.
                Usala con lo que marcó playground_revisar y después revisá de nuevo. No sirve en una copia de
                trabajo (salvo claves): sus datos son los del cliente.
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["demo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Alias o nombre de la demo."
                    },
                    ["acciones"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JsonArray("nombres", "precios", "claves")
                        }
                    }
                },
                ["required"] = new JsonArray("demo", "acciones")
            },
            Category = ToolCategory.Write,
            RequiredCapability = "agent.playground",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 3000, TimeoutSeconds: 360)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) =>
        "Puliendo la demo " + ToolArguments.GetString(arguments, "demo");

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Access is checked before anything else, so a caller without access gets that result
        // before any argument is read or the alias is resolved.
        var noVisible = PlaygroundToolBase.SinAcceso(configuracion, context);
        if (noVisible is not null) return noVisible;

        // Actions come in as an array or as a single string, and anything else leaves the list
        // empty. Values are not checked against the schema enum here, so the service receives
        // whatever strings arrive.
        var acciones = new List<string>();
        if (arguments.ValueKind == JsonValueKind.Object &&
            arguments.TryGetProperty("acciones", out var coleccion))
        {
            // Non-string array items are dropped without an error. GetString cannot return null
            // for a String element, which is why the null-forgiving operator is used.
            if (coleccion.ValueKind == JsonValueKind.Array)
                acciones.AddRange(coleccion.EnumerateArray()
                    .Where(a => a.ValueKind == JsonValueKind.String)
                    .Select(a => a.GetString()!));
            else if (coleccion.ValueKind == JsonValueKind.String)
                acciones.AddRange((coleccion.GetString() ?? "").Split(new[] { ',', ';', ' ' },
                    StringSplitOptions.RemoveEmptyEntries));
        }

        // AliasDe reports failure through its out parameter. A non-null error ends the call before
        // the service is touched.
        var alias = PlaygroundToolBase.AliasDe(playground, arguments, "demo", out var errorAlias);
        if (errorAlias is not null) return errorAlias;
        var pulido = await playground.PulirAsync(alias, acciones, cancellationToken);
        // On success each entry of Hecho becomes its own line, and a closing line tells the agent
        // to run playground_revisar again. On failure the service's error detail is used, or a
        // generic message when no detail is present.
        return pulido.Success
            ? ToolResult.Ok(string.Join("\n", pulido.Hecho) + "\nRevisá de nuevo con playground_revisar.")
            : ToolResult.Error(pulido.Error?.Detail ?? "No se pudo pulir la demo.");
    }
}
