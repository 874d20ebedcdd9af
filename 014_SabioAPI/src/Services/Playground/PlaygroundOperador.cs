using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Decide, en una operación concreta, qué usuario hay *detrás* de la petición.
///
/// <para>Entra como el usuario interno <c>seldetia</c> de la BBDD indicada por el alias, con una
/// identidad marcada como interna.</para>
/// </summary>
public sealed class PlaygroundOperador
{
    private readonly IHttpContextAccessor _http;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IServiceScopeFactory _scopes;

    public PlaygroundOperador(
        IHttpContextAccessor http, ISabioDbContextFactory dbFactory, IServiceScopeFactory scopes)
    {
        _http = http;
        _dbFactory = dbFactory;
        _scopes = scopes;
    }

    /// <summary>
    /// Ejecuta <paramref name="accion"/> como el usuario <c>seldetia</c>. Lo hace en una tarea aparte
    /// con el flujo del contexto suprimido: la identidad y el ámbito nuevos viven solo allí, de modo
    /// que no contaminan la petición real.
    /// </summary>
    public async Task<T> ComoSeldetiaAsync<T>(
        string alias, Func<IServiceProvider, Task<T>> accion, CancellationToken ct)
    {
        var contexto = await ContextoAsync(alias, ct)
            ?? throw new InvalidOperationException(
                $"La demo «{alias}» no tiene el usuario seldetia: no hay con quién configurarla.");

        Task<T> tarea;
        // Suppressing flow keeps the caller's AsyncLocal values, including the accessor's current
        // HttpContext, out of the task, and keeps the task's changes from flowing back into the
        // real request.
        using (System.Threading.ExecutionContext.SuppressFlow())
        {
            tarea = Task.Run(async () =>
            {
                // This assignment is seen only by this task's async flow, so the real request
                // keeps its own context.
                _http.HttpContext = contexto;

                using var ambito = _scopes.CreateScope();
                // Services resolved through the context come from the same new scope. The scope is
                // disposed only after the awaited accion finishes.
                contexto.RequestServices = ambito.ServiceProvider;

                return await accion(ambito.ServiceProvider);
            }, ct);
        }

        // The await sits outside the using because the flow suppression must be undone on the same
        // thread, before any await.
        return await tarea;
    }

    /// <summary>
    /// Un <see cref="HttpContext"/> con el usuario <c>seldetia</c> de esa BBDD, o <c>null</c> si no existe.
    /// Lo construyo a mano para marcarlo como <i>interno</i> (roles <c>Interno</c> e <c>InternoRoot</c>).
    /// </summary>
    public async Task<DefaultHttpContext?> ContextoAsync(string alias, CancellationToken ct)
    {
        await using (var db = _dbFactory.CreateDbContext(alias))
        {
            var seldetia = await db.Usuarios.AsNoTracking()
                .Where(u => u.Login == "seldetia")
                .Select(u => new { u.Numero })
                .FirstOrDefaultAsync(ct);

            // A null result makes ComoSeldetiaAsync throw InvalidOperationException.
            if (seldetia is null) return null;

            var claims = new List<Claim>
            {
                new("Alias", alias),
                new("User", "seldetia"),
                new("TipoUsuario", "0", ClaimValueTypes.Integer32),
                new("UserId", seldetia.Numero.ToString(), ClaimValueTypes.Integer32),
                new("role", "Interno"),
                new("role", "InternoRoot"),
            };

            // A non-empty authentication type makes IsAuthenticated true. "User" and "role" set
            // which claims give Name and IsInRole.
            return new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Playground", "User", "role")),
            };
        }
    }
}
