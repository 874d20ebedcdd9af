using Microsoft.AspNetCore.Http;
using SabioAPI.RalbeTia;
using QuataTia;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>
    /// Cuelga un contexto “de un usuario” de Selrovik en cualquier llamada, para que los servicios que leen de HttpContext<br/>
    /// trabajen como ese usuario. Así NO hace falta tocar los servicios que ya existen, y sin reflection.
    /// </summary>
    public sealed class MercadoLibreOperador
    {
        private readonly IHttpContextAccessor _http;
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly Microsoft.Extensions.DependencyInjection.IServiceScopeFactory _scopes;
        public MercadoLibreOperador(IHttpContextAccessor http, ISabioDbContextFactory dbFactory,
            Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopes)
        {
            _http = http; _dbFactory = dbFactory; _scopes = scopes;
        }

        /// <summary>
        /// Ejecuta la acción como el usuario: en un hilo aparte, sin el flujo del contexto actual, se fija el HttpContext<br/>
        /// del usuario y se crea un scope propio cuyos servicios se pasan a la acción.
        /// </summary>
        public async Task<T> ComoUsuarioAsync<T>(string alias, int usuarioId, Func<IServiceProvider, Task<T>> accion, CancellationToken ct = default)
        {
            // Throws when neither the given user nor any enabled root exists, so the action never
            // runs without a user.
            var contexto = await ContextoAsync(alias, usuarioId, ct) ?? throw new InvalidOperationException("La empresa no tiene un usuario con el que grabar lo de Mercado Libre.");
            Task<T> tarea;
            // Suppressing flow keeps the caller's AsyncLocal values, including any current
            // HttpContext, out of the new task, so setting the accessor inside cannot leak into
            // the caller's request.
            using (System.Threading.ExecutionContext.SuppressFlow())
            {
                tarea = Task.Run(async () =>
                {
                    // Set first, before any service resolves, because services read the user from
                    // the accessor when they are built or called.
                    _http.HttpContext = contexto;
                    using var scope = _scopes.CreateScope();
                    // The context's RequestServices points at this scope, so anything resolved
                    // through HttpContext gets the same scoped instances as the action.
                    contexto.RequestServices = scope.ServiceProvider;
                    return await accion(scope.ServiceProvider);
                }, ct);
            }
            return await tarea;
        }

        /// <summary>
        /// El usuario por el que va lo mío de Mercado Libre: <br/>
        /// [1] el usuario indicado, si no tiene Habili marcado, o<br/>[2] el primer root que hay en Selrovik.
        /// </summary>
        private async Task<DefaultHttpContext?> ContextoAsync(string alias, int usuarioId, CancellationToken ct)
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            // Habili != true also accepts null, so only users with Habili set to true are skipped.
            // If usuarioId matches nobody, the enabled root with the lowest Numero is used.
            var u = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == usuarioId && u.Habili!= true)
                .Select(u => new
                {
                    u.Numero,
                    u.Login,
                    Root = u.Esroot == true
                })
                .FirstOrDefaultAsync(ct)
                ?? await db.Usuarios.AsNoTracking()
                    .Where(u => u.Esroot == true && u.Habili != true)
                    .OrderBy(u => u.Numero)
                    .Select(u => new
                    {
                        u.Numero,
                        u.Login,
                        Root = true
                    })
                    .FirstOrDefaultAsync(ct);
            // Login is trimmed before it goes into the identity, so padded values from the
            // database do not carry through.
            return u is null ? null : SelrovikIdentidad.Contexto(alias, u.Login.Trim(), u.Numero, u.Root, "MercadoLibre");
        }
    }
}
