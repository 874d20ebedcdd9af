using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace RalbeTia.Sdk.Mcp;

/// <summary>
/// Un servidor MCP que el agente puede consultar.
///
/// MCP es para <b>consultar sistemas externos</b>, no para hacer lo que las tools propias de Selrovik ya
/// hacen. Si el servidor prende código, referencias o ejecución, el aislamiento de Selrovik deja de ser
/// la garantía y pasa a depender de que ese servidor respete sus propios límites: por eso el default
/// es apagado (<see cref="Habilitado"/>) y aquí, a diferencia del resto de las tools, <b>no hay
/// presets</b>: un servidor MCP es de cada institución.
/// </summary>
public sealed class McpServerOptions
{
    [Description("Si este servidor MCP se consulta. Default false: se prende explícitamente.")]
    public bool Habilitado { get; set; }

    /// <summary>Un servidor se usa solo si está Habilitado y tiene un nombre y una URL.</summary>
    public bool IsUsable() => Habilitado && !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Nombre);

    [Description("Nombre corto del servidor MCP. Se usa como prefijo de sus tools (por ejemplo 'docs' produce 'docs_buscar').")]
    public string Nombre { get; set; } = string.Empty;

    [Description("URL del endpoint MCP sobre HTTP.")]
    public string Url { get; set; } = string.Empty;

    [Description("Token de acceso del servidor MCP, enviado como Authorization Bearer. NO se devuelve en REST; SÍ aparece en el archivo operativo.")]
    [JsonIgnore]
    public string Token { get; set; } = string.Empty;

    [Description("Encabezados HTTP adicionales que exige el servidor MCP.")]
    public Dictionary<string, string> Encabezados { get; set; } = new();

    /// <summary>
    /// An empty list means no filtering, not no tools.
    /// </summary>
    [Description("Nombres de tools remotas que se habilitan. Vacío = todas las que declare el servidor.")]
    public List<string> ToolsPermitidas { get; set; } = new();

    [Description("Contexto fijo que se agrega a la descripción de cada tool del servidor: qué repositorio y qué rama consultar, o cualquier dato sin el cual el agente no sabría cómo invocarlas.")]
    public string Contexto { get; set; } = string.Empty;

    /// <summary>
    /// A blank value leaves the proxy's tools without any required capability.
    /// </summary>
    [Description("Capacidad de permiso necesaria para que las tools de este servidor existan en el turno. Default agent.usar (cualquiera que use Selrovik). agent.codigo.leer no: el código del producto lo leen las herramientas propias de Selrovik y un servidor con esa capacidad no se usa.")]
    public string Capacidad { get; set; } = "agent.usar";

    /// <summary>
    /// The proxy raises values below 10 to 10 and adds 5 seconds.
    /// </summary>
    [Description("Tope de tiempo por llamada al servidor MCP, en segundos. Default 40.")]
    public int TimeoutSegundos { get; set; } = 40;

    /// <summary>
    /// The proxy clamps this to 2000..12000, so the default 20000 ends up as 12000.
    /// </summary>
    [Description("Tope de caracteres que una tool remota devuelve al contexto del agente. Default 20000.")]
    public int MaxCaracteresResultado { get; set; } = 20000;
}
