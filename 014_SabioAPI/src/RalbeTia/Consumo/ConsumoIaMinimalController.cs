using System.Globalization;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using SabioAPI.Services;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Consumo;

// ---------------------------------------------------------------------------
// El tablero de dinero en AgentsIA.
//
//   GET /ralbetia/uso          el propio: tu cupo del mes y tu consumo al día
//   GET /ralbetia/uso/empresa  el de todos: quién usó cuánto (sólo supervisor o ABMSEGURI)
// =============================================================================
public static class ConsumoIaMinimalController
{
    /// Hasta dónde mira hacia atrás, en meses.
    private const int MesesAtras = 12;

    /// El permiso que da derecho a mirar lo de toda la empresa.
    private const string UseCaseSeguridad = "ABMSEGURI";

    /// Quién ve los dólares.
    internal const string AliasVeDolares = "seldetia";

    public static void Map(WebApplication app)
    {
        _ = app.MapGet("/ralbetia/uso", [Authorize(AuthenticationSchemes = "Bearer")] async ([FromQuery] string? mes,
                [FromServices] CupoIa cupo, [FromServices] SabioAPI.Services.ISistemaConfigService sistema,
                [FromServices] IConfiguration configuration, HttpContext context) =>
            {
                Yo? yo = Identidad(context);
                if (yo is null) { return Results.Unauthorized(); }

                DateOnly? m = Mes(mes);
                if (m is null) { return Results.BadRequest(new { error = "El mes va como yyyy-MM, de los últimos 12." }); }

                bool equipo = EmpresasConsultaCruzada.Permite(configuration, yo.Alias);
                bool dolares = VeDolares(yo.Alias);
                // El tipo de cuenta del token, para el cupo y para el aviso.
                string? tipo = context.User.FindFirst("TipoUsuario")?.Value;

                CupoIa.Estado estado = await cupo.EstadoDeAsync(yo.Alias, yo.Login, yo.Numero, tipo, equipo,
                    m, context.RequestAborted);

                // Configured cross-company access already implies the company view, so the admin
                // lookup is skipped.
                bool conEmpresa = equipo || await AdministraAsync(sistema, context, yo.Alias);
                QuataTia.DTOs.RalbeTia.AgentUsoDTO dto = new()
                {
                    Mes = m.Value.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    SeRenueva = estado.SeRenueva.ToDateTime(TimeOnly.MinValue),
                    Tuyo = Medida(estado.Usuario.Usd, estado.Topes.Usuario, dolares),
                    Empresa = conEmpresa ? Medida(estado.UsdEmpresa, estado.Topes.Empresa, dolares) : null,
                    Consultas = estado.Usuario.Consultas,
                    ConsultasMail = estado.Usuario.ConsultasMail,
                    PorDia = Relativo(estado.Usuario.PorDia, m.Value),
                    Agotado = m == CupoIa.MesActual() && estado.Agotado,
                    SinTope = equipo,
                    PuedeVerEmpresa = conEmpresa,
                    Usd = dolares ? Math.Round(estado.Usuario.Usd, 2) : null,
                };
                dto.Aviso = Aviso(dto, estado, CupoIa.EsInterno(tipo));
                return Results.Ok(dto);
            })
            .WithTags("RalbeTia")
            .WithName("GetRalbeTiaUso");

        // Quién de la empresa usó cuánto.
        _ = app.MapGet("/ralbetia/uso/empresa", [Authorize(AuthenticationSchemes = "Bearer")] async ([FromQuery] string? mes,
                [FromServices] ConsumoIaMensual consumo, [FromServices] CupoIa cupo,
                [FromServices] SabioAPI.Services.ISistemaConfigService sistema, [FromServices] ISabioDbContextFactory bases,
                [FromServices] RepartoCupoIa reparto, [FromServices] MiembrosTienda tienda,
                [FromServices] IConfiguration configuration, HttpContext context) =>
            {
                Yo? yo = Identidad(context);
                if (yo is null) { return Results.Unauthorized(); }

                // Sólo el supervisor o quien administra la seguridad, salvo con la clave de configuración.
                bool equipo = EmpresasConsultaCruzada.Permite(configuration, yo.Alias);
                // Configured access bypasses the supervisor and permission check.
                if (!equipo && !await AdministraAsync(sistema, context, yo.Alias))
                {
                    return Results.Json(new { error = "El uso de toda la empresa lo ve el supervisor o quien administra la seguridad." },
                        statusCode: 403);
                }

                DateOnly? m = Mes(mes);
                if (m is null) { return Results.BadRequest(new { error = "El mes va como yyyy-MM, de los últimos 12." }); }

                bool dolares = VeDolares(yo.Alias);
                CupoIa.Topes topes = cupo.TopesDe(yo.Alias);
                RepartoCupoIa.Reparto repartido = await reparto.LeerAsync(yo.Alias, context.RequestAborted);

                // Company consumption is grouped per person before anything is summed.
                List<Fila> filas = await PorUsuarioAsync(bases, yo.Alias, consumo.DeEmpresa(yo.Alias, m.Value));

                MiembrosTienda.Tienda deLaTienda = await tienda.LeerAsync(yo.Alias, context.RequestAborted);
                // The company total is the sum of the grouped rows. It drives Participacion and
                // the company percentage.
                decimal total = filas.Sum(f => f.Consumo.Usd);

                // El uso de cada día, sumado entre todos.
                decimal[] porDia = new decimal[31];
                foreach (Fila f in filas)
                {
                    // Every consumption row is assumed to carry at least 31 daily values; fewer
                    // would throw here.
                    for (int i = 0; i < porDia.Length; i++) { porDia[i] += f.Consumo.PorDia[i]; }
                }

                // El tope de cada fila: sin número, el de su plantilla si es de la tienda o el del
                // usuario; con número, el que le toca en el reparto.
                decimal? TopeDe(Fila fila)
                {
                    // A zero number means the login was not found among the company's users,
                    // because GetValueOrDefault yields 0. Such a row takes its template's cap if
                    // the mail is a store member, and the plain per-user cap otherwise.
                    if (fila.Numero <= 0)
                    {
                        return deLaTienda.PorMail.TryGetValue(fila.Consumo.Usuario, out MiembrosTienda.Miembro? miembro)
                            ? RepartoCupoIa.TopeCadaUsd(repartido, topes.Empresa, topes.Usuario, miembro.Plantilla)
                            : topes.Usuario;
                    }
                    // A row with a known number takes its share of the allocation, keyed by Clave
                    // with "0" and that number.
                    return RepartoCupoIa.TopeUsd(repartido, topes.Empresa, topes.Usuario, RepartoCupoIa.Clave("0", fila.Numero));
                }

                // Cuánto usó cada uno, y cuánto de su tope lleva.
                QuataTia.DTOs.RalbeTia.AgentUsoUsuarioDTO Usuario(Fila f)
                {
                    decimal? tope = TopeDe(f);
                    return new QuataTia.DTOs.RalbeTia.AgentUsoUsuarioDTO
                    {
                        Usuario = f.Consumo.Usuario,
                        Nombre = f.Nombre,
                        Consultas = f.Consumo.Consultas,
                        Participacion = total > 0 ? (double)(f.Consumo.Usd / total) : 0d,
                        PorcentajeDeSuTope = tope is decimal t && t > 0 ? Porcentaje(f.Consumo.Usd, t) : null,
                        Usd = dolares ? Math.Round(f.Consumo.Usd, 2) : null,
                        Ultima = f.Consumo.Ultima,
                    };
                }

                return Results.Ok(new QuataTia.DTOs.RalbeTia.AgentUsoEmpresaDTO
                {
                    Mes = m.Value.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    SeRenueva = m.Value.AddMonths(1).ToDateTime(TimeOnly.MinValue),
                    Cupo = Medida(total, topes.Empresa, dolares),
                    TopePorUsuario = filas.Any(f => TopeDe(f) > 0),
                    Consultas = filas.Sum(f => f.Consumo.Consultas),
                    UsuariosActivos = filas.Count,
                    PorDia = Relativo(porDia, m.Value),
                    VeDolares = dolares,
                    Usuarios = filas.OrderByDescending(f => f.Consumo.Usd).Select(Usuario).ToList(),
                });
            })
            .WithTags("RalbeTia")
            .WithName("GetRalbeTiaUsoEmpresa");
    }

