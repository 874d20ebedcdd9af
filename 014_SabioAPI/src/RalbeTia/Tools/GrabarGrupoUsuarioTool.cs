/*
 * Lets an agent create or change a security group, its screens and its people, in a single write
 * call, turning the JSON arguments into one request to the users service and reporting the outcome
 * as plain text. The constructor builds the descriptor and its schema once per instance.
 * ExecuteAsync checks the company scope first, then reads the arguments, calls GrabarGrupoAsync,
 * emits the draft when the service reports one, and writes a summary. Renglones keeps each screen
 * list to at most 25 lines.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.SemanticKernel;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Crear un grupo de Gestión › Seguridad o cambiar uno que ya existe: pantallas y gente en una llamada.
///
/// El pack vive en el grupo, no en cada persona: se reutiliza. “Hacer recaudación” es un grupo, y cada
/// nueva recaudación es sumarle gente, no volver a armar. Por eso alta y pantallas quedan en un solo lugar:
/// dado el resultado, el humano confirma con aplicar_usuarios. Antes de aplicar, sólo deja el borrador.
///
/// La resolución grupo/persona/pantalla vive en el servicio; acá sólo traduce el pedido y cuenta
/// el resultado en voz humana.
/// </summary>
public sealed class GrabarGrupoUsuarioTool : IAgentTool
{
    /// <summary>
    /// Used as the descriptor's Name, so other code can refer to this tool by the constant.
    /// </summary>
    public const string ToolName = "grabar_grupo";

    private readonly IUsuariosIAService _usuarios;

    public GrabarGrupoUsuarioTool(IUsuariosIAService usuarios)
    {
        _usuarios = usuarios;

        // Only nombre is required by the schema. The descriptor marks the tool as a Write tool,
        // needing the agent.usuarios capability and a company scope, with results capped at 10,000
        // characters and a 45-second timeout.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Crear un grupo de Gestión › Seguridad o cambiar uno que ya existe:\r\n" +
                "sus pantallas y su gente. El pack vive en el grupo, no en cada\r\n" +
                "persona: se reutiliza.\r\n" +
                "Una sola llamada. No armes el grupo, el alta y las pantallas\r\n" +
                "por separado.\r\n" +
                "pistas: pesaje, remitos, facturas, o el código exacto (CUBOSOLAP)\r\n" +
                "cuando hay varias con el mismo nombre. todas=true: pack completo\r\n" +
                "(Administradores).\r\n" +
                "Grupo existente: modo=sumar (default) agrega las pantallas a las\r\n" +
                "que ya tiene; quitar las saca; reemplazar deja sólo estas. La\r\n" +
                "respuesta dice qué gana y qué pierde: contáselo al humano.\r\n" +
                "solo_este_grupo=true (default) deja a las personas sólo en este\r\n" +
                "grupo: les saca los otros, los particulares y el supervisor.\r\n" +
                "No graba: entra al borrador. Para grabar: aplicar_usuarios.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre del grupo (grupoventas)." },
                    ["pistas"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Frases (pesaje, remitos) o códigos exactos. Un código exacto es esa pantalla sola, aunque esté oculta."
                    },
                    ["todas"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = todas las pantallas de esta empresa (pack Administradores)." },
                    ["copiar_de"] = new JsonObject { ["type"] = "string", ["description"] = "Clonar grupo: nombre de un grupo existente cuyas pantallas se copian al nuevo. Se suma a las pistas." },
                    ["quien"] = new JsonObject { ["type"] = "string", ["description"] = "Una persona (pepe) que pasa a ser del grupo y hereda todo lo del grupo. Para que alguien que no es del grupo vea una pantalla, no va acá: grabar_grupo sin quien y otorgar_pantallas para esa persona." },
                    ["quienes"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Varias personas que pasan a ser del grupo y heredan todo (igual que quien)."
                    },
                    ["solo_este_grupo"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = queda solo con este grupo. Default true." },
                    ["modo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { "sumar", "quitar", "reemplazar" },
                        ["description"] = "Sólo para un grupo que ya existe. sumar (default) agrega; quitar saca; reemplazar deja sólo las pedidas."
                    }
                },
                ["required"] = new JsonArray { "nombre" }
            },
            Category = ToolCategory.Write,
            RequiredCapability = "agent.usuarios",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 10_000, TimeoutSeconds: 45)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
        => "Armando el grupo " + UsuarioToolJson.Texto(arguments, "nombre");

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A non-null result from SiMiraOtraEmpresa is returned unchanged, before any argument is
        // read or the service is called.
        var otraEmpresa = UsuarioToolJson.SiMiraOtraEmpresa(context);
        if (otraEmpresa is not null) return otraEmpresa;

        // The default of true applies only when the property is absent. When it is present, Flag
        // is read with a fallback of false. So an omitted solo_este_grupo gives true, and an
        // explicit false gives false.
        var soloEsteGrupo = arguments.TryGetProperty("solo_este_grupo", out _)
            ? UsuarioToolJson.Flag(arguments, "solo_este_grupo", false)
            : true;

        // Blank copiar_de, quien and modo reach the service as null rather than as empty text, so
        // the service decides what a missing value means. quien is read with Pista, while the
        // other text fields use Texto.
        var req = new UsuarioGrabarGrupoRequestDTO
        {
            Nombre = UsuarioToolJson.Texto(arguments, "nombre"),
            Pistas = UsuarioToolJson.Textos(arguments, "pistas"),
            Todas = UsuarioToolJson.Flag(arguments, "todas"),
            CopiarDe = EmptyToNull(UsuarioToolJson.Texto(arguments, "copiar_de")),
            Quien = EmptyToNull(UsuarioToolJson.Pista(arguments, "quien")),
            Quienes = UsuarioToolJson.Textos(arguments, "quienes"),
            SoloEsteGrupo = soloEsteGrupo,
            Modo = EmptyToNull(UsuarioToolJson.Texto(arguments, "modo"))
        };

        // The service works against the principal's AliasDatos and the current session, and it
        // does the resolution of groups, people and screens.
        var dto = await _usuarios.GrabarGrupoAsync(
            context.Principal.AliasDatos,
            req,
            UsuarioToolJson.Sesion(context),
            cancellationToken).ConfigureAwait(false);

        // On failure the service's message is used, or a fixed fallback when it is null. No draft
        // is emitted and no summary is built.
        if (!dto.Success) return ToolResult.Error(dto.Mensaje ?? "No se pudo armar el grupo.");

        // Aplicado o sólo previo: si hay borrador, hay que pintarlo.
        if (dto.HayBorrador)
            await UsuarioToolJson.EmitirDraftAsync(_usuarios, context, cancellationToken).ConfigureAwait(false);

        var sb = new StringBuilder();
        // "Listo." marks an applied change and "Previa." marks one that is only in the draft.
        sb.Append(dto.Aplicado ? "Listo. " : "Previa. ");
        sb.Append(dto.Mensaje).Append('\n');
        if (dto.Miembros.Count > 0)
            sb.Append("Personas: ").Append(string.Join(", ", dto.Miembros)).Append('\n');

        // Screens gained come from Agrega and screens lost come from Quita. Each block is skipped
        // when its list is empty.
        Renglones(sb, "Gana", dto.Agrega);
        Renglones(sb, "Pierde", dto.Quita);

        // Names the service could not resolve are listed, separated by semicolons, so they can be
        // reported back instead of dropped silently.
        if (dto.SinPersona.Count > 0)
            sb.Append("No resolví: ").Append(string.Join("; ", dto.SinPersona)).Append('\n');

        // The metadata carries counts of members and screens rather than the lists themselves,
        // plus the applied and new-group flags.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object>
        {
            ["aplicado"] = dto.Aplicado,
            ["grupo"] = dto.Nombre,
            ["alta"] = dto.EsAlta,
            ["miembros"] = dto.Miembros.Count,
            ["pantallas"] = dto.Pantallas.Count
        });
    }

    /// <summary>
    /// Whitespace-only text also becomes null. Any other string is returned as it is, without
    /// trimming.
    /// </summary>
    private static string? EmptyToNull(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>La lista puede ser larguísima; el tope corta el texto, no cambia nada.</summary>
    private static void Renglones(StringBuilder sb, string titulo, List<string> pantallas)
    {
        // An empty list writes nothing, not even the heading.
        if (pantallas.Count == 0) return;
        // The heading shows the full count even when the lines below are cut. For example, 30
        // screens give "Gana (30):".
        sb.Append(titulo).Append(" (").Append(pantallas.Count).Append("):\n");
        foreach (var an in pantallas.Take(25))
            sb.Append("- ").Append(an).Append('\n');
        // Continuing that example, 25 lines are written and then "… 5 más.", so the remaining
        // count is shown without naming those screens.
        if (pantallas.Count > 25)
            sb.Append("… ").Append(pantallas.Count - 25).Append(" más.\n");
    }
}
