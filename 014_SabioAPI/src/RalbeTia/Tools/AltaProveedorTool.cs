/*
 * Registers as suppliers the invoice issuers that earlier readings left pending, then reports the
 * outcome. It takes no arguments. It first checks that the turn is working on the session's
 * company, then calls the carga service with the principal's alias and user and the context's
 * Emitter. The service's three lists (created, already present, skipped) become plain text through
 * Listar, with their counts attached as metadata. A non-blank Error from the service ends the call
 * as a tool error before any text is built.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Da de alta los proveedores que `leer_comprobante` no encontró en la base, con los datos del
/// papel (CUIT y razón social), por <see cref="ICargaFacturaIAService.AltaProveedoresPendientesAsync"/>.
/// </summary>
public sealed class AltaProveedorTool(ICargaFacturaIAService carga) : IAgentTool
{
    public const string ToolName = "alta_proveedor";

    /// <summary>
    /// The schema has an empty properties object, so the model calls this tool with no arguments,
    /// and `arguments` is never read in ExecuteAsync.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Da de alta como proveedores los emisores de las facturas que leyó `leer_comprobante` en
            este turno y no están en la base, con el CUIT y la razón social del papel. Los que ya
            existían o no traen un CUIT de 11 dígitos vienen con el motivo: repetilo, no lo inventes.
            No hace falta llamarla antes de `imputar_comprobante`: esa tool da de alta sola.
            """,
        ParametersSchema = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
        Category = ToolCategory.CategoriaIrreversible,
        RequiredCapability = "agent.carga.facturas",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(8000, 120)
    };

    public string DescribeCall(JsonElement arguments) => "Dando de alta el proveedor";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // El alta graba en la empresa de la sesión, como la carga.
        if (context.Principal.ConsultaOtraEmpresa)
        {
            return ToolResult.Error("Este turno está consultando otra empresa. Volvé a la empresa de la sesión para dar de alta proveedores.");
        }

        var alta = await carga.AltaProveedoresPendientesAsync(context.Principal.Alias, context.Principal.Usuario,
            context.Emitter, cancellationToken).ConfigureAwait(false);
        // Only a non-blank Error counts as failure; an empty or whitespace Error falls through to
        // the normal report.
        if (!string.IsNullOrWhiteSpace(alta.Error))
        {
            return ToolResult.Error(alta.Error);
        }

        var sb = new StringBuilder();
        Listar(sb, "Dados de alta", alta.Creados);
        Listar(sb, "Ya estaban", alta.YaExistian);
        Listar(sb, "Sin alta", alta.Omitidos);
        // The builder is still empty only when all three lists are empty, because Listar writes
        // nothing for an empty list; this sentence keeps the result from being blank.
        if (sb.Length == 0)
        {
            sb.Append("No quedaba ningún proveedor por dar de alta en las lecturas de este turno.");
        }

        // The metadata counts come from the same lists as the text, so they always match the lines
        // written.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object>
        {
            ["creados"] = alta.Creados.Count,
            ["ya_existian"] = alta.YaExistian.Count,
            ["omitidos"] = alta.Omitidos.Count
        });
    }

    /// <summary>
    /// Writes a titled block only when there are items. For title "Sin alta" and one item with
    /// Nombre N, Cuit C and Motivo M, it appends "Sin alta:\n- N (CUIT C) — M\n". A blank Motivo
    /// drops the " — M" part.
    /// </summary>
    private static void Listar(StringBuilder sb, string titulo, List<CargaFacturaAltaProveedorItemDTO> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        sb.Append(titulo).Append(":\n");
        foreach (var p in items)
        {
            sb.Append("- ").Append(p.Nombre).Append(" (CUIT ").Append(p.Cuit).Append(')');
            if (!string.IsNullOrWhiteSpace(p.Motivo))
            {
                sb.Append(" — ").Append(p.Motivo);
            }
            sb.Append('\n');
        }
    }
}
