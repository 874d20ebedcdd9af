using RalbeTia.Sdk.Mcp;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Providers.OpenAICompatible;

namespace RalbeTia.Sdk.Configuration;

/// <summary>
/// Opciones del agente (sección <c>Settings:SabioIA:Agents</c>): claves y endpoints de cada
/// proveedor, modelos, presupuestos, corpus de documentación, especialistas, servidores MCP y
/// herramientas. El proveedor de un modelo sale de su nombre: <c>claude*</c> es Anthropic,
/// <c>grok*</c> es xAI y el resto OpenAI.
/// </summary>
public sealed class RalbeTiaOptions
{
    /// <summary>Si el agente está prendido en esta instalación.</summary>
    public bool Enabled { get; set; } = true;

    public string AnthropicApiKey { get; set; } = string.Empty;

    public string AnthropicBaseUrl { get; set; } = "https://api.anthropic.com/";

    public string OpenAIApiKey { get; set; } = string.Empty;

    public string OpenAIBaseUrl { get; set; } = "https://api.openai.com/v1/";

    public string XaiApiKey { get; set; } = string.Empty;

    public string XaiBaseUrl { get; set; } = "https://api.x.ai/v1/";

    /// <summary>Si OpenAI va por la Responses API en vez de chat-completions.</summary>
    public bool OpenAIUsarResponses { get; set; } = true;

    public ModelosOptions Modelos { get; set; } = new();

    /// <summary>Presupuesto general de un turno (el backstop de los especialistas).</summary>
    public TurnBudgetOptions Presupuestos { get; set; } = new();

    public SqlToolOptions Sql { get; set; } = new();

    public CodigoFuenteOptions CodigoFuente { get; set; } = new();

    public MultimodalOptions Multimodal { get; set; } = new();

    /// <summary>Carpetas del corpus de documentación (relativas a la raíz del contenido).</summary>
    public List<string> CorpusDirectorios { get; set; } = new();

    /// <summary>Extensiones del corpus que se buscan con grep_docs.</summary>
    public List<string> CorpusExtensiones { get; set; } = new();

    /// <summary>Manual del agente (archivo); <see cref="SystemPrompt"/> en línea le gana.</summary>
    public string AgentManualPath { get; set; } = string.Empty;

    /// <summary>La voz del agente (identidad), que va antes del manual.</summary>
    public string AgentVoicePath { get; set; } = string.Empty;

    /// <summary>Mapa de nivel 1 de la documentación.</summary>
    public string DocMapPath { get; set; } = string.Empty;

    /// <summary>Prompt de sistema en línea; si está, reemplaza al archivo del manual.</summary>
    public string SystemPrompt { get; set; } = string.Empty;

    /// <summary>URL base del central de soporte de Sabio; vacía: los pedidos de ayuda se arman en la base propia.</summary>
    public string CentralBaseUrl { get; set; } = string.Empty;

    /// <summary>Subcarpeta de las métricas por turno (JSONL) dentro de la carpeta pública.</summary>
    public string MetricasSubdirectorio { get; set; } = "ralbetia-metricas";

    /// <summary>Modo equipo: los usuarios internos ven las fichas del parque de clientes.</summary>
    public bool ModoEquipoSabio { get; set; }

