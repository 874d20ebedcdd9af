using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Sql;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.Tools.BuiltIn;
using SabioAPI.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Consulta de lectura contra la base de una demo del Playground. Es lo que hace una persona:
/// abrirla y mirar cómo quedó antes de mostrarla, no fiarse de que el proyecto devolvió <c>termine</c>.
/// <para>
/// Usa el mismo <see cref="SqlReadOnlyTool"/> que consulta la empresa de la sesión, con dos topes
/// propios: una consulta no puede colgar un turno y la respuesta no llena de tokens el contexto del modelo.
/// </para>
/// </summary>
public sealed class PlaygroundConsultarTool : IAgentTool
{
    public const string ToolName = "playground_consultar";

    /// <summary>Lo que una consulta de revisión puede durar.</summary>
    private const int SegundosPorConsulta = 10;

    private readonly IPlaygroundService _playground;
    private readonly IConfiguration _configuracion;
    private readonly SqlReadOnlyTool _sql;

    public PlaygroundConsultarTool(
        IPlaygroundService playground,
        IConfiguration configuracion,
        IReadOnlySqlExecutor executor,
        IOptions<RalbeTiaOptions> opciones)
    {
        _playground = playground;
        _configuracion = configuracion;
        // Every executor call goes through ConTope, so the per-query timeout for demos is at most
        // 10 seconds regardless of the configured limits.
        _sql = new SqlReadOnlyTool(new ConTope(executor, SegundosPorConsulta), opciones);
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Ejecuta un SELECT (Firebird, sólo lectura a nivel motor) contra la base de una DEMO del Playground,\r\n" +
            "no contra la empresa de la sesión. Sirve para mirar cómo quedó lo que armaste: nombres de clientes y\r\n" +
            "artículos, precios, usuarios, talonarios, parámetros, comprobantes. Igual que una persona abriría la\r\n" +
            "demo para revisarla antes de mostrarla. `demo`: el alias. Cada consulta tiene 10 segundos: FIRST n,\r\n" +
            "WHERE por fecha o por clave y las tablas base; las vistas pesadas (V_CTACTE, V_MOVCONTABLES_1) no.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["demo"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo." },
                ["sql"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "SELECT en dialecto Firebird (FIRST n, no LIMIT)."
                },
                ["motivo"] = new JsonObject { ["type"] = "string", ["description"] = "Qué querés comprobar." }
            },
            ["required"] = new JsonArray { "demo", "sql" }
        },
        Category = ToolCategory.Leer,
        RequiredCapability = "agent.playground",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 30_000, TimeoutSeconds: 25)
    };

    /// <summary>
    /// Prefers the stated reason; without one it falls back to the demo alias, which can itself be
    /// null.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => ToolArguments.GetString(arguments, "motivo") ?? $"Mirando la demo {ToolArguments.GetString(arguments, "demo")}";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        if (PlaygroundToolBase.SinAcceso(_configuracion, context) is { } sinAcceso) return sinAcceso;

        // AliasDe reports a missing or unresolved demo through sinDemo; alias is only used when
        // that stays null.
        var alias = PlaygroundToolBase.AliasDe(_playground, arguments, "demo", out var sinDemo);
        if (sinDemo is not null) return sinDemo;

        var respuesta = _playground.Obtener(alias);
        if (!respuesta.Success || respuesta.Demo is null)
            return ToolResult.Error(respuesta.Error?.Detail ?? "No existe esa demo. Mirá las que hay con playground_modelos.");
        // A demo that exists but isn't ready yet has no database to query, so the model is pointed
        // to playground_esperar instead.
        if (!respuesta.Demo.Lista)
            return ToolResult.Error("La demo todavía no está conectada (se está creando): esperala con playground_esperar.");

        // La consulta va contra la demo, no contra la empresa de la sesión. El alias va en el
        // Principal y la autorización de la tool ya pasó por arriba.
        var contextoDemo = context with { Principal = context.Principal with { AliasConsulta = respuesta.Demo.Alias } };
        return await _sql.ExecuteAsync(arguments, contextoDemo, cancellationToken);
    }

    /// <summary>Techo de segundos sobre el ejecutor: ninguna consulta puede bloquear un turno entero.</summary>
    private sealed class ConTope : IReadOnlySqlExecutor
    {
        private readonly IReadOnlySqlExecutor _interno;
        private readonly int _segundos;

        public ConTope(IReadOnlySqlExecutor interno, int segundos)
        {
            _interno = interno;
            _segundos = segundos;
        }

        public Task<SqlReadResult> ExecuteAsync(
            global::RalbeTia.Sdk.Permissions.AgentPrincipal principal, string sql, SqlReadLimits limits,
            CancellationToken cancellationToken)
            => _interno.ExecuteAsync(principal, sql, limits with { TimeoutSeconds = Math.Min(limits.TimeoutSeconds, _segundos) }, cancellationToken);

        /// <summary>
        /// The read-only probe and engine lookup pass straight through, so only query execution is
        /// time-capped.
        /// </summary>
        public Task<ReadOnlyProbeResult> ProbeReadOnlyAsync(
            global::RalbeTia.Sdk.Permissions.AgentPrincipal principal, CancellationToken cancellationToken)
            => _interno.ProbeReadOnlyAsync(principal, cancellationToken);

        public string MotorDe(global::RalbeTia.Sdk.Permissions.AgentPrincipal principal) => _interno.MotorDe(principal);
    }
}
