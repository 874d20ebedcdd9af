using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Docs;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Skills;
using RalbeTia.Sdk.Specialists;
using RalbeTia.Sdk.Sql;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;

namespace RalbeTia.Sdk.Init;

// Motivos exactos que aparecen en ListDenied, para separar las exclusiones propias del
// agente principal de las del portal externo (tool de cliente/vendedor).
public sealed class TurnInitializer
{
    internal const string MotivoPortalExterno = "tool de portal cliente/vendedor";
    internal const string MotivoEspecialistaApagado = "especialista no habilitado en este servidor";
    internal const string MotivoRetirada = "retirada del agente principal";
    internal const string MotivoCubiertaPorSql = "se resuelve con sql_readonly";

    // La prueba de sql_readonly cuesta viajes al pool: se cachea por alias de datos para la vida
    // del proceso.
    private static readonly ConcurrentDictionary<string, ReadOnlyProbeResult> ProbeCache =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly AgentToolRegistry _registry;
    private readonly IAgentCapabilityPolicy _capabilityPolicy;
    private readonly IAgentManualProvider _manualProvider;
    private readonly IDocMapProvider _docMapProvider;
    private readonly IDocCorpus _corpus;
    private readonly IReadOnlySqlExecutor _sqlExecutor;
    private readonly SpecialistRegistry _specialists;
    private readonly IUseCaseCatalog _useCases;
    private readonly RalbeTiaOptions _options;
    private readonly IReadOnlyList<IAgentTurnContextProvider> _contextos;
    private readonly SkillCatalog _skills;

    // _skills va DESPUÉS de contextos a propósito: así quienes ya cablean el initializer
    // con su orden conocido no cambian.
    public TurnInitializer(
        AgentToolRegistry registry,
        IAgentCapabilityPolicy capabilityPolicy,
        IAgentManualProvider manualProvider,
        IDocMapProvider docMapProvider,
        IDocCorpus corpus,
        IReadOnlySqlExecutor sqlExecutor,
        SpecialistRegistry specialists,
        IUseCaseCatalog useCases,
        IOptions<RalbeTiaOptions> options,
        IEnumerable<IAgentTurnContextProvider>? contextos = null,
        SkillCatalog? skills = null)
    {
        // A null provider list becomes empty, so the context loop simply adds nothing.
        _contextos = contextos?.ToList() ?? [];
        _skills = skills!;
        _registry = registry;
        _capabilityPolicy = capabilityPolicy;
        _manualProvider = manualProvider;
        _docMapProvider = docMapProvider;
        _corpus = corpus;
        _sqlExecutor = sqlExecutor;
        _specialists = specialists;
        _useCases = useCases;
        _options = options.Value;
    }

