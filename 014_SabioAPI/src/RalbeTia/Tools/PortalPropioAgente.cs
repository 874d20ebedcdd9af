using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
///     Lo común a las tools del portal: resolver de quién es la consulta, las
///     fechas por defecto de las pantallas, y formatear.
///
///     Las fechas por defecto se leen de las pantallas, no se inventan: la
///     cuenta corriente arranca en <c>MesesAtrasDefault</c>.
/// </summary>
public static class PortalPropioAgente
{
    /// <summary>Cuántos clientes se listan como opciones cuando la pista del vendedor coincide con varios.</summary>
    private const int MaxCandidatas = 8;

    public const string SinIdentidad =
        "Esta consulta es del portal de clientes y vendedores, y la sesión no tiene una cuenta o un vendedor asociado.";

    public static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>Lo que devuelve una consulta y que la app sabe pintar: la tool no decide la forma del dato, lo describe.</summary>
    public static string Vista(AgentViewBlockDTO bloque) =>
        $"```sabio-view\n{JsonSerializer.Serialize(bloque, JsonVista)}\n```";

    private static readonly JsonSerializerOptions JsonVista =
        new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    ///     De quién es la consulta, según el alcance de la sesión: una cuenta
    ///     (cliente o proveedor) o un vendedor. Sin alcance no hay identidad.
    /// </summary>
    public static IdentidadPortal? Resolver(ToolExecutionContext context)
    {
        var alcance = context.Principal.Alcance;
        // A scope of the right kind but with an id of zero or less falls through to null, the same
        // as having no scope at all.
        return alcance.Kind switch
        {
            AgentScopeKind.Cuenta when alcance.Cuenta is > 0 =>
                new IdentidadPortal(context.Principal.TipoUsuario == ((int)TipoUsuario.Cliente).ToString()
                    ? RolPortal.Cliente : RolPortal.Proveedor, alcance.Cuenta!.Value),
            AgentScopeKind.Vendedor when alcance.Vendedor is > 0 =>
                new IdentidadPortal(RolPortal.Vendedor, alcance.Vendedor!.Value),
            _ => null
        };
    }

