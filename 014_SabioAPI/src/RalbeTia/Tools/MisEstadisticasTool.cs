/*
 * Answers statistics questions for a portal client (their purchases) or a seller (sales of their
 * portfolio) by forwarding to the statistics service and formatting what it returns. ExecuteAsync
 * resolves the caller's identity, reads `vista`, `fuente` and `limite`, then picks the client or
 * seller variant of the matching service call. Each branch turns the rows into plain text lines
 * plus a view block built by PortalPropioAgente.Vista, returned together in one result. Fallo
 * turns an unsuccessful service response into the error message shown to the agent.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Cómo viene el panel de estadísticas del usuario, para que el agente pueda contestar
/// "cómo viene el mes" o "cuánto compré este año" sin mandarlo a las pantallas.
///
/// No recalcula nada: usa el servicio de estadísticas.
/// </summary>
public sealed class MisEstadisticasTool : IAgentTool
{
    /// <summary>
    /// Also used as the descriptor's Name, so the agent calls the tool by this string.
    /// </summary>
    public const string ToolName = "mis_estadisticas";

    private readonly IEstadisticasService _estadisticas;

    public MisEstadisticasTool(IEstadisticasService estadisticas)
    {
        _estadisticas = estadisticas;

        // Built once per instance; the description spells out the accepted values because the
        // schema declares them only as free strings, and results are capped at 8,000 characters
        // and 45 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Cómo viene el usuario del portal. Cliente: sus compras. Vendedor: las ventas de su\r\n" +
                "cartera. `vista`: resumen (hoy, este mes, mes pasado, últimos 12 meses) | mensual\r\n" +
                "(serie de los últimos 12 meses) | ranking (mejores clientes, sólo vendedor).\r\n" +
                "`fuente`: pedidos (default) | facturas. El bloque `sabio-view` se copia tal cual.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["vista"] = new JsonObject { ["type"] = "string", ["description"] = "resumen | mensual | ranking. Default resumen." },
                    ["fuente"] = new JsonObject { ["type"] = "string", ["description"] = "pedidos | facturas. Default pedidos." },
                    ["limite"] = new JsonObject { ["type"] = "integer", ["description"] = "Ranking: cantidad de clientes (1 a 50, default 10)." },
                },
            },
            Category = ToolCategory.ReadOnly,
            RequiredCapability = "agent.usar",
            RequiereAlcanceAcotado = true,
            Limits = new ToolLimits(MaxResultChars: 8_000, TimeoutSeconds: 45),
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Mirando las estadísticas";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A null identity means the session has neither an account nor a seller; suppliers are
        // refused because only clients and sellers have purchases or sales here.
        var identidad = PortalPropioAgente.Resolver(context);
        if (identidad is null)
            return ToolResult.Error("Esta consulta es del portal de clientes y vendedores, y la sesión no tiene una cuenta o un vendedor asociado.");
        if (identidad.Rol == RolPortal.Proveedor)
            return ToolResult.Error("Las estadísticas de compras y ventas son para clientes y vendedores.");

        // Missing `vista` defaults to "resumen", and trimming plus lowercasing lets " Mensual "
        // reach the "mensual" case; anything else falls to the default error.
        var vista = (ToolArguments.GetString(arguments, "vista") ?? "resumen").Trim().ToLowerInvariant();
        // Only "facturas" (any case, trimmed) selects invoices; a missing, empty or misspelled
        // value silently means orders.
        var fuente = string.Equals(ToolArguments.GetString(arguments, "fuente")?.Trim(), "facturas", StringComparison.OrdinalIgnoreCase)
            ? TipoFuenteVenta.FacturasReales
            : TipoFuenteVenta.Pedidos;

        // Any role left after the two checks that is not Cliente takes the seller calls and
        // labels.
        var esCliente = identidad.Rol == RolPortal.Cliente;
        var que = esCliente ? "Compras" : "Ventas de tu cartera";
        var unidad = fuente == TipoFuenteVenta.FacturasReales ? "facturas" : "pedidos";

        switch (vista)
        {
            case "resumen":
            {
                var resp = esCliente
                    ? await _estadisticas.ObtenerEstadisticasPedidosClienteAsync(identidad.Id, fuente)
                    : await _estadisticas.ObtenerEstadisticasVendedorAsync(identidad.Id, fuente);

                // Fallo yields text only on failure, and the property pattern binds it only when
                // it is non-null.
                if (Fallo(resp) is { } falla) return ToolResult.Error(falla);

                // Null Data is treated as no rows, giving an empty text list and a block without
                // items.
                var filas = resp.Data ?? new List<EstadisticasPedidosDTO>();
                var texto = string.Join('\n', filas.Select(f =>
                    $"- {f.Periodo}: {PortalPropioAgente.Moneda(f.MontoTotal)} en {f.CantidadPedidos} {unidad}"));

                // The text lists every row but the stat block keeps only the first four, in the
                // order the service returned them.
                var bloque = PortalPropioAgente.Vista(new AgentViewBlockDTO
                {
                    Type = "stat",
                    Title = que + " por " + unidad,
                    Format = "money",
                    Items = filas.Take(4)
                        .Select(f => new AgentViewItemDTO
                        {
                            Label = f.Periodo,
                            Number = f.MontoTotal,
                            Meta = $"{f.CantidadPedidos} {unidad}",
                            Tone = "info",
                        })
                        .ToList(),
                });

                return ToolResult.Ok($"{que} por {unidad}:\n{texto}\n\n{bloque}\n");
            }

            case "mensual":
            {
                var resp = esCliente
                    ? await _estadisticas.ObtenerEstadisticasMensualesClienteAsync(identidad.Id, fuente)
                    : await _estadisticas.ObtenerEstadisticasMensualesVendedorAsync(identidad.Id, fuente);

                if (Fallo(resp) is { } falla) return ToolResult.Error(falla);

                // Sorted by year, then month, so both the text and the chart run oldest to newest
                // whatever order the service used.
                var meses = (resp.Data ?? new List<EstadisticaMensualDTO>())
                    .OrderBy(m => m.Anio).ThenBy(m => m.Mes)
                    .ToList();

                var texto = string.Join('\n', meses.Select(m =>
                    $"- {m.NombreMes} {m.Anio}: {PortalPropioAgente.Moneda(m.MontoTotal)} en {m.CantidadPedidos} {unidad}"));

                // A single month or none gives no chart, only the text. Labels take up to three
                // letters of the month name plus a two-digit year, so "Septiembre" with year 2024
                // becomes "Sep 24" and year 2005 becomes "05".
                var bloque = meses.Count < 2 ? string.Empty : PortalPropioAgente.Vista(new AgentViewBlockDTO
                {
                    Type = "chart",
                    Kind = "areas",
                    Title = que + " mes a mes",
                    Format = "money",
                    Categories = meses.Select(m => $"{m.NombreMes[..Math.Min(3, m.NombreMes.Length)]} {m.Anio % 100:00}").ToList(),
                    Series = new List<AgentViewSeriesDTO>
                    {
                        new() { Name = "Monto", Values = meses.Select(m => (decimal?)m.MontoTotal).ToList() },
                    },
                });

                return ToolResult.Ok($"{que} de los últimos 12 meses:\n{texto}\n\n{bloque}\n");
            }

            case "ranking":
            {
                // Checked before any service call, since the ranking belongs to a seller's
                // portfolio.
                if (esCliente)
                    return ToolResult.Error("El ranking de clientes es para vendedores.");

                // Missing `limite` means 10; 0 becomes 1 and 80 becomes 50.
                var limite = Math.Clamp(ToolArguments.GetInt(arguments, "limite") ?? 10, 1, 50);
                var resp = await _estadisticas.ObtenerRankingClientesVendedorAsync(identidad.Id, limite, fuente);

                if (Fallo(resp) is { } falla) return ToolResult.Error(falla);

                var filas = resp.Data ?? new List<RankingClienteDTO>();
                var texto = string.Join('\n', filas.Select(r =>
                    $"- {r.Posicion}. {r.NombreCliente} (#{r.IdCliente}): {PortalPropioAgente.Moneda(r.MontoTotal)} en {r.CantidadPedidos} {unidad}"));

                // Bars use client names as categories in the order the service ranked them, and
                // are skipped for fewer than two clients.
                var bloque = filas.Count < 2 ? string.Empty : PortalPropioAgente.Vista(new AgentViewBlockDTO
                {
                    Type = "chart",
                    Kind = "bars",
                    Title = "Tus mejores clientes por " + unidad,
                    Format = "money",
                    Categories = filas.Select(r => r.NombreCliente).ToList(),
                    Series = new List<AgentViewSeriesDTO>
                    {
                        new() { Name = "Monto", Values = filas.Select(r => (decimal?)r.MontoTotal).ToList() },
                    },
                });

                return ToolResult.Ok($"Ranking de clientes:\n{texto}\n\n{bloque}\n");
            }

            default:
                // Reached for any other `vista` after normalisation, including an empty string.
                return ToolResult.Error("`vista` acepta: resumen | mensual | ranking.");
        }
    }

    /// <summary>
    /// The conditional binds looser than ??, so a success gives null and a failure falls back from
    /// Detail to ErrorTitle to a fixed message.
    /// </summary>
    private static string? Fallo<T>(EstadisticasResponseDTO<T> resp)
        => resp.Success ? null : resp.Error?.Detail ?? resp.Error?.ErrorTitle ?? "No se pudieron leer las estadísticas.";

}
