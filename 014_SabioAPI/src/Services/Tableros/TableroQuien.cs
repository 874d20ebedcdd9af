using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Lo que <c>TablerosController</c> resuelve del request: quién está editando
/// y el contexto de la sesión (UC activo) — leído UNA vez y reutilizado en la
/// vista y en el editor, para no repetirlo en cada acción.
/// </summary>
public sealed record TableroQuien(
    string Alias,
    int Tipo,                          // 0 = interno, 1 = externo (claim TipoUsuario)
    int UserId,
    string Usuario,
    bool EsRoot,
    bool PuedeDisenar,                 // permiso ABMTABLERO del que mira
    Func<string, Task<bool>> TienePermiso,  // «quien» llega al repo como delegado
    string UseCaseContexto)            // la sesión con la que se opera
{
    /// <summary>Interno = TipoUsuario 0; externo = 1.</summary>
    public bool EsInterno => Tipo == 0;

    /// <summary>Quién mira, o null si el request no trae alias.</summary>
    public static async Task<TableroQuien?> DesdeHttpAsync(HttpContext http,
        ISistemaConfigService sistema)
    {
        ClaimsPrincipal user = http.User;
        string alias = user.GetAlias();
        // Without an alias nobody can be resolved, so no context is built and the caller gets null
        // instead of an object with empty fields.
        if (string.IsNullOrWhiteSpace(alias)) return null;

        // A missing or non-numeric TipoUsuario falls back to 0, which counts the user as internal;
        // UserId likewise falls back to 0.
        int tipo = int.TryParse(user.FindFirstValue("TipoUsuario"), out int t) ? t : 0;
        int id = int.TryParse(user.FindFirstValue("UserId"), out int i) ? i : 0;
        bool root = user.IsInRole("InternoRoot");
        // Root can always design; otherwise only internal users are checked, so an external user
        // never gets the permission lookup.
        bool disenar = root || (tipo == 0 && await sistema.TienePermisoAsync(
            alias, "ABMTABLERO"));

        // The delegate captures root and alias, so every later check for a root user succeeds
        // without a call and non-root checks always go to the service under this alias.
        return new TableroQuien(alias, tipo, id, user.GetUser() ?? string.Empty, root, disenar,
            codigo => root ? Task.FromResult(true) : sistema.TienePermisoAsync(alias, codigo),
            UseCaseHeaderReader.GetUseCaseContextCode(http));
    }
}