    /// <summary>
    ///     El cliente sobre el que consultar: el suyo si es proveedor o cliente;
    ///     el que el vendedor nombra, siempre de su cartera, si es de la suya.
    ///     Si el nombre coincide con varios, que elija entre los que tiene.
    /// </summary>
    public static async Task<(int? Cuenta, string? Nombre, ToolResult? Error)> CuentaAsync(
        IdentidadPortal identidad, ICuentasService cuentas, string? pistaCliente, bool obligatoria = false)
    {
        // Clients and suppliers always get their own account, and any client hint they send is
        // ignored.
        if (identidad.Rol != RolPortal.Vendedor)
            return (identidad.Id, null, null);

        // When the tool can run without a client, an empty hint yields three nulls and no error;
        // the caller then has no account to query.
        if (string.IsNullOrWhiteSpace(pistaCliente))
            return obligatoria
                ? (null, null, ToolResult.Error(
                      "Sos vendedor: decime de qué cliente de tu cartera (nombre o número) y lo consulto."))
                : (null, null, null);

        // The number is checked against this list and not the whole client table, so a salesperson
        // can never reach a client outside the list the service returns.
        var clientes = await cuentas.ObtenerClientesAsync() ?? new List<CuentaClienteDTO>();
        var pista = pistaCliente.Trim();

        // A hint made only of digits is taken as a client number and never as a piece of a name;
        // it must match a NUMINT from the portfolio exactly or the call fails.
        if (int.TryParse(pista, out var numint))
            return clientes.FirstOrDefault(c => c.NUMINT == numint) is { } exacto
                ? (exacto.NUMINT, exacto.NOMBRE?.Trim(), null)
                : (null, null, ToolResult.Error($"El cliente {numint} no es de tu cartera."));

        // Words shorter than two characters are dropped, so a hint of single letters leaves no
        // words, and All over an empty list matches every client that has a name.
        var palabras = pista.Split([' ', ',', '.', '-'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.Length >= 2).ToList();

        // Every word has to appear in the name, in any order and ignoring case. One row more than
        // MaxCandidatas is taken only to learn that the list was cut; with 20 matches, 9 rows come
        // back, 8 are listed and the "Hay más" line is added.
        var candidatas = clientes
            .Where(c => c.NOMBRE is { } n && palabras.All(p => n.Contains(p, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(c => c.NOMBRE).Take(MaxCandidatas + 1).ToList();

        switch (candidatas.Count)
        {
            case 0:
                return (null, null, ToolResult.Error($"No hay clientes de tu cartera para «{pista}»."));
            case 1:
                return (candidatas[0].NUMINT, candidatas[0].NOMBRE?.Trim(), null);
        }

        var lista = new StringBuilder();
        lista.Append($"Hay varios clientes de tu cartera para «{pista}». Llamá `elegir` con estas opciones (id = número de cliente) " +
                     "y después repetí la consulta con el elegido. No preguntes en prosa.\n");
        foreach (var c in candidatas.Take(MaxCandidatas))
            lista.Append("- ").Append(c.NUMINT).Append(" · ").Append(c.NOMBRE?.Trim()).Append('\n');
        if (candidatas.Count > MaxCandidatas)
            lista.Append("Hay más: pedile una palabra más del nombre.\n");

        // The ambiguous case comes back as Ok, not Error, so the agent follows the text and calls
        // `elegir`. Cuenta stays null, so the caller must stop when either Error or Cuenta is
        // missing.
        return (null, null, ToolResult.Ok(lista.ToString()));
    }

    /// <summary>
    ///     Las claves de la pantalla que abre el menú, leídas de los mismos
    ///     nodos que ve el usuario: lo que un cliente o vendedor no ve, el
    ///     agente no lo usa, así que una fecha republicada llega sola.
    /// </summary>
    public static async Task<Dictionary<string, string>> ParametrosDePantallaAsync(
        ISistemaConfigService sistema, string[] formuls)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<Comunes.Models.Menu.Nodo> nodos;
        try
        {
            // Hidden nodes are left out on purpose, and a failed read gives an empty dictionary,
            // so callers fall back to their built-in defaults.
            nodos = await sistema.LoadNodosAsync(false) ?? [];
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "No se pudieron leer los nodos del menú para las tools del portal");
            return result;
        }

        foreach (var nodo in nodos)
        {
            // Only visible nodes with Permis equal to 1 whose form is in the list count, so the
            // defaults match what the user can open.
            if (nodo.Permis != 1 || string.IsNullOrEmpty(nodo.Formul) ||
                !formuls.Contains(nodo.Formul, StringComparer.OrdinalIgnoreCase))
                continue;
            // TryAdd keeps the first value of each key; when several nodes set the same parameter,
            // the earlier node in the menu wins.
            foreach (var par in SabioIA.Services.ParameParser.Parse(nodo.Parame).UseCaseParams)
                result.TryAdd(par.Key, par.Value);
        }

        return result;
    }

    /// <summary>
    ///     El prefijo público de la API. Es una url, así que sale de la
    ///     configuración y no del código.
    /// </summary>
    public static string UrlPublicaApi(IConfiguration configuration)
    {
        var manual = configuration["Settings:UrlPublicaApi"]?.Trim();
        if (string.IsNullOrEmpty(manual))
            // La primera url http que el swagger ya sabe mostrar.
            manual = configuration.GetSection("Settings:Swagger:Servers").GetChildren()
                .Select(s => s["Url"])
                .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u) &&
                                     u!.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        // If neither setting has an http url, the result is an empty string and not null. The
        // trailing slash is removed so callers can append a path starting with "/".
        return manual?.TrimEnd('/') ?? string.Empty;
    }

    public static bool LeerFecha(JsonElement arguments, string nombre, DateTime defecto,
        out DateTime fecha, out string? error)
    {
        error = null;
        var raw = ToolArguments.GetString(arguments, nombre);
        // A missing or blank argument uses the default and never reports an error.
        if (string.IsNullOrWhiteSpace(raw)) { fecha = defecto; return true; }
        // The ISO form is tried first, so "2024-03-05" is always March 5. Any other text goes
        // through es-AR parsing, where "05/03/2024" means day 5, month 3.
        if (DateTime.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out fecha) ||
            DateTime.TryParse(raw, Cultura, DateTimeStyles.None, out fecha))
        { fecha = fecha.Date; return true; }

        fecha = default;
        error = $"`{nombre}` tiene que ser yyyy-MM-dd.";
        return false;
    }

