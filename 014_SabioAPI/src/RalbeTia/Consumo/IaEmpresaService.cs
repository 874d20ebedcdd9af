/*
 * Builds one company's monthly AI usage report and saves how that company's AI allowance is split
 * among its users. LeerAsync joins the caps from CupoIa, the stored split from RepartoCupoIa, user
 * permissions from the system config, users and groups from the company database, and the month's
 * consumption rows from ConsumoIaMensual into one DTO with per-user figures. GrabarAsync checks a
 * requested split against the company's users, merges it with the stored entries it does not
 * cover, saves it, and then returns a fresh LeerAsync for the current month. Failures come back as
 * DTOs with Success false rather than as exceptions.
 */
using System.Globalization;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using QuataTia.DTOs;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// La IA de la empresa (C-83).
///
/// El administrador de la base ve <b>su</b> empresa: el uso del mes en curso, la
/// proyección, y el uso y el tope de cada uno.
///
/// Y reparte el cupo: decide cuánto puede gastar cada usuario al mes, como porcentaje
/// del cupo de la empresa que fijó el sistema.
/// </summary>
public sealed class IaEmpresaService : ServiceErrorBase
{
    private readonly ISabioDbContextFactory _bases;
    private readonly ISistemaConfigService _sistema;
    private readonly ConsumoIaMensual _consumo;
    private readonly CupoIa _cupo;
    private readonly RepartoCupoIa _reparto;

    public IaEmpresaService(
        ISabioDbContextFactory bases,
        ISistemaConfigService sistema,
        ConsumoIaMensual consumo,
        CupoIa cupo,
        RepartoCupoIa reparto)
    {
        _bases = bases;
        _sistema = sistema;
        _consumo = consumo;
        _cupo = cupo;
        _reparto = reparto;
    }