    /// El usuario, desde los claims: alias, login y número.
    private static Yo? Identidad(HttpContext context)
    {
        string? alias = ApiUseCaseAuthorization.GetAliasFromClaims(context);
        string? login = context.User.FindFirst("User")?.Value;
        // Both alias and login are required; without either the caller gets 401.
        return !string.IsNullOrWhiteSpace(alias) && !string.IsNullOrWhiteSpace(login)
            ? new Yo(alias, login, CupoIa.NumeroDe(context.User))
            : null;
    }

    /// Si el alias es el que ve los dólares.
    private static bool VeDolares(string alias) =>
        string.Equals(alias.Trim(), AliasVeDolares, StringComparison.OrdinalIgnoreCase);

    /// Sólo cuentas de tipo 0: el supervisor, o quien tiene el permiso `ABMSEGURI`.
    internal static async Task<bool> AdministraAsync(SabioAPI.Services.ISistemaConfigService sistema, HttpContext context, string alias)
    {
        // Only a token whose TipoUsuario parses as 0 can administer. Any other value, or none,
        // returns false without asking the service.
        if (!int.TryParse(context.User.FindFirst("TipoUsuario")?.Value, out int tipo) || tipo != 0) { return false; }
        bool supervisor = await sistema.EsUsuarioSupervisorAsync(alias);
        // Supervisors short-circuit the permission lookup. A missing permission entry counts as
        // false.
        return supervisor
            || (await sistema.CheckPermisosAsync(alias, new List<string> { UseCaseSeguridad }))
                .GetValueOrDefault(UseCaseSeguridad);
    }

