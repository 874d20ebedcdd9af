/*
 * Implements a read-only agent tool that takes a schema number, asks the reports service for that
 * schema and for the menu use cases that open it, and renders both as a Markdown text for the
 * model. The lookup is scoped to the caller's data alias, so each company sees only its own
 * schemas. The constructor builds the descriptor once. ExecuteAsync validates the argument, reads,
 * then writes the header, inputs, files with their SQL and outputs, and finally the menu entries.
 * It returns that text plus small count metadata.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lee el esquema de un informe: sus entradas, su SQL y sus salidas con su orden y su
/// ancho, y los casos de uso del menú que ya lo abren. No modifica nada.
/// </summary>
public sealed class LeerEsquemaReporteTool : IAgentTool
{
    public const string ToolName = "leer_esquema_reporte";

    private readonly IReportesIAService _reportes;

    public LeerEsquemaReporteTool(IReportesIAService reportes)
    {
        _reportes = reportes;

        // The schema asks for one integer argument, "numero". Results are capped at 16,000
        // characters and 30 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Lee un esquema de EXPORTACIONES por su N: cabecera, entradas, SQL, salidas\r\n" +
                          "(CAMPO, NOMBRE, HASTA %, FORMAT) y los casos de uso que ya lo abren. Para\r\n" +
                          "\"editá el 57\" y para leer entero el vecino que encontró `buscar_informe_base`.\r\n" +
                          "No trae el XML de FastReport.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "NUMERO del esquema en EXPORTACIONES."
                    }
                },
                ["required"] = new JsonArray("numero")
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.reportes",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 16_000, TimeoutSeconds: 30)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
    {
        var n = ToolArguments.GetInt(arguments, "numero");
        // The `is > 0` pattern is false for null, zero and negatives, so those get the generic
        // label instead of "#0" or "#-3".
        return n is > 0 ? $"Leyendo el informe #{n}" : "Leyendo el esquema del informe";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A missing or non-integer argument becomes 0 and is rejected here. Negative numbers pass
        // through to the service.
        var numero = ToolArguments.GetInt(arguments, "numero") ?? 0;
        if (numero == 0)
            return ToolResult.Error("Falta `numero` del esquema.");

        var (esquema, vecinos) = await _reportes
            .LeerEsquemaAsync(context.Principal.AliasDatos, numero, cancellationToken)
            .ConfigureAwait(false);

        // A null schema means no match in this company. The neighbours list is then ignored.
        if (esquema is null)
            return ToolResult.Error($"No hay un esquema #{numero} en esta empresa.");

        var sb = new System.Text.StringBuilder();

        sb.Append("## #").Append(esquema.Numero).Append(' ').Append(esquema.Nombre).Append('\n');
        if (!string.IsNullOrWhiteSpace(esquema.Descri))
            sb.Append(esquema.Descri).Append('\n');
        // Sistema and Conchk are nullable, so both null and false print 0.
        sb.Append("SISTEMA=").Append(esquema.Sistema == true ? 1 : 0)
          .Append(" CONCHK=").Append(esquema.Conchk == true ? 1 : 0)
          .Append(" FASTRE=").Append(esquema.TieneFastre ? "sí (no se toca)" : "no").Append('\n');

        sb.Append("\n### Entradas\n");
        // An empty list prints an explicit "none" line, so the model sees an empty section rather
        // than a missing one.
        if (esquema.Entradas.Count == 0)
            sb.Append("Ninguna.\n");
        foreach (var e in esquema.Entradas)
        {
            sb.Append("- `").Append(e.Key).Append("` tipo ").Append(e.Tipo)
              .Append(" «").Append(e.Nombre).Append('»');
            if (e.Opcion == true) sb.Append(" opcional");
            // The finder is shown only when Tablafo is non-blank; Campfo is appended as is, even
            // if blank.
            if (!string.IsNullOrWhiteSpace(e.Tablafo))
                sb.Append(" buscador ").Append(e.Tablafo).Append('.').Append(e.Campfo);
            if (!string.IsNullOrWhiteSpace(e.Valdef)) sb.Append(" valdef=").Append(e.Valdef);
            sb.Append('\n');
        }

        sb.Append("\n### Archivos\n");
        if (esquema.Archivos.Count == 0)
            sb.Append("Ninguno.\n");
        foreach (var a in esquema.Archivos)
        {
            sb.Append("- ").Append(a.Nombre).Append(" tipo ").Append(a.Tipo)
              .Append(" (").Append(a.Archiv).Append(")\n");

            if (!string.IsNullOrWhiteSpace(a.Sql))
                sb.Append("```sql\n").Append(a.Sql).Append("\n```\n");

            if (a.Salidas.Count > 0)
            {
                // Adds up Hasta only for outputs whose format EsOculto does not flag and whose
                // field is not COLOR_FONDO (case-insensitive); a null Hasta counts as 0. Example:
                // outputs with hasta 10, 20 and a COLOR_FONDO of 5 give a total of 30.
                var visibles = a.Salidas.Where(s =>
                        !QuataTia.DTOs.Exportaciones.SalidaExportacionFormato.EsOculto(s.Format)
                        && !string.Equals(s.Campo, "COLOR_FONDO", StringComparison.OrdinalIgnoreCase))
                    .Sum(s => s.Hasta ?? 0);
                sb.Append("Salidas (HASTA visibles=").Append(visibles).Append("):\n");
                // The list below still shows hidden and COLOR_FONDO outputs. It is sorted by Orden
                // with null as 0, and OrderBy is stable, so ties keep the service's order.
                foreach (var s in a.Salidas.OrderBy(x => x.Orden ?? 0))
                {
                    sb.Append("- `").Append(s.Campo).Append("` «").Append(s.Nombre).Append("» ")
                      .Append("hasta=").Append(s.Hasta ?? 0);
                    if (!string.IsNullOrWhiteSpace(s.Format)) sb.Append(" format=").Append(s.Format);
                    sb.Append('\n');
                }
            }
        }

        // Los casos de uso que ya abren este esquema.
        if (vecinos.Count > 0)
        {
            // The section appears only when some use case already opens the schema. Hidden entries
            // get an explicit warning.
            sb.Append("\n### Ya está en el menú\n");
            foreach (var v in vecinos)
                sb.Append("- «").Append(v.LabelMenu).Append("» en ").Append(v.RamaLabel)
                  .Append(v.OcultoEnMenu ? " (OCULTO: nadie lo ve en el menú)" : string.Empty)
                  .Append(" — caso `").Append(v.CodigoUseCase).Append("`, rama `").Append(v.Rama).Append("`\n");
        }

        // The metadata carries the schema number and the counts of files and inputs, not the text.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["numero"] = esquema.Numero,
            ["archivos"] = esquema.Archivos.Count,
            ["entradas"] = esquema.Entradas.Count
        });
    }
}