    /// <summary>
    /// El mes, y el uso de cada usuario: con sus grupos y cuánto lleva.
    /// </summary>
    public async Task<IaEmpresaUsoDTO> LeerAsync(string alias, DateOnly mes, CancellationToken ct)
    {
        try
        {
            // Every percentage below is measured against topes.Empresa, so without a positive
            // company cap those fields stay null.
            var topes = _cupo.TopesDe(alias);
            var reparto = await _reparto.LeerAsync(alias, ct);
            var tieneCupo = topes.Empresa is > 0m;
            // The permission use case is created if needed before it is queried, so the per-user
            // lookup has a code to match.
            var capacidad = RalbeTiaCapabilityCodes.Resolver("agent.usar");
            await _sistema.EnsureApiPermisoUsecaseExistsAsync(alias, capacidad.Codigo, capacidad.Descripcion);
            var puedenUsarSelrovik = await _sistema.GetPermisosDeUsuariosAsync(
                alias, new[] { capacidad.Codigo });

            await using var db = _bases.CreateDbContext(alias);
            var logins = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero > 0)
                .Select(u => new { u.Numero, u.Login, u.Nombre, u.Habili, u.Esroot })
                .ToListAsync(ct);

            var gruposDe = await db.Usuxgru.AsNoTracking()
                .Join(db.Grupos.AsNoTracking(),
                    x => x.Grupo,
                    g => g.Numero,
                    (x, g) => new { x.Usuari, g.Nombre })
                .ToListAsync(ct);
            // Each user's group names are trimmed, stripped of blanks, sorted and joined with
            // commas, e.g. "Ventas, Admin" becomes "Admin, Ventas".
            var grupos = gruposDe.GroupBy(x => x.Usuari)
                .ToDictionary(g => g.Key,
                    g => string.Join(", ", g.Select(x => (x.Nombre ?? string.Empty).Trim())
                        .Where(n => n.Length > 0).Order()));

            // Logins are matched trimmed and case-insensitively; if two users share a login, the
            // first one listed wins.
            var porLogin = logins
                .Where(u => !string.IsNullOrWhiteSpace(u.Login))
                .GroupBy(u => u.Login.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Numero, StringComparer.OrdinalIgnoreCase);

            var consumo = _consumo.DeEmpresa(alias, mes);

            var porUsuario = new Dictionary<short, List<ConsumoIaMensual.ConsumoUsuario>>();
            decimal sinCuenta = 0;
            foreach (var f in consumo)
            {
                // A consumption row is assigned by login first, otherwise by a "#<number>" form
                // such as "#12". A number parsed that way still has to belong to a loaded user.
                short? numero = porLogin.TryGetValue(f.Usuario, out var n) ? n
                    : f.Usuario.StartsWith('#') && short.TryParse(f.Usuario[1..], out var m) ? m : null;
                if (numero is { } k && logins.Any(u => u.Numero == k))
                {
                    if (!porUsuario.TryGetValue(k, out var del)) porUsuario[k] = del = new List<ConsumoIaMensual.ConsumoUsuario>();
                    del.Add(f);
                }
                else
                {
                    // Spending that cannot be tied to a listed user is pooled here and reported as
                    // UsoTienda.
                    sinCuenta += f.Usd;
                }
            }

            var totalUsd = consumo.Sum(f => f.Usd);
            // Despite its name, this holds the company's total spending for each of the 31 day
            // slots; maxDiaUsd is then the busiest day's total.
            var maxDia = new decimal[31];
            foreach (var f in consumo)
            {
                for (var d = 0; d < maxDia.Length; d++) maxDia[d] += f.PorDia[d];
            }
            var maxDiaUsd = maxDia.Max();

            // The system-wide per-user cap as a share of the company cap, rounded to one decimal:
            // a user cap of 10 over a company cap of 200 gives 5.0.
            decimal? cupoRepartido = tieneCupo && topes.Usuario is > 0m
                ? Math.Round(topes.Usuario.Value / topes.Empresa!.Value * 100m, 1) : null;
            var todosModo = reparto.Todos is { } tt ? tt == -1m ? "sin" : "porcentaje" : "sabio";

            var usuarios = new List<IaEmpresaUsuarioDTO>();
            foreach (var u in logins)
            {
                var del = porUsuario.GetValueOrDefault(u.Numero);
                // An enabled user with no usage this month is left out of the list.
                if (u.Habili == true && del is null) continue;

                var f = del is null ? null : CupoIa.Juntar(u.Login ?? string.Empty, del);
                var usado = f?.Usd ?? 0m;
                var clave = RepartoCupoIa.Clave("0", u.Numero);
                // A stored -1 marks a user with no cap, a positive value is the user's own
                // percentage, and no entry means the user follows the shared setting.
                var propio = reparto.Usuarios.TryGetValue(clave, out var p) ? p : (decimal?)null;
                var tope = RepartoCupoIa.TopeUsd(reparto, topes.Empresa, topes.Usuario, clave);
                // Day bars are scaled against the company's busiest day, not the user's own: with
                // a busiest day of 20 USD, a user who spent 5 on that day gets 0.25.
                var porDia = f?.PorDia ?? new decimal[31];

                usuarios.Add(new IaEmpresaUsuarioDTO
                {
                    Numero = u.Numero,
                    Login = (u.Login ?? string.Empty).Trim(),
                    Nombre = string.IsNullOrWhiteSpace(u.Nombre) ? (u.Login ?? string.Empty).Trim() : u.Nombre.Trim(),
                    Grupos = grupos.GetValueOrDefault(u.Numero) ?? string.Empty,
                    EsSupervisor = u.Esroot == true,
                    PuedeUsarSelrovik = u.Esroot == true
                        || (puedenUsarSelrovik.GetValueOrDefault(u.Numero)?.GetValueOrDefault(capacidad.Codigo) ?? false),
                    TopeModo = propio is null ? "todos" : propio.Value == -1m ? "sin" : "propio",
                    TopePropio = propio is > 0m ? propio : null,
                    TopePorcentaje = tieneCupo && tope is > 0m
                        ? Math.Round(tope.Value / topes.Empresa!.Value * 100m, 1) : null,
                    UsoDelCupo = tieneCupo ? AporteEnPorcentaje(usado, topes.Empresa!.Value) : null,
                    UsoDeSuTope = tope is > 0m ? AporteEnPorcentaje(usado, tope.Value) : null,
                    Participacion = AporteEnPorcentaje(usado, totalUsd),
                    Consultas = f?.Consultas - f?.ConsultasMail ?? 0,
                    ConsultasMail = f?.ConsultasMail ?? 0,
                    PorDia = porDia.Select(d => maxDiaUsd > 0 ? (double)Math.Round(d / maxDiaUsd, 3) : 0).ToList(),
                    Ultima = f?.Ultima,
                });
            }

            // Consultas counts non-mail queries, because mail queries are subtracted from the
            // total and reported apart.
            return new IaEmpresaUsoDTO
            {
                Success = true,
                Mes = mes.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                SeRenueva = mes.AddMonths(1).ToDateTime(TimeOnly.MinValue),
                TieneCupo = tieneCupo,
                CupoUsado = tieneCupo ? AporteEnPorcentaje(totalUsd, topes.Empresa!.Value) : null,
                Proyeccion = tieneCupo && mes == CupoIa.MesActual()
                    ? Proyectar(totalUsd, topes.Empresa!.Value) : null,
                TodosModo = todosModo,
                // lo que el usuario choca: el de los que no tienen topes propios (C-86)
                TodosPorcentaje = todosModo switch
                {
                    "porcentaje" => reparto.Todos,
                    "sin" => null,
                    _ => cupoRepartido,
                },
                TodosDeSabio = cupoRepartido,
                Consultas = consumo.Sum(f => f.Consultas - f.ConsultasMail),
                ConsultasMail = consumo.Sum(f => f.ConsultasMail),
                PorDia = maxDia.Select(d => maxDiaUsd > 0 ? (double)Math.Round(d / maxDiaUsd, 3) : 0).ToList(),
                UsoTienda = AporteEnPorcentaje(sinCuenta, totalUsd),
                Usuarios = usuarios
                    .OrderByDescending(x => x.Participacion).ThenByDescending(x => x.PuedeUsarSelrovik)
                    .ThenBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList(),
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is rethrown by the filter above; any other error is logged and turned
            // into a failure DTO.
            MyLogger.logger.Error(ex, "IA de la empresa: no se pudo leer {Alias}", alias);
            return new IaEmpresaUsoDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudo leer el uso de IA de la empresa.", ex, 500),
            };
        }
    }

    /// <summary>
    /// Reparte el cupo de la empresa entre sus usuarios. El cupo es de la empresa:
    /// este módulo no lo cambia.
    /// </summary>
    public async Task<IaEmpresaUsoDTO> GrabarAsync(string alias, IaEmpresaRepartoDTO cambio, CancellationToken ct)
    {
        // The split is stored as percentages of the company cap, so saving is refused when no
        // positive cap exists.
        if (_cupo.TopesDe(alias).Empresa is not > 0m)
            return Fallo("Tu empresa no tiene un cupo mensual de IA: los topes se reparten sobre ese cupo. Pedíselo a Sabio.");

        var f = new RepartoCupoIa.Reparto();

        var todos = cambio.TodosModo;
        // A "sabio" mode stores null. Any other mode that does not resolve to a value is rejected,
        // and that includes a null or unknown mode.
        var todosValor = todos == "sin" ? (decimal?)-1m
            : todos == "porcentaje" ? Valido(cambio.TodosPorcentaje) : null;
        if (todos != "sabio" && todosValor is null)
            return Fallo($"El tope para todos va entre {0.5m:0.#} % y 100 % del cupo.");
        f.Todos = todosValor;

        await using (var db = _bases.CreateDbContext(alias))
        {
            var numeros = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero > 0)
                .Select(u => u.Numero)
                .ToListAsync(ct);
            var existentes = numeros.ToHashSet();

            // Validation returns on the first bad entry, before anything is saved. If a user
            // appears twice, the later entry overwrites the earlier one.
            foreach (var u in cambio.Usuarios ?? new List<IaEmpresaTopeDTO>())
            {
                if (!existentes.Contains(u.Numero))
                    return Fallo($"El usuario {u.Numero} no existe.");

                var clave = RepartoCupoIa.Clave("0", u.Numero);
                switch (u.Modo)
                {
                    case "sin":
                        f.Usuarios[clave] = -1m;
                        break;
                    case "propio":
                        if (Valido(u.Porcentaje) is not { } p)
                            return Fallo($"El tope de cada uno va entre {0.5m:0.#} % y 100 % del cupo.");
                        f.Usuarios[clave] = p;
                        break;
                    case "todos":
                        break;
                    default:
                        return Fallo($"El tope de cada uno va entre {0.5m:0.#} % y 100 % del cupo.");
                }
            }
        }

        var actual = await _reparto.LeerAsync(alias, ct);
        // Keys not starting with 'I' (other user types, which this request does not carry) are
        // kept from what is stored, and so are the templates; every 'I' key is rebuilt from this
        // request, so a user who is not sent loses any cap they had.
        foreach (var (clave, valor) in actual.Usuarios.Where(x => !x.Key.StartsWith('I')))
            f.Usuarios[clave] = valor;
        f.Plantillas = actual.Plantillas;

        // A non-null result from GuardarAsync is an error message and is reported as a server
        // error.
        if (await _reparto.GuardarAsync(alias, f, ct) is { } error)
            return new IaEmpresaUsoDTO { Success = false, Error = CreateGenericError(error, null, 500) };

        // The current month is re-read so the caller gets the saved split together with the latest
        // usage.
        return await LeerAsync(alias, CupoIa.MesActual(), ct);
    }

    /// <summary>
    /// Accepts 0.5 to 100 inclusive and rounds to one decimal with the default banker's rounding,
    /// so 12.34 becomes 12.3, 12.25 becomes 12.2 and 0.4 returns null.
    /// </summary>
    private static decimal? Valido(decimal? pct)
        => pct is >= 0.5m and <= 100m ? Math.Round(pct.Value, 1) : null;

    /// <summary>
    /// Cuánto quedaría usado a fin de mes a este ritmo: el uso del mes, extendido
    /// a los días que faltan, como porcentaje del cupo.
    /// </summary>
    private static double? Proyectar(decimal usado, decimal cupoEmpresa)
    {
        // Local server time is used to measure how far the month has run.
        var hoy = DateTime.Now;
        var dias = DateTime.DaysInMonth(hoy.Year, hoy.Month);
        // Elapsed days as a fraction: on day 11 at 12:00 this gives 10.5.
        var transcurridos = (decimal)(hoy.Day - 1 + hoy.TimeOfDay.TotalHours / 24.0);

        if (transcurridos < 1) return null; // el primer día no anticipa el mes

        // Example: 35 USD used after 10.5 days of a 30-day month projects to 100 USD, and against
        // a 200 USD cap that is 50.0.
        return (double)Math.Round(usado / transcurridos * dias / cupoEmpresa * 100m, 1);
    }

    /// <summary>
    /// These are reported as parameter errors, as opposed to the server errors used when reading or
    /// saving fails.
    /// </summary>
    private static IaEmpresaUsoDTO Fallo(string mensaje)
        => new() { Success = false, Error = CreateParameterError(mensaje) };

    /// <summary>
    /// Returns 0 when the whole is zero or negative, which covers a month with no spending.
    /// Otherwise it rounds to one decimal, e.g. 3 of 40 gives 7.5.
    /// </summary>
    internal static double AporteEnPorcentaje(decimal parte, decimal todo)
        => todo > 0m ? (double)Math.Round(parte / todo * 100m, 1) : 0;
}
