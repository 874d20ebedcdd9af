/*
 * Two read-only agent tools over the seller master. Both call IMaestrosIAService with the turn's
 * data alias and root flag, then turn the result into Markdown text plus a small metadata
 * dictionary. The list tool writes one line per seller. The profile tool takes a single "pista"
 * argument and either renders one seller's card or returns an error that lists the candidates. The
 * only state each holds is the injected service and a descriptor built once in the constructor.
 */
using System.Text;
using System.Text.Json;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lectura liviana del maestro de vendedores para el agente de usuarios: lista
/// todos los vendedores con su número, estado, cartera, acceso al portal y si
/// tienen fórmula de comisión. No escribe nada.
/// </summary>
public sealed class ListarVendedoresTool : IAgentTool
{
    /// <summary>
    /// The descriptor's Name comes from this constant, so it is the name the agent calls the tool
    /// by.
    /// </summary>
    public const string ToolName = "listar_vendedores";

    private readonly IMaestrosIAService _maestros;

    public ListarVendedoresTool(IMaestrosIAService maestros)
    {
        _maestros = maestros;
        // The schema declares an object with no properties, so the tool takes no arguments, and
        // the declared limits are 10,000 result characters and 60 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Primera llamada del oficio. Lista todos los vendedores con su número, si están
                habilitados, cuántas cuentas tienen asignadas, si entran al portal y si tienen fórmula
                de comisión cargada.

                El maestro suele ser chico —dos o tres filas en muchas empresas— así que esto te da el
                panorama entero de una. No armes esa lista con SQL.
                """,
            ParametersSchema = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "object",
                ["properties"] = new System.Text.Json.Nodes.JsonObject()
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.vendedores",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 10_000, TimeoutSeconds: 60)
        };
    }

    public ToolDescriptor Descriptor { get; }
    /// <summary>
    /// This returns a fixed label, since there are no arguments to describe.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Leyendo el maestro de vendedores";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments,
        ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The service gets the data alias and the root flag of the turn's principal, and it
        // returns either a list or an error message.
        var (vendedores, error) = await _maestros
            .ListarVendedoresAsync(context.Principal.AliasDatos, cancellationToken, context.Principal.EsRoot)
            .ConfigureAwait(false);
        // A service error is checked first and becomes an error result before the list is touched.
        if (error is not null)
        {
            return ToolResult.Error(error);
        }
        // An empty master is reported as a successful result with a plain sentence, not as an
        // error.
        if (vendedores.Count == 0)
        {
            return ToolResult.Ok("No hay vendedores cargados en esta base.");
        }

        var sb = new StringBuilder();
        // The heading names the data alias that was read.
        sb.Append("## Vendedores en ").Append(context.Principal.AliasDatos).Append("\n\n");
        foreach (var v in vendedores)
        {
            // Each seller becomes one bullet. For example, number 3 ANA, disabled, cartera 12, no
            // zone, with portal access, renders as "- #3 ANA · DESHABILITADO · cartera 12 · entra
            // al portal".
            sb.Append("- #").Append(v.Numero).Append(' ').Append(v.Nombre);
            if (v.Deshabilitado)
            {
                sb.Append(" · DESHABILITADO");
            }
            sb.Append(" · cartera ").Append(v.Cartera);
            if (!string.IsNullOrWhiteSpace(v.Zona))
            {
                sb.Append(" · ").Append(v.Zona);
            }
            // Without portal access, the service's reason goes in parentheses after "sin portal".
            sb.Append(v.EntraAlPortal
                ? " · entra al portal"
                : " · sin portal (" + v.MotivoSinPortal + ")");
            // Only the presence of Formula1 is reported here; the formula text is left for the
            // profile tool.
            if (!string.IsNullOrWhiteSpace(v.Formula1))
            {
                sb.Append(" · con fórmula de comisión");
            }
            sb.Append('\n');
        }

        // The metadata counts come from the same list. Three sellers, one disabled, two with
        // portal access, give cantidad 3, habilitados 2 and conPortal 2.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["cantidad"] = vendedores.Count,
            ["habilitados"] = vendedores.Count(v => !v.Deshabilitado),
            ["conPortal"] = vendedores.Count(v => v.EntraAlPortal)
        });
    }
}

/// <summary>
/// Ficha de un vendedor puntual, leída del maestro. Se busca por nombre, apodo,
/// correo o número, e incluye la fórmula de comisión y el acceso al portal; si
/// no hay uno exacto, devuelve los candidatos.
/// </summary>
public sealed class RadiografiaVendedorTool : IAgentTool
{
    public const string ToolName = "radiografia_vendedor";

    private readonly IMaestrosIAService _maestros;

    public RadiografiaVendedorTool(IMaestrosIAService maestros)
    {
        _maestros = maestros;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Una pista por llamada: un nombre, un apodo, un correo o un número. Devuelve la ficha del
                vendedor: zona, categoría, tarea, ingreso, cartera, acceso al portal y fórmulas de comisión
                tal como están escritas.

                Busca sin tildes ni mayúsculas y por palabras («Caro» encuentra a Carolina, «la sole
                márquez» a SOLEDAD MARQUEZ): pasá la pista como la dijo el usuario y no la reescribas
                para reintentar. Si da varios, o ninguno exacto, te devuelve los candidatos o los
                parecidos para que elijas o preguntes.
                """,
            ParametersSchema = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "object",
                ["properties"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["pista"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Nombre, apodo, correo o número del vendedor, como lo dijo el usuario."
                    }
                },
                ["required"] = new System.Text.Json.Nodes.JsonArray { "pista" }
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.vendedores",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 6_000, TimeoutSeconds: 60)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// If pista is missing or blank, this falls back to a generic label instead of quoting an empty
    /// hint.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        ToolArguments.GetString(arguments, "pista") is { } pista && !string.IsNullOrWhiteSpace(pista)
            ? "Buscando al vendedor «" + pista + "»"
            : "Buscando un vendedor";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments,
        ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var pista = ToolArguments.GetString(arguments, "pista");
        // A blank or missing hint is rejected before any call to the service.
        if (string.IsNullOrWhiteSpace(pista))
        {
            return ToolResult.Error("Falta la pista: un nombre, un correo o un número.");
        }

        // The service returns a tuple of the seller, an error text and a candidate list, and the
        // seller is null when there is no single match.
        var (v, error, candidatos) = await _maestros
            .RadiografiaVendedorAsync(context.Principal.AliasDatos, pista!, cancellationToken, context.Principal.EsRoot)
            .ConfigureAwait(false);
        if (v is null)
        {
            // With no seller, the message is the service error or a default phrase. Candidates are
            // added as bullets: ["A","B"] gives "\n\nCandidatos:\n- A\n- B" after the message.
            var aviso = error ?? "No lo encontré.";
            if (candidatos.Count > 0)
            {
                aviso += "\n\nCandidatos:\n- " + string.Join("\n- ", candidatos);
            }
            return ToolResult.Error(aviso);
        }

        var sb = new StringBuilder();
        sb.Append("## ").Append(v.Nombre).Append(" (#").Append(v.Numero).Append(")\n\n");
        sb.Append("- Estado: ").Append(v.Deshabilitado ? "deshabilitado" : "habilitado").Append('\n');
        sb.Append("- Cartera: ").Append(v.Cartera).Append(" cuenta(s)\n");
        // Optional text fields are written only when they are non-blank, so the card has no empty
        // lines.
        if (!string.IsNullOrWhiteSpace(v.Zona))
        {
            sb.Append("- Zona: ").Append(v.Zona).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(v.Categoria))
        {
            sb.Append("- Categoría: ").Append(v.Categoria).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(v.Tarea))
        {
            sb.Append("- Tarea: ").Append(v.Tarea).Append('\n');
        }
        if (v.Ingreso is { } ingreso)
        {
            // In a .NET custom format, "/" is the culture's date separator, so the separator
            // follows the current culture.
            sb.Append("- Ingreso: ").Append(ingreso.ToString("dd/MM/yyyy")).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(v.UsuarioInterno))
        {
            sb.Append("- Usuario interno: ").Append(v.UsuarioInterno).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(v.Formula1))
        {
            sb.Append("- Fórmula 1: ").Append(v.Formula1).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(v.Formula2))
        {
            sb.Append("- Fórmula 2: ").Append(v.Formula2).Append('\n');
        }
        // A factor of zero is treated as unset and left off the card.
        if (v.Factor != 0)
        {
            sb.Append("- Factor: ").Append(v.Factor).Append('\n');
        }

        sb.Append("\nPortal: ");
        // The portal line shows the mail the seller logs in with, plus the inherited permission
        // template when there is one; otherwise it shows the reason for no access.
        if (v.EntraAlPortal)
        {
            sb.Append("entra con ").Append(v.Mail);
            if (!string.IsNullOrWhiteSpace(v.PlantillaWeb))
            {
                sb.Append(", heredando permisos de ").Append(v.PlantillaWeb);
            }
            sb.Append(".\n");
        }
        else
        {
            sb.Append("NO entra — ").Append(v.MotivoSinPortal).Append(".\n");
        }

        // The "Ojo:" section appears only when the service returned warnings.
        if (v.Avisos.Count > 0)
        {
            sb.Append("\nOjo:\n");
            foreach (var aviso in v.Avisos)
            {
                sb.Append("- ").Append(aviso).Append('\n');
            }
        }

        // The metadata holds number, cartera and portal access, while the full card goes in the
        // text.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["numero"] = v.Numero,
            ["cartera"] = v.Cartera,
            ["entraAlPortal"] = v.EntraAlPortal
        });
    }
}
