/*
 * Lists the portal user's orders for the agent, using the same order query as the front-end
 * screen. ExecuteAsync resolves the caller, optionally narrows a seller to one named client,
 * parses a date range, and builds a ComprobantesFilter scoped to the client or the seller's
 * portfolio. A status name, if given, is matched to a status id; the voucher types come from the
 * orders screen's parameters. The query asks for one row more than the limit so the header can
 * tell whether results were cut off. Each order becomes one text line, and the shown count also
 * goes out as metadata.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes.Models.Cuentas;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Pedidos del portal para que el agente conteste "qué pedí en octubre" o "cómo venía el
/// pedido 120". Usa la misma consulta que la pantalla del front, con filtros de fecha y
/// estado, pero acotada al usuario logueado: el cliente ve sólo los suyos y el
/// vendedor sólo los de su cartera (o los de uno de sus clientes si lo nombra).
/// </summary>
public sealed class MisPedidosTool : IAgentTool
{
    /// <summary>
    /// Descriptor name; the description points to `mi_comprobante_pdf` for downloading a listed
    /// order.
    /// </summary>
    public const string ToolName = "mis_pedidos";

    private readonly ICuentasService _cuentas;
    private readonly IComprobantesNoContablesService _noCon;
    private readonly IEstadosService _estados;
    private readonly ISistemaConfigService _sistema;

    public MisPedidosTool(
        ICuentasService cuentas,
        IComprobantesNoContablesService noCon,
        IEstadosService estados,
        ISistemaConfigService sistema)
    {
        _cuentas = cuentas;
        _noCon = noCon;
        _estados = estados;
        _sistema = sistema;

        // Results are capped at 10,000 characters and 45 seconds; `cliente` takes its schema from
        // PortalPropioAgente.ParametroCliente.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Pedidos del usuario del portal (cliente: los suyos; vendedor: los de su cartera, o de\r\n" +
                "un cliente con `cliente`). Filtros opcionales: fechas (default últimos 30 días),\r\n" +
                "estado por nombre, número y texto de la observación. Devuelve comprobante, número,\r\n" +
                "fecha, estado, monto y cliente. Para bajar el PDF de uno, `mi_comprobante_pdf`.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["cliente"] = PortalPropioAgente.ParametroCliente(),
                    ["fecha_desde"] = new JsonObject { ["type"] = "string", ["description"] = "Desde yyyy-MM-dd. Vacío = hace 30 días." },
                    ["fecha_hasta"] = new JsonObject { ["type"] = "string", ["description"] = "Hasta yyyy-MM-dd. Vacío = hoy." },
                    ["estado"] = new JsonObject { ["type"] = "string", ["description"] = "Parte del nombre del estado (confirmado, pendiente…)." },
                    ["numero"] = new JsonObject { ["type"] = "string", ["description"] = "Número del comprobante, exacto o parcial." },
                    ["texto"] = new JsonObject { ["type"] = "string", ["description"] = "Texto en la observación del pedido." },
                    ["limite"] = new JsonObject { ["type"] = "integer", ["description"] = "Máximo de filas (1 a 50, default 20)." },
                },
            },
            Category = ToolCategory.ReadOnly,
            RequiredCapability = "agent.usar",
            RequiereAlcanceAcotado = true,
            Limits = new ToolLimits(MaxResultChars: 10_000, TimeoutSeconds: 45),
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Buscando pedidos";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Same identity gate as the statistics tool: no identity or a supplier ends the call with
        // an error.
        var identidad = PortalPropioAgente.Resolver(context);
        if (identidad is null)
            return ToolResult.Error("Esta consulta es del portal de clientes y vendedores, y la sesión no tiene una cuenta o un vendedor asociado.");
        if (identidad.Rol == RolPortal.Proveedor)
            return ToolResult.Error("La consulta de pedidos es para clientes y vendedores.");

        // A non-null third element is already a finished ToolResult and is returned unchanged; the
        // first is the requested client's id, if any.
        var (clienteSolicitado, _, accesoCliente) = await PortalPropioAgente.CuentaAsync(
            identidad, _cuentas, ToolArguments.GetString(arguments, "cliente"));
        if (accesoCliente is not null) return accesoCliente;

        // `fecha_hasta` is read first with today as default, then `fecha_desde` with today minus
        // 30 days; the || stops at the first failure, so its message is the one returned.
        if (!PortalPropioAgente.LeerFecha(arguments, "fecha_hasta", DateTime.Today, out var hasta, out var error)
            || !PortalPropioAgente.LeerFecha(arguments, "fecha_desde", DateTime.Today.AddDays(-30), out var desde, out error))
            return ToolResult.Error(error!);

        // Hasta becomes one tick before the next midnight so orders from the whole last day are
        // included; missing `numero` or `texto` become empty strings.
        var filtros = new ComprobantesFilter
        {
            Desde = desde,
            Hasta = hasta.AddDays(1).AddTicks(-1),
            Numero = ToolArguments.GetString(arguments, "numero")?.Trim() ?? string.Empty,
            Obsolmedorn = ToolArguments.GetString(arguments, "texto")?.Trim() ?? string.Empty,
        };

        // A client is always pinned to their own id, whatever `cliente` says.
        if (identidad.Rol == RolPortal.Cliente)
        {
            filtros.Cliente = identidad.Id;
        }
        else
        {
            filtros.Vendedor = identidad.Id;
            // El vendedor puede nombrar a uno de sus clientes; si no, ve todos los de su cartera.
            if (clienteSolicitado is > 0)
                filtros.Cliente = clienteSolicitado.Value;
        }

        // The first status whose name contains the text (ignoring case) wins, so "pend" matches a
        // "Pendiente" status; no match or a non-numeric key leaves the filter off and adds a note
        // instead of failing.
        var estadoNoEncontrado = (string?)null;
        var estado = ToolArguments.GetString(arguments, "estado");
        if (!string.IsNullOrWhiteSpace(estado))
        {
            var estados = await _estados.ObtenerEstadosAsync();
            var hit = estados.FirstOrDefault(e => e.Value.Contains(estado.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit.Key is not null && int.TryParse(hit.Key, out var idEstado))
                filtros.Estado = idEstado;
            else
                estadoNoEncontrado = estado.Trim();
        }

        var parametros = await PortalPropioAgente.ParametrosDePantallaAsync(
            _sistema, PortalPropioAgente.FormulPedidos);
        // A missing or null "Compro" parameter becomes an empty types string.
        var tipos = parametros.TryGetValue("Compro", out var t) ? t ?? string.Empty : string.Empty;

        // Default 20 rows, clamped to 1 to 50; asking for limite + 1 from offset 0 means 21 rows
        // back for a limit of 20 shows 20 and marks "20+".
        var limite = Math.Clamp(ToolArguments.GetInt(arguments, "limite") ?? 20, 1, 50);
        var pedidos = await _noCon.ConsultaComprobantesNoConAsync(filtros, tipos, 0, limite + 1);

        var hayMas = pedidos.Count > limite;
        var sb = new StringBuilder();
        sb.Append(desde.ToString("dd/MM/yyyy")).Append(" al ").Append(hasta.ToString("dd/MM/yyyy"))
          .Append(": ").Append(Math.Min(pedidos.Count, limite)).Append(hayMas ? "+ pedidos (hay más: acotá fechas o filtros)" : " pedidos").Append(".\n");
        if (estadoNoEncontrado is not null)
            sb.Append("No hay un estado que se llame «").Append(estadoNoEncontrado).Append("»: no se filtró por estado.\n");

        // Seller lines add the client name; a blank observation is skipped rather than printed
        // empty.
        foreach (var p in pedidos.Take(limite))
        {
            sb.Append("- ").Append(p.Compro?.Trim()).Append(' ').Append(p.NroCom?.Trim())
              .Append(" · ").Append(p.Fecha.ToString("dd/MM/yyyy"))
              .Append(" · ").Append(p.NomEst?.Trim())
              .Append(" · ").Append(PortalPropioAgente.Moneda(p.Monto));
            if (identidad.Rol == RolPortal.Vendedor)
                sb.Append(" · ").Append(p.Nombre?.Trim());
            if (!string.IsNullOrWhiteSpace(p.Observ))
                sb.Append(" · ").Append(p.Observ.Trim());
            sb.Append('\n');
        }

        // The metadata count matches the number of lines shown, not the extra probe row.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["pedidos"] = Math.Min(pedidos.Count, limite),
        });
    }
}
