/*
 * The chat agent uses this to look at, remove rows from, or discard the draft of accounts and
 * salespeople. The data alias comes from the caller's principal and the session from
 * MaestrosToolJson.Sesion. ExecuteAsync reads `accion` and sends the call to the matching
 * IMaestrosIAService method. Only `sacar` pushes the redrawn draft back to the client; the other
 * actions just return the service's text.
 */
using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Sacar o tirar renglones del borrador de cuentas y vendedores.</summary>
/// <remarks>
/// El borrador se arma con las tools <c>agregar_*</c>, y el humano lo quita por la
/// web (el ✕ de cada fila). Esta tool trae esa facultad también al chat: saca y
/// tira, y agregar sigue siendo de las tools de selección.
/// </remarks>
public sealed class BorradorMaestrosTool : IAgentTool
{
    public const string ToolName = "borrador_maestros";

    private readonly IMaestrosIAService _maestros;

    public BorradorMaestrosTool(IMaestrosIAService maestros)
    {
        _maestros = maestros;
    }

    /// <summary>
    /// The schema requires `accion`. Results are capped at 8000 characters and calls at 30 seconds,
    /// and the scope check requires a company.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Mira o retoca el borrador de cuentas y vendedores. `accion`:

            - `ver`: devuelve la tarjeta tal como la ve el humano. Sólo si en este turno no
              escribiste: las tools que arman renglones ya te devuelven el estado real del
              borrador, y aplicar_maestros, una línea por renglón grabado. No cuentes de memoria.
            - `sacar`: quita renglones por nombre o número. Pasá las pistas en `pistas`.
            - `limpiar`: tira el borrador entero. Sólo si el usuario lo pide.

            No graba nada. Para grabar está aplicar_maestros.
            """,
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject
            {
                ["accion"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new System.Text.Json.Nodes.JsonArray("ver", "sacar", "limpiar"),
                    ["description"] = "Qué hacer con el borrador.",
                },
                ["pistas"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                    ["description"] = "Para `sacar`: nombres o números de los renglones a quitar.",
                },
            },
            ["required"] = new System.Text.Json.Nodes.JsonArray("accion"),
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.usar",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 30),
    };

    /// <summary>
    /// A missing `accion`, or any value other than `sacar` or `limpiar`, gets the viewing label.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        global::RalbeTia.Sdk.Tools.ToolArguments.GetString(arguments, "accion") switch
        {
            "sacar" => "Sacando renglones del borrador",
            "limpiar" => "Vaciando el borrador",
            _ => "Mirando el borrador",
        };

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var alias = context.Principal.AliasDatos;
        var sesion = MaestrosToolJson.Sesion(context);
        // A missing action becomes `ver`. It is trimmed and lowercased so that " Sacar " still
        // matches.
        var accion = (ToolArguments.GetString(arguments, "accion") ?? "ver").Trim().ToLowerInvariant();

        switch (accion)
        {
            case "ver":
                return ToolResult.Ok(_maestros.VerBorrador(alias, sesion));

            case "limpiar":
                var limpiado = _maestros.LimpiarBorrador(alias, sesion);
                return ToolResult.Ok(limpiado);

            case "sacar":
                var pistas = Pistas(arguments);
                // The service is never called without hints. The error asks the human which row to
                // remove.
                if (pistas.Count == 0)
                    return ToolResult.Error("Decime qué renglón sacar.");

                var texto = _maestros.SacarDelBorrador(alias, sesion, pistas);
                // The draft is emitted only after the removal, so the card shows the reduced
                // state. `limpiar` does not emit.
                await MaestrosToolJson.EmitirDraftAsync(_maestros, context, cancellationToken).ConfigureAwait(false);
                return ToolResult.Ok(texto);

            // An unrecognised action is treated as `ver` instead of returning an error.
            default:
                return ToolResult.Ok(_maestros.VerBorrador(alias, sesion));
        }
    }

    /// <summary>
    /// Hints may come as one string or as an array. For example, ["  Pérez ", 12, ""] yields
    /// ["Pérez", "12"]. Non-string items are turned into text, blank ones are dropped, and the rest
    /// are trimmed.
    /// </summary>
    private static List<string> Pistas(JsonElement arguments)
    {
        // If the arguments are not a JSON object, or `pistas` is absent, the result is an empty
        // list, so `sacar` answers with the error.
        if (arguments.ValueKind != JsonValueKind.Object ||
            !arguments.TryGetProperty("pistas", out var raw))
        {
            return [];
        }

        // A bare string is neither trimmed nor filtered. Even "" gives a one-element list and gets
        // past the empty check.
        if (raw.ValueKind == JsonValueKind.String)
            return [raw.GetString() ?? ""];

        if (raw.ValueKind != JsonValueKind.Array)
            return [];

        return raw.EnumerateArray()
            .Select(i => i.ValueKind == JsonValueKind.String ? i.GetString() : i.ToString())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim())
            .ToList();
    }
}
