/*
 * Lists the valid values for the receipt-query filters as Markdown text, one section per requested
 * group. It loads the full lookup set through `IFiltrosComprobantesService` for the principal's
 * `AliasDatos`, then reads two arguments: `grupos`, a comma-separated list that defaults to tipos
 * and comprobantes, and `filtro`, an optional text filter. Each requested group that has matches
 * gets a section of at most `MaxOpciones` entries. The result carries the number of sections
 * written as metadata.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Los valores canónicos de los filtros de Consulta de Comprobantes. El modelo
/// los busca acá y después pasa el NÚMERO o CÓDIGO a `consultar_comprobantes`.
/// Es de alcance EMPRESA, no de institución.
/// </summary>
public sealed class LookupsComprobantesTool : IAgentTool
{
    public const string ToolName = "lookups_comprobantes";

    /// <summary>
    /// Cap on listed entries per group, applied after the text filter both in the comprobantes
    /// section and in `Acotar`.
    /// </summary>
    private const int MaxOpciones = 60;

    private readonly IFiltrosComprobantesService _filtros;

    public LookupsComprobantesTool(IFiltrosComprobantesService filtros)
    {
        _filtros = filtros;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Los valores válidos de los filtros de comprobantes en ESTA empresa: tipos,\n" +
                "códigos de comprobante, estados, vendedores, sucursales, monedas, depósitos,\n" +
                "formas de pago, centros de costo, unidades de negocio y transportes.\n\n" +
                "Llamala antes de `consultar_comprobantes` cada vez que el usuario nombre algo por\n" +
                "su nombre (\"las facturas de Pérez\", \"la sucursal Centro\", \"los remitos\"): la\n" +
                "consulta filtra por número o por código, no por nombre.\n\n" +
                "Pedí solo el grupo que necesitás. `grupos` acepta varios separados por coma:\n" +
                "tipos, comprobantes, estados, vendedores, sucursales, monedas, depositos,\n" +
                "formaspago, centroscosto, unidadesnegocio, transportes, categorias, actividades,\n" +
                "provincias. Sin `grupos` devuelve tipos y comprobantes, que es lo más usado.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["grupos"] = new JsonObject { ["type"] = "string", ["description"] = "Grupos separados por coma. Vacío = tipos,comprobantes." },
                    ["filtro"] = new JsonObject { ["type"] = "string", ["description"] = "Texto para acotar por nombre o código dentro de los grupos pedidos." }
                }
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.comprobantes",
            Grupo = GruposDeTools.Comprobantes,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(10_000, 30)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Leyendo los valores de filtro de la empresa";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Every group is fetched in one call, whichever ones the arguments ask for.
        var lookups = await _filtros.ObtenerLookupsConsultaComprobantesAsync(context.Principal.AliasDatos).ConfigureAwait(false);

        // Group names are trimmed, blank entries are dropped and names are lowercased, so matching
        // is case-insensitive. For example, "Tipos, ,Monedas" becomes {tipos, monedas}. Only a
        // missing argument falls back to the default.
        var pedidos = (ToolArguments.GetString(arguments, "grupos") ?? "tipos,comprobantes")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(g => g.ToLowerInvariant()).ToHashSet();
        var filtro = ToolArguments.GetString(arguments, "filtro");

        var sb = new StringBuilder();
        sb.Append("## Valores de filtro\n");
        // Counts the sections actually written. It drives the no-results message and the returned
        // metadata.
        var escritos = 0;

        // comprobantes lleva código y nombre, los demás número y nombre.
        if (pedidos.Contains("comprobantes") && lookups.Comprobantes.Count > 0)
        {
            // The filter matches either code or name, case-insensitively, and a blank filter keeps
            // everything. Unlike the other groups, this section prints no "more" line when it is
            // truncated.
            var opciones = lookups.Comprobantes
                .Where(c => string.IsNullOrWhiteSpace(filtro)
                    || ((c.Codigo?.Contains(filtro, StringComparison.OrdinalIgnoreCase) ?? false)
                        || (c.Nombre?.Contains(filtro, StringComparison.OrdinalIgnoreCase) ?? false)))
                .Take(MaxOpciones).ToList();
            if (opciones.Count > 0)
            {
                escritos++;
                sb.Append("\n### comprobantes\n");
                foreach (var c in opciones)
                    sb.Append("- ").Append(c.Codigo).Append(" = ").Append(c.Nombre).Append('\n');
            }
        }

        // Local function that shares `pedidos`, `filtro`, `sb` and `escritos` with the enclosing
        // method, so each section it writes raises the shared counter. It writes nothing when the
        // group was not requested, the list is null or empty, or nothing matches.
        void EscribirOpciones(string nombre, List<FiltroOpcionDTO>? opciones)
        {
            if (!pedidos.Contains(nombre) || opciones == null || opciones.Count == 0) return;
            var acotadas = Acotar(opciones, filtro);
            if (acotadas.Count == 0) return;
            escritos++;
            sb.Append("\n### ").Append(nombre).Append('\n');
            foreach (var o in acotadas)
                sb.Append("- ").Append(o.Numero).Append(" = ").Append(o.Nombre).Append('\n');
            // The remainder is the full list size minus the listed count, so it includes entries
            // the filter excluded. With 75 options and no filter, 60 are listed plus "… 15 más".
            // With a filter matching 3, the line reads "… 72 más".
            if (opciones.Count > acotadas.Count)
                sb.Append("- … ").Append(opciones.Count - acotadas.Count).Append(" más (acotá con `filtro`)\n");
        }

        // Section order follows these calls, not the order given in `grupos`. Unknown group names
        // match nothing and are ignored without an error.
        EscribirOpciones("tipos", lookups.Tipos);
        EscribirOpciones("estados", lookups.Estados);
        EscribirOpciones("vendedores", lookups.Vendedores);
        EscribirOpciones("sucursales", lookups.Sucursales);
        EscribirOpciones("monedas", lookups.Monedas);
        EscribirOpciones("depositos", lookups.Depositos);
        EscribirOpciones("formaspago", lookups.FormasPago);
        EscribirOpciones("centroscosto", lookups.CentrosCosto);
        EscribirOpciones("unidadesnegocio", lookups.UnidadesNegocio);
        EscribirOpciones("transportes", lookups.Transportes);
        EscribirOpciones("categorias", lookups.Categorias);
        EscribirOpciones("actividades", lookups.Actividades);
        EscribirOpciones("provincias", lookups.Provincias);

        // This is also reached when every requested name is unknown, or when the filter removes
        // every entry.
        if (escritos == 0)
            sb.Append("\nNingún grupo pedido trajo valores. Revisá el nombre del grupo o el filtro.\n");

        // The `grupos` metadata is the number of sections written, not the number requested.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?> { ["grupos"] = escritos });
    }

    /// <summary>
    /// Matches on `Nombre` only, so a filter holding a `Numero` value finds nothing in these
    /// groups.
    /// </summary>
    private static List<FiltroOpcionDTO> Acotar(List<FiltroOpcionDTO> opciones, string? filtro)
        => opciones
            .Where(o => string.IsNullOrWhiteSpace(filtro) || (o.Nombre?.Contains(filtro, StringComparison.OrdinalIgnoreCase) ?? false))
            .Take(MaxOpciones).ToList();
}
