/*
 * Searches logs in a time window and turns the hits into a Markdown-like text report for the
 * model. ExecuteAsync reads the optional arguments into a LogsAgentePedidoDTO: it clamps the hour
 * window, turns blank filters into null through Vacio, and copies the string entries of `fuentes`.
 * It then passes the request to the logs service with the principal's AliasDatos and Alias. The
 * service's result drives the report: a header with the queried sources, its warnings, and then
 * one line per event.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Lo que pasó en el sistema, leído de los logs por <see cref="ILogsAgenteService"/>: la tabla LOGS
/// de la empresa, Graylog y los archivos de log del servidor, en una ventana de tiempo.
/// </summary>
public sealed class BuscarLogsTool(ILogsAgenteService logs) : IAgentTool
{
    public const string ToolName = "buscar_logs";

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Busca en los logs lo que pasó: la actividad de los usuarios (tabla LOGS de la empresa),
            los errores de la API (Graylog) y las trazas de integraciones (archivos del servidor).
            Pasá un pedazo del texto del error o del flujo, y si lo sabés el usuario y la pantalla.
            Los logs no están en la base: no los busques con SQL.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["texto"] = new JsonObject { ["type"] = "string", ["description"] = "Texto del error o del flujo. Vacío = todos." },
                ["usuario"] = new JsonObject { ["type"] = "string", ["description"] = "Usuario. Vacío = todos." },
                ["pantalla"] = new JsonObject { ["type"] = "string", ["description"] = "Pantalla. Vacío = todas." },
                ["horas"] = new JsonObject { ["type"] = "integer", ["description"] = "Ventana hacia atrás en horas. Default 24. Tope 720 (30 días)." },
                ["fuentes"] = new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("base", "graylog", "archivo") },
                    ["description"] = "Dónde buscar. Vacío = en todas."
                },
                ["solo_problemas"] = new JsonObject { ["type"] = "boolean", ["description"] = "Sólo los eventos marcados como problema." }
            }
        },
        Category = ToolCategory.LogRead,
        RequiredCapability = "agent.usar",
        Grupo = GruposDeTools.Diagnostico,
        Transversal = true,
        Limits = new ToolLimits(14_000, 60)
    };

    /// <summary>
    /// The progress label quotes the trimmed texto when there is one, and uses the generic label
    /// otherwise.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var texto = ToolArguments.GetString(arguments, "texto")?.Trim();
        return string.IsNullOrEmpty(texto) ? "Buscando en los logs" : $"Buscando \"{texto}\" en los logs";
    }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A missing horas becomes 24, and any value is forced into 1..720. For example, 0 becomes
        // 1 and 1000 becomes 720, so the window is never empty and never wider than 30 days.
        var horas = Math.Clamp(ToolArguments.GetInt(arguments, "horas") ?? 24, 1, 720);
        // Both ends of the window come from local server time, not UTC.
        var hasta = DateTime.Now;
        var pedido = new LogsAgentePedidoDTO
        {
            Desde = hasta.AddHours(-horas),
            Hasta = hasta,
            Texto = Vacio(ToolArguments.GetString(arguments, "texto")),
            Usuario = Vacio(ToolArguments.GetString(arguments, "usuario")),
            Pantalla = Vacio(ToolArguments.GetString(arguments, "pantalla")),
            SoloProblemas = ToolArguments.GetBool(arguments, "solo_problemas") ?? false
        };
        // Only an array is read, and only its string elements are kept. Values are not checked
        // here against the schema's enum, and a missing or non-array `fuentes` leaves the list
        // untouched.
        if (arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty("fuentes", out var fuentes) && fuentes.ValueKind == JsonValueKind.Array)
        {
            pedido.Fuentes.AddRange(fuentes.EnumerateArray()
                .Where(f => f.ValueKind == JsonValueKind.String).Select(f => f.GetString()!));
        }

        var resultado = await logs.BuscarAsync(pedido, context.Principal.AliasDatos, context.Principal.Alias, cancellationToken)
            .ConfigureAwait(false);

        // The culture is fixed rather than taken from the thread. The format has no year, so
        // events from different years print alike.
        var cultura = CultureInfo.GetCultureInfo("es-AR");
        var sb = new StringBuilder();
        // For example, with 24 hours, 3 items and sources "base" and "graylog", the header reads
        // "## Logs · últimas 24 h · 3 eventos · en base, graylog". The source part is left out
        // when nothing was queried.
        sb.Append($"## Logs · últimas {horas} h · {resultado.Items.Count} eventos");
        if (resultado.Consultadas.Count > 0)
        {
            sb.Append(" · en ").Append(string.Join(", ", resultado.Consultadas));
        }
        sb.Append('\n');
        // Service warnings go in parentheses right after the header, ahead of any events.
        foreach (var aviso in resultado.Avisos)
        {
            sb.Append("(").Append(aviso).Append(")\n");
        }
        // An empty result gets a hint on how to widen the search, so the model does not read the
        // empty list as a failure.
        if (resultado.Items.Count == 0)
        {
            sb.Append("Nada en esa ventana. Probá más horas, otro pedazo del texto o sin filtro de usuario.\n");
        }
        foreach (var item in resultado.Items)
        {
            sb.Append("- [").Append(item.Hora.ToString("dd/MM HH:mm:ss", cultura)).Append("] ")
                .Append(item.Fuente).Append(" · ").Append(item.Nivel);
            // Usuario and Pantalla are written only when non-blank, so a line can shrink to "-
            // [time] Fuente · Nivel: Mensaje".
            if (!string.IsNullOrWhiteSpace(item.Usuario))
            {
                sb.Append(" · ").Append(item.Usuario);
            }
            if (!string.IsNullOrWhiteSpace(item.Pantalla))
            {
                sb.Append(" · ").Append(item.Pantalla);
            }
            sb.Append(": ").Append(item.Mensaje).Append('\n');
        }

        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object>
        {
            ["eventos"] = resultado.Items.Count,
            ["fuentes"] = resultado.Consultadas.Count
        });
    }

    /// <summary>
    /// Blank input becomes null, so that filter is not applied; `null!` only silences the nullable
    /// warning. Any other input is trimmed.
    /// </summary>
    private static string Vacio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null! : texto.Trim();
}
