/*
 * Lets the agent read the company's cash boxes and draft changes to them, all inside ExecuteAsync.
 * The action is read from the arguments, and "ver" is answered straight from ListarCajasAsync as a
 * text listing built by Describir. Any other action first passes the other-company check, then
 * becomes a ComprobanteCajaRequestDTO sent to ProponerCajaAsync. On success the draft is emitted
 * and the reply carries the draft's state. Nothing is written here: alta, editar and baja only
 * propose a draft.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Las cajas de la empresa, que el agente configura a pedido. Las cajas son OPCIONALES:
/// muchas bases las tienen declaradas sin usar. El agente no debe proponerlas por su
/// cuenta ni meterlas en ningún circuito de venta.
/// </summary>
public sealed class CajasComprobantesTool : global::RalbeTia.Sdk.Tools.IAgentTool
{
    /// <summary>
    /// Used as the descriptor's Name, so the agent calls the tool by this string.
    /// </summary>
    public const string ToolName = "cajas_comprobantes";

    /// <summary>
    /// The single service behind every action: listing, proposing, emitting the draft and reporting
    /// its state.
    /// </summary>
    private readonly IComprobantesIAService _comprobantes;

    public CajasComprobantesTool(IComprobantesIAService comprobantes)
    {
        _comprobantes = comprobantes;
    }

    /// <summary>
    /// Only accion is required, so numero and unineg may be missing and then reach the request as 0
    /// through Entero. Replies are capped at 8000 characters and calls at 30 seconds.
    /// </summary>
    public global::RalbeTia.Sdk.Tools.ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Las cajas de la empresa: `ver` las que hay, `alta` de cajas nuevas,\r\n" +
            "`editar` una existente, `baja` de una que nunca se usó.\r\n\r\n" +
            "Llamala SOLO si te lo piden (\"necesito dos cajas\", \"¿qué cajas tengo?\",\r\n" +
            "\"renombrá la caja de mostrador\"). Las cajas son opcionales y muchas\r\n" +
            "empresas las tienen declaradas sin usarlas: no las propongas por tu\r\n" +
            "cuenta ni las metas en un circuito de venta.\r\n\r\n" +
            "Los TURNOS no se configuran: un turno es una apertura de caja, con su\r\n" +
            "cierre y su arqueo. Si preguntan \"cuántos turnos configuro\", la\r\n" +
            "respuesta es que no se declaran, se abren desde la planilla de caja.\r\n\r\n" +
            "Cada caja se crea con su cuenta contable —sin ella no imputa— y con su\r\n" +
            "permiso, que es lo que después se habilita por usuario.\r\n\r\n" +
            "`alta` y `editar` NO escriben: dejan el borrador. Para grabarlo hace\r\n" +
            "falta `aplicar_comprobantes`, o el botón de la tarjeta.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("ver", "alta", "editar", "baja"),
                    ["description"] = "Qué hacer con las cajas.",
                },
                ["nombres"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Para 'alta': el nombre de cada caja. Para 'editar': el nombre nuevo. Es lo que ve el operador al elegir caja.",
                },
                ["cuentas"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Cuentas contables del plan de cuentas, en el mismo orden que los nombres. Sin cuenta la caja no imputa y se avisa.",
                },
                ["numero"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Para 'editar' y 'baja': el número de la caja.",
                },
                ["unineg"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Unidad de negocio. 0 = la primera de la base.",
                },
            },
            ["required"] = new JsonArray("accion"),
        },
        Category = global::RalbeTia.Sdk.Tools.ToolCategory.Read,
        RequiredCapability = "agent.comprobantes.gestion",
        RequiereAlcanceEmpresa = true,
        Limits = new global::RalbeTia.Sdk.Tools.ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 30),
    };

    /// <summary>
    /// Uses the same parsing as ExecuteAsync, so a missing or unrecognised accion shows "Leyendo
    /// las cajas". For example, " ALTA " normalises to "alta" and shows "Armando las cajas nuevas".
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        return Accion(arguments) switch
        {
            "alta" => "Armando las cajas nuevas",
            "editar" => "Cambiando una caja",
            "baja" => "Dando de baja una caja",
            _ => "Leyendo las cajas",
        };
    }

    public async Task<global::RalbeTia.Sdk.Tools.ToolResult> ExecuteAsync(
        JsonElement arguments,
        global::RalbeTia.Sdk.Tools.ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The alias picks the data base for both the listing and the proposal.
        var alias = context.Principal.AliasDatos;
        var accion = Accion(arguments);

        // Only "ver" is handled before the other-company check, so listing is never stopped by it.
        // Any other string, including unknown ones, goes on to the proposal path.
        if (accion == "ver")
        {
            // EsRoot is passed as operadorSupervisor, so root principals list as supervisors.
            var listado = await _comprobantes.ListarCajasAsync(alias, cancellationToken, operadorSupervisor: context.Principal.EsRoot).ConfigureAwait(false);
            return global::RalbeTia.Sdk.Tools.ToolResult.Ok(
                Describir(listado),
                new Dictionary<string, object> { ["cajas"] = listado.Cajas.Count });
        }

        // A non-null result means the call is cut short, and that result goes back as is, before
        // any request is built.
        var cepo = ComprobanteToolJson.SiMiraOtraEmpresa(context);
        if (cepo is not null)
        {
            return cepo;
        }

        // Missing or non-integer numero and unineg become 0; per the schema, unineg 0 means the
        // first business unit of the base.
        var request = new ComprobanteCajaRequestDTO
        {
            Accion = accion,
            Numero = (short)Entero(arguments, "numero"),
            Unineg = (short)Entero(arguments, "unineg"),
            Nombres = Lista(arguments, "nombres"),
            Cuentas = Lista(arguments, "cuentas"),
        };

        var resultado = await _comprobantes.ProponerCajaAsync(
            alias, request, ComprobanteToolJson.Sesion(context), cancellationToken).ConfigureAwait(false);

        // A failed proposal still reports the draft's state, so the agent sees the correction
        // against what is already drafted.
        if (!resultado.Ok)
        {
            // Para el agente: el mensaje con la corrección, junto con el estado del borrador.
            return global::RalbeTia.Sdk.Tools.ToolResult.Error(
                ComprobanteToolJson.ConEstadoDelBorrador(_comprobantes, context, resultado.Mensaje));
        }

        // Runs only after a successful proposal and finishes before the reply text is built.
        await ComprobanteToolJson.EmitirDraftAsync(_comprobantes, context, cancellationToken).ConfigureAwait(false);

        var texto = ComprobanteToolJson.ConEstadoDelBorrador(_comprobantes, context, resultado.Mensaje);

        // With no Previa, renglones is 0 and propuesta is null.
        return global::RalbeTia.Sdk.Tools.ToolResult.Ok(
            texto,
            new Dictionary<string, object>
            {
                ["renglones"] = resultado.Previa?.Items.Count ?? 0,
                ["propuesta"] = resultado.Previa?.Id,
            });
    }

    /// <summary>
    /// Writes one line per box, such as "- 1 Mostrador · unidad Central · cuenta 1.1.01/1.1.02 · 2
    /// turno(s)". Missing accounts or permission are flagged, and a present permission adds
    /// nothing.
    /// </summary>
    private static string Describir(ComprobanteCajasListadoDTO listado)
    {
        var b = new StringBuilder();
        b.Append("Cajas de ").Append(listado.Alias).Append(": ")
         .Append(listado.Cajas.Count).Append('\n');

        foreach (var c in listado.Cajas)
        {
            b.Append("- ").Append(c.Numero).Append(' ').Append(c.Nombre)
             .Append(" · unidad ").Append(c.UninegNombre ?? c.Unineg.ToString())
             .Append(c.Cuentas.Count > 0
                ? " · cuenta " + string.Join('/', c.Cuentas)
                : " · SIN cuenta")
             .Append(" · ").Append(c.Turnos).Append(" turno(s)")
             .Append(c.TienePermiso ? "" : " · SIN permiso")
             .Append('\n');
        }

        // Service warnings follow the boxes, each prefixed "OJO: ".
        foreach (var aviso in listado.Avisos)
        {
            b.Append("OJO: ").Append(aviso).Append('\n');
        }

        // Appended every time, even with zero boxes, so the agent always repeats that shifts are
        // not configured.
        b.Append("Los turnos no se configuran: se abren desde la planilla de caja.\n");
        return b.ToString();
    }

    /// <summary>
    /// Falls back to "ver" when the arguments are not an object, or accion is missing or not a
    /// string. Otherwise the value is trimmed and lower-cased.
    /// </summary>
    private static string Accion(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object
            || !args.TryGetProperty("accion", out var a)
            || a.ValueKind != JsonValueKind.String)
        {
            return "ver";
        }

        return (a.GetString() ?? "ver").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Returns 0 when the property is missing, not a number, or does not fit an Int32, such as 3.5
    /// or 5000000000.
    /// </summary>
    private static int Entero(JsonElement args, string nombre)
    {
        if (args.ValueKind != JsonValueKind.Object
            || !args.TryGetProperty(nombre, out var v)
            || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var n))
        {
            return 0;
        }

        return n;
    }

    /// <summary>
    /// Acepta el arreglo, o un string suelto, que queda como único elemento.
    /// </summary>
    private static List<string> Lista(JsonElement args, string nombre)
    {
        // An absent property gives an empty list, and so does a value that is neither a string nor
        // an array.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(nombre, out var v))
        {
            return [];
        }

        // A single string is trimmed and kept even if that leaves it empty, unlike array items.
        if (v.ValueKind == JsonValueKind.String)
        {
            return [(v.GetString() ?? string.Empty).Trim()];
        }

        if (v.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Non-string and blank items are dropped in order, so ["Caja 1", 5, " "] yields ["Caja
        // 1"]. The schema pairs cuentas with nombres by position.
        return v.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => (e.GetString() ?? string.Empty).Trim())
            .Where(t => t.Length > 0)
            .ToList();
    }
}
