/*
 * Maps each user number to the names of its groups, joining the user-group links to the groups
 * table in one query, then grouping in memory.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        public async Task<Dictionary<short, List<string>>> NombreGruposPorUsuariosAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // The inner join drops links whose group has no row, and null names become empty
            // strings.
            var rows = await db.Usuxgru.AsNoTracking()
                .Join(db.Grupos.AsNoTracking(),
                      x => x.Grupo, g => g.Numero,
                      (x, g) => new { x.Usuari, Nombre = g.Nombre ?? "" })
                .ToListAsync(ct);

            // A user whose groups all have empty names still gets a key with an empty list; users
            // without links get no key.
            return rows
                .GroupBy(x => x.Usuari)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Nombre).Where(n => n.Length > 0).ToList());
        }
    }
}
