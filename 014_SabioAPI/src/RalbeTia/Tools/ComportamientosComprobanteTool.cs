using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Interfaces;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;
using QuataTia.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Prende y apaga comportamientos (<c>COMPOR</c>) de un comprobante: "que pida obra",
/// "que no deje pasar más cantidad que la que vino por regla", "que muestre transporte",
/// etc. Traduce el pedido a la clave del catálogo y queda en el plan hasta confirmar.
///
/// Las claves, su tipo y a qué tabla se valida un buscador los dice el catálogo
/// <c>QuataTia/Tools/ComportamientoCatalog.cs</c>.
///
/// Sólo toca las claves del catálogo: las que la base tiene y el catálogo no conoce
/// no se tocan.
/// </summary>
public sealed class ComportamientosComprobanteTool : IAgentTool
{
    public const string ToolName = "comportamientos_comprobante";
    /// <summary>
    /// Built once per process from the static catalog, so catalog changes only show up in the
    /// description after a restart.
    /// </summary>
    private static readonly string Descripcion = ArmarDescripcion();

    private readonly IComprobantesIAService _comprobantes;

    public ComportamientosComprobanteTool(IComprobantesIAService comprobantes)
    {
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = Descripcion,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "Código del comprobante." },
                    ["prender"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["additionalProperties"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Clave → valor: {\"PIDEOBRA\":\"\", \"DIASVENCE\":\"15\"}."
                    },
                    ["apagar"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Claves a sacar."
                    }
                },
                ["required"] = new JsonArray("codigo")
            },
            Category = ToolCategory.Write,
            RequiredCapability = "agent.comprobantes.gestion",
            RequiereAlcanceEmpresa = true,
            Limits = new(10_000, 60)
        };
        _comprobantes = comprobantes;
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// El catálogo entero va a la descripción: así el chat no tiene que adivinar
    /// claves. Se arma de a grupos para que sea legible.
    /// </summary>
    private static string ArmarDescripcion()
    {
        var sb = new StringBuilder();
        sb.Append("""
        Prende o apaga comportamientos (COMPOR) de un comprobante: que pida obra, que no
        deje pasar más cantidad que la que vino por regla, que muestre transporte, etc.

        Sólo claves del catálogo del producto, que está COMPLETO abajo: elegí la clave de
        esta lista, no la busques con otra tool. Si ninguna dice exactamente la conducta
        pedida, no es un comportamiento: no la reemplaces por otra que se parezca (va al
        plan como "No se hace", salvo que sea un parámetro general o una opción de la
        pantalla). Una clave que no existe la tool la rechaza y te sugiere las parecidas.

        `prender`: clave → valor. Las de tilde van con "" o "SI"; las de número, texto o
        buscador exigen valor (los de buscador se validan contra la base). `apagar`:
        claves a sacar. Lo que ya está así no deja renglón. Las claves que la base tiene
        y el catálogo no conoce no se tocan. Las del grupo No Contables sólo las lee la
        carga de no contables (pedidos, remitos, presupuestos).

        Si el comprobante está como alta en el borrador, nace con estos comportamientos.
        NO escribe en la base.

        Catálogo (CLAVE — qué hace; sin marca = tilde):
        """);

        // Groups are formed in catalog order and their names compare case-insensitively, so "No
        // Contables" and "no contables" share one heading.
        foreach (var grupo in ComportamientoCatalog.All.GroupBy(
                     d => d.Group, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append('\n').Append(grupo.Key).Append(":\n");
            foreach (var d in grupo)
            {
                sb.Append(d.Key).Append(" — ").Append(d.Label.Trim());
                sb.Append(d.Kind switch
                {
                    ComportamientoCatalog.ComportamientoUiKind.Number => " [número]",
                    ComportamientoCatalog.ComportamientoUiKind.Text => " [texto]",
                    ComportamientoCatalog.ComportamientoUiKind.Color => " [color]",
                    ComportamientoCatalog.ComportamientoUiKind.Buscador =>
                        " [código de " + (ComportamientoCatalog.TablaLookup(d.Key) ?? "tabla").ToLowerInvariant() + "]",
                    _ => string.Empty
                });
                sb.Append('\n');
            }
        }

        return sb.ToString();
    }

    public string DescribeCall(JsonElement arguments)
        => "Preparando comportamientos de " + ToolArguments.GetString(arguments, "codigo");

    /// <inheritdoc />
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Rejects before reading arguments, so a turn looking at another company never reaches the
        // service.
        var rechazo = ComprobanteToolJson.SiMiraOtraEmpresa(context);
        if (rechazo != null) return rechazo;

        var pedido = new ComprobanteComportamientosRequestDTO
        {
            Codigo = ToolArguments.GetString(arguments, "codigo"),
            Prender = AjustesArgs.Mapa(arguments, "prender"),
            Apagar = AjustesArgs.Lista(arguments, "apagar")
        };

        var resultado = await _comprobantes.ProponerComportamientosAsync(
            context.Principal.AliasDatos, pedido, ComprobanteToolJson.Sesion(context), cancellationToken)
            .ConfigureAwait(false);

        // Publishing and the draft summary happen in one place shared with the other draft tools.
        return await AjustesArgs.CerrarAsync(_comprobantes, context, resultado, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Lee los argumentos de lista y de mapa que el chat le pasa a la tool.</summary>
internal static class AjustesArgs
{
    public static List<string> Lista(JsonElement args, string nombre)
    {
        // An argument that is absent, or arguments that are not a JSON object, yield an empty list
        // rather than an error, so a call with only `prender` is valid.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(nombre, out var el))
            return [];
        el = Normalizar(el);

        // Accepts either a JSON array or a single string split on commas or semicolons; non-string
        // array items and blank entries are dropped, and any other kind gives an empty list.
        return el.ValueKind switch
        {
            JsonValueKind.Array => [.. el.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => (e.GetString() ?? string.Empty).Trim())
                .Where(t => t.Length > 0)],
            JsonValueKind.String => [.. (el.GetString() ?? string.Empty)
                .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
            _ => []
        };
    }

    public static Dictionary<string, string> Mapa(JsonElement args, string nombre)
    {
        // Keys compare case-insensitively, so "pideobra" and "PIDEOBRA" land on one entry and the
        // last one read wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(nombre, out var el))
            return map;
        el = Normalizar(el);
        // A map sent as something other than an object, even after unquoting, is ignored as if it
        // were absent.
        if (el.ValueKind != JsonValueKind.Object) return map;

        // Values are flattened to text: true becomes "SI", false "NO", null an empty string, and
        // numbers keep their raw JSON text, so 15 arrives as "15".
        foreach (var p in el.EnumerateObject())
            map[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.String => p.Value.GetString() ?? string.Empty,
                JsonValueKind.True => "SI",
                JsonValueKind.False => "NO",
                JsonValueKind.Null => string.Empty,
                _ => p.Value.GetRawText()
            };

        return map;
    }

    /// <summary>
    /// Cierra la llamada: si salió bien publica el borrador, y devuelve el mensaje
    /// junto con el estado real del borrador.
    /// </summary>
    public static async Task<ToolResult> CerrarAsync(IComprobantesIAService comprobantes,
        ToolExecutionContext context, ComprobanteBorradorResultDTO r, CancellationToken ct)
    {
        // The draft is published only on success; a failed proposal still reports the current
        // draft state so the model sees what remains.
        if (r.Ok)
            await ComprobanteToolJson.EmitirDraftAsync(comprobantes, context, ct).ConfigureAwait(false);

        var cuerpo = ComprobanteToolJson.ConEstadoDelBorrador(comprobantes, context, r.Mensaje);
        // "renglones" counts the preview items of this call, zero when there is no preview.
        return r.Ok
            ? ToolResult.Ok(cuerpo, new Dictionary<string, object> { ["renglones"] = r.Previa?.Items.Count ?? 0 })
            : ToolResult.Error(cuerpo);
    }

    /// <summary>
    /// Si mandaron la lista o el mapa entre comillas, hay que abrirlo antes de leerlo.
    /// Si no se puede leer, queda el texto como vino.
    /// </summary>
    private static JsonElement Normalizar(JsonElement v)
    {
        // Only strings that start with '[' or '{' are parsed again; any other string is left for
        // the caller to read as plain text.
        if (v.ValueKind != JsonValueKind.String) return v;
        var t = (v.GetString() ?? string.Empty).Trim();
        if (t.Length == 0 || t[0] is not ('[' or '{')) return v;
        try
        {
            using var doc = JsonDocument.Parse(t);
            // Clone is required because the parsed document is disposed on return and its elements
            // would no longer be readable.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Malformed JSON is not an error: the original string goes on and Lista may still
            // split it on commas.
            return v;
        }
    }
}