    /// El mes pedido como yyyy-MM; vacío es el actual, y null si no se entiende o no es de los
    /// últimos 12.
    internal static DateOnly? Mes(string? mes)
    {
        DateOnly ahora = CupoIa.MesActual();
        // Blank or missing input means the current month.
        if (string.IsNullOrWhiteSpace(mes)) { return ahora; }

        // Adding "-01" turns yyyy-MM into the first of the month, so it compares with MesActual.
        // Accepted range: the current month and the twelve before it, thirteen months in all.
        // Future months and anything else yield null.
        if (!DateOnly.TryParseExact(mes.Trim() + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly m)
            || m > ahora || m < ahora.AddMonths(-MesesAtras))
        {
            return null;
        }
        return m;
    }

    /// La medida en usd y con su tope, si hay uno, a porcentaje entero que no pasa de 100.
    private static QuataTia.DTOs.RalbeTia.AgentUsoMedidaDTO? Medida(decimal usd, decimal? tope, bool conDolares) =>
        tope is > 0
            ? new QuataTia.DTOs.RalbeTia.AgentUsoMedidaDTO
            {
                Porcentaje = Porcentaje(usd, tope.Value),
                Usd = conDolares ? Math.Round(usd, 2) : null,
                TopeUsd = conDolares ? tope.Value : null,
            }
            : null;

    /// <summary>
    /// Callers only pass a positive cap, since zero would divide by zero. Example: 9.95 of 10 gives
    /// 99.5, which rounds away from zero to 100. Anything over the cap is clamped to 100.
    /// </summary>
    private static int Porcentaje(decimal usd, decimal tope) =>
        (int)Math.Min(100, Math.Round(usd / tope * 100m, MidpointRounding.AwayFromZero));

    /// Cada día, contra el más usado del mes: son los días que lleva el mes y no los 31.
    private static List<double> Relativo(decimal[] porDia, DateOnly mes)
    {
        int dias = DateTime.DaysInMonth(mes.Year, mes.Month);
        // DefaultIfEmpty keeps Max from throwing on an empty sequence. Take(dias) leaves out the
        // slots past the month's last day, e.g. days 29 to 31 of a 28-day month. With a max of 4
        // and a day at 2, that day shows 0.5.
        decimal max = porDia.Take(dias).DefaultIfEmpty(0m).Max();
        return porDia.Take(dias).Select(d => max > 0 ? Math.Round((double)(d / max), 3) : 0d).ToList();
    }

