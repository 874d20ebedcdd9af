using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Mcp;

/// <summary>
/// Las tools de los servidores MCP configurados (<see cref="RalbeTiaOptions.ServidoresMcp"/>),
/// cada una detrás de un <see cref="McpToolProxy"/> con el nombre <c>{servidor}_{tool}</c>. Un
/// servidor que no responde se omite: MCP es una capacidad opcional, nunca una dependencia.
/// </summary>
public sealed class McpDynamicToolSource : IDynamicToolSource
{
    public const string HttpClientName = "brimetro-agents-mcp";

    /// <summary>Cada cuánto se vuelve a preguntar qué tools declara un servidor.</summary>
    private static readonly TimeSpan VidaDelListado = TimeSpan.FromMinutes(10);

    private readonly IOptions<RalbeTiaOptions> _options;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<McpDynamicToolSource>? _logger;
    private readonly ConcurrentDictionary<string, (DateTime Cuando, IReadOnlyList<IAgentTool> Tools)> _listados = new(StringComparer.Ordinal);

    public McpDynamicToolSource(IOptions<RalbeTiaOptions> options, IHttpClientFactory httpFactory, ILogger<McpDynamicToolSource>? logger = null)
    {
        _options = options;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public async Task<IReadOnlyList<IAgentTool>> GetToolsAsync(CancellationToken cancellationToken)
    {
        var tools = new List<IAgentTool>();
        foreach (var servidor in _options.Value.ServidoresMcp.Where(s => s.IsUsable()))
        {
            var clave = servidor.Nombre + "|" + servidor.Url;
            if (_listados.TryGetValue(clave, out var visto) && DateTime.UtcNow - visto.Cuando < VidaDelListado)
            {
                tools.AddRange(visto.Tools);
                continue;
            }

            try
            {
                var sesion = new McpHttpSession(_httpFactory.CreateClient(HttpClientName), servidor);
                var remotas = await sesion.ListToolsAsync(cancellationToken).ConfigureAwait(false);
                var proxies = remotas
                    .Where(r => servidor.ToolsPermitidas.Count == 0 || servidor.ToolsPermitidas.Contains(r.Name, StringComparer.Ordinal))
                    .Select(r => (IAgentTool)new McpToolProxy(sesion, servidor, r, NombreLocal(servidor.Nombre, r.Name)))
                    .ToList();
                _listados[clave] = (DateTime.UtcNow, proxies);
                tools.AddRange(proxies);
            }
            catch (Exception ex) when (ex is McpException or HttpRequestException or System.Text.Json.JsonException)
            {
                _logger?.LogWarning(ex, "El servidor MCP {Servidor} no se pudo consultar; el turno sigue sin sus tools.", servidor.Nombre);
            }
        }
        return tools;
    }

    /// <summary>Nombre de la tool para el modelo: letras, dígitos, '_' y '-', con el servidor de prefijo.</summary>
    private static string NombreLocal(string servidor, string remota)
    {
        var nombre = $"{servidor}_{remota}";
        var limpio = new string(nombre.Select(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' ? c : '_').ToArray());
        return limpio.Length <= 64 ? limpio : limpio[..64];
    }
}
