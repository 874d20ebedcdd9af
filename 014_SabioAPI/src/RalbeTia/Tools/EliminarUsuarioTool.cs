/*
 * Builds one request to delete or disable one or many internal users and sends it to
 * IUsuariosIAService, which keeps the outcome in a draft instead of saving. ExecuteAsync first
 * lets UsuarioToolJson.SiMiraOtraEmpresa end the call. It then packs every hint into a single
 * UsuarioEliminarRequestDTO and calls EliminarAsync. It emits the draft when the service reports
 * one, and builds a reply whose opening depends on the Aplicado and SugerirDeshabilitar flags.
 * Argument reading and the wrapping of messages with draft state are done by UsuarioToolJson
 * helpers.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Carries the user-removal request for the agent. Whether a user is deleted or only disabled is
/// decided by the `deshabilitar` flag.
/// </summary>
public sealed class EliminarUsuarioTool : IAgentTool
{
    public const string ToolName = "eliminar_usuario";
    private readonly IUsuariosIAService _usuarios;

    public EliminarUsuarioTool(IUsuariosIAService usuarios)
    {
        _usuarios = usuarios;
        // The schema has no `required` list, so any mix of `quien`, `quienes` and `numero` can
        // arrive. Sorting out which one applies is left to the service.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Borrar internos, o deshabilitarlos. Para UNA persona: quien.\r\n" +
                "Para un lote (la terna, los que sobran de cada mail, los que\r\n" +
                "salieron de listar_usuarios): pasá TODAS las pistas juntas en\r\n" +
                "quienes=[...] y el pipeline los recorre a todos. No llames una\r\n" +
                "vez por persona ni te pares en el primero.\r\n" +
                "Cada renglón pasa por sus guardas por separado: el que ya estaba\r\n" +
                "bloqueado, la tienda o el último supervisor se informan y el\r\n" +
                "resto sigue. No graba: entra al borrador.\r\n" +
                "Delete con movimientos FALLA y es normal: conviene\r\n" +
                "deshabilitar=true. No borres clienteweb ni el último supervisor.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["quien"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Pista de UNA persona: nombre, mail, login.",
                    },
                    ["quienes"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Varias personas de una. Usalo para lotes: una pista por renglón.",
                    },
                    ["numero"] = new JsonObject { ["type"] = "integer" },
                    ["deshabilitar"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "true = no borrar, bloquear el ingreso.",
                    },
                },
            },
            Category = ToolCategory.ConsequentialAction,
            RequiredCapability = "agent.usuarios",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(8000, 30),
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
    {
        // The label counts only `quienes`, so a lone `quien` gives 0 and the singular text. Three
        // entries with deshabilitar=true give "Armando el deshabilitado de 3 usuarios".
        var n = UsuarioToolJson.Textos(arguments, "quienes").Count;
        var q = UsuarioToolJson.Flag(arguments, "deshabilitar", false)
            ? "el deshabilitado"
            : "la baja";
        if (n <= 1) return "Armando " + q + " de usuario";
        return $"Armando {q} de {n} usuarios";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A non-null result is returned as the tool's answer before any request is built.
        var pal = UsuarioToolJson.SiMiraOtraEmpresa(context);
        if (pal != null) return pal;

        // Un solo pedido, con la pista de una o de muchas: el lote
        // va por `quienes` y los otros por `quien` (o `login`).
        var pedido = new UsuarioEliminarRequestDTO
        {
            Quien = UsuarioToolJson.Pista(arguments, "quien", "login"),
            Numero = UsuarioToolJson.Entero16(arguments, "numero"),
            Quienes = UsuarioToolJson.Textos(arguments, "quienes"),
            Deshabilitar = UsuarioToolJson.Flag(arguments, "deshabilitar", false),
        };

        // Sends the whole request in a single call, with the data alias and the session taken from
        // the context.
        var r = await _usuarios.EliminarAsync(
            context.Principal.AliasDatos,
            pedido,
            UsuarioToolJson.Sesion(context),
            cancellationToken).ConfigureAwait(false);
        // On failure, the service message, or "No se pudo borrar." when it is null, is wrapped
        // with the current draft state.
        if (!r.Success)
            return ToolResult.Error(UsuarioToolJson.RechazoConEstado(_usuarios, context, r.Mensaje ?? "No se pudo borrar."));

        // The draft is emitted only when the service says one exists.
        if (r.HayBorrador) await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken).ConfigureAwait(false);

        var txt = new StringBuilder();
        // Aplicado takes precedence. With Aplicado false and SugerirDeshabilitar true the reply
        // opens "No se pudo borrar (es normal).", and with both false it opens "Previa.".
        if (r.Aplicado) txt.Append("Listo. ");
        else if (r.SugerirDeshabilitar) txt.Append("No se pudo borrar (es normal). ");
        else txt.Append("Previa. ");
        txt.Append(r.Mensaje).Append('\n');
        // This hint is checked separately from the opening, so it is added whenever
        // SugerirDeshabilitar is true, even after "Listo.".
        if (r.SugerirDeshabilitar)
            txt.Append("Sugerencia: deshabilitar=true. No insistas con borrar.\n");

        // The text is wrapped with the draft state. The dictionary exposes the outcome flags and
        // the number and login the service resolved.
        return ToolResult.Ok(UsuarioToolJson.ConEstadoDelBorrador(_usuarios, context, txt.ToString()), new Dictionary<string, object?>
        {
            ["aplicado"] = r.Aplicado,
            ["sugerir_deshabilitar"] = r.SugerirDeshabilitar,
            ["numero"] = r.Numero,
            ["login"] = r.Login,
        });
    }
}
