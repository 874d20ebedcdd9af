/*
 * Searches a client's Graylog logs over a recent time window and returns them as a short text
 * list. ExecuteAsync first checks the caller's channel and that Graylog is enabled. It then works
 * out the client, preferring the company of a ticket from the arguments or screen over the
 * `cliente` argument. Next it clamps the window, maps the level and asks IGraylogSearchService for
 * up to 30 entries. Each entry becomes one line with a trimmed message, followed by a note on how
 * many matches were not listed.
 */
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using RalbeTia.Sdk.Tools;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Logs de Graylog del cliente en una ventana de tiempo.
/// </summary>
public sealed class CrmLogsTool(
    IGraylogSearchService graylog,
    ICRMTicketsService tickets,
    ICRMFichaContactoService ficha,
    IConfiguration configuration
) : IAgentTool
{
    public const string ToolName = "crm_logs";

    /// <summary>
    /// The schema marks no property as required, so ExecuteAsync has to handle every argument being
    /// absent or blank.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Busca logs de Graylog del cliente (campo Empresa), en una ventana de tiempo y
            con un nivel. Vale para tickets de soporte técnico ("me tira un error"). No
            para los comerciales. Los logs no están en la base: no los busques con SQL.

            Con un ticket abierto (o pasado en `ticket`) se buscan los logs de la empresa de
            ese ticket, aunque pases otro `cliente`. Sin ticket, pasá `cliente` (alias o
            nombre como figura en Graylog). Si Graylog no está configurado, avisá.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["cliente"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Valor del campo Empresa en Graylog (alias o nombre del cliente)."
                },
                ["ticket"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Ticket del que se toma la empresa si no pasás cliente."
                },
                ["horas"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Ventana hacia atrás en horas. Default 24. Tope 168 (7 días)."
                },
                ["nivel"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "info, warning, error o critical. Vacío = solo problemas (warning+)."
                },
                ["texto"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Texto libre que se agrega a la query (error, pantalla, excepción)."
                }
            }
        },
        Category = ToolCategory.LogRead,
        RequiredCapability = "agent.crm.soporte",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(10_000, 40),
    };

    /// <summary>
    /// Uses only the raw `cliente` argument, so the label can name a different client than the one
    /// actually searched when a ticket supplies the company.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var cliente = ToolArguments.GetString(arguments, "cliente");
        return string.IsNullOrWhiteSpace(cliente)
            ? "Buscando logs del cliente"
            : $"Buscando logs de {cliente.Trim()}";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The channel check runs before any external service is called, so a rejected caller never
        // reaches the ticket services or Graylog.
        var rechazo = CrmAgentContexto.RechazarSiNoEsCanal(configuration, context.Principal);
        if (rechazo is not null)
        {
            return rechazo;
        }
        if (!graylog.Habilitado)
        {
            return ToolResult.Error("Graylog no está configurado en este servidor. No puedo buscar logs.");
        }

        // The ticket's company wins even when `cliente` is also passed. The argument is read only
        // when no company can be resolved from a ticket.
        var cliente = await ResolverClienteAsync(arguments, context, cancellationToken)
            .ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(cliente))
        {
                        cliente = ToolArguments.GetString(arguments, "cliente")?.Trim();
        }

        if (string.IsNullOrWhiteSpace(cliente))
        {
            return ToolResult.Error(
                "No sé de qué cliente buscar logs. Pasá `cliente` (el alias que figura en Graylog) o un `ticket` con empresa.");
        }

        // A missing value defaults to 24 hours. The clamp keeps the window between 1 and 168
        // hours, so 0 becomes 1 and 500 becomes 168. At the maximum, RangeSeconds is 168 × 3600 =
        // 604800.
        var horas = ToolArguments.GetInt(arguments, "horas") ?? 24;
        horas = Math.Clamp(horas, 1, 168);

        var nivelRaw = ToolArguments.GetString(arguments, "nivel")?.Trim();
        var (nivel, soloProblemas) = ResolverNivel(nivelRaw);

        var texto = ToolArguments.GetString(arguments, "texto")?.Trim();

        var filtro = new CrmLogFiltroDTO
        {
            Cliente = cliente,
            Nivel = nivel,
            SoloProblemas = soloProblemas,
            Texto = texto,
            RangeSeconds = horas * 3600,
            Limit = 30
        };

        // With Limit = 30, Items holds at most 30 entries while Total counts every match. That
        // difference drives the footer and the truncation flag below.
        var resultado = await graylog.BuscarAsync(filtro, cancellationToken).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(resultado.Error))
        {
            return ToolResult.Error($"Graylog no respondió: {resultado.Error}");
        }

        // Timestamps are formatted as "dd/MM HH:mm:ss" with the es-AR culture, for example "05/03
        // 14:22:09".
        var cultura = CultureInfo.GetCultureInfo("es-AR");
        var sb = new StringBuilder();
        sb.Append($"## Logs de {cliente} · últimas {horas} h · {resultado.Total} coincidencias\n");

        if (resultado.Items.Count == 0)
        {
            sb.Append("Nada en esa ventana. Probá más horas, otro nombre de cliente o sin recorte de nivel.\n");
            return ToolResult.Ok(sb.ToString(), new Dictionary<string, object>
            {
                ["cliente"] = cliente,
                ["total"] = 0
            });
        }

        foreach (var log in resultado.Items)
        {
            sb.Append("- [")
                .Append(log.Timestamp.ToString("dd/MM HH:mm:ss", cultura))
                .Append("] ")
                .Append(log.Nivel).Append(" · ").Append(log.Producto);
            if (!string.IsNullOrWhiteSpace(log.Usuario))
            {
                sb.Append(" · ").Append(log.Usuario);
            }
            sb.Append(": ").Append(Recortar(log.Mensaje, 280)).Append('\n');
        }

        // If Total is 75 and 30 items are shown, this writes "(45 más no listados.)". The same
        // condition is passed as the last ToolResult.Ok argument.
        if (resultado.Total > resultado.Items.Count)
        {
            sb.Append("(")
                .Append(resultado.Total - resultado.Items.Count)
                .Append(" más no listados.)\n");
        }

        return ToolResult.Ok(
            sb.ToString(),
            new Dictionary<string, object>
            {
                ["cliente"] = cliente,
                ["total"] = resultado.Total,
                ["mostrados"] = resultado.Items.Count
            },
            resultado.Total > resultado.Items.Count);
    }

    /// <summary>
    /// Returns null when no positive ticket is found in the arguments or screen, or when the ticket
    /// has no detail. Otherwise it returns the ticket's EmpresaNombre. If that is blank, it looks
    /// up the contact card and takes the first scheduled (Agendada) company, falling back to the
    /// first company listed.
    /// </summary>
    private async Task<string?> ResolverClienteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The ticket and contact-card service calls below take no token, so cancellation is only
        // honored here, before they start.
        cancellationToken.ThrowIfCancellationRequested();

        var ticket = CrmAgentContexto.TicketDe(arguments, context.Screen);
        if (ticket is null or <= 0)
        {
            return null;
        }

        var detalle = await tickets.ObtenerDetalleTicketAsync(ticket.Value).ConfigureAwait(false);
        if (detalle is null)
        {
            return null;
        }
        if (!string.IsNullOrWhiteSpace(detalle.EmpresaNombre))
        {
            return detalle.EmpresaNombre.Trim();
        }

        var dto = await ficha.ObtenerAsync(detalle.CuentaNumint, detalle.CuentaTelefono).ConfigureAwait(false);
        var empresa = dto.Empresas.FirstOrDefault(e => e.Agendada)
            ?? dto.Empresas.FirstOrDefault();

        return string.IsNullOrWhiteSpace(empresa?.Nombre) ? null : empresa.Nombre.Trim();
    }

    /// <summary>
    /// Matching ignores case and surrounding blanks, and accepts "warn" and "critico" as aliases. A
    /// blank or unrecognized value yields no level with SoloProblemas set, so "debug" searches
    /// warnings and above like an empty value.
    /// </summary>
    private static (CrmLogNivel? Nivel, bool SoloProblemas) ResolverNivel(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (null, true);
        }

        return raw.Trim().ToLowerInvariant() switch
        {
            "info" => (CrmLogNivel.Info, false),
            "warning" or "warn" => (CrmLogNivel.Warning, false),
            "error" => (CrmLogNivel.Error, false),
            "critical" or "critico" => (CrmLogNivel.Critical, false),
            _ => (null, true)
        };
    }

    /// <summary>
    /// The ellipsis is added after the cut, so a trimmed message is max + 1 characters long. A null
    /// message becomes an empty string.
    /// </summary>
    private static string Recortar(string texto, int max)
    {
        if (string.IsNullOrEmpty(texto) || texto.Length <= max)
        {
            return texto ?? string.Empty;
        }
        return texto[..max] + "…";
    }
}
