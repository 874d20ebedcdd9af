/*
 * Reproduces, without saving, how a payment or receipt with withholdings picks its numbering books
 * and in what order it numbers the withholding certificates. The result comes from
 * DiagnosticarNumeracionAsync and is returned as a Markdown-style report. ExecuteAsync normalizes
 * the code, letter, point of sale, business unit and withholding list through Texto, Entero and
 * Retenciones, then passes the caller's alias and root flag along. A voucher that does not exist
 * ends early. Otherwise the report runs in this order: verdict, failures, main voucher, one
 * section per withholding group with its steps, closing guidance that depends on whether failures
 * were found, and warnings. The metadata carries the failure and group counts.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Por qué un pago o un cobro con retenciones no se graba y el mensaje de error no dice
/// cuál. Esa rutina ubica el talonario que pisa después del principal y, si no lo
/// encuentra, se corta antes de grabar. El agente no puede ver la línea de código, así que esta
/// herramienta repite sólo la parte que decide —qué talonario toma el comprobante y en
/// qué orden numera los certificados— y muestra el paso que falla con sus valores.
/// </summary>
public sealed class DiagnosticarNumeracionTool : IAgentTool
{
    public const string ToolName = "diagnosticar_numeracion";

    private readonly IComprobantesIAService _comprobantes;

    public DiagnosticarNumeracionTool(IComprobantesIAService comprobantes)
    {
        _comprobantes = comprobantes;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Primera llamada cuando una grabación falla con \"No hay talonario definido\" o un\r\n" +
            "error de numeración, sobre todo en pagos y cobros con retenciones. Repite sin\r\n" +
            "grabar lo que hace el escritorio: qué talonario toma el comprobante con su letra y\r\n" +
            "boca, y en qué orden numera los certificados de retención, cada uno con la boca que\r\n" +
            "le deja el anterior. Devuelve el paso exacto que falla y la causa con sus valores.\r\n\r\n" +
            "Pasá en `retenciones` sólo las que tienen importe en ese pago (las de total 0 no se\r\n" +
            "numeran). Sin ellas supone el peor caso: todas con importe.\r\n" +
            "No sirve para consultar comprobantes ya emitidos.",
        Category = ToolCategory.Query,
        RequiredCapability = "agent.comprobantes",
        Grupo = GruposDeTools.Diagnostico,
        RequiereAlcanceEmpresa = true,
        Transversal = true,
        Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 30),
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "Comprobante que se graba, tres letras: PAG, REC, OPA…" },
                ["retenciones"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Códigos de las retenciones con importe en ese pago (RIB, RAR…).",
                },
                ["letra"] = new JsonObject { ["type"] = "string", ["description"] = "Letra con la que se graba el comprobante, si se sabe." },
                ["boca"] = new JsonObject { ["type"] = "integer", ["description"] = "Punto de venta elegido en la pantalla, si se sabe." },
                ["unineg"] = new JsonObject { ["type"] = "integer", ["description"] = "Unidad de negocio, si la base tiene más de una." },
            },
            ["required"] = new System.Text.Json.Nodes.JsonArray("codigo"),
        },
    };

    public string DescribeCall(JsonElement arguments)
    {
        // DescribeCall parses the withholdings with the same helper as ExecuteAsync, so the codes
        // it shows are the normalized, deduplicated ones that are sent to the service.
        var cod = Retenciones(arguments);
        return cod.Count > 0
            ? "Diagnosticando la numeración de " + Texto(arguments, "codigo") + " con " + string.Join(", ", cod)
            : "Diagnosticando la numeración de " + Texto(arguments, "codigo");
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        string codigo = Texto(arguments, "codigo");
        if (codigo.Length == 0)
            return ToolResult.Error("Falta el código de tres letras del comprobante que se graba.");

        // Boca and unineg arrive as null when they are absent, zero or unparsable. Retenciones
        // arrives as an empty list when none were given; the descriptor text tells the model this
        // means all withholdings are assumed to have an amount. EsRoot is passed after the
        // cancellation token.
        var diag = await _comprobantes.DiagnosticarNumeracionAsync(
            context.Principal.AliasDatos, codigo,
            Texto(arguments, "letra"), Entero(arguments, "boca"),
            Retenciones(arguments), Entero(arguments, "unineg"),
            cancellationToken, context.Principal.EsRoot).ConfigureAwait(false);

        // For a voucher that does not exist, the service's first warning becomes a tool error.
        // With no warnings, the result is a successful message stating the voucher is absent.
        if (!diag.Existe)
        {
            return diag.Avisos.Count > 0
                ? ToolResult.Error(diag.Avisos[0])
                : ToolResult.Ok(
                    $"El comprobante {diag.Codigo} NO existe en {diag.Alias}.");
        }

        var sb = new StringBuilder();
        sb.Append("## Numeración de ").Append(diag.Codigo).Append(" — ").Append(diag.Descripcion)
          .Append(" (").Append(diag.Alias).Append(")\n");
        // The verdict depends only on whether the Fallas list is empty.
        sb.Append(diag.Fallas.Count == 0
            ? "Veredicto: con estos datos el escritorio numera todo; la falla no es de talonarios.\n"
            : "Veredicto: el escritorio corta la grabación.\n");
        foreach (var f in diag.Fallas)
            sb.Append("- FALLA ").Append(f).Append('\n');

        sb.Append("\nComprobante: ").Append(diag.Principal).Append('\n');
        foreach (var g in diag.Grupos)
        {
            // When the group has no Imputacion name, the heading falls back to the numeric Codimp,
            // for example "imputación 5".
            sb.Append("\nRetenciones de ").Append(g.Imputacion ?? $"imputación {g.Codimp}")
              .Append(" (se numeran en este orden, la boca pasa de una a la siguiente):\n");
            foreach (var p in g.Pasos)
            {
                // An empty letter prints as "(cualquiera)". A searched boca of 0 prints as
                // "cualquiera"; any other value is zero-padded to four digits, so 3 prints as
                // "0003".
                sb.Append("- ").Append(p.Codigo).Append(' ').Append(p.Descripcion)
                  .Append(" · letra ").Append(string.IsNullOrEmpty(p.Letra) ? "(cualquiera)" : p.Letra)
                  .Append(" · busca boca ").Append(p.BocaBuscada == 0 ? "cualquiera" : p.BocaBuscada.ToString("0000"))
                  .Append(" → ").Append(p.Resultado).Append('\n');
                // Candidate numbering books are listed only for failing steps that have at least
                // one candidate. Successful steps show just their result.
                if (p.Falla && p.Talonarios.Count > 0)
                    sb.Append("  talonarios: ").Append(string.Join("; ",
                        p.Talonarios.Select(t => $"#{t.Numero} {t.Nombre} boca {t.Boca:0000} letra {t.Letra}"))).Append('\n');
            }
        }

        // With failures, the closing text says who fixes it and offers the web as a way to save
        // meanwhile. Without failures, it tells the agent to close without asking the user for
        // letter, boca or withholdings.
        if (diag.Fallas.Count > 0)
        {
            sb.Append("\nQuién lo arregla: un supervisor de la empresa en el escritorio, pantalla Talonarios (la boca no se ")
              .Append("cambia desde la web); si no tiene acceso, el soporte de Sabio. Mientras tanto, un pago o cobro con ")
              .Append("retenciones se puede grabar por la web, que numera cada certificado por separado. ")
              .Append("No digas que una herramienta \"no está disponible\": decí quién lo hace.\n");
        }
        else
        {
            sb.Append("\nCómo cerrar: con estos datos no se reproduce; depende de la letra o la boca que eligió en la ")
              .Append("pantalla, o de qué retenciones tenían importe. Lo revisa un supervisor de la empresa en el ")
              .Append("escritorio, pantalla Talonarios; si no tiene acceso, el soporte de Sabio. ");
            // The web workaround is mentioned here only when the voucher has withholding groups,
            // because it applies to payments and receipts with withholdings.
            if (diag.Grupos.Count > 0)
                sb.Append("Mientras tanto, como dice la nota de errores conocidos, un pago o cobro con retenciones se ")
                  .Append("puede grabar por la web, que numera cada certificado por separado. ");
            sb.Append("Cerrá con esto, sin buscar más: no le pidas en texto la letra, la boca ni las retenciones. ")
              .Append("No digas que una herramienta \"no está disponible\": decí quién lo hace.\n");
        }

        // Warnings are appended last, whatever the verdict.
        if (diag.Avisos.Count > 0)
        {
            sb.Append("\nAvisos:\n");
            foreach (var a in diag.Avisos)
                sb.Append("- ").Append(a).Append('\n');
        }

        // The metadata reports the failure and group counts separately from the text.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["fallas"] = diag.Fallas.Count,
            ["grupos"] = diag.Grupos.Count,
        });
    }

    private static string Texto(JsonElement arguments, string nombre) =>
        arguments.ValueKind == JsonValueKind.Object
        && arguments.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? string.Empty).Trim().ToUpperInvariant()
            : string.Empty;

    /// <summary>
    /// Accepts a JSON number or a numeric string. Zero, out-of-range values such as 40000, and
    /// anything unparsable all become null, so 0 and "0" both mean "not known".
    /// </summary>
    private static short? Entero(JsonElement arguments, string nombre)
    {
        if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty(nombre, out var v))
            return null;

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt16(out var n))
            return n == 0 ? null : n;
        if (v.ValueKind == JsonValueKind.String && short.TryParse(v.GetString(), out var s))
            return s == 0 ? null : s;
        return null;
    }

    private static List<string> Retenciones(JsonElement arguments)
    {
        // A non-object argument value or a missing property yields an empty list.
        if (arguments.ValueKind != JsonValueKind.Object
            || !arguments.TryGetProperty("retenciones", out var v))
            return new List<string>();

        // For an array, only string elements are kept. A single string is split on commas,
        // semicolons and spaces, so "rib, rar" gives "rib" and "rar". Any other JSON kind yields
        // nothing.
        IEnumerable<string> items = v.ValueKind switch
        {
            JsonValueKind.Array => v.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString() ?? string.Empty),
            // También aceptamos lista separada por comas por si el modelo la manda así.
            JsonValueKind.String => (v.GetString() ?? string.Empty)
                .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries),
            _ => [],
        };

        // Codes are trimmed and uppercased, empty ones are dropped, and duplicates are removed.
        // For example, "rib", "RIB" and "rar" become "RIB" and "RAR".
        return items.Select(c => c.Trim().ToUpperInvariant())
            .Where(c => c.Length > 0).Distinct().ToList();
    }
}
