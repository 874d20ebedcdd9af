using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Mcp;

/// <summary>
/// Proxy de lectura para UNA tool remota de un servidor MCP. El agente la ve como una tool más, con su
/// propio <see cref="ToolDescriptor"/>; aquí solo se arma el resultado.
///
/// Si el servidor no se deja consultar, la respuesta es un error en español y el agente sigue con las
/// demás tools: el servidor MCP es una capacidad opcional, nunca una dependencia.
/// </summary>
public sealed class McpToolProxy : IAgentTool
{
    /// <summary>
    /// Tope del máximo de caracteres del resultado: un MCP no puede reventar el contexto del agente.
    /// </summary>
    private const int MaxVisible = 12_000;

    private const string AvisoLimiteDeConsultas = "El servidor externo llegó a su límite de consultas: no vuelvas a usar sus herramientas en este turno. Armá con lo que tenés y decí qué quedó sin confirmar.";

    /// <summary>
    /// En un turno de chat el agente suele preguntar la misma tool varias veces con el mismo query:
    /// una copia por ventana corta evita repetir la consulta al servidor. No se cachean errores.
    /// </summary>
    private static readonly TimeSpan VidaCache = TimeSpan.FromMinutes(10);

    private static readonly ConcurrentDictionary<string, (DateTime Cuando, McpCallOutcome Outcome)> Cache = new(StringComparer.Ordinal);

    private readonly McpHttpSession _session;
    private readonly McpServerOptions _options;
    private readonly string _remoteName;

    public McpToolProxy(McpHttpSession session, McpServerOptions options, McpRemoteTool remote, string localName)
    {
        _session = session;
        _options = options;
        _remoteName = remote.Name;
        Descriptor = new ToolDescriptor
        {
            Name = localName,
            Description = BuildDescription(options, remote),
            ParametersSchema = remote.InputSchema,
            Category = ToolCategory.Lectura,
            RequiredCapability = string.IsNullOrWhiteSpace(options.Capacidad) ? null : options.Capacidad,
            Limits = new ToolLimits(Math.Clamp(options.MaxCaracteresResultado, 2000, MaxVisible), Math.Max(10, options.TimeoutSegundos) + 5),
            Origen = options.Nombre,
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Lo que se lee con los argumentos del CALL: query, path, name, repo. Nunca cae al nombre de la tool;
    /// sin argumento reconocible, se devuelve un texto propio del proxy.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        foreach (var argumento in ArgumentosDescriptivos)
        {
            var valor = ToolArguments.GetString(arguments, argumento);
            // Values longer than 60 characters are skipped so the status line stays short. The
            // first short, non-blank argument in ArgumentosDescriptivos order wins.
            if (!string.IsNullOrWhiteSpace(valor) && valor.Length <= 60)
            {
                return $"Buscando «{valor}» en el sistema";
            }
        }

        return "Revisando el sistema";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        // The key joins server name, remote tool name and the raw argument JSON, so the same
        // arguments written with a different property order or spacing miss the cache.
        var clave = $"{_options.Nombre}|{_remoteName}|{arguments.GetRawText()}";
        // Expired entries are never removed here; a stale entry only gets overwritten on the next
        // successful call with the same key.
        if (Cache.TryGetValue(clave, out var visto) && DateTime.UtcNow - visto.Cuando < VidaCache)
        {
            return Armar(visto.Outcome, stopwatch, desdeCache: true);
        }

        McpCallOutcome outcome;
        try
        {
            outcome = await LlamarConReintentoAsync(arguments, cancellationToken).ConfigureAwait(false);
        }
        catch (McpException exception)
        {
            // When the retried call also hits the limit, the agent is told to stop using this
            // server's tools for the rest of the turn.
            var limite = EsLimiteDeConsultas(exception.Message);
            return ToolResult.Error(
                exception.Message + (limite ? "\n\n" + AvisoLimiteDeConsultas : " Podés seguir la investigación con la documentación y la base."),
                new Dictionary<string, object?> { ["servidor"] = _options.Nombre, ["toolRemota"] = _remoteName, ["durationMs"] = stopwatch.ElapsedMilliseconds, ["limiteDeConsultas"] = limite });
        }

        // Nunca se cachea un texto de error.
        if (!outcome.IsError)
        {
            // The cache is static, so every proxy instance shares it, and a result cached for one
            // turn or user is served to any caller with the same key within ten minutes.
            Cache[clave] = (DateTime.UtcNow, outcome);
        }

        return Armar(outcome, stopwatch, desdeCache: false);
    }

    /// <summary>
    /// On a rate limit, whether thrown or returned as an error outcome, this waits eight seconds
    /// and calls once more. The second result or exception goes back to the caller unchecked, so
    /// there is at most one retry.
    /// </summary>
    private async Task<McpCallOutcome> LlamarConReintentoAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        McpCallOutcome outcome;
        try
        {
            outcome = await _session.CallToolAsync(_remoteName, arguments, cancellationToken).ConfigureAwait(false);
        }
        catch (McpException exception) when (EsLimiteDeConsultas(exception.Message))
        {
            // Una segunda llamada tras una breve espera suele responder.
            await Task.Delay(EsperaPorLimite, cancellationToken).ConfigureAwait(false);
            return await _session.CallToolAsync(_remoteName, arguments, cancellationToken).ConfigureAwait(false);
        }

        if (outcome.IsError && EsLimiteDeConsultas(outcome.Text))
        {
            await Task.Delay(EsperaPorLimite, cancellationToken).ConfigureAwait(false);
            return await _session.CallToolAsync(_remoteName, arguments, cancellationToken).ConfigureAwait(false);
        }

        return outcome;
    }

