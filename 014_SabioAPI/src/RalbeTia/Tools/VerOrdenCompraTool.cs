using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// <c>orden_compra</c> + renglones, con lo entregado y lo facturado contra ella. Es la pieza
/// para cruzar una factura con su OC sin armar SQL.
/// </summary>
public sealed partial class VerOrdenCompraTool : IAgentTool
{
    /// <summary>
    /// Name the model uses to call this tool; the descriptor publishes it, so renaming it changes
    /// what the model must request.
    /// </summary>
    public const string ToolName = "ver_orden_compra";

    /// <summary>
    /// Fixed culture for the partial class's formatting, so numbers and dates render the same
    /// whatever culture the server runs under.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    private readonly ISabioDbContextFactory _dbFactory;

    public VerOrdenCompraTool(ISabioDbContextFactory dbFactory)
    {
        _dbFactory = dbFactory;
        // Only "numero" is required; "proveedor" narrows the match when several orders share that
        // number.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Una orden de compra por su número (como la cita la factura: \"4342\", \"0001-00004342\"): proveedor, fecha, moneda y\r\n" +
                "tasa, cada renglón con cantidad, precio unitario en la moneda de la OC, bonificación e IVA, y por renglón lo\r\n" +
                "entregado (remitos que salieron de ella) y lo facturado. `proveedor` (número de cuenta o parte del nombre) si hay\r\n" +
                "varias con ese número. Para comparar contra una factura sin armar SQL.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = new JsonObject { ["type"] = "string", ["description"] = "Número de la OC, con o sin punto de venta." },
                    ["proveedor"] = new JsonObject { ["type"] = "string", ["description"] = "Cuenta o parte del nombre del proveedor (opcional)." }
                },
                ["required"] = new JsonArray("numero")
            },
            Grupo = GruposDeTools.Compras,
            Category = ToolCategory.Read,
            RequiredCapability = "agent.carga.facturas",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 30)
        };
    }

    /// <summary>
    /// Built once in the constructor and never replaced, so every call sees the same schema and
    /// limits.
    /// </summary>
    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Shows the raw "numero" argument as given, even when absent or malformed.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => "Abriendo la orden de compra " + ToolArguments.GetString(arguments, "numero");
}
