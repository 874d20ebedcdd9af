using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;

namespace RalbeTia.Sdk.Specialists;

/// <summary>
/// Descubrimiento de especialistas habilitados para un deployment. El ID no es un alias libre:
/// es el mismo que identifica al especialista en toda la configuración.
/// </summary>
public sealed class SpecialistRegistry
{
    private readonly IOptions<RalbeTiaOptions> _options;
    private readonly Dictionary<string, SpecialistDescriptor> _declarados
        = new(StringComparer.OrdinalIgnoreCase);

    public SpecialistRegistry(IOptions<RalbeTiaOptions> options)
    {
        _options = options;
    }

    public void Register(SpecialistDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Registering the same ID again, in any casing, replaces the earlier descriptor.
        _declarados[descriptor.Id] = descriptor;
    }

    /// <summary>
    /// Lazy and re-read from the options on each enumeration, so callers see the current
    /// configuration, not a snapshot.
    /// </summary>
    private IEnumerable<SpecialistDescriptor> Armados()
    {
        var opciones = _options.Value;
        foreach (var declarado in _declarados.Values)
        {
            var armado = Armar(declarado, opciones);
            if (armado is not null) yield return armado;
        }
    }

    // Todo arranca de lo que el paquete declara. Lo único que un consumidor puede cambiar por
    // configuración es el modelo, el razonamiento y los límites de ejecución; un texto en
    // blanco no pisa el default del rol.
    private static SpecialistDescriptor? Armar(SpecialistDescriptor descriptor, RalbeTiaOptions opciones)
    {
        // A declared specialist with no configuration entry counts as disabled, so enabling always
        // requires an explicit entry.
        if (!opciones.Specialists.TryGetValue(descriptor.Id, out var config) || !config.Habilitado)
            return null;

        // A new instance is built on every call, so the registered descriptor never takes on
        // configuration overrides.
        return new SpecialistDescriptor
        {
            Id = descriptor.Id,
            Nombre = descriptor.Nombre,
            Cuando = descriptor.Cuando,
            Resumen = descriptor.Resumen,
            Instrucciones = descriptor.Instrucciones,
            ContratoDeCierre = descriptor.ContratoDeCierre,
            ClaveDeCierre = descriptor.ClaveDeCierre,
            Tools = descriptor.Tools,
            Capacidades = descriptor.Capacidades,
            RequiereAlcanceEmpresa = descriptor.RequiereAlcanceEmpresa,
            RequiereAdjunto = descriptor.RequiereAdjunto,
            SinAdjunto = descriptor.SinAdjunto,
            UnoPorArchivo = descriptor.UnoPorArchivo,
            Extensiones = descriptor.Extensiones,
            CitarResultado = descriptor.CitarResultado,
            ArmaTarjeta = descriptor.ArmaTarjeta,
            ListaDeTareas = descriptor.ListaDeTareas,
            CierreConCuerpo = descriptor.CierreConCuerpo,
            Transversales = descriptor.Transversales,
            Playbook = descriptor.Playbook,
            Modelo = string.IsNullOrWhiteSpace(config.Modelo) ? descriptor.Modelo : config.Modelo,
            Razonamiento = string.IsNullOrWhiteSpace(config.Razonamiento) ? descriptor.Razonamiento : config.Razonamiento.Trim(),
            MaxIteraciones = Math.Max(config.MaxIteraciones, descriptor.MaxIteraciones),
            MaxOutputTokens = config.MaxOutputTokens > 0 ? config.MaxOutputTokens : descriptor.MaxOutputTokens,
            MaxWallClockSeconds = config.MaxWallClockSeconds > 0 ? config.MaxWallClockSeconds : descriptor.MaxWallClockSeconds,
            TopeDuroSegundos = config.TopeDuroSegundos > 0 ? config.TopeDuroSegundos : descriptor.TopeDuroSegundos,
            MaxTokens = config.MaxTokens > 0 ? config.MaxTokens : descriptor.MaxTokens,
        };
    }

    /// <summary>
    /// TODOS los habilitados, skills incluidos.
    /// </summary>
    public IReadOnlyCollection<SpecialistDescriptor> Todos => Armados().ToList();

