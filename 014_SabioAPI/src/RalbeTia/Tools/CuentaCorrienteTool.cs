/*
 * Answers an agent request for the balance and statement of one current account. ExecuteAsync
 * first checks the hint, role and dates, then opens a database context for the caller's data
 * alias. It fills in a default start date from MesesDeLaConsultaAsync and resolves the hint with
 * BuscarAsync. Several matches go back as a list from Listar; zero matches return an error. A
 * single match has its movements fetched through ICuentasCorrientesService and turned into text by
 * Render, which is followed by an OtroRolAsync line when an account in the other role shares the
 * CUIT.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes.Models.Cuentas;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Saldo y extracto de una cuenta corriente (deudor=cliente, acreedor=proveedor), por el
/// mismo camino que la pantalla Movimientos de cuenta.
///
/// <para>Busca la cuenta por nombre o por número; si hay varias, las lista para que el
/// agente llame a <c>elegir</c> con el NUMINT. Sin un desde, el período es el de la consulta
/// al abrirla (<c>MesesAtrasDefault</c> meses hasta hoy, 3 si no está). Si otra cuenta del
/// otro rol tiene el mismo CUIT, agrega su saldo a la fecha.</para>
/// </summary>
public sealed class CuentaCorrienteTool : IAgentTool
{
    public const string ToolName = "cuenta_corriente";

    // Tope de candidatas y de filas del extracto que van en la respuesta.
    private const int MaxCandidatas = 8;

    /// <summary>
    /// Render lists only this many rows, counting back from the end, while the reported count still
    /// covers every movement.
    /// </summary>
    private const int MaxFilas = 12;

    /// <summary>
    /// Formats money in Moneda and is the second culture LeerFecha tries after the invariant one.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Creates one context per call, keyed by the caller's data alias, so each query uses that
    /// alias's database.
    /// </summary>
    private readonly ISabioDbContextFactory _dbFactory;
    /// <summary>
    /// Produces the movement rows, each with its running Saldo, for both the main account and the
    /// other-role account.
    /// </summary>
    private readonly ICuentasCorrientesService _consulta;
    /// <summary>
    /// Used only to find the granted screen that carries the visual block.
    /// </summary>
    private readonly IUseCaseCatalog _casosDeUso;

    public CuentaCorrienteTool(
        ISabioDbContextFactory dbFactory,
        ICuentasCorrientesService consulta,
        IUseCaseCatalog casosDeUso)
    {
        _dbFactory = dbFactory;
        _consulta = consulta;
        _casosDeUso = casosDeUso;
    }

    /// <summary>
    /// The description text is written for the agent and repeats the rules the code keeps, such as
    /// the last-row balance and the default period; the schema requires only pista.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Saldo y extracto de una cuenta corriente (cliente o proveedor) por el mismo camino
            que la pantalla Movimientos de cuenta. Los importes coinciden con el pie y con la
            columna Saldo: no los recalcules.

            Usala en lugar de `sql_readonly` para "cuánto debe", "el saldo", "el neto", "el
            extracto" de un cliente o un proveedor. El maestro de cuentas (alta, límite, portal)
            no es esto.

            `pista` es un nombre o un número ("#1826" es el NUMINT; sin numeral, si el número es
            NUMINT de una y número de cuenta de otra, devuelve las dos). El nombre se parte en
            palabras, en cualquier orden: "carla benitez" encuentra BENITEZ CARLA INES. Pasalo como
            lo dijo el usuario: tolera tildes, siglas con o sin puntos ("SRL" o "S.R.L"), otro
            sufijo, una letra cambiada y cómo suena, y si no hay ninguna tal cual devuelve las
            parecidas.
            Si el usuario dijo proveedor o acreedor, pasá rol acreedor. Si dijo cliente o
            deudor, rol deudor. Sin rol, busca en los dos.

            Si hay varias, no elijas y no preguntes en prosa: llamá `elegir` con el NUMINT como
            id y el nombre como texto, y después volvé a llamarla con "#" y el NUMINT elegido.

            Fechas y solo pendientes son opcionales. Si no las pasás, el período es el de la
            consulta al abrirla (meses hacia atrás hasta hoy, el del caso de uso o 3). Nunca
            toda la historia. Si el usuario dice un desde, un hasta o "solo pendientes" /
            "todos los movimientos", pasalo. `solo_pendientes` true es el checkbox de la
            consulta; false (default) es el extracto completo del período, como Movimientos
            de cuenta.

            El saldo a la fecha es el de la ÚLTIMA fila, el mismo del pie de Consulta de
            Cuentas Corrientes. No uses el saldo de la primera fila. Decí las fechas que
            usaste. El bloque `sabio-view` se copia tal cual.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["pista"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Nombre (palabras en cualquier orden) o NUMINT de la cuenta.",
                },
                ["rol"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "deudor (cliente) | acreedor (proveedor) | cualquiera. Default cualquiera.",
                },
                ["fecha_desde"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Desde, inclusive, yyyy-MM-dd. Vacío = el Desde de la consulta (meses hacia atrás).",
                },
                ["fecha_hasta"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Hasta, inclusive, yyyy-MM-dd. Vacío = hoy.",
                },
                ["solo_pendientes"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "true = solo comprobantes con saldo (checkbox Solo pendientes). false o vacío = todos los movimientos del período.",
                },
            },
            ["required"] = new JsonArray { "pista" },
        },
        Category = ToolCategory.ReadData,
        RequiredCapability = "agent.ctacte",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(12_000, 60),
    };

    /// <summary>
    /// Cualquiera leaves BuscarAsync's role filter off, so both roles are searched.
    /// </summary>
    private enum RolCuenta
    {
        Cualquiera,
        Deudor,
        Acreedor,
    }

    /// <summary>
    /// La cuenta encontrada, con lo que hace falta para el extracto y para la lista.
    /// </summary>
    private sealed record CuentaHallada(
        int NumInt, string Nombre, string? Cuit, string Tipo, bool EsDeudor);

    /// <summary>
    /// Builds only a progress label: a blank hint gives the generic text and nothing is validated
    /// here.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var pista = ToolArguments.GetString(arguments, "pista");
        return string.IsNullOrWhiteSpace(pista)
            ? "Consultando la cuenta corriente"
            : "Consultando la cuenta corriente de " + pista.Trim();
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The hint is trimmed here, so the error and list messages show it without surrounding
        // spaces.
        var pista = ToolArguments.GetString(arguments, "pista")?.Trim();
        if (string.IsNullOrWhiteSpace(pista))
        {
            return ToolResult.Error("Falta la pista: un nombre o el número de la cuenta.");
        }

        // LeerRol returns null for unknown text, and the pattern unwraps the nullable into a plain
        // RolCuenta.
        if (LeerRol(ToolArguments.GetString(arguments, "rol")) is not { } rol)
        {
            return ToolResult.Error("`rol` acepta: deudor | acreedor | cualquiera.");
        }

        // These flags are read from the raw arguments because LeerFecha replaces a blank date with
        // a default; Render uses them to tell a requested period from the default one.
        var pidioDesde = !string.IsNullOrWhiteSpace(ToolArguments.GetString(arguments, "fecha_desde"));
        var pidioHasta = !string.IsNullOrWhiteSpace(ToolArguments.GetString(arguments, "fecha_hasta"));
        // Declared outside the condition because of short-circuiting: when desde fails, the second
        // LeerFecha never runs and errorHasta stays null, so errorDesde is reported first.
        string? errorHasta = null;
        // Both dates default to today; a blank desde is replaced just below.
        if (!LeerFecha(arguments, "fecha_desde", DateTime.Today, out var desde, out var errorDesde) ||
            !LeerFecha(arguments, "fecha_hasta", DateTime.Today, out var hasta, out errorHasta))
        {
            return ToolResult.Error(errorDesde ?? errorHasta!);
        }

        // A missing flag means the full statement, not only pending documents.
        var soloPendientes = ToolArguments.GetBool(arguments, "solo_pendientes") ?? false;

        // This one context is disposed when the method ends, and every query below shares it,
        // including the one in OtroRolAsync.
        using var db = _dbFactory.CreateDbContext(context.Principal.AliasDatos);

        // La pantalla abre con "hasta hoy, los últimos MesesAtrasDefault meses" (hoy, 3 si
        // no está). Si el agente no dice un desde, se usa la misma; si dice uno, manda ése.
        if (!pidioDesde)
        {
            // With MesesAtrasDefault set to 6, desde becomes today minus six months; AddMonths
            // moves a day that does not exist to the end of the shorter month.
            desde = DateTime.Today.AddMonths(-await MesesDeLaConsultaAsync(db, cancellationToken));
        }

        // Runs after the default desde is set, so a fecha_hasta given alone that is older than the
        // default window is rejected too.
        if (hasta < desde)
        {
            return ToolResult.Error("`fecha_hasta` es anterior a `fecha_desde`.");
        }

        // parecidas is true only when the name search found no exact match and returned
        // approximate ones.
        var (cuentas, parecidas) =
            await BuscarAsync(db, pista, rol, cancellationToken);
        // An empty result from either the number or the name path ends here.
        if (cuentas.Count == 0)
        {
            return ToolResult.Error($"No hay cuentas para «{pista}» con rol {TextoRol(rol)}.");
        }

        // With several candidates no statement is fetched; the agent gets the list and the count
        // and must call again with '#' and a NUMINT.
        if (cuentas.Count > 1)
        {
            return ToolResult.Ok(
                Listar(cuentas, pista, parecidas),
                new Dictionary<string, object?> { ["cuentas"] = cuentas.Count },
                clipToLimit: false);
        }

        var cuenta = cuentas[0];
        // Deudor accounts pass -2 and acreedor accounts -3, and OtroRolAsync passes the opposite
        // value; real movements only, without budgets.
        var movimientos = await _consulta.ObtenerMovimientosAsync(db, new FiltroCtaCtesModel
        {
            CUENTA = cuenta.NumInt,
            TIPCTA = (short)(cuenta.EsDeudor ? -2 : -3),
            FECDSD = desde,
            FECHST = hasta,
            COMPEN = soloPendientes,
            REALES = true,
            PRESUP = false,
        }, cuenta.NumInt);

        // El pie de Movimientos de cuenta y de Consulta de Cuentas Corrientes es el saldo de
        // la última fila.
        var saldoFecha = movimientos.Count == 0 ? 0m : movimientos[^1].Saldo;

        // Null when the user has no granted screen; the block is then built with no code and no
        // folder.
        var pantalla = await ResolverPantallaAsync(context, cancellationToken);

        // Carries the same account, dates and reales/presup flags given to
        // ObtenerMovimientosAsync; solo_pendientes is not included.
        var id = $"cta={cuenta.NumInt}&fecDes={desde:yyyy-MM-dd}&fecHas={hasta:yyyy-MM-dd}&reales=1&presup=0";
        // A blank folder is passed as null, not as a one-item array.
        string? bloque = ComprobantesAgente.BloqueVisual(
            pantalla?.Codigo, "Movimientos de " + cuenta.Nombre,
            string.IsNullOrWhiteSpace(pantalla?.Carpeta) ? null : [pantalla!.Carpeta],
            id);

        // fechasPedidas is true if either date was given, even though a blank desde was replaced
        // by the default.
        var texto = Render(cuenta, movimientos, saldoFecha, desde, hasta, soloPendientes, pidioDesde || pidioHasta, bloque);
        // The other-role line is added after the visual block, not inside Render.
        if (await OtroRolAsync(db, cuenta, desde, hasta, soloPendientes, cancellationToken) is { } otro)
        {
            texto += $"\n{otro}\n";
        }

        // Only the name path can set parecidas, so a number search never gets this warning.
        if (parecidas)
        {
            texto = "Ojo: no hay ninguna cuenta «" + pista + "» tal cual; ésta es la única que se le parece. " +
                    "Nombrala como figura acá.\n\n" + texto;
        }

        // clipToLimit is false, so the text stays whole and the visual block at its end is not
        // cut.
        return ToolResult.Ok(texto, new Dictionary<string, object?>
        {
            ["cuenta"] = cuenta.NumInt,
            ["saldo_a_la_fecha"] = saldoFecha,
            ["movimientos"] = movimientos.Count,
        }, clipToLimit: false);
    }

    /// <summary>
    /// Si la cuenta tiene un CUIT válido y hay exactamente una cuenta del otro rol con el
    /// mismo CUIT, devuelve una línea con su saldo a la fecha en el mismo período.
    /// </summary>
    private async Task<string?> OtroRolAsync(
        SabioDbContext.SabioDbContext db, CuentaHallada cuenta,
        DateTime desde, DateTime hasta, bool soloPendientes, CancellationToken cancellationToken)
    {
        // Drops everything but digits, so a CUIT stored with dashes reduces to its 11 digits.
        var cuit = new string((cuenta.Cuit ?? string.Empty).Where(char.IsDigit).ToArray());
        // Rejects a wrong length and a value made of one repeated digit, so filler CUITs do not
        // link unrelated accounts.
        if (cuit.Length != 11 || cuit.Distinct().Count() == 1)
        {
            return null;
        }

        // The trimmed original keeps its dashes for the second comparison; the null-forgiving
        // operator holds because the digit check above needs a non-empty CUIT.
        var formateado = cuenta.Cuit!.Trim();

        // El CUIT se guarda con o sin guiones: se compara de las dos formas.
        var otras = await (from c in db.Cuentas.AsNoTracking()
                join t in db.Tipocuenta.AsNoTracking() on c.Tipo equals t.Numero
                where c.Numint != cuenta.NumInt &&
                      (c.Cuit == cuit || c.Cuit == formateado) &&
                      (t.Esdeud == true) != cuenta.EsDeudor
                select new { c.Numint, c.Nombre })
            .Take(2)
            .ToListAsync(cancellationToken);
        // No match, or more than one, gives no line, since it would be unclear which account to
        // report.
        if (otras.Count != 1)
        {
            return null;
        }

        var otra = otras[0];
        // Same period and pending flag as the main statement, so both balances are as of the same
        // date.
        var movimientos = await _consulta.ObtenerMovimientosAsync(db, new FiltroCtaCtesModel
        {
            CUENTA = otra.Numint,
            TIPCTA = (short)(cuenta.EsDeudor ? -3 : -2),
            FECDSD = desde,
            FECHST = hasta,
            COMPEN = soloPendientes,
            REALES = true,
            PRESUP = false,
        }, otra.Numint);

        var saldo = movimientos.Count == 0 ? 0m : movimientos[^1].Saldo;

        // The wording names the other account's role: a deudor account is also a proveedor, and an
        // acreedor account is also a cliente.
        return $"También es {(cuenta.EsDeudor ? "proveedor" : "cliente")} (#{otra.Numint}, mismo CUIT): saldo a la fecha {Moneda(saldo)}.";
    }

    /// <summary>
    /// Builds Markdown text in this order: a heading with the name and NUMINT, then role, type and
    /// CUIT, the balance, the period, the count, the last rows and the view block.
    /// </summary>
    private static string Render(
        CuentaHallada cuenta,
        List<MovimientoCtaCte> movimientos,
        decimal saldoFecha,
        DateTime desde,
        DateTime hasta,
        bool soloPendientes,
        bool fechasPedidas,
        string? bloque)
    {
        var texto = new StringBuilder();
        texto.Append("## ").Append(cuenta.Nombre).Append(" (#").Append(cuenta.NumInt).Append(")\n");
        texto.Append(cuenta.EsDeudor ? "Deudor" : "Acreedor").Append(" · ").Append(cuenta.Tipo);
        if (!string.IsNullOrWhiteSpace(cuenta.Cuit))
        {
            texto.Append(" · CUIT ").Append(cuenta.Cuit.Trim());
        }

        texto.Append("\n\n");

        // El mismo criterio que el pie de Movimientos de cuenta y que Consulta de Cuentas
        // Corrientes: su última fila. Decirlo acá evita que "el saldo a la fecha" salga del
        // primer comprobante del período.
        texto.Append("Saldo a la fecha: ").Append(Moneda(saldoFecha))
            .Append(". Es el de la última fila y el pie de Consulta de Cuentas Corrientes. No uses el de la primera.\n");

        texto.Append("Período ").Append(desde.ToString("dd/MM/yyyy")).Append(" al ").Append(hasta.ToString("dd/MM/yyyy"));
        texto.Append(fechasPedidas ? " (el que pidió el usuario)" : " (el recorte por defecto de la consulta, no toda la historia)");
        texto.Append(soloPendientes ? ". Solo comprobantes con saldo.\n" : ". Todos los movimientos del período.\n");

        // The count covers the whole period, while at most MaxFilas rows are listed below.
        texto.Append(movimientos.Count).Append(" movimientos. Reales, en pesos.\n");

        if (movimientos.Count > 0)
        {
            texto.Append("\nÚltimos movimientos (el saldo que vale es el del último):\n");
            // TakeLast keeps the oldest-to-newest order; with 30 movements it prints rows 19
            // through 30, so the last line printed holds the balance.
            foreach (var m in movimientos.TakeLast(MaxFilas))
            {
                texto.Append("- ").Append(m.Fecha.ToString("dd/MM/yyyy"))
                    .Append(" · ").Append(m.Concepto.Trim())
                    .Append(" · debe ").Append(Moneda(m.Debe))
                    .Append(" · haber ").Append(Moneda(m.Haber))
                    .Append(" · saldo ").Append(Moneda(m.Saldo))
                    .Append('\n');
            }
        }

        // A null or blank block, from a missing screen or from BloqueVisual, is skipped.
        if (!string.IsNullOrWhiteSpace(bloque))
        {
            texto.Append('\n').Append(bloque).Append('\n');
        }

        return texto.ToString();
    }

    /// <summary>
    /// Keeps the order BuscarAsync gives, which the header text calls closest to least close.
    /// </summary>
    private static string Listar(List<CuentaHallada> cuentas, string pista, bool parecidas)
    {
        var texto = new StringBuilder();
        if (parecidas)
        {
            texto.Append("No hay ninguna cuenta «").Append(pista)
                .Append("» tal cual; éstas se le parecen");
        }
        else
        {
            texto.Append("Hay ").Append(cuentas.Count).Append(" cuentas para «").Append(pista).Append('»');
        }

        // The NUMINT on each line is the id the agent passes to `elegir` and then to the '#' call.
        texto.Append(" (de la que más se parece a la que menos). Si el pedido ya dice cuál, es ésa: " +
                     "volvé a llamar con «#» y su NUMINT. " +
                     "Si no, llamá `elegir` con estas opciones (id = NUMINT). No preguntes en prosa.\n");
        foreach (var c in cuentas)
        {
            texto.Append("- #").Append(c.NumInt).Append(" · ").Append(c.Nombre).Append(c.EsDeudor ? " · deudor" : " · acreedor")
                .Append(" · ").Append(c.Tipo);
            if (!string.IsNullOrWhiteSpace(c.Cuit))
            {
                texto.Append(" · CUIT ").Append(c.Cuit.Trim());
            }

            texto.Append('\n');
        }

        return texto.ToString();
    }

    /// <summary>
    /// Busca las cuentas de la pista. Con "#" y un número, la de ese NUMINT; con un número
    /// solo, las de ese NUMINT, número de cuenta o CUIT, la del NUMINT primero. Con un nombre,
    /// por <see cref="CuentasPorNombre.BuscarAsync"/>, de la que más se parece a la que menos.
    /// </summary>
    private static async Task<(List<CuentaHallada> Cuentas, bool Parecidas)> BuscarAsync(
        SabioDbContext.SabioDbContext db, string pista, RolCuenta rol, CancellationToken cancellationToken)
    {
        // This join is not filtered by role; it is used only to fill in the ids already picked
        // with the role filter and to supply the type name and Esdeud.
        var cuentas = db.Cuentas.AsNoTracking()
            .Join(db.Tipocuenta.AsNoTracking(),
                c => c.Tipo, t => t.Numero,
                (c, t) => new
                {
                    c.Numint,
                    c.Nombre,
                    c.Cuit,
                    Tipo = t.Nombre,
                    t.Esdeud,
                });

        // Both "#1826" and "# 1826" give conNumeral true and digitos "1826".
        var recortada = pista.Trim();
        var conNumeral = recortada.StartsWith('#');
        var digitos = recortada.TrimStart('#').Trim();

        // El rol se filtra en la consulta y no en memoria.
        IQueryable<CuentasModel> maestro = db.Cuentas.AsNoTracking().AsQueryable();
        // Deudor means a type with Esdeud true; acreedor is its complement, so types with Esdeud
        // false or null, and accounts with no matching type, count as acreedor.
        if (rol == RolCuenta.Deudor)
        {
            maestro = maestro.Where(c => db.Tipocuenta.Any(t => t.Numero == c.Tipo && t.Esdeud == true));
        }
        else if (rol == RolCuenta.Acreedor)
        {
            maestro = maestro.Where(c => !db.Tipocuenta.Any(t => t.Numero == c.Tipo && t.Esdeud == true));
        }

        // Only positive numbers take this path; with '#' the number must also fit in an int,
        // otherwise the hint falls through to the name search.
        if (long.TryParse(digitos, out var largo) && largo > 0 && (largo <= int.MaxValue || !conNumeral))
        {
            // A number beyond int (such as an 11-digit CUIT) can only be a CUIT.
            var esInt = largo <= int.MaxValue;
            // With no int value, numero is 0 and the esInt guard leaves the CUIT comparison as the
            // only test.
            var numero = esInt ? (int)largo : 0;
            // El "#" explícito es el NUMINT y nada más; sin él, el número puede ser NUMINT de
            // una, número de cuenta de otra o un CUIT.
            var porNumero = !conNumeral
                ? maestro.Where(c => (esInt && (c.Numint == numero || c.Numero == numero)) || c.Cuit == digitos)
                : db.Cuentas.AsNoTracking().Where(c => c.Numint == numero);
            // The '#' branch reads db.Cuentas directly, so it ignores the role filter; at most
            // MaxCandidatas ids are taken.
            var numints = await porNumero
                .Select(c => c.Numint)
                .Take(MaxCandidatas)
                .ToListAsync(cancellationToken);

            // The inner join with Tipocuenta drops an account whose type has no row there.
            var encontradas = await cuentas
                .Where(x => numints.Contains(x.Numint))
                .ToListAsync(cancellationToken);

            // An exact NUMINT comes first: for "1826", the account with that NUMINT is listed
            // before one whose Numero is 1826.
            return (encontradas
                    .OrderBy(x => esInt && x.Numint == numero ? 0 : 1)
                    .Select(x => new CuentaHallada(x.Numint, x.Nombre ?? "", x.Cuit, x.Tipo, x.Esdeud == true))
                    .ToList(),
                false);
        }

        // The order of ids is taken as the ranking, and the flag passes straight through to the
        // caller.
        var (ids, parecidas) = await CuentasPorNombre.BuscarAsync(maestro, pista, MaxCandidatas, cancellationToken);
        if (ids.Count == 0)
        {
            return (new List<CuentaHallada>(), false);
        }

        // The Contains filter brings the rows back in the database's order, not in the ranking.
        var filas = await cuentas
            .Where(x => ids.Contains(x.Numint))
            .ToListAsync(cancellationToken);

        // IndexOf puts the rows back in the order CuentasPorNombre ranked them.
        return (filas
                .OrderBy(x => ids.IndexOf(x.Numint))
                .Select(x => new CuentaHallada(x.Numint, x.Nombre ?? "", x.Cuit, x.Tipo, x.Esdeud == true))
                .ToList(),
            parecidas);
    }

    /// <summary>
    /// El caso de uso de la pantalla Movimientos de cuenta que el usuario tiene habilitado,
    /// para armar el bloque visual.
    /// </summary>
    private async Task<UseCaseEntry?> ResolverPantallaAsync(ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Returns the first granted screen whose Formul matches one of the names, or null if none
        // does.
        var granted = await _casosDeUso.ListGrantedAsync(context.Principal, cancellationToken: cancellationToken);
        return granted.FirstOrDefault(u => u.EsPantalla &&
            (Es(u.Formul, "MovimientosCtaCte") || Es(u.Formul, "frmMovCC") || Es(u.Formul, "FrmMovCC")));
    }

    /// <summary>
    /// Trims and ignores case, so "frmMovCC" and "FrmMovCC" each match both spellings.
    /// </summary>
    private static bool Es(string? valor, string esperado) =>
        string.Equals(valor?.Trim(), esperado, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Los meses hacia atrás con que abre la consulta: <c>MesesAtrasDefault</c> en el
    /// <c>Parame</c> del caso de uso de Cuenta Corriente, entre 1 y 36; 3 si no está.
    /// </summary>
    private static async Task<int> MesesDeLaConsultaAsync(
        SabioDbContext.SabioDbContext db, CancellationToken cancellationToken)
    {
        // Loads the Parame of every row with one of the three Formul values, since the setting may
        // be stored on any of them.
        var parames = await db.Usecase.AsNoTracking()
            .Where(u => u.Formul == "CuentaCorriente" || u.Formul == "frmCtaCte" || u.Formul == "FrmCtaCte")
            .Select(u => u.Parame)
            .ToListAsync(cancellationToken);

        foreach (var parame in parames)
        {
            var valor = LeerClave(parame, "MesesAtrasDefault");
            // A value outside 1 to 36 is skipped, not clamped: 48 falls through to the next row or
            // to the default of 3.
            if (int.TryParse(valor, out var meses) && meses is >= 1 and <= 36)
            {
                return meses;
            }
        }

        return 3;
    }

    /// <summary>
    /// Reads "key=value" pairs split on '|', ',' or ';'; from "MesesAtrasDefault=6;X=1" it returns
    /// "6", and the first matching key wins.
    /// </summary>
    private static string? LeerClave(string? parame, string clave)
    {
        if (string.IsNullOrWhiteSpace(parame))
        {
            return null;
        }

        foreach (var par in parame.Split(['|', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of two parts keeps any later '=' inside the value.
            var partes = par.Split('=', 2);
            if (partes.Length == 2 && partes[0].Trim().Equals(clave, StringComparison.OrdinalIgnoreCase))
            {
                return partes[1].Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// The invariant culture is tried first: a slash date whose first two fields are both 12 or
    /// less is read month first, and es-AR reads it day first only when the invariant parse fails.
    /// </summary>
    private static bool LeerFecha(JsonElement arguments, string nombre, DateTime defecto, out DateTime fecha, out string? error)
    {
        error = null;
        var texto = ToolArguments.GetString(arguments, nombre);
        if (string.IsNullOrWhiteSpace(texto))
        {
            fecha = defecto;
            return true;
        }

        if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha) ||
            DateTime.TryParse(texto, Cultura, DateTimeStyles.None, out fecha))
        {
            // Keeps only the day, so a time in the text does not cut short an inclusive end date.
            fecha = fecha.Date;
            return true;
        }

        fecha = default;
        error = "`" + nombre + "` tiene que ser yyyy-MM-dd.";
        return false;
    }

    /// <summary>
    /// Accepts the Spanish synonyms in any case; unknown text returns null, which ExecuteAsync
    /// turns into an error.
    /// </summary>
    private static RolCuenta? LeerRol(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto) || texto.Equals("cualquiera", StringComparison.OrdinalIgnoreCase))
        {
            return RolCuenta.Cualquiera;
        }

        if (texto.Equals("deudor", StringComparison.OrdinalIgnoreCase) || texto.Equals("cliente", StringComparison.OrdinalIgnoreCase))
        {
            return RolCuenta.Deudor;
        }

        if (texto.Equals("acreedor", StringComparison.OrdinalIgnoreCase) || texto.Equals("proveedor", StringComparison.OrdinalIgnoreCase))
        {
            return RolCuenta.Acreedor;
        }

        return null;
    }

    private static string TextoRol(RolCuenta rol) => rol switch
    {
        RolCuenta.Deudor => "deudor",
        RolCuenta.Acreedor => "acreedor",
        _ => "cualquiera",
    };

    /// <summary>
    /// es-AR currency with two decimals, the same format in the rows, the balance and the
    /// other-role line.
    /// </summary>
    private static string Moneda(decimal valor) => valor.ToString("C2", Cultura);
}
