/*
 * Builds a download link to a PDF for a portal user: one of their orders, one entry from their
 * current account, or the account summary. ExecuteAsync first resolves the portal identity, the
 * public API base URL and a print token, then dispatches on the `tipo` argument to one of three
 * private methods. Orders are looked up among non-accounting vouchers, filtered by client or
 * seller. Account entries come from the account movements of the last five years. The summary uses
 * a report number read from the current-account screen's parameters. Every link shares the same
 * base URL and escaped token but differs in path, and orders use esContable/0 while account
 * entries use esContable/1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Comunes.Models.Cuentas;
using Comunes.Models.Stock;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El link para bajar un PDF propio del portal: un pedido, un comprobante de la
/// cuenta corriente o el resumen de cuenta corriente.
///
/// Los links van al visor del back (<c>/impresion/...</c>) con el token de impresión.
/// Los pedidos se buscan con <c>ConsultaComprobantesNoConAsync</c>, los comprobantes
/// de la cuenta con <c>ObtenerMovCtasAsync</c>, y el resumen sale por el reporte
/// configurado en la pantalla de cuenta corriente.
/// </summary>
public sealed class MiComprobantePdfTool : IAgentTool
{
    public const string ToolName = "mi_comprobante_pdf";

    /// <summary>Años hacia atrás en que se buscan los pedidos y los movimientos de la cuenta.</summary>
    private const int AniosRango = 5;

    private readonly ICuentasService _cuentas;
    private readonly IComprobantesNoContablesService _noCon;
    private readonly IImpresionService _impresion;
    private readonly ISistemaConfigService _sistema;
    private readonly IConfiguration _configuration;

    public MiComprobantePdfTool(ICuentasService cuentas, IComprobantesNoContablesService noCon,
        IImpresionService impresion, ISistemaConfigService sistema, IConfiguration configuration)
    {
        // Only `tipo` is required by the schema, so each branch validates the arguments it needs
        // and returns its own error when one is missing.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Link para descargar un PDF propio. `tipo`:\r\n" +
                "- pedido: `comprobante` (PED, COT, REM…) y `numero` exactos, de `mis_pedidos`.\r\n" +
                "- cuenta: un comprobante de la cuenta corriente (factura, recibo, nota), por `asiento`\r\n" +
                "  de `mi_cuenta_corriente` o por `numero` visible en el concepto.\r\n" +
                "- resumen: el resumen de cuenta corriente.\r\n" +
                "Vendedor: `cliente` para cuenta y resumen. El link se pega como link markdown.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["tipo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "pedido | cuenta | resumen."
                    },
                    ["comprobante"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Pedido: código del comprobante (PED, COT, REM…)."
                    },
                    ["numero"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Pedido: número exacto. Cuenta: número visible en el concepto."
                    },
                    ["asiento"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Cuenta: asiento del movimiento."
                    },
                    ["cliente"] = PortalPropioAgente.ParametroCliente()
                },
                ["required"] = new JsonArray("tipo")
            },
            Category = ToolCategory.Query,
            RequiredCapability = "agent.usar",
            RequiereAlcanceAcotado = true,
            Limits = new ToolLimits(MaxResultChars: 4_000, TimeoutSeconds: 45)
        };

        _cuentas       = cuentas;
        _noCon         = noCon;
        _impresion     = impresion;
        _sistema       = sistema;
        _configuration = configuration;
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Preparando el PDF";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Runs before any URL or token work, so a session with no account or seller is refused
        // without touching the print service.
        IdentidadPortal? identidad = PortalPropioAgente.Resolver(context);
        if (identidad is null)
            return ToolResult.Error("Esta consulta es del portal de clientes y vendedores, y la sesión no tiene una cuenta o un vendedor asociado.");

        string api     = PortalPropioAgente.UrlPublicaApi(_configuration);
        // The token is generated once per call and shared by whichever branch runs. An empty base
        // URL or token stops the call before any lookup.
        string? token  = _impresion.GenerarToken(0, 0);
        if (string.IsNullOrEmpty(api) || string.IsNullOrEmpty(token))
            return ToolResult.Error("No se pudo generar el link de descarga en este servidor.");

        // The token is placed inside a URL path segment. Characters such as '/' or '+' would
        // change the route or its meaning if left unescaped.
        token = Uri.EscapeDataString(token);

        // Trimming and lowercasing make input such as " Pedido " match. A missing `tipo` gives
        // null and falls into the error arm.
        string? tipo = ToolArguments.GetString(arguments, "tipo")?.Trim().ToLowerInvariant();

        return tipo switch
        {
            "pedido"  => await PedidoAsync(arguments, identidad, api, token),
            "cuenta"  => await CuentaAsync(arguments, identidad, api, token),
            "resumen" => await ResumenAsync(arguments, identidad, api, token),
            _         => ToolResult.Error("`tipo` acepta: pedido | cuenta | resumen.")
        };
    }

    /// <summary>Pedido, cotización o remito de la empresa del portal.</summary>
    private async Task<ToolResult> PedidoAsync(JsonElement arguments, IdentidadPortal identidad, string api, string token)
    {
        // The order filter below can only narrow by client or by seller, so suppliers are turned
        // away here.
        if (identidad.Rol == RolPortal.Proveedor)
            return ToolResult.Error("Los pedidos son de clientes y vendedores.");

        string? comprobante = ToolArguments.GetString(arguments, "comprobante")?.Trim();
        string? numero      = ToolArguments.GetString(arguments, "numero")?.Trim();
        if (string.IsNullOrWhiteSpace(comprobante) || string.IsNullOrWhiteSpace(numero))
            return ToolResult.Error("Para un pedido hacen falta el código y el número exactos (de `mis_pedidos`).");

        // Hasta is tomorrow rather than today, so orders dated today stay inside the range.
        var filter = new ComprobantesFilter
        {
            Desde       = DateTime.Today.AddYears(-AniosRango),
            Hasta       = DateTime.Today.AddDays(1),
            Comprobante = comprobante,
            Numero      = numero
        };
        // A client is filtered by its own id. Any other role reaching this point is filtered as a
        // seller.
        if (identidad.Rol == RolPortal.Cliente) filter.Cliente  = identidad.Id;
        else                                    filter.Vendedor = identidad.Id;

        List<Pedido> comprobantes = await _noCon.ConsultaComprobantesNoConAsync(filter, string.Empty, 0, 5);
        // Exactly one match is required. Zero matches means the code or number did not match
        // within the window, and several matches sends the user back to `mis_pedidos` to narrow
        // the dates.
        if (comprobantes.Count != 1)
            return ToolResult.Error(comprobantes.Count == 0
                ? $"No encontré el {comprobante} {numero} entre tus comprobantes."
                : $"Hay {comprobantes.Count} comprobantes {comprobante} {numero}: buscalo con `mis_pedidos` acotando fechas.");

        Pedido pedido = comprobantes[0];
        // Asient is text and must parse to a positive integer. A blank value, "0" or a non-numeric
        // value all reject the order instead of producing a broken link.
        if (!int.TryParse(pedido.Asient, out int asiento) || asiento <= 0)
            return ToolResult.Error("Ese comprobante no tiene un asiento válido para imprimir.");

        return ToolResult.Ok(
            $"{pedido.Compro?.Trim()} {pedido.NroCom?.Trim()} del {pedido.Fecha:dd/MM/yyyy} · {PortalPropioAgente.Moneda(pedido.Monto)}\n" +
            $"Link: {api}/impresion/comprobante/{asiento}/esContable/0/token/{token}");
    }

    /// <summary>Factura, recibo o nota de la cuenta corriente del cliente.</summary>
    private async Task<ToolResult> CuentaAsync(JsonElement arguments, IdentidadPortal identidad,
        string api, string token)
    {
        (int? cuenta, _, ToolResult? error) =
            await PortalPropioAgente.CuentaAsync(identidad, _cuentas, ToolArguments.GetString(arguments, "cliente"), obligatoria: true);
        // An error from the shared account resolver is returned unchanged. Otherwise `cuenta` is
        // taken as set, which the later `cuenta!.Value` relies on.
        if (error is not null) return error;

        int? asientoArg = ToolArguments.GetInt(arguments, "asiento");
        // A missing, zero or negative asiento becomes 0, which switches the search below to
        // matching by the visible number.
        int asientoPedido = asientoArg ?? 0;
        string? numero = ToolArguments.GetString(arguments, "numero")?.Trim();
        if (asientoPedido <= 0 && string.IsNullOrWhiteSpace(numero))
            return ToolResult.Error("Hace falta el `asiento` (de `mi_cuenta_corriente`) o el `numero` visible del comprobante.");

        // Uses the same five-year window ending tomorrow as the order search.
        var filtro = new FiltroCtaCtesModel
        {
            TIPCTA = 1, CUENTA = cuenta!.Value,
            FECDSD = DateTime.Today.AddYears(-AniosRango), FECHST = DateTime.Today.AddDays(1),
            COMPEN = false, REALES = true, PRESUP = false
        };
        // A null result is replaced by an empty list, so it ends in the "not found" error rather
        // than an exception.
        List<MovimientoCtaCte> movimientos = await _cuentas.ObtenerMovCtasAsync(filtro, cuenta.Value) ?? new List<MovimientoCtaCte>();

        // When both arguments are given, asiento wins. The number is matched as a case-insensitive
        // substring of Concepto, so "12" matches any concept containing "12" or "3120", which is
        // why several matches are possible.
        List<MovimientoCtaCte> encontrados = asientoPedido > 0
            ? movimientos.Where(x => x.Asiento == asientoPedido).ToList()
            : movimientos.Where(x => x.Concepto != null && x.Concepto.Contains(numero!, StringComparison.OrdinalIgnoreCase)).ToList();

        switch (encontrados.Count)
        {
            case 0: return ToolResult.Error("No encontré ese comprobante en la cuenta corriente.");
            // Several matches come back as a successful result listing at most five candidates.
            // The agent can then ask which asiento the user means and call again with it.
            case > 1:
            {
                var lista = new StringBuilder($"Hay {encontrados.Count} comprobantes con ese número. Pedí el asiento de uno:\n");
                foreach (MovimientoCtaCte m in encontrados.Take(5))
                    lista.Append("- asiento ").Append(m.Asiento).Append(" · ")
                         .Append(m.Fecha.ToString("dd/MM/yyyy")).Append(" · ").Append(m.Concepto?.Trim()).Append('\n');
                return ToolResult.Ok(lista.ToString());
            }
        }

        // Reached only with exactly one match, because the switch has returned for 0 and for more
        // than 1.
        MovimientoCtaCte cta = encontrados[0];
        return ToolResult.Ok(
            $"{cta.Concepto?.Trim()} del {cta.Fecha:dd/MM/yyyy}\n" +
            $"Link: {api}/impresion/comprobante/{cta.Asiento}/esContable/1/token/{token}");
    }

    /// <summary>El resumen de cuenta corriente, por el reporte de la pantalla.</summary>
    private async Task<ToolResult> ResumenAsync(JsonElement arguments, IdentidadPortal identidad,
        string api, string token)
    {
        (int? cuenta, _, ToolResult? error) =
            await PortalPropioAgente.CuentaAsync(identidad, _cuentas, ToolArguments.GetString(arguments, "cliente"), obligatoria: true);
        if (error is not null) return error;

        // The summary needs no voucher lookup. It only needs the account and the report number
        // configured on the current-account screen.
        Dictionary<string, string?> datosPantalla = await PortalPropioAgente.ParametrosDePantallaAsync(_sistema, PortalPropioAgente.FormulCtaCte);
        // NroExportacion must exist and parse to a positive integer after trimming. For example, "
        // 37 " becomes 37, while a missing, blank or "0" value gives the configuration error.
        if (!datosPantalla.TryGetValue("NroExportacion", out string? nroExp) || !int.TryParse(nroExp?.Trim(), out int reporte) || reporte <= 0)
            return ToolResult.Error("La pantalla de cuenta corriente no tiene un reporte de resumen configurado.");

        // The account number is passed to the report as the value of the parameter named ctacte.
        return ToolResult.Ok(
            $"Resumen de cuenta corriente\nLink: {api}/impresion/reporte/{reporte}/formato/pdf/name1/ctacte/value1/{cuenta}/token/{token}");
    }
}