    /// <summary>
    /// Los habilitados que no son skills: lo que el orquestador puede convocar por
    /// <c>llamar_specialist</c>.
    /// </summary>
    public IReadOnlyCollection<SpecialistDescriptor> Delegables =>
        [.. Todos.Where(e => !EsSkill(e.Id))];

    /// <summary>
    /// Los skills habilitados, en su estado resuelto por configuración (<see cref="Armar"/>).
    /// </summary>
    public IReadOnlyCollection<SpecialistDescriptor> Skills =>
        [.. Todos.Where(e => EsSkill(e.Id))];

    /// <param name="id">
    /// El ID del especialista, matcheado case-insensitivo.
    /// </param>
    public SpecialistDescriptor? Find(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var normalizado = id.Trim();
        // Un skill no se convoca por <c>llamar_specialist</c> aunque esté registrado.
        if (EsSkill(normalizado)) return null;
        if (!_declarados.TryGetValue(normalizado, out var declarado)) return null;
        return Armar(declarado, _options.Value);
    }

    /// <summary>
    /// Es un skill según la lista de especialistas que la configuración declara como skill.
    /// </summary>
    public bool EsSkill(string id)
    {
        // Throws if id is null; the comparison ignores case and surrounding spaces in the given
        // id.
        return _options.Value.EspecialistasComoSkill.Contains(id.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Las <c>tools</c> de los especialistas deshabilitados que ningún habilitado usa, sin
    /// contar los utilitarios del harness.
    /// </summary>
    public IReadOnlySet<string> ToolsExclusivasDeApagados()
    {
        // Harness tools are always excluded, since every agent receives them regardless of which
        // specialists are on.
        IReadOnlySet<string> delHarness = ToolsDelHarness;

        var enModelosHabilitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in Armados())
            foreach (var tool in d.Tools) enModelosHabilitados.Add(tool);

        var soloDeLosDeshabilitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in _declarados.Values)
        {
            // Disabled means no enabled configuration entry, the same test Armar uses, so both
            // sets agree on who is on.
            if (EstaPrendido(d.Id)) continue;
            foreach (var tool in d.Tools)
                if (!string.IsNullOrWhiteSpace(tool) && !delHarness.Contains(tool)
                    && !enModelosHabilitados.Contains(tool))
                    soloDeLosDeshabilitados.Add(tool);
        }

        return soloDeLosDeshabilitados;
    }

    /// <summary>
    /// Las tools de <b>especialistas</b> (no skills) habilitados, sin los utilitarios del
    /// harness ni las que usa algún skill.
    /// </summary>
    public IReadOnlySet<string> ToolsExclusivasDePrendidos()
    {
        var delHarness = ToolsDelHarness;
        var skills = ToolsDeSkills();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in Armados())
        {
            if (EsSkill(d.Id)) continue;
            foreach (var tool in d.Tools)
                if (!string.IsNullOrWhiteSpace(tool) && !delHarness.Contains(tool)
                    && !skills.ContainsKey(tool))
                    result.Add(tool);
        }

        return result;
    }

    /// <summary>
    /// Las <c>tools</c> de los skills habilitados (sin los utilitarios del harness), indexadas
    /// por nombre de tool hacia el ID del primer skill que la declara.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToolsDeSkills()
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var skill in Skills)
            foreach (var tool in skill.Tools)
                if (!string.IsNullOrWhiteSpace(tool) && !ToolsDelHarness.Contains(tool))
                    index.TryAdd(tool, skill.Id);

        return index;
    }

    private bool EstaPrendido(string id)
        => _options.Value.Specialists.TryGetValue(id, out var config) && config.Habilitado;

    // Los utilitarios del harness que cualquier agente recibe incondicionalmente: no son tools
    // propias de un especialista.
    private static readonly HashSet<string> ToolsDelHarness = new(StringComparer.OrdinalIgnoreCase)
    {
        "grep_docs", "leer_doc", "doc_map", "casos_de_uso", "esquema_tabla",
        "base_grep", "base_leer", "sql_readonly", "llamar_specialist", "elegir",
    };
}
