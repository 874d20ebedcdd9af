using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Mira o afina el borrador que el editor lateral muestra en vivo.</summary>
/// <remarks>
/// Es el mismo borrador que el árbol muestra, no una copia. El contenido vive en
/// <c>ConfiguracionWriteSesion</c>, que la web y el agente comparten.
///
/// Una tool directora y no una por acción: `ver`, `sacar` y `limpiar` actúan sobre
/// la misma sesión que el árbol.
/// </remarks>
public sealed class BorradorConfiguracionTool : IAgentTool
{
    public const string ToolName = "borrador_configuracion";

    private readonly IConfiguracionIAService _configuracion;
    private readonly ConfiguracionIAService _draft;

    public BorradorConfiguracionTool(IConfiguracionIAService configuracion, ConfiguracionIAService draft)
    {
        _configuracion = configuracion;
        _draft = draft;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Trabaja sobre la tarjeta de configuración que ya está armada.

            ver: devuelve el borrador completo. Usala apenas mencionen la tarjeta o el
            borrador; nunca pidas que te peguen el contenido, lo tenés.

            sacar: quita renglones por código o por texto del título ("sacá el parámetro",
            "ese no va"). Pasá las pistas en `que`.

            limpiar: no vacía la tarjeta. Los oficios suman renglones. Para quitar uno,
            usá sacar con el código exacto.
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
                    ["description"] = "Qué hacer con el borrador. Por defecto ver.",
                },
                ["que"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" },
                    ["description"] = "Códigos o textos de los renglones a sacar. Sólo para sacar.",
                },
            },
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.configuracion",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 10000, TimeoutSeconds: 60),
    };

    /// <summary>
    /// A missing, non-string or unknown accion is labelled as a view, matching the fallback in
    /// ExecuteAsync.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        (arguments.TryGetProperty("accion", out var raw) && raw.ValueKind == JsonValueKind.String
            ? raw.GetString()
            : "ver") switch
        {
            "sacar" => "Sacando renglones del borrador",
            "limpiar" => "Tirando el borrador",
            _ => "Mirando el borrador de configuración",
        };

    /// <summary>
    /// Every action works on the session shared with the web tree, so the change is visible there
    /// without a copy.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var alias = context.Principal.AliasDatos;
        var sesion = ConfiguracionToolJson.Sesion(context);
        // Missing or non-string accion defaults to "ver"; trimming and lower-casing let "  Sacar "
        // match, and any other word falls through to a view.
        var accion = arguments.TryGetProperty("accion", out var raw) && raw.ValueKind == JsonValueKind.String
            ? (raw.GetString() ?? "ver").Trim().ToLowerInvariant()
            : "ver";

        var resultado = accion switch
        {
            "sacar" => _configuracion.SacarDelBorrador(alias, sesion, Pistas(arguments)),
            "limpiar" => _configuracion.LimpiarBorrador(alias, sesion),
            _ => _configuracion.VerBorrador(alias, sesion),
        };

        // Sacar deja un borrador distinto al que hay pintado: mandarlo ya, en vez de
        // esperar al paréntesis del final. Limpiar no: su texto ya dice que no dejó nada.
        if (accion == "sacar")
            await ConfiguracionToolJson.EmitirDraftAsync(_draft, context, cancellationToken, true).ConfigureAwait(false);

        // Limpiar devuelve su mensaje tal cual; ver y sacar lo acompañan con el estado
        // del borrador.
        var texto = accion == "limpiar"
            ? resultado.Mensaje
            : ConfiguracionToolJson.ConEstadoDelBorrador(_draft, context, resultado.Mensaje);

        // renglones is zero when the service returns no Previa, so callers cannot tell an empty
        // draft from a missing one by this count alone.
        return ToolResult.Ok(texto, new Dictionary<string, object>
        {
            ["accion"] = accion,
            ["renglones"] = resultado.Previa?.Items.Count ?? 0,
        });
    }

    /// <summary>
    /// Accepts a single string as a one-item list; non-string array items are dropped, and null
    /// strings become empty strings that are still passed on.
    /// </summary>
    private static List<string> Pistas(JsonElement args)
    {
        // A missing "que" yields an empty list, which is handed to SacarDelBorrador as is; this
        // tool does not reject an empty sacar.
        if (!args.TryGetProperty("que", out var raw)) return [];

        if (raw.ValueKind == JsonValueKind.String)
            return [raw.GetString() ?? string.Empty];

        // Any other JSON kind (number, object, null) is treated as no hints.
        if (raw.ValueKind != JsonValueKind.Array) return [];

        return raw.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString() ?? string.Empty)
            .ToList();
    }
}
