/*
 * Builds a read-only agent tool that asks the comprobantes service for an inventory of the
 * session's data alias and turns it into a text report plus a small metadata dictionary. The
 * descriptor declares an object schema with no properties, and ExecuteAsync never reads its
 * arguments: everything comes from the session principal. The report always runs in the same
 * order: company header, type counts per class, structure counts, the REGLACOMPR circuit, the
 * letters section only when there are any, then warnings or an explicit no-problems line.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// La foto de la configuración de comprobantes de la base: qué hay, cuánto, y
/// cuánto espacio le queda al circuito. Es la única fuente de verdad para todo lo
/// que sigue —qué comprobantes existen, en qué tabla vive uno, qué variables
/// pueden tocar—.
/// </summary>
public sealed class InventarioComprobantesTool : IAgentTool
{
    public const string ToolName = "inventario_comprobantes";
    private readonly IComprobantesIAService _comprobantes;

    public InventarioComprobantesTool(IComprobantesIAService comprobantes)
    {
        _comprobantes = comprobantes;
        // The descriptor is built once per instance and only exposed through the get-only
        // Descriptor property, so its text, capability and company-scope flag cannot change after
        // construction.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            ParametersSchema = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.comprobantes.gestion",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(12000, 60),
            Description =
                """
                Primera llamada para crear tipos, armar o consultar un circuito o preparar una base (con el código
                de un comprobante puntual, radiografia_comprobante directo). Devuelve la foto de configuración
                de comprobantes de esta base: la razón social de la empresa de la sesión,
                cuántos tipos hay por clase, talonarios, bocas,
                cajas, depósitos, unidades de negocio, sucursales, la matriz de letras y el
                circuito completo (REGLACOMPR) con cuántos caracteres le quedan libres.

                Además marca lo que está mal: comprobantes que el circuito nombra y no existen,
                tipos de venta o compra sin talonario, y tipos cuya TABLA no coincide con dónde
                están sus filas.

                Llamala antes de proponer nada. Sin esto vas a proponer crear cosas que ya
                están, o a nombrar en una regla códigos que no existen.
                """
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Revisando la configuración de comprobantes";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Only AliasDatos and EsRoot from the principal shape the query; the token is passed
        // through so a cancelled turn can stop the service call.
        var inventario = await _comprobantes.InventarioAsync(context.Principal.AliasDatos, cancellationToken, context.Principal.EsRoot).ConfigureAwait(false);
        var s = new StringBuilder();
        s.Append("## Configuración de comprobantes de ");
        // A blank or whitespace company name falls back to the alias alone. Otherwise the name
        // comes first with the alias in parentheses, and a sentence tells the agent that a
        // commercial name from the user means this same company.
        if (string.IsNullOrWhiteSpace(inventario.Empresa))
            s.Append(inventario.Alias).Append('\n');
        else
            s.Append(inventario.Empresa).Append(" (alias técnico ").Append(inventario.Alias).Append(")\n")
             .Append("Es la empresa de esta sesión: si el usuario la nombra por su nombre comercial, es ésta.\n");
        s.Append("\nTipos definidos: ").Append(inventario.Tipos).Append('\n');
        // One line per class, in whatever order the service's dictionary yields.
        foreach (var kv in inventario.TiposPorClase)
            s.Append("- ").Append(kv.Key).Append(": ").Append(kv.Value).Append('\n');
        s.Append("\nEstructura: ")
            .Append(inventario.Talonarios).Append(" talonario(s), ")
            .Append(inventario.Vinculos).Append(" vínculo(s) comprobante-talonario-letra, ")
            .Append(inventario.Cajas).Append(" caja(s), ")
            .Append(inventario.Depositos).Append(" depósito(s), ")
            .Append(inventario.UnidadesNegocio).Append(" unidad(es) de negocio, ")
            .Append(inventario.Sucursales).Append(" sucursal(es), ")
            .Append(inventario.Letras).Append(" fila(s) en LETRAS.\n");

        // The 500 is a fixed literal in the text, not a value from the service, so a circuit of
        // 320 characters prints as "320/500".
        s.Append("\nCircuito (REGLACOMPR), ").Append(inventario.CircuitoTramos).Append(" tramo(s), ")
         .Append(inventario.CircuitoLargo).Append('/').Append(500).Append(" caracteres:\n");
        // A blank circuit prints "(vacío)", so the line after the header is never empty.
        s.Append(string.IsNullOrWhiteSpace(inventario.Circuito) ? "(vacío)" : inventario.Circuito).Append('\n');

        // With no letters the whole section, including its guidance, is left out.
        if (inventario.LetrasNecesarias.Count > 0)
        {
            s.Append("\nLetras que esta empresa puede emitir, según su categoría de IVA (matriz LETRAS):\n");
            foreach (var l in inventario.LetrasNecesarias)
                s.Append("- ").Append(l.Letra).Append(": ").Append(l.Clientes)
                    .Append(" cliente(s) hoy — ").Append(string.Join(", ", l.Categorias)).Append('\n');
            s.Append("No propongas otras: la matriz ya descarta las que esta empresa no puede emitir. ")
                .Append("Cero clientes no quiere decir que sobre: una base nueva todavía no tiene ninguno.\n");
        }

        // The else branch states the absence of problems, so the report always ends with either
        // the warning list or the no-problems line.
        if (inventario.Avisos.Count > 0)
        {
            s.Append("\nLo que falta o está mal:\n");
            foreach (var aviso in inventario.Avisos)
                s.Append("- ").Append(aviso).Append('\n');
        }
        else
            s.Append("\nSin problemas de consistencia detectados.\n");

        // The metadata carries only the warning count, not the texts, and Empresa as returned,
        // which may be blank.
        return ToolResult.Ok(s.ToString(), new Dictionary<string, object?>
        {
            ["tipos"] = inventario.Tipos,
            ["talonarios"] = inventario.Talonarios,
            ["tramos"] = inventario.CircuitoTramos,
            ["avisos"] = inventario.Avisos.Count,
            ["empresa"] = inventario.Empresa
        });
    }
}