    /// El aviso del tablero: tope agotado, o poco uso restante en el mes vigente.
    private static string? Aviso(QuataTia.DTOs.RalbeTia.AgentUsoDTO dto, CupoIa.Estado estado, bool interno)
    {
        string cuando = dto.SeRenueva.ToString("d/M", CultureInfo.InvariantCulture);

        if (dto.Agotado)
        {
            // Internal accounts whose company fraction reached 1 are told the company ran out.
            // Everyone else is told their own cap did.
            return interno && estado.FraccionEmpresa >= 1m
                ? $"Tu empresa llegó al tope de IA del mes. Vuelve el {cuando}."
                : $"Llegaste a tu tope de IA del mes. Vuelve el {cuando}.";
        }

        // The warning follows the tightest of user, company and template fractions. At 0.8 or
        // more, e.g. 8 of 10 usd, it fires, but only for the current month.
        decimal fraccion = Math.Max(Math.Max(estado.FraccionUsuario, estado.FraccionEmpresa), estado.FraccionPlantilla);
        return fraccion >= 0.8m && dto.Mes == CupoIa.MesActual().ToString("yyyy-MM", CultureInfo.InvariantCulture)
            ? $"Te queda poco uso de IA este mes: se renueva el {cuando}."
            : null;
    }

    /// Quien consulta.
    private sealed record Yo(string Alias, string Login, int Numero);

    /// El consumo de un usuario del mes, con su nombre y su número.
    private sealed record Fila(ConsumoIaMensual.ConsumoUsuario Consumo, string Nombre, int Numero);

    /// Junta el consumo por login y le pone el nombre y el número de los usuarios de la base.
    private static async Task<List<Fila>> PorUsuarioAsync(ISabioDbContextFactory bases, string alias, IReadOnlyList<ConsumoIaMensual.ConsumoUsuario> filas)
    {
        Dictionary<string, (string Login, string Nombre)> porNumero = new(StringComparer.Ordinal);
        Dictionary<string, string> nombrePorLogin = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> numeroPorLogin = new(StringComparer.OrdinalIgnoreCase);

        // If reading the users fails, the dictionaries stay empty. Rows are then grouped by their
        // raw key, named by that key, and get number 0, which sends them to the store or per-user
        // cap.
        try
        {
            await using SabioDbContext.SabioDbContext db = bases.CreateDbContext(alias);
            // AsNoTracking: es leer, y no va a guardar nada.
            var listado = await db.Usuarios.AsNoTracking()
                .Select(u => new { u.Numero, u.Login, u.Nombre })
                .ToListAsync();

            foreach (var u in listado)
            {
                string login = (u.Login ?? string.Empty).Trim();
                string nombre = string.IsNullOrWhiteSpace(u.Nombre) ? login : u.Nombre.Trim();
                // The "#" prefix matches the way consumption names a user by number.
                porNumero[$"#{u.Numero}"] = (login, nombre);
                // Blank logins go only into porNumero, so they never become a lookup key for names
                // or numbers.
                if (login.Length > 0)
                {
                    nombrePorLogin[login] = nombre;
                    numeroPorLogin[login] = u.Numero;
                }
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Uso de IA: no se pudieron leer los usuarios de {Alias}", alias);
        }

        // Agrupa sin distinguir mayúsculas: el usuario dado por número pasa a su login, si se
        // conoce. El nombre y el número se buscan por ese login; si no se sabe, queda el login.
        return filas
            .GroupBy(f => porNumero.TryGetValue(f.Usuario, out (string Login, string Nombre) p) && p.Login.Length > 0
                ? p.Login : f.Usuario, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Fila(
                CupoIa.Juntar(g.Key, g),
                nombrePorLogin.GetValueOrDefault(g.Key) ?? g.Key,
                numeroPorLogin.GetValueOrDefault(g.Key)))
            .ToList();
    }
}