    private ToolResult Armar(McpCallOutcome outcome, Stopwatch stopwatch, bool desdeCache)
    {
        stopwatch.Stop();

        // This only records whether the text exceeds the cap. The text itself passes through
        // uncut, and the flag goes to ToolResult.Ok.
        var truncado = outcome.Text.Length > Descriptor.Limits.MaxResultChars;
        var texto = outcome.Text;
        // A rate-limit outcome can still get here when the retry also returned the error as an
        // outcome. Error outcomes are never cached, so this cannot come from the cache.
        var limite = outcome.IsError && EsLimiteDeConsultas(outcome.Text);
        if (limite)
        {
            texto += "\n\n" + AvisoLimiteDeConsultas;
        }

        var details = new Dictionary<string, object?>
        {
            ["servidor"] = _options.Nombre,
            ["toolRemota"] = _remoteName,
            ["caracteres"] = outcome.Text.Length,
            ["durationMs"] = stopwatch.ElapsedMilliseconds,
            ["truncado"] = truncado,
            ["limiteDeConsultas"] = limite,
            ["cache"] = desdeCache,
        };

        return outcome.IsError ? ToolResult.Error(texto, details) : ToolResult.Ok(texto, details, truncado);
    }

    /// <summary>
    /// "rate limit exceeded" / 429: el servidor llegó a su límite de consultas; la respuesta se encuadra
    /// y le dice al agente que no vuelva a usar sus herramientas en el turno.
    /// </summary>
    private static bool EsLimiteDeConsultas(string texto) =>
        texto.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
        || texto.Contains("respondió 429", StringComparison.Ordinal);

    private static string BuildDescription(McpServerOptions options, McpRemoteTool remote)
    {
        var baseDescription = string.IsNullOrWhiteSpace(remote.Description)
            ? $"Tool '{remote.Name}' del servidor externo '{options.Nombre}'."
            : remote.Description.Trim();

        // Sin esto el LLM podía invocar la tool sin los datos fijos (repo/rama) que el servidor exige.
        if (!string.IsNullOrWhiteSpace(options.Contexto))
        {
            // The configured context goes after the remote description and before the read-only
            // notice, so every tool of the server carries it.
            baseDescription += "\n\n" + options.Contexto.Trim();
        }

        return baseDescription + $"\n\nViene del servidor externo '{options.Nombre}', de solo lectura.";
    }

    private static readonly string[] ArgumentosDescriptivos = ["query", "q", "keywords", "path", "name", "repo", "owner", "ref", "sha", "branch"];
    private static readonly TimeSpan EsperaPorLimite = TimeSpan.FromSeconds(8);
}