    public static string Moneda(decimal valor) => valor.ToString("C2", Cultura);

    /// <summary>El parámetro de cliente que comparten las tools del portal.</summary>
    public static JsonObject ParametroCliente() => new()
    {
        ["type"] = "string",
        ["description"] = "Sólo vendedor: cliente de su cartera, por nombre (palabras en cualquier orden) o número. " +
                          "Cliente y proveedor lo omiten: siempre es su propia cuenta."
    };

    /// <summary>Los formularios del menú que abren la cuenta corriente.</summary>
    public static readonly string[] FormulCtaCte =
        ["CuentaCorriente", "frmCtaCte", "FrmCtaCte", "CtaCte", "ConsultaSaldosPanel"];

    public static readonly string[] FormulPedidos = ["ConsultaPedidos", "ConsultaPEDPanel"];
}

/// <summary>
///     Cuenta corriente de la identidad del portal: saldo, límite de crédito,
///     vendedor asignado y los últimos movimientos, con los saldos que arma
///     el mismo servicio que usa la pantalla.
/// </summary>
public sealed class MiCuentaCorrienteTool : IAgentTool
{
    public const string ToolName = "mi_cuenta_corriente";

    private const int MaxFilas = 15;

    public MiCuentaCorrienteTool(ICuentasService cuentas, IComprobantesNoContablesService noCon,
        ISistemaConfigService sistema, ISabioDbContextFactory db)
    {
        _cuentas = cuentas; _noCon = noCon; _sistema = sistema; _db = db;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = "Cuenta corriente del usuario del portal: saldo a hoy, límite de crédito y movimientos\r\n" +
                      "(fecha, concepto, días de vencido, debe, haber, saldo, asiento). Cliente y proveedor:\r\n" +
                      "siempre la propia. Vendedor: la de un cliente de su cartera (`cliente`).\r\n\r\n" +
                      "Usala para \"cuánto debo\", \"mi saldo\", \"mi límite\", \"qué tengo vencido\", \"mis\r\n" +
                      "pendientes\", \"quién es mi vendedor\" (trae el vendedor asignado). `solo_pendientes` = sin compensar; `solo_vencidos` = días > 0. Sin fechas\r\n" +
                      "usa el recorte de la pantalla (o un rango amplio si pide pendientes o vencidos). El\r\n" +
                      "saldo que vale es el de hoy que devuelve la tool. El bloque `sabio-view` se copia tal cual.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["cliente"] = PortalPropioAgente.ParametroCliente(),
                ["fecha_desde"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Desde yyyy-MM-dd. Vacío = recorte de la pantalla."
                },
                ["fecha_hasta"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Hasta yyyy-MM-dd. Vacío = hoy."
                },
                ["solo_pendientes"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Solo movimientos sin compensar. Vacío = el default de la pantalla."
                },
                ["solo_vencidos"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Solo movimientos vencidos (días > 0)."
                }
            }
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.usar",
        RequiereAlcanceAcotado = true,
        Limits = new ToolLimits(10_000, 45)
    };

    private readonly ICuentasService _cuentas;
    private readonly IComprobantesNoContablesService _noCon;
    private readonly ISistemaConfigService _sistema;
    private readonly ISabioDbContextFactory _db;

    /// <summary>Rango por defecto, en años, cuando se piden pendientes o vencidos sin fechas.</summary>
    private const int AniosRangoAmplio = 5;

    public string DescribeCall(JsonElement arguments) => "Consultando la cuenta corriente";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var identidad = PortalPropioAgente.Resolver(context);
        if (identidad is null)
            return ToolResult.Error(PortalPropioAgente.SinIdentidad);

        var (cuenta, nombre, error) = await PortalPropioAgente.CuentaAsync(
            identidad, _cuentas, ToolArguments.GetString(arguments, "cliente"), obligatoria: true);
        if (error != null)
            return error;
        // `MesesAtrasDefault` viene del parámetro republicable de la pantalla,
        // con 3 de fábrica.
        var parametros = await PortalPropioAgente.ParametrosDePantallaAsync(_sistema, PortalPropioAgente.FormulCtaCte);
        // Zero, negative or unreadable values fall back to 3 months.
        var meses = int.TryParse(parametros.GetValueOrDefault("MesesAtrasDefault")?.Trim(), out var m) && m > 0 ? m : 3;

        // An explicit argument wins. Otherwise only "0", "N", "n", "false" and "False" turn
        // pending-only off, so a missing parameter means pending-only is on.
        var soloPendientes = ToolArguments.GetBool(arguments, "solo_pendientes")
                             ?? parametros.GetValueOrDefault("SoloPendientesDefault")?.Trim()
                                 is not ("0" or "N" or "n" or "false" or "False");
        var soloVencidos = ToolArguments.GetBool(arguments, "solo_vencidos") ?? false;

        if (!PortalPropioAgente.LeerFecha(arguments, "fecha_hasta", DateTime.Today, out var hasta, out var fechaError))
            return ToolResult.Error(fechaError!);
        // Con pendientes o vencidos un rango reciente dejaría afuera lo viejo
        // sin compensar; las fechas explícitas mandan en los dos casos.
        var desdeDefault = soloPendientes || soloVencidos
            ? hasta.AddYears(-AniosRangoAmplio)
            : hasta.AddMonths(-meses);
        // fecha_hasta is read first because the default start date is counted back from it; with
        // hasta 2024-06-30 and 3 months, desde is 2024-03-30.
        if (!PortalPropioAgente.LeerFecha(arguments, "fecha_desde", desdeDefault, out var desde, out fechaError))
            return ToolResult.Error(fechaError!);

        // An explicit fecha_desde later than hasta is rejected here, before any query runs.
        if (hasta < desde)
            return ToolResult.Error("`fecha_hasta` es anterior a `fecha_desde`.");

        var movimientos = await _cuentas.ObtenerMovCtasAsync(new FiltroCtaCtesModel
        {
            TIPCTA = 1,
            CUENTA = cuenta!.Value,
            FECDSD = desde,
            FECHST = hasta,
            COMPEN = soloPendientes,
            REALES = true,
            PRESUP = false
        }, cuenta.Value) ?? [];

        // The overdue filter runs after the query, so the movement count and the rows shown cover
        // only overdue items.
        if (soloVencidos)
            movimientos = movimientos.Where(x => x.Dias > 0).ToList();

        // Límite de crédito y saldo vigente salen de la ficha del cliente.
        var info = await _noCon.ObtenerCuentaInfoNoConAsync(cuenta.Value);

        var sb = new StringBuilder();
        // Example: with a limit of 100,000 and a balance of 120,000, the available amount is
        // -20,000 and is shown as exceeded by 20,000. The line sits above the heading so the agent
        // reads it first.
        if (info is { LimiteCuenta: > 0 })
        {
            var disponibleCrema = info.LimiteCuenta - info.Saldo;
            sb.Append("Para \"cuánto crédito me queda\": tu límite es ")
              .Append(PortalPropioAgente.Moneda(info.LimiteCuenta))
              .Append(disponibleCrema >= 0
                  ? " y te quedan " + PortalPropioAgente.Moneda(disponibleCrema)
                  : " y estás excedido en " + PortalPropioAgente.Moneda(-disponibleCrema))
              .Append(".\n");
        }

        if (!string.IsNullOrWhiteSpace(nombre))
            sb.Append("## ").Append(nombre).Append('\n');

        if (info != null)
        {
            sb.Append("Saldo a hoy: ").Append(PortalPropioAgente.Moneda(info.Saldo)).Append('\n');
            // A limit of zero or less means no limit is loaded. The available amount is shown as
            // is, even when it is negative.
            if (info.LimiteCuenta > 0)
                sb.Append("Límite de crédito: ").Append(PortalPropioAgente.Moneda(info.LimiteCuenta))
                  .Append(" · disponible ")
                  .Append(PortalPropioAgente.Moneda(info.LimiteCuenta - info.Saldo))
                  .Append('\n');
            else
                sb.Append("Sin límite de crédito cargado.\n");

            // El vendedor del cliente es para informar («quién es mi vendedor»),
            // no para filtrar.
            if (info.Vended > 0)
            {
                // The context is opened with the session's data alias, so the salesperson's name
                // comes from the same database as the account.
                await using var db = _db.CreateDbContext(context.Principal.AliasDatos);
                var nombreVendedor = await db.Vendedores.AsNoTracking()
                    .Where(v => v.Numero == info.Vended)
                    .Select(v => v.Nombre)
                    .FirstOrDefaultAsync(cancellationToken);
                if (!string.IsNullOrWhiteSpace(nombreVendedor))
                    sb.Append("Vendedor asignado: ").Append(nombreVendedor.Trim()).Append('\n');
            }
        }

        sb.Append("Período ").Append(desde.ToString("dd/MM/yyyy")).Append(" al ").Append(hasta.ToString("dd/MM/yyyy"))
          .Append(soloVencidos ? " · solo vencidos" : (soloPendientes ? " · solo pendientes" : " · todos los movimientos"))
          .Append(" · ").Append(movimientos.Count).Append(" movimientos.\n");

        if (movimientos.Count > 0)
        {
            // The heading says only the last rows are shown when more than MaxFilas rows came
            // back; the count in the period line above still reports every movement.
            sb.Append(movimientos.Count > MaxFilas ? $"\nÚltimos {MaxFilas}:\n" : "\n");
            // Tomados del final: la cuenta corriente es por fecha ascendente y el
            // saldo de cada fila ya trae lo que pasó antes.
            foreach (var mov in movimientos.TakeLast(MaxFilas))
            {
                sb.Append("- ").Append(mov.Fecha.ToString("dd/MM/yyyy"))
                  .Append(" · ").Append(mov.Concepto?.Trim())
                  .Append(mov.Dias > 0 ? $" · {mov.Dias} días vencido" : string.Empty)
                  .Append(" · debe ").Append(PortalPropioAgente.Moneda(mov.Debe))
                  .Append(" · haber ").Append(PortalPropioAgente.Moneda(mov.Haber))
                  .Append(" · saldo ").Append(PortalPropioAgente.Moneda(mov.Saldo))
                  .Append(" · asiento ").Append(mov.Asiento)
                  .Append('\n');
            }
            // El asiento no es decoración: con él el agente pide el comprobante
            // (`mi_comprobante_pdf`) en vez de obligar al cliente a tipearlo.
            sb.Append("(El asiento es un dato interno para pedir el PDF con mi_comprobante_pdf: no lo muestres.)\n");
        }

        // El resumen para la app: el saldo, el límite y el disponible a la vista,
        // no enterrados en el renglón de texto.
        if (info != null)
        {
            var total = new List<AgentViewItemDTO>
            {
                new() { Label = "Saldo a hoy", Number = info.Saldo, Tone = "info" }
            };
            if (info.LimiteCuenta > 0)
            {
                var disponible = info.LimiteCuenta - info.Saldo;
                total.Add(new AgentViewItemDTO { Label = "Límite de crédito", Number = info.LimiteCuenta, Tone = "neutral" });
                total.Add(new AgentViewItemDTO
                {
                    Label = "Disponible", Number = disponible,
                    Tone = disponible > 0 ? "ok" : "danger"
                });
            }
            sb.Append('\n').Append(PortalPropioAgente.Vista(new AgentViewBlockDTO
            {
                Type = "stat",
                Title = nombre ?? "Tu cuenta",
                Format = "money",
                Items = total
            })).Append('\n');
        }

        // The metadata carries the full count, including the rows that were not listed, and a null
        // balance when there is no client record.
        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
        {
            ["cuenta"] = cuenta,
            ["movimientos"] = movimientos.Count,
            ["saldo"] = info?.Saldo
        });
    }
}
