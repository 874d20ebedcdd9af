/*
 * Lists the accounts that match an optional text hint, an optional account type and a portal flag,
 * and returns them as one text line per account. The method reads the three arguments and hands
 * them to the maestros service's BuscarCuentasAsync with a fixed cap of 25 rows. If the service
 * reports an error, or finds no rows, the method returns a short message instead of a list. The
 * result also carries metadata with the row count and how many of those rows can enter the portal.
 * The descriptor exposes the argument schema and the output and time limits to the agent host.
 */
using System.Text;
using System.Text.Json;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Búsqueda de cuentas como LISTA, cuando la pregunta es de conjunto («todos los clientes sin
/// correo», «qué proveedores tienen tal cosa», «los que tienen acceso web»).
///
/// Va aparte de radiografia_cuenta porque son dos trabajos distintos: aquélla trae la ficha
/// de una cuenta, y aquí se quiere la tabla entera. Armar ese conjunto con SQL falla siempre
/// en lo mismo — HABILI está invertido y el acceso al portal depende además del tipo de cuenta.
/// </summary>
public sealed class BuscarCuentasTool : IAgentTool
{
    public const string ToolName = "buscar_cuentas";

    private readonly IMaestrosIAService _maestros;

    public BuscarCuentasTool(IMaestrosIAService maestros)
    {
        _maestros = maestros;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Lista cuentas que matchean una pista, con filtro opcional por tipo y por si entran al\r\n" +
            "portal. Es la forma de contestar \"qué clientes tienen acceso web\", \"cuáles no tienen\r\n" +
            "correo\" o \"mostrame los proveedores de tal cosa\".\r\n\r\n" +
            "No armes ese conjunto con SQL: HABILI está invertido (verdadero = inhabilitada) y el\r\n" +
            "acceso al portal depende además del tipo de cuenta, no de un solo campo.\r\n\r\n" +
            "Mostrá la lista y esperá que el humano diga sobre cuáles actuar.",
        ParametersSchema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject
            {
                ["pista"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "string",
                    ["description"]
                        = "Texto a buscar en nombre, razón social, correo o CUIT. Vacío trae las primeras.",
                },
                ["tipo"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número de tipo de cuenta, de los que devuelve catalogo_cuentas.",
                },
                ["solo_con_portal"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "True para traer sólo las que tienen correo y clave cargados.",
                },
            },
        },
        Category = ToolCategory.Datos,
        RequiredCapability = "agent.cuentas",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 60),
    };

    /// <summary>
    /// Returns the same label whatever the arguments are.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Listando cuentas";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var pista = ToolArguments.GetString(arguments, "pista");
        var tipo = ToolArguments.GetInt(arguments, "tipo");
        // If the flag is absent, false is sent to the service.
        var soloConPortal = ToolArguments.GetBool(arguments, "solo_con_portal") ?? false;

        // A type of zero or below becomes null, so no type filter is sent. For example, tipo 3 is
        // passed as (short)3 and tipo 0 as null. The value 25 is the row cap passed to the
        // service, and EsRoot goes last.
        var (lista, error) = await _maestros.BuscarCuentasAsync(
            context.Principal.AliasDatos, pista,
            tipo is > 0 ? (short)tipo.Value : (short?)null,
            soloConPortal, 25, cancellationToken, context.Principal.EsRoot).ConfigureAwait(false);

        // The error is checked first, so the list is never read when the service has reported an
        // error.
        if (error is not null)
            return ToolResult.Error(error);
        if (lista.Count == 0)
            return ToolResult.Ok("No hay cuentas que matcheen ese filtro.");

        var sb = new StringBuilder();
        // The header carries the row count, for example "3 cuenta(s):".
        sb.Append(lista.Count).Append(" cuenta(s):\n");
        foreach (var c in lista)
        {
            // Each row looks like "- #120 Name · Type", followed by the CUIT and the mail only
            // when they are not blank.
            sb.Append("- #").Append(c.NumInt).Append(' ').Append(c.Nombre)
              .Append(" · ").Append(c.Tipo);
            if (!string.IsNullOrWhiteSpace(c.Cuit)) sb.Append(" · ").Append(c.Cuit);
            if (!string.IsNullOrWhiteSpace(c.Mail)) sb.Append(" · ").Append(c.Mail);
            // Every row ends with its portal status. Rows without portal access carry the
            // service's reason in parentheses.
            sb.Append(c.EntraAlPortal ? " · entra al portal" : " · sin portal (" + c.MotivoSinPortal + ")");
            sb.Append('\n');
        }

        // Both counts come from the same list. For example, 3 rows of which 1 enters the portal
        // give cantidad 3 and conPortal 1.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object>
        {
            ["cantidad"] = lista.Count,
            ["conPortal"] = lista.Count(x => x.EntraAlPortal),
        });
    }
}