    /// <summary>Especialistas por id; uno que no figura (o no está habilitado) no existe.</summary>
    public Dictionary<string, SpecialistOptions> Specialists { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Especialistas que se ofrecen como skill del agente en vez de como oficio.</summary>
    public List<string> EspecialistasComoSkill { get; set; } = new();

    /// <summary>Herramientas que se sacan del turno aunque estén registradas.</summary>
    public List<string> HerramientasRetiradas { get; set; } = new();

    /// <summary>Lecturas armadas que se retiran cuando el turno tiene sql_readonly (la consulta las cubre).</summary>
    public List<string> LecturasCubiertasPorSql { get; set; } = new();

    /// <summary>Herramientas que reciben los agentes de <c>lanzar_agentes</c>.</summary>
    public List<string> HerramientasDeAgentes { get; set; } = new();

    /// <summary>Cuántos agentes de <c>lanzar_agentes</c> corren a la vez.</summary>
    public int MaxAgentesParalelos { get; set; } = 4;

    /// <summary>Modelo de los agentes de <c>lanzar_agentes</c> pedidos como «rapido»; vacío = el auxiliar.</summary>
    public string ModeloAgenteRapido { get; set; } = string.Empty;

    /// <summary>Servidores MCP que el agente puede consultar.</summary>
    public List<McpServerOptions> ServidoresMcp { get; set; } = new();

    /// <summary>El proveedor que sirve el modelo: "anthropic", "xai" u "openai".</summary>
    public string ProveedorPara(string? modelo)
    {
        var m = modelo?.Trim() ?? string.Empty;
        if (m.StartsWith("claude", StringComparison.OrdinalIgnoreCase))
            return "anthropic";
        if (m.StartsWith("grok", StringComparison.OrdinalIgnoreCase))
            return "xai";
        return "openai";
    }

    /// <summary>El proveedor que sirve un modelo por su nombre, sin mirar claves; null si no
    /// viene modelo.</summary>
    public static string? ProveedorDelModelo(string? modelo)
        => string.IsNullOrWhiteSpace(modelo) ? null
            : modelo.Trim().StartsWith("claude", StringComparison.OrdinalIgnoreCase) ? "anthropic"
            : modelo.Trim().StartsWith("grok", StringComparison.OrdinalIgnoreCase) ? "xai"
            : "openai";

    /// <summary>El proveedor del modelo del agente.</summary>
    public string ResolveProvider() => ProveedorPara(Modelos.Agente);

    /// <summary>Si hay clave cargada para el proveedor.</summary>
    public bool TieneClave(string proveedor) => !string.IsNullOrWhiteSpace(ClaveDe(proveedor));

    /// <summary>Si hay clave cargada para el proveedor del modelo.</summary>
    public bool TieneClavePara(string? modelo) => TieneClave(ProveedorPara(modelo));

    /// <summary>Si hay alguna clave de proveedor cargada.</summary>
    public bool HasConfiguredApiKey() => TieneClave("anthropic") || TieneClave("openai") || TieneClave("xai");

    /// <summary>
    /// El modelo que de verdad corre: el pedido (o el del agente si viene en blanco) cuando su
    /// proveedor tiene clave; si no, el de respaldo cuando está cargado y tiene clave.
    /// </summary>
    public string ModeloEfectivo(string? modelo)
    {
        var pedido = string.IsNullOrWhiteSpace(modelo) ? Modelos.Agente : modelo.Trim();
        if (TieneClavePara(pedido))
            return pedido;
        var respaldo = Modelos.Respaldo?.Trim();
        return !string.IsNullOrWhiteSpace(respaldo) && TieneClavePara(respaldo) ? respaldo : pedido;
    }

    /// <summary>
    /// Una pista de qué clave se usó (sus últimos cuatro caracteres), para las métricas de
    /// consumo; nunca la clave. Vacío si no hay clave.
    /// </summary>
    public string PistaDeClave(string proveedor)
    {
        var clave = ClaveDe(proveedor)?.Trim() ?? string.Empty;
        return clave.Length == 0 ? string.Empty : "…" + clave[^Math.Min(4, clave.Length)..];
    }

    /// <summary>El modo equipo rige para los usuarios internos cuando está prendido.</summary>
    public bool EsModoEquipo(AgentPrincipal principal) => ModoEquipoSabio && principal.EsEmpresaEquipo;

    /// <summary>Las opciones del cliente compatible con OpenAI para "openai" o "xai".</summary>
    public OpenAICompatibleOptions ToCompatibleOptions(string proveedor)
    {
        var esXai = string.Equals(proveedor, "xai", StringComparison.OrdinalIgnoreCase);
        return new OpenAICompatibleOptions
        {
            ProviderName = esXai ? "xai" : "openai",
            BaseUrl = esXai ? XaiBaseUrl : OpenAIBaseUrl,
            ApiKey = esXai ? XaiApiKey : OpenAIApiKey,
            TimeoutSeconds = Presupuestos.MaxWallClockSeconds + 60,
            SupportsReasoningEffort = true,
            UsarResponsesApi = !esXai && OpenAIUsarResponses,
        };
    }

    /// <summary>Copia independiente: las listas, diccionarios y opciones anidadas no se comparten.</summary>
    public RalbeTiaOptions Copiar()
    {
        var copia = (RalbeTiaOptions)MemberwiseClone();
        copia.Modelos = Modelos.Copiar();
        copia.Presupuestos = Presupuestos.Copiar();
        copia.CorpusDirectorios = [.. CorpusDirectorios];
        copia.CorpusExtensiones = [.. CorpusExtensiones];
        copia.Specialists = new Dictionary<string, SpecialistOptions>(Specialists, StringComparer.OrdinalIgnoreCase);
        copia.EspecialistasComoSkill = [.. EspecialistasComoSkill];
        copia.HerramientasRetiradas = [.. HerramientasRetiradas];
        copia.LecturasCubiertasPorSql = [.. LecturasCubiertasPorSql];
        copia.HerramientasDeAgentes = [.. HerramientasDeAgentes];
        copia.ServidoresMcp = [.. ServidoresMcp];
        return copia;
    }

    private string? ClaveDe(string proveedor) => proveedor?.Trim().ToLowerInvariant() switch
    {
        "anthropic" => AnthropicApiKey,
        "xai" => XaiApiKey,
        _ => OpenAIApiKey,
    };
}