    /// <summary>
    /// Inicializa un turno: permisos, toolset, manual operativo y mapa documental.
    /// </summary>
    public async Task<TurnInitResult> InitializeAsync(
        AgentPrincipal principal,
        CancellationToken cancellationToken, AgentScreenContext? screen = null)
    {
        var checks = new List<InitCheck>();

        await _registry.EnsureDynamicToolsAsync(cancellationToken).ConfigureAwait(false);
        // agent.usar is always requested so CanOpenTurn can be answered from the same granted set.
        var solicitadas = _registry.RequiredCapabilities.Append("agent.usar")
            .Distinct(StringComparer.Ordinal).ToList();
        var granted = await _capabilityPolicy.ResolveGrantedAsync(solicitadas, cancellationToken).ConfigureAwait(false);
        // The check fails only when nothing is granted; for example 3 of 7 still passes.
        checks.Add(new InitCheck("permisos", granted.Count > 0,
            $"{granted.Count} de {solicitadas.Count} capacidades concedidas"));

        var toolset = _registry.BuildTurnToolset(granted);
        var denied = _registry.ListDenied(granted);

        // Users without whole-company scope lose company-scope tools and external-origin tools
        // other than agent.codigo.leer ones.
        if (!principal.Alcance.VeTodaLaEmpresa)
        {
            var friend = toolset.Where(t => FueraDeAlcanceExterno(t.Descriptor)).ToList();
            if (friend.Count > 0)
            {
                toolset = toolset.Except(friend).ToList();
                denied = denied.Concat(friend.Select(t => (t.Descriptor.Name, "alcance de datos del usuario"))).ToList();
            }
        }
        else
        {
            // Quien ve toda la empresa no recibe las tools del portal de alcance acotado.
            var acotadas = toolset.Where(t => t.Descriptor.RequiereAlcanceAcotado).ToList();
            if (acotadas.Count > 0)
            {
                toolset = toolset.Except(acotadas).ToList();
                denied = denied.Concat(acotadas.Select(t => (t.Descriptor.Name, MotivoPortalExterno))).ToList();
            }
        }

        // This runs after the scope branch, so a tool can only be reported once: the
        // narrowed-scope tools were already removed for whole-company users.
        if (principal.Alcance.Kind == AgentScopeKind.Indeterminado)
        {
            var acotadas = toolset.Where(t => t.Descriptor.RequiereAlcanceAcotado).ToList();
            if (acotadas.Count > 0)
            {
                toolset = toolset.Except(acotadas).ToList();
                denied = denied.Concat(acotadas.Select(t => (t.Descriptor.Name, "identidad sin resolver"))).ToList();
            }
        }

        // Las tools exclusivas de especialistas apagados se retiran del turno.
        var toolsDeApagados = _specialists.ToolsExclusivasDeApagados();
        if (toolsDeApagados.Count > 0)
        {
            var noArrancaron = toolset.Where(t => toolsDeApagados.Contains(t.Descriptor.Name)
                && !EsDeServidorExterno(t)).ToList();
            if (noArrancaron.Count > 0)
            {
                toolset = toolset.Except(noArrancaron).ToList();
                denied = denied.Concat(noArrancaron.Select(t => (t.Descriptor.Name, MotivoEspecialistaApagado)))
                    .ToList();
            }
        }

        // The count is kept for the "especialistas" check even when it is zero, and that check is
        // always Ok.
        var disponibles = _specialists.Delegables.Count(e => e.DisponiblePara(granted, principal.Alcance));
        if (disponibles == 0)
        {
            var delegacion = toolset.FirstOrDefault(t => t.Descriptor.Name == "llamar_specialist");
            if (delegacion is not null)
            {
                toolset = toolset.Where(t => t != delegacion).ToList();
                denied = denied.Append((delegacion.Descriptor.Name, "sin especialistas disponibles")).ToList();
            }
        }
        // Runs after the delegation tool may have been removed, so it touches nothing when no
        // specialist is available.
        foreach (var llamar in toolset.OfType<LlamarSpecialistTool>())
        {
            llamar.AjustarAlTurno(granted, principal.Alcance);
        }

        checks.Add(new InitCheck("toolset", toolset.Count > 0, $"{toolset.Count} tools habilitadas, {denied.Count} excluidas por permisos"));
        checks.Add(new InitCheck("especialistas", true,
            $"{disponibles} de {_specialists.Delegables.Count} disponibles para este usuario"));
        checks.Add(new InitCheck("alcance", principal.Alcance.Kind != AgentScopeKind.Indeterminado,
            principal.Alcance.Descripcion));

        var corpusListo = !_corpus.IsEmpty;
        checks.Add(new InitCheck("corpus", corpusListo,
            corpusListo ? $"raíces: {string.Join(", ", _corpus.RootNames)}" : "sin raíces resueltas en disco"));

        var manual = await _manualProvider.GetManualAsync(cancellationToken).ConfigureAwait(false);
        checks.Add(new InitCheck("manual", !string.IsNullOrWhiteSpace(manual),
            string.IsNullOrWhiteSpace(manual) ? "no disponible" : $"{manual.Length} caracteres"));

        var docMap = await _docMapProvider.GetLevel1Async(cancellationToken).ConfigureAwait(false);
        // Se anuncia al agente la ficha de la empresa de este turno, si el corpus la trae.
        var fichaDeLaEmpresa = _corpus.EnumerateFiles().FirstOrDefault(f =>
            f.LogicalPath.StartsWith("Clientes/", StringComparison.OrdinalIgnoreCase));
        if (fichaDeLaEmpresa is not null)
        {
            // A null map becomes an empty string, so the doc_map check passes whenever a company
            // file exists.
            docMap = (docMap ?? string.Empty).TrimEnd()
                + $"\n\n## Esta empresa\n- `{fichaDeLaEmpresa.LogicalPath}` — ficha operativa de esta empresa. "
                + "Solo está en este turno; no hay fichas de otras empresas.\n";
        }
        checks.Add(new InitCheck("doc_map", !string.IsNullOrWhiteSpace(docMap),
            string.IsNullOrWhiteSpace(docMap) ? "no generado" : $"{docMap.Length} caracteres"));

        if (granted.Contains("agent.sql.libre")
            && toolset.Any(t => t.Descriptor.Name == "sql_readonly"))
        {
            var probe = await GetOrRunProbeAsync(principal, cancellationToken).ConfigureAwait(false);
            // The check passes when the probe was rejected, and a non-rejected probe removes
            // sql_readonly from the turn below; both read Rejected as the passing outcome.
            checks.Add(new InitCheck("sql_readonly", probe.Rejected, probe.Detail));
            if (!probe.Rejected)
            {
                toolset = toolset.Where(t => t.Descriptor.Name != "sql_readonly").ToList();
                denied = denied.Append(("sql_readonly", "prueba de solo lectura fallida")).ToList();
            }
        }

        // Fotografía del toolset para los especialistas, antes de los retiros del agente principal.
        var toolsetParaEspecialistas = toolset.ToList();

        // Tools retiradas del agente principal por configuración. Las cubiertas por SQL se
        // aplican SOLO con sql_readonly en el turno — sin SQL se quedan.
        var retiradas = new HashSet<string>(_options.HerramientasRetiradas, StringComparer.OrdinalIgnoreCase);
        // Reads listed in LecturasCubiertasPorSql are withdrawn only when sql_readonly survived
        // the probe above; with no SQL in the turn the set is empty and those tools stay.
        var cubiertas = toolset.Any(t => t.Descriptor.Name == "sql_readonly")
            ? new HashSet<string>(_options.LecturasCubiertasPorSql, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tools with an Origen are never withdrawn here, even when named in HerramientasRetiradas.
        var apagadas = toolset.Where(t => !EsDeServidorExterno(t)
            && (retiradas.Contains(t.Descriptor.Name) || cubiertas.Contains(t.Descriptor.Name))).ToList();
        if (apagadas.Count > 0)
        {
            toolset = toolset.Except(apagadas).ToList();
            // A name that is both withdrawn and covered by SQL is reported with MotivoRetirada,
            // since that test runs first.
            denied = denied.Concat(apagadas.Select(t =>
                (t.Descriptor.Name, retiradas.Contains(t.Descriptor.Name) ? MotivoRetirada : MotivoCubiertaPorSql)))
                .ToList();
        }

        // The null-conditional handles a SkillCatalog that was not supplied, giving an empty skill
        // list.
        var skillsDisponibles = _skills?.Disponibles(granted, principal.Alcance) ?? [];

        // Tools que declaran las skills de archivo: la primera skill que la declara se la queda.
        var deSkillsDeArchivo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var skill in skillsDisponibles)
        {
            foreach (var tool in skill.Tools)
            {
                // TryAdd keeps the first skill in Disponibles order; later skills that declare the
                // same tool do not take it over.
                deSkillsDeArchivo.TryAdd(tool, skill.Id);
            }
        }

        // Tools exclusivas de especialistas prendidos: se sueltan del agente principal salvo
        // que alguna skill de archivo las reclame o vengan de un servidor externo.
        var toolsDeOficio = _specialists.ToolsExclusivasDePrendidos();
        if (toolsDeOficio.Count > 0)
        {
            // These tools leave the main agent without a ListDenied entry, so the prompt does not
            // list them as excluded.
            var soltadasDePrendidos = toolset.Where(t => toolsDeOficio.Contains(t.Descriptor.Name)
                && !deSkillsDeArchivo.ContainsKey(t.Descriptor.Name) && !EsDeServidorExterno(t)).ToList();
            if (soltadasDePrendidos.Count > 0)
            {
                toolset = toolset.Except(soltadasDePrendidos).ToList();
            }
        }

        var catalogoSkills = SkillCatalog.BloqueDelPrompt(skillsDisponibles);

        // The skill block is built before this branch, so with zero skills it is built from an
        // empty list.
        if (skillsDisponibles.Count == 0)
        {
            // Sin skills disponibles la tool de skills no se ofrece.
            toolset = toolset.Where(t => t.Descriptor.Name != "skill").ToList();
        }
        else
        {
            // Specialist skill tools take precedence because they fill the dictionary first; file
            // skills only add names not already present.
            var deSkills = new Dictionary<string, string>(
                _specialists.ToolsDeSkills(), StringComparer.OrdinalIgnoreCase);
            foreach (var (toolName, skillId) in deSkillsDeArchivo)
            {
                deSkills.TryAdd(toolName, skillId);
            }
            var grupos = skillsDisponibles.ToDictionary(s => s.Id,
                s => new ToolGroup("skill_" + s.Id, s.Nombre, true), StringComparer.OrdinalIgnoreCase);
            // Only tools without their own Grupo are regrouped, and only when the skill is among
            // this user's available skills; for example a tool mapped to skill "ventas" becomes
            // group "skill_ventas".
            toolset = toolset.Select(t => t.Descriptor.Grupo is null && deSkills.TryGetValue(t.Descriptor.Name, out var skillId)
                && grupos.TryGetValue(skillId, out var grupo)
                    ? new ToolDeSkill(t, grupo) : t).ToList();
        }

        checks.Add(new InitCheck("skills", true, $"{skillsDisponibles.Count} skills para este usuario"));

        // Catálogo de pantallas del usuario: solo para quien no ve toda la empresa.
        var catalogoUsuario = principal.Alcance.VeTodaLaEmpresa
            ? null
            : await CatalogoDelUsuarioAsync(principal, cancellationToken).ConfigureAwait(false);

        // En modo equipo se listan las fichas que existen bajo Clientes/.
        var modoEquipo = _options.EsModoEquipo(principal);
        // Sorted case-insensitively so the list order does not depend on corpus enumeration order.
        var fichasParque = modoEquipo
            ? _corpus.EnumerateFiles()
                .Where(f => f.LogicalPath.StartsWith("Clientes/", StringComparison.OrdinalIgnoreCase))
                .Select(f => f.LogicalPath).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList()
            : null;

        var contextoUsuario = await ContextoDelUsuarioAsync(principal, granted, cancellationToken)
            .ConfigureAwait(false);

        var systemPrompt = SystemPromptBuilder.Build(manual, docMap, principal, toolset, denied, screen,
            modoEquipo, catalogoUsuario, fichasParque, contextoUsuario, catalogoSkills);

        // Any failed check marks the turn as blocking, including alcance for an Indeterminado
        // scope and an empty corpus or manual.
        var blocking = checks.Any(c => !c.Ok);
        return new TurnInitResult(granted, toolset, denied, systemPrompt, checks, blocking)
        {
            ToolsetParaEspecialistas = toolsetParaEspecialistas
        };
    }

