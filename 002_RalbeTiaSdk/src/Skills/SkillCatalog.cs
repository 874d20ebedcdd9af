using System.Text;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Specialists;

namespace RalbeTia.Sdk.Skills;

/// <summary>
/// El catálogo de skills de este producto: los oficios del <see cref="SpecialistRegistry"/> más
/// las que declare el dominio o el agregador consumidor con <see cref="ISkillSource"/>. Esta capa
/// no define skills de ningún negocio.
/// </summary>
public sealed partial class SkillCatalog
{
    private readonly IReadOnlyList<SkillDescriptor> _skills;

    /// <summary>Arma el catálogo; la skill de una fuente con el mismo id que un oficio le gana.</summary>
    public SkillCatalog(
        IEnumerable<ISkillSource> fuentes,
        SpecialistRegistry especialistas)
    {
        // Case-insensitive ids. A later entry with the same id overwrites an earlier one, so
        // sources beat offices and a later source beats an earlier one.
        var porId = new Dictionary<string, SkillDescriptor>(StringComparer.OrdinalIgnoreCase);
        foreach (var oficio in especialistas.Skills)
        {
            porId[oficio.Id] = DesdeEspecialista(oficio);
        }

        foreach (var fuente in fuentes)
        {
            foreach (var skill in fuente.Skills())
            {
                // A source listing one id twice keeps its last entry.
                porId[skill.Id] = skill;
            }
        }

        // Ordinal sort, so the order is stable regardless of culture. Uppercase ids sort before
        // lowercase ones.
        _skills = porId.Values
            .OrderBy(s => s.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Todas las skills de este producto, ordenadas por id (sin barrera de alcance).</summary>
    public IReadOnlyList<SkillDescriptor> Todas => _skills;

    /// <summary>
    /// Las que la cuenta puede usar: las que piden capacidades que tiene y el alcance que le toca.
    /// Sus ids y sus "cuándo" son lo que el despachador mete en el prompt con <see cref="BloqueDelPrompt"/>.
    /// </summary>
    public IReadOnlyList<SkillDescriptor> Disponibles(
        IReadOnlySet<string> capacidades,
        AgentDataScope alcance) =>
        _skills.Where(s => s.DisponiblePara(capacidades, alcance)).ToList();

    /// <summary>La skill por id o por nombre, ignorando mayúsculas; <see langword="null"/> si no hay ninguna que se llame así.</summary>
    public SkillDescriptor? Find(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var buscado = id.Trim();
        // An id match is preferred over a name match. Among equal names, the first in id order
        // wins.
        return _skills.FirstOrDefault(s => s.Id.Equals(buscado, StringComparison.OrdinalIgnoreCase))
            ?? _skills.FirstOrDefault(s => s.Nombre.Equals(buscado, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// El tramo de skills del prompt: los ids y lo que sirve cada uno, una viñeta por skill.
    /// <see langword="null"/> si no hay ninguna.
    /// </summary>
    public static string? BloqueDelPrompt(IReadOnlyList<SkillDescriptor> disponibles)
    {
        // Null instead of an empty string, so callers can leave the section out.
        if (disponibles.Count == 0)
        {
            return null;
        }

        var sb = new StringBuilder();
        foreach (var s in disponibles)
        {
            sb.Append("- `").Append(s.Id).Append("` — ").Append(UnaLinea(s.Cuando)).Append('\n');
        }

        // Only the trailing newline is removed, so the block ends on the last bullet.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// El oficio como skill: sus instrucciones y su contrato de cierre en una sola skill, con las
    /// herramientas que el descriptor pide.
    /// </summary>
    private static SkillDescriptor DesdeEspecialista(SpecialistDescriptor e)
    {
        var cuerpo = new StringBuilder()
            .Append("Instrucciones del oficio «").Append(e.Nombre).Append("». Están escritas para un especialista que le ")
            .Append("devolvía un informe a Selrovik: Selrovik sos vos. Donde dice que Selrovik pregunte o que le devuelvas algo, ")
            .Append("preguntale al usuario o contestale directo. Las herramientas de esta skill quedan cargadas para el resto ")
            .Append("de la charla.\n\n")
            .Append(string.IsNullOrWhiteSpace(e.Resumen) ? string.Empty : "## Cuándo es de este oficio\n" + e.Cuando.Trim() + "\nSi el pedido es de otro, cargá esa skill.\n\n")
            .Append(e.Instrucciones.Trim())
            .Append("\n\n## Qué contar al cerrar\n")
            .Append("Lo que sigue es lo que el especialista ponía en su informe. Va en tu respuesta con tu formato de siempre ")
            .Append("(la negrita de la conclusión y el cuerpo); los encabezados que nombre no hacen falta.\n\n")
            .Append(e.ContratoDeCierre.Trim());
        // Playbook entries are listed by name in backticks and are not inlined.
        if (e.Playbook.Count > 0)
        {
            cuerpo.Append("\n\nMás detalle, sólo si hace falta: ")
                .Append(string.Join(", ", e.Playbook.Select(p => "`" + p + "`"))).Append('.');
        }
        return new SkillDescriptor
        {
            Id = e.Id,
            Nombre = e.Nombre,
            Cuando = string.IsNullOrWhiteSpace(e.Resumen) ? e.Cuando : e.Resumen,
            Cuerpo = cuerpo.ToString(),
            Tools = e.Tools,
            Capacidades = e.Capacidades,
            RequiereAlcanceEmpresa = e.RequiereAlcanceEmpresa,
        };
    }

    // El "cuándo" puede venir en varias líneas; en el prompt va de corrido en una viñeta.
    private static string UnaLinea(string texto) =>
        EspaciosSimples().Replace(texto.Trim(), " ");

    /// <summary>
    /// Any run of whitespace, line breaks included, collapses to one space.
    /// </summary>
    [GeneratedRegex("\\s+")]
    private static partial Regex EspaciosSimples();
}

/// <summary>
/// Una skill del catálogo: su id, su nombre, cuándo usarla, sus instrucciones, las herramientas
/// que deja cargadas y lo que hace falta para usarla.
/// </summary>
public sealed class SkillDescriptor
{
    /// <summary>El id bajo el que se lista y se carga.</summary>
    public required string Id { get; init; }

    /// <summary>El nombre para citar; también sirve para hallarla.</summary>
    public required string Nombre { get; init; }

    /// <summary>El cuándo: una línea que el despachador recibe en el prompt y con la que decide cargarla.</summary>
    public required string Cuando { get; init; }

    /// <summary>Las instrucciones, en markdown.</summary>
    public required string Cuerpo { get; init; }

    /// <summary>
    /// Tools que deja cargadas para el resto de la charla.
    /// </summary>
    public IReadOnlyList<string> Tools { get; init; } = [];

    /// <summary>
    /// Capacidades del usuario que hacen falta para usarla; vacía = ninguna.
    /// </summary>
    public IReadOnlyList<string> Capacidades { get; init; } = [];

    /// <summary>
    /// Si hace falta que el usuario vea toda la empresa para usarla. Por defecto sí.
    /// </summary>
    public bool RequiereAlcanceEmpresa { get; init; } = true;

    /// <summary>Si este usuario puede usarla: alcance empresa si lo pide y todas las capacidades cubiertas.</summary>
    public bool DisponiblePara(
        IReadOnlySet<string> capacidadesConcedidas,
        AgentDataScope alcance)
    {
        // Skills require company-wide scope by default, so a source must opt out explicitly.
        if (RequiereAlcanceEmpresa && !alcance.VeTodaLaEmpresa)
        {
            return false;
        }

        // An empty capability list always passes.
        return Capacidades.All(capacidadesConcedidas.Contains);
    }
}
