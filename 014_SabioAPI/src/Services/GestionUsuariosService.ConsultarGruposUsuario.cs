/*
 * Returns the groups a user belongs to: joins the group table to the user-to-group link table on
 * the group number, keeps only the links for numUsu, and maps each row to a GrupoDTO ordered by
 * group name.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;
using System.Linq.Expressions;

namespace SabioAPI.Services;

public sealed partial class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
{
    public async Task<IReadOnlyList<GrupoDTO>> ConsultarGruposUsuarioAsync(string? alias, short numUsu, CancellationToken ct)
    {
        // Each call opens its own context for the given alias and disposes it on return.
        await using var _db = _dbFactory.CreateDbContext(alias);

        var query =
            from g in _db.Grupos.AsNoTracking()
            join x in _db.Usuxgru.AsNoTracking() on g.Numero equals x.Grupo
            where x.Usuari == numUsu
            orderby g.Nombre
            select new GrupoDTO
            {
                Numero = g.Numero,
                Nombre = g.Nombre ?? ""
            };

        return await query.ToListAsync(ct);
    }

}
