using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;

namespace SabioAPI.Services;

/// <summary>
/// Usuarios y membresía en grupos (USUARIOS / USUXGRU).
/// </summary>
public sealed partial class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
{
    /// <summary>
    /// Lista usuarios del grupo <paramref name="numGrupo"/>. Con <paramref name="conTodos"/> devuelve todos los usuarios
    /// marcando con Pergru = 1 los que pertenecen al grupo; de lo contrario solo los miembros del grupo.
    /// </summary>
    public async Task<IReadOnlyList<UsuarioGrupoCheckDTO>> ListarUsuariosConGrupoAsync(
        string? alias,
        short numGrupo,
        bool conTodos,
        CancellationToken ct = default)
    {
        // The context is disposed when the method returns, so results are fully materialized
        // before then.
        await using var db = _dbFactory.CreateDbContext(alias);
        if (conTodos)
        {
            // Member numbers are read first and de-duplicated in memory, so EF Core sends the
            // Contains check below as a list of values rather than a correlated subquery.
            var set = (await db.Usuxgru.AsNoTracking()
                    .Where(x => x.Grupo == numGrupo)
                    .Select(x => x.Usuari)
                    .ToListAsync(ct))
                .ToHashSet();

            // Every user comes back, including those with no membership rows; Pergru is 1 only for
            // numbers found in the set.
            return await db.Usuarios.AsNoTracking()
                .OrderBy(u => u.Nombre)
                .Select(u => new UsuarioGrupoCheckDTO
                {
                    Numero = u.Numero,
                    Login = u.Login != null ? u.Login : "",
                    Nombre = u.Nombre != null ? u.Nombre : "",
                    Pergru = set.Contains(u.Numero) ? (short)1 : (short)0
                })
                .ToListAsync(ct);
        }

        // The inner join yields one row per matching USUXGRU row, so a user listed twice for the
        // group appears twice here.
        return await (
                from u in db.Usuarios.AsNoTracking()
                join x in db.Usuxgru.AsNoTracking() on u.Numero equals x.Usuari
                where x.Grupo == numGrupo
                orderby u.Nombre
                select new UsuarioGrupoCheckDTO
                {
                    Numero = u.Numero,
                    Login = u.Login != null ? u.Login : "",
                    Nombre = u.Nombre != null ? u.Nombre : "",
                    Pergru = (short)1
                })
            .ToListAsync(ct);
    }
}
