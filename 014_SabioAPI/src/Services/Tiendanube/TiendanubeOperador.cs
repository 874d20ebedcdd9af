using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

// Resuelve, a partir de una conexión de Tiendanube, con qué usuario de su Alias (y por tanto
// con qué base) opera el socket, y ejecuta acciones en ese contexto.
public sealed class TiendanubeOperador
{
    private readonly IHttpContextAccessor _http;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IServiceScopeFactory _scopes;

    public TiendanubeOperador(IHttpContextAccessor http, ISabioDbContextFactory dbFactory,
        IServiceScopeFactory scopes)
    {
        _http = http;
        _dbFactory = dbFactory;
        _scopes = scopes;
    }

    // Usuario habilitado de Sabio con el que se opera la conexión. Se resuelve así: el usuario
    // de la conexión si la conexión lo indica, y si no el usuario que conectó la tienda; como
    // recurso final, el primer usuario root.
    public async Task<Usuario?> UsuarioAsync(string alias, TiendanubeConexion conexion, CancellationToken ct)
    {
        await using var db = _dbFactory.CreateDbContext(alias);

        // Enabled means Habili is null or false; every lookup below, including the root fallback,
        // is limited to these users.
        var habilitados = db.Usuarios.AsNoTracking()
            .Where(u => u.Habili == null || u.Habili == false);

        IQueryable<UsuariosModel>? filtro = null;
        // An explicit user id takes precedence over the login that connected the shop; zero or
        // negative means none was set.
        if (conexion.UsuarioId > 0)
        {
            filtro = habilitados.Where(u => u.Numero == conexion.UsuarioId);
        }
        else if (!string.IsNullOrWhiteSpace(conexion.Tienda.ConectadaPor))
        {
            filtro = habilitados.Where(u => u.Login == conexion.Tienda.ConectadaPor);
        }

        var encontrado = filtro is null
            ? null
            : await filtro
                .Select(u => new { u.Numero, u.Login, u.Esroot })
                .FirstOrDefaultAsync(ct);

        // Also reached when the chosen user exists but is disabled or missing, not only when no
        // filter applied.
        encontrado ??= await habilitados
            .Where(u => u.Esroot == true)
            .OrderBy(u => u.Numero)
            .Select(u => new { u.Numero, u.Login, u.Esroot })
            .FirstOrDefaultAsync(ct);

        return encontrado is null
            ? null
            : new Usuario(encontrado.Numero, encontrado.Login.Trim(), encontrado.Esroot == true);
    }

    // Ejecuta una acción dentro del contexto de Alias y del usuario indicado, con su propio
    // scope. Corre en un hilo aparte, con la ejecución suprimida para que nada de ese trabajo
    // dependa del contexto de quien la llama.
    //
    // El hilo nuevo arranca sin sesión HTTP: por eso aquí se prepara un HttpContext propio, con
    // el Alias, el usuario y el tipo Interno.
    public async Task<T> ComoAsync<T>(string alias, Usuario usuario, Func<IServiceProvider, Task<T>> accion,
        CancellationToken ct)
    {
        var claims = new List<Claim>
        {
            new("Alias", alias),
            new("User", usuario.Login),
            new("TipoUsuario", "0",
                "http://www.w3.org/2001/XMLSchema#integer32"),
            new("UserId", usuario.Numero.ToString(),
                "http://www.w3.org/2001/XMLSchema#integer32"),
            new("role", "Interno")
        };
        if (usuario.Root)
        {
            claims.Add(new Claim("role", "InternoRoot"));
        }

        var contexto = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Tiendanube", "User", "role"))
        };

        Task<T> tarea;
        // Without suppression the caller's async-local state, including its HttpContext, would
        // flow into the new task and be overwritten there.
        using (System.Threading.ExecutionContext.SuppressFlow())
        {
            tarea = Task.Run(async () =>
            {
                // Set inside the task so the assignment stays in this task's own flow and does not
                // replace the caller's context.
                _http.HttpContext = contexto;
                // The scope lives until the action completes, so services it hands out must not be
                // kept after it returns.
                using var scope = _scopes.CreateScope();
                contexto.RequestServices = scope.ServiceProvider;
                return await accion(scope.ServiceProvider);
            }, ct);
        }
        return await tarea;
    }

    // En la tabla de Usuarios de su Alias
    public sealed record Usuario(short Numero, string Login, bool Root);
}