    // Providers registrados del contexto del prompt: cada uno devuelve su sección o null; un
    // fallo de un provider no tumba el turno.
    private async Task<IReadOnlyList<string>> ContextoDelUsuarioAsync(
        AgentPrincipal principal, IReadOnlyCollection<string> granted, CancellationToken cancellationToken)
    {
        var secciones = new List<string>();
        foreach (var proveedor in _contextos)
        {
            try
            {
                var seccion = await proveedor.GetAsync(principal, granted, cancellationToken)
                    .ConfigureAwait(false);
                if (!string.IsNullOrEmpty(seccion))
                {
                    // Empty sections are dropped; whitespace-only ones survive as empty strings
                    // after Trim.
                    secciones.Add(seccion.Trim());
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Si el provider falló, el turno sigue sin su sección.
            }
        }

        return secciones;
    }

    // Bullets `codigo — label` de los casos de uso concedidos que son pantallas.
    // Si el query falla, el turno sigue sin este catálogo.
    private async Task<string?> CatalogoDelUsuarioAsync(
        AgentPrincipal principal, CancellationToken cancellationToken)
    {
        try
        {
            var listaEnPantalla = (await _useCases.ListGrantedAsync(principal, null, cancellationToken)
                .ConfigureAwait(false)).Where(e => e.EsPantalla).ToList();
            // At most 40 screens are listed, in the order the catalog returns them.
            var policies = listaEnPantalla.Take(40).ToList();
            if (policies.Count == 0)
            {
                return null;
            }

            // The Formul suffix is added only when it has visible text, for example "- X1 — Alta
            // [F2]".
            return string.Join('\n', policies.Select(p => "- " + p.Codigo + " — " + p.Label
                + (string.IsNullOrWhiteSpace(p.Formul) ? string.Empty : " [" + p.Formul + "]")));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task<ReadOnlyProbeResult> GetOrRunProbeAsync(AgentPrincipal principal,
        CancellationToken cancellationToken)
    {
        // Only rejected probes are cached, so a probe that is not rejected runs again on every
        // turn until one is rejected; a rejection then holds for the data alias for the life of
        // the process.
        if (ProbeCache.TryGetValue(principal.AliasDatos, out var cached))
        {
            return cached;
        }

        var result = await _sqlExecutor.ProbeReadOnlyAsync(principal, cancellationToken).ConfigureAwait(false);
        if (result.Rejected)
        {
            ProbeCache[principal.AliasDatos] = result;
        }

        return result;
    }

    /// <summary>
    /// A whitespace-only Origen counts as local here but as external in FueraDeAlcanceExterno.
    /// </summary>
    private static bool EsDeServidorExterno(IAgentTool tool) =>
        !string.IsNullOrWhiteSpace(tool.Descriptor.Origen);

    // Una tool se sale del turno de alcance acotado cuando necesita el alcance de empresa
    // o cuando tiene origen y no declara la capacidad de lectura de código.
    public static bool FueraDeAlcanceExterno(ToolDescriptor descriptor) =>
        descriptor.RequiereAlcanceEmpresa
        || (descriptor.Origen is not null &&
            descriptor.RequiredCapability != "agent.codigo.leer");

    public static bool CanOpenTurn(IReadOnlySet<string> granted) =>
        granted.Contains("agent.usar");
}
