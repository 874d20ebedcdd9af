using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Skills;

/// <summary>
/// La única entrada que el modelo tiene al catálogo de skills-oficio.
///
/// Una skill-oficio es la guía de cómo se hace algo y a veces las herramientas que ese algo necesita. Cargarla
/// devuelve la guía y pide que se carguen las herramientas de la skill que el agente lleva puestas.
/// </summary>
public sealed class SkillTool : IAgentTool
{
    /// <summary>
    /// SkillsCargadas matches history blocks against this name; renaming it stops earlier loads
    /// from being restored.
    /// </summary>
    public const string ToolName = "skill";

    private readonly SkillCatalog _catalogo;

    public SkillTool(SkillCatalog catalogo)
    {
        _catalogo = catalogo;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Carga una skill del catálogo «Skills» del prompt: las instrucciones de ese oficio y sus herramientas, que\n"
                + "quedan cargadas para el resto de la charla. Cargala en la primera vuelta cuando el pedido coincide con una,\n"
                + "antes de investigar por tu cuenta, y seguí lo que dice. Si ya la cargaste en esta charla, no la repitas.\n"
                + "Si el pedido toca varias, cargá las que hagan falta en la misma vuelta.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["nombre"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "El id de la skill, tal como figura en el catálogo."
                    }
                },
                ["required"] = new JsonArray("nombre")
            },
            Category = ToolCategory.Lectura,
            Limits = new ToolLimits(MaxResultChars: 30000, TimeoutSeconds: 5)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(System.Text.Json.JsonElement arguments)
    {
        // Only for the progress label: an unknown or missing name falls back to generic text
        // instead of failing.
        var skill = _catalogo.Find(arguments.GetString("nombre"));
        return skill is not null ? $"Leyendo la guía de {skill.Nombre}" : "Cargando una skill";
    }

    public Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var pedida = arguments.GetString("nombre");
        var skill = _catalogo.Find(pedida);

        // Permission is checked here too, not only in the prompt listing, because the model may
        // ask for any id it has seen.
        if (skill is null || !skill.DisponiblePara(context.GrantedCapabilities, context.Principal.Alcance))
        {
            // Sin guía devuelta: o el catálogo no incluye la skill pedida o la principal de este pedido no la
            // habilita — la misma regla de la que sale el listado del prompt.
            var disponibles = _catalogo.Disponibles(context.GrantedCapabilities, context.Principal.Alcance).Select(s => s.Id).ToList();
            // Lists the ids this user may load so the model can retry; with none available the
            // list after the colon is empty.
            return Task.FromResult(ToolResult.Error($"No hay una skill «{pedida}» para este usuario. Las que tiene: {string.Join(", ", disponibles)}."));
        }

        // Solo las que el agente lleva puestas, y sin ninguna no hay nada que anunciar.
        var armada = context.Toolset.Select(t => t.Descriptor.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tools are matched case-insensitively against the agent's toolset; a skill tool the agent
        // does not carry is left out.
        var delOficio = skill.Tools.Where(armada.Contains).ToList();

        var texto = new System.Text.StringBuilder()
            .Append("# Skill: ").Append(skill.Nombre).Append("\n\n")
            .Append(skill.Cuerpo.Trim());

        // The hint is added only when at least one tool was loaded, so the text never names tools
        // that are not there.
        if (delOficio.Count > 0)
            texto.Append("\n\nHerramientas de esta skill, ya cargadas: ").Append(string.Join(", ", delOficio))
                 // El modelo no siempre encuentra lo que está a la mano, así que se le recuerda que puede buscar una
                 // herramienta por su nombre.
                 .Append(". Si alguna no te aparece, buscala por su nombre con la búsqueda de herramientas.");

        // HerramientasACargar carries the same filtered list the text announces, so what the model
        // reads and what is loaded agree.
        return Task.FromResult(new ToolResult
        {
            ModelContent = texto.ToString(),
            HerramientasACargar = delOficio,
            Facts = new Dictionary<string, object?> { [ToolName] = skill.Id, ["herramientas"] = delOficio.Count }
        });
    }
}

/// <summary>
/// Envuelve una herramienta de una skill para que su descriptor lleve el grupo indicado; todo lo demás lo delega en la
/// herramienta original.
/// </summary>
internal sealed class ToolDeSkill : IAgentTool
{
    private readonly IAgentTool _original;

    /// <summary>
    /// The group is fixed once here; every call delegates to the wrapped tool unchanged.
    /// </summary>
    public ToolDeSkill(IAgentTool original, ToolGroup grupo)
    {
        _original = original;
        Descriptor = _original.Descriptor.ConGrupo(grupo);
    }

    public ToolDescriptor Descriptor { get; }

    public Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
        => _original.ExecuteAsync(arguments, context, cancellationToken);

    public string DescribeCall(System.Text.Json.JsonElement arguments) => _original.DescribeCall(arguments);

    public bool EsSondeo(System.Text.Json.JsonElement arguments) => _original.EsSondeo(arguments);
}
