using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Principal;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia
{
    /// <summary>
    /// Escrituras en la base de otra empresa: se hacen a nombre del usuario de soporte de esa base y quedan registradas en el log.
    /// </summary>
    public sealed class EscrituraCruzada : IEscrituraEnOtraEmpresa
    {
        /// <summary>
        /// Usuario de soporte que tiene que existir en la base ajena para poder grabar en ella.
        /// </summary>
        internal const string LoginSoporte = "seldetia";

        /// <param name="dbFactory">Para leer, en las bases ajenas, quién es el soporte: su número es el que va en "procesadopor".</param>
        public EscrituraCruzada(ISabioDbContextFactory dbFactory) => _dbFactory = dbFactory;

        private readonly ISabioDbContextFactory _dbFactory;

        /// <summary>
        /// Prefijos de las herramientas que trabajan sobre la sesión y no sobre la base de la otra empresa.
        /// </summary>
        private static readonly string[] PrefijosDeLaSesion = ["agenda_", "mail_", "crm_", "planner_", "playground_"];

        /// <summary>
        /// Herramientas que trabajan sobre la sesión, sin importar cuál sea su prefijo: no se ejecutan con el usuario de soporte.
        /// </summary>
        /// <remarks>
        /// "generar_archivo" / "generar_documento" graban en el bucket de la sesión y no tienen escrituras a otra base por sí mismas.
        /// </remarks>
        private static readonly HashSet<string> DeLaSesion = new(StringComparer.Ordinal)
        {
            "memoria", "trabajo_de_fondo", "tareas", "generar_archivo", "generar_documento"
        };

        /// <summary>
        /// Número del usuario de soporte por empresa, también cuando no está: se guarda por 10 minutos para no ir a la base en cada chequeo.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (short? Numero, DateTime Leido)> Numeros = new(StringComparer.OrdinalIgnoreCase);

        private static readonly TimeSpan VidaDelNumero = TimeSpan.FromMinutes(10);

        /// <summary>
        /// La solapa activa, por flujo asincrónico: por herramienta, no por mensaje.
        /// </summary>
        private static readonly AsyncLocal<Prestamo?> Actual = new();

        /// <summary>
        /// La solapa abierta en este flujo, si hay una. Disponer de lo que devuelve <c>Prestamo.Abrir</c> la cierra.
        /// </summary>
        internal static Prestamo? Vigente => Actual.Value;

        internal sealed record Prestamo(string Alias, ClaimsPrincipal Usuario)
        {
            /// <summary>
            /// El context con el usuario de soporte que devuelve <see cref="HttpContextAccessorConIdentidad"/> mientras la solapa está abierta.
            /// </summary>
            internal HttpContext? Contexto { get; set; }

            internal IDisposable Abrir()
            {
                var anterior = Actual.Value;
                Actual.Value = this;
                return new Cierre(anterior);
            }
        }

        private sealed class Cierre : IDisposable
        {
            private Prestamo? anterior;
            public Cierre(Prestamo? anterior) => this.anterior = anterior;
            public void Dispose() => Actual.Value = anterior;
        }

        /// <summary>
        /// Sólo un root de la empresa del equipo que consulta otra empresa puede escribir en ella.
        /// </summary>
        public bool Permite(AgentPrincipal principal) => principal.ConsultaOtraEmpresa && principal.EsEmpresaEquipo && principal.EsRoot;

        /// <summary>
        /// Si hay una solapa abierta sobre la empresa de datos del turno.
        /// </summary>
        public static bool Activa(ToolExecutionContext context) => Actual.Value is { } v && string.Equals(v.Alias, context.Principal.AliasDatos, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ejecuta la herramienta con el usuario de soporte de la otra empresa y deja en el log cada escritura hecha así.
        /// </summary>
        public async Task<ToolResult> EjecutarAsync(ToolDescriptor tool, ToolExecutionContext context, Func<Task<ToolResult>> ejecutar, CancellationToken cancellationToken)
        {
            // Session tools run with no borrowed identity, so whatever they write stays under the
            // operator's own session and never under the support user.
            if (EsDeLaSesion(tool.Name))
            {
                // Because this is an async method, changing the AsyncLocal here affects only this
                // call's flow. The caller's value comes back once the await returns, so nothing
                // leaks to later tools.
                Actual.Value = null;
                return await ejecutar().ConfigureAwait(false);
            }

            var aliasDatos = context.Principal.AliasDatos;
            // A null result means either the support user does not exist in that database or the
            // lookup failed. Both cases are handled the same way below.
            var numero = await NumeroSeldetiaAsync(_dbFactory, aliasDatos, cancellationToken).ConfigureAwait(false);
            if (numero is not short soporte)
            {
                //
                // No graba a nombre del operador: quedaría registrado como él. Las lecturas siguen sin el usuario de soporte.
                //
                if (tool.Category == ToolCategory.MutatingTool)
                    return ToolResult.Error(
                        $"En la empresa {aliasDatos} no está el usuario {LoginSoporte}: sin él no se graba desde acá (quedaría a " +
                        $"nombre de otra persona). Que lo den de alta como supervisor en esa base, o que lo cargue alguien que entre ahí.");
                // Read-only tools still run here, under the operator's identity and with no loan
                // open.
                return await ejecutar().ConfigureAwait(false);
            }

            // The loan is opened only for this tool's flow. Because of AsyncLocal semantics it is
            // not visible to the caller after the method returns, so each tool opens its own.
            Actual.Value = new Prestamo(aliasDatos, Usuario(aliasDatos, soporte));

            var resultado = await ejecutar().ConfigureAwait(false);

            // Only mutating tools that succeeded are logged. Failed writes and reads leave no
            // entry.
            if (tool.Category == ToolCategory.MutatingTool && !resultado.IsError)
                MyLogger.logger.Warning("Selrovik: {Persona} de {Sesion} grabó en {Alias} como {Soporte} con {Herramienta}", context.Principal.Usuario, context.Principal.Alias, aliasDatos, LoginSoporte, tool.Name);

            return resultado;
        }

        /// <summary>
        /// An exact name match uses the set. Otherwise an ordinal, case-sensitive prefix match is
        /// tried, so "agenda_x" counts as a session tool but "Agenda_x" does not.
        /// </summary>
        public bool EsDeLaSesion(string nombre) => DeLaSesion.Contains(nombre) || PrefijosDeLaSesion.Any(p => nombre.StartsWith(p, StringComparison.Ordinal));


        /// <summary>
        /// Para el runner: el mismo criterio y el mismo candado (sólo un root del equipo) para grabar una tarjeta en otra empresa.
        /// </summary>
        /// <remarks>
        /// Si la tarjeta es de la propia empresa, o ya hay una solapa abierta sobre la empresa de datos, no hace falta un préstamo nuevo.
        /// </remarks>
        internal static async Task<(Prestamo? Prestamo, string? Error)> ParaGrabarAsync(string? aliasClaims, string? aliasDatos, CancellationToken ct)
        {
            // No loan is needed for an empty target, for the caller's own company (compared
            // trimmed and ignoring case), or when the open loan already targets that alias.
            // Returning (null, null) means to proceed without changing identity.
            if (string.IsNullOrWhiteSpace(aliasDatos)
                || string.Equals(aliasClaims?.Trim(), aliasDatos.Trim(), StringComparison.OrdinalIgnoreCase)
                || Vigente is { } abierta && string.Equals(abierta.Alias, aliasDatos, StringComparison.OrdinalIgnoreCase))
                return (null, null);

            // A new HttpContextAccessor still reads the ambient request of the current flow.
            // Outside a request, for example in background work, there is none and the write is
            // refused.
            var contexto = new HttpContextAccessor().HttpContext;
            if (contexto is null)
                return (null, $"Esta tarjeta graba en {aliasDatos}, otra empresa: sólo se graba desde el chat del equipo de Sabio.");

            var servicios = contexto.RequestServices;
            // This applies the same gate as Permite, but it is read from the role claim and
            // configuration because no AgentPrincipal exists here.
            if (!contexto.User.IsInRole("InternoRoot") || !EmpresasConsultaCruzada.Permite(servicios.GetRequiredService<IConfiguration>(), aliasClaims))
                return (null, $"Esta tarjeta graba en {aliasDatos}, otra empresa: eso lo hace sólo un supervisor del equipo de Sabio.");

            // It shares the same per-alias cache as EjecutarAsync, so a missing support user is
            // reported consistently by both paths.
            if (await NumeroSeldetiaAsync(servicios.GetRequiredService<ISabioDbContextFactory>(), aliasDatos, ct).ConfigureAwait(false) is not short soporte)
                return (null, $"En la empresa {aliasDatos} no está el usuario {LoginSoporte}: sin él no se graba desde acá.");

            return (new Prestamo(aliasDatos, Usuario(aliasDatos, soporte)), null);
        }

        private static async Task<short?> NumeroSeldetiaAsync(ISabioDbContextFactory dbFactory, string alias, CancellationToken ct)
        {
            // A cached null, meaning the user is missing, is also honored for up to 10 minutes. A
            // user added in the meantime is seen only after the entry expires.
            if (Numeros.TryGetValue(alias, out var cache) && DateTime.UtcNow - cache.Leido < VidaDelNumero)
                return cache.Numero;
            try
            {
                //
                // "Login" puede venir con padding: se compara recortado y en minúsculas.
                //
                await using var db = dbFactory.CreateDbContext(alias);
                // FirstOrDefault yields null when no row matches. If several logins match after
                // trimming, only the first number is used.
                var numero = await db.Usuarios.AsNoTracking()
                    .Where(u => u.Login.Trim().ToLower() == LoginSoporte)
                    .Select(u => u.Numero)
                    .FirstOrDefaultAsync(ct).ConfigureAwait(false);
                // Results are cached only after a successful query. A failed read is not stored,
                // so the next check retries the database.
                Numeros[alias] = (numero, DateTime.UtcNow);
                return numero;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The error is logged and treated as a missing user, so mutating tools are refused
                // rather than run under the operator.
                MyLogger.logger.Error(ex, "Selrovik: no se pudo leer el usuario {Soporte} de {Alias}", LoginSoporte, alias);
                return null;
            }
        }

        /// <summary>
        /// The claims mirror a real login: the same alias as the target database, the support login
        /// and its number as UserId, with the Interno and InternoRoot roles. The name and role
        /// claim types are passed explicitly so that IsInRole and Name read "role" and "User".
        /// </summary>
        private static ClaimsPrincipal Usuario(string alias, short numero) => new(new ClaimsIdentity(
        [
            new Claim("Alias", alias),
            new Claim("User", LoginSoporte),
            new Claim("TipoUsuario", 0.ToString(), ClaimValueTypes.Integer32),
            new Claim("UserId", numero.ToString(), ClaimValueTypes.Integer32),
            new Claim("role", "Interno"),
            new Claim("role", "InternoRoot"),
        ], "SelrovikOtraEmpresa", "User", "role"));
    }

    /// <summary>
    /// Mientras hay una solapa abierta, devuelve un context con la identidad de soporte en <c>User</c> y los servicios, la cancelación y el
    /// identificador de la solicitud real.
    /// </summary>
    public sealed class HttpContextAccessorConIdentidad : IHttpContextAccessor
    {
        private readonly HttpContextAccessor _real = new();

        /// <summary>
        /// Code that resolves IHttpContextAccessor sees the support identity while a loan is open
        /// in its flow, and the real request context otherwise.
        /// </summary>
        public HttpContext? HttpContext
        {
            get
            {
                var http = _real.HttpContext;
                var solapa = EscrituraCruzada.Vigente;
                if (solapa is null || http is null)
                    return http;

                // The substitute context is built once per loan and kept on it, so repeated reads
                // within the same tool return the same object.
                return solapa.Contexto ??= new DefaultHttpContext
                {
                    User = solapa.Usuario,
                    RequestServices = http.RequestServices,
                    RequestAborted = http.RequestAborted,
                    TraceIdentifier = http.TraceIdentifier,
                };
            }
            // Assignments go to the real accessor and are not affected by the open loan.
            set => _real.HttpContext = value;
        }
    }
}
