using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Mirar y podar la tarjeta que ve el humano. NUNCA graba ni toca la base.
/// accion="ver": qué hay ahora. Llamala si el humano dice que la tarjeta
/// no coincide con lo que contaste, o si arrancás una tanda nueva y no
/// sabés qué quedó de antes.
/// accion="sacar" + pistas=["romina","usuario1"]: saca esos renglones y
/// deja el resto. Es lo que hay que usar cuando el humano dice "ese no",
/// "sacá a fulano", "sólo quiero estos tres".
/// accion="limpiar": tira la tarjeta entera y empezás de cero. Nada de
/// esto elimina usuarios: el borrador nunca grabó nada.
/// </summary>
public sealed class BorradorUsuariosTool : IAgentTool
{
    public const string ToolName = "borrador_usuarios";

    private readonly IUsuariosIAService _usuarios;

    public BorradorUsuariosTool(IUsuariosIAService usuarios)
    {
        _usuarios = usuarios;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Mirar y podar la tarjeta que ve el humano. NUNCA graba ni toca la base.
            accion="ver": qué hay ahora. Llamala si el humano dice que la tarjeta
            no coincide con lo que contaste, o si arrancás una tanda nueva y no
            sabés qué quedó de antes.
            accion="sacar" + pistas=["romina","usuario1"]: saca esos renglones y
            deja el resto. Es lo que hay que usar cuando el humano dice "ese no",
            "sacá a fulano", "sólo quiero estos tres".
            accion="limpiar": tira la tarjeta entera y empezás de cero. Nada de
            esto elimina usuarios: el borrador nunca grabó nada.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["accion"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("ver", "sacar", "limpiar"),
                    ["description"] = "ver | sacar | limpiar. Por defecto ver."
                },
                ["pistas"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" },
                    ["description"] = "Para sacar: login, número o parte del texto del renglón."
                }
            }
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.usuarios",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(8000, 20),
    };

    public string DescribeCall(JsonElement arguments)
    {
        return UsuarioToolJson.Texto(arguments, "accion") switch
        {
            "sacar" => "Sacando renglones de la tarjeta",
            "limpiar" => "Vaciando la tarjeta",
            _ => "Mirando la tarjeta"
        };
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A missing or unknown action falls through to the view branch, matching the schema
        // default of ver.
        var accion = UsuarioToolJson.Texto(arguments, "accion").ToLowerInvariant();

        // Sacar y limpiar sí modifican la tarjeta: el otro empresario no dicta qué quita la mía.
        if (accion is "sacar" or "limpiar")
        {
            // Only the mutating actions check for another company; viewing is allowed even when
            // looking at another one.
            var siOtraEmpresa = UsuarioToolJson.SiMiraOtraEmpresa(context);
            if (siOtraEmpresa != null) return siOtraEmpresa;
        }

        var sesion = UsuarioToolJson.Sesion(context);
        var alias = context.Principal.AliasDatos;

        // sacar y limpiar MUTAN el draft; ver no.
        var dto = accion switch
        {
            "sacar" => _usuarios.SacarDelBorrador(sesion, alias,
                UsuarioToolJson.Textos(arguments, "pistas")),
            "limpiar" => _usuarios.LimpiarBorrador(sesion, alias),
            _ => _usuarios.VerBorrador(sesion, alias),
        };

        // The draft is re-emitted only after a mutation, so a plain view sends no card update.
        if (accion is "sacar" or "limpiar")
        {
            await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken)
                .ConfigureAwait(false);
        }

        var texto = new StringBuilder();
        texto.Append(dto.Mensaje).Append('\n');

        // Lists the removed rows before the remaining count, so the reply shows what left and what
        // is still pending.
        if (dto.Sacados.Count > 0)
        {
            texto.Append("Salieron: ").Append(string.Join("; ", dto.Sacados)).Append('\n');
        }

        // An empty draft gets an explicit sentence instead of a header with no rows, making
        // "nothing pending" unambiguous.
        if (dto.Cantidad == 0)
        {
            texto.Append("La tarjeta está vacía: no hay nada pendiente de grabar.\n");
        }
        else
        {
            texto.Append("Quedan ").Append(dto.Cantidad).Append(" cambio(s):\n");
            foreach (var renglon in dto.Renglones)
            {
                texto.Append("- ").Append(renglon).Append('\n');
            }
        }

        // The counts come from the DTO, not from parsing the text, so they stay correct even if
        // the wording changes.
        var datos = new Dictionary<string, object?>
        {
            ["cantidad"] = dto.Cantidad,
            ["sacados"] = dto.Sacados.Count
        };
        return ToolResult.Ok(texto.ToString(), datos);
    }
}
