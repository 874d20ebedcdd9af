/*
 * Runs two read-only queries against a database context that _dbFactory creates for the given
 * alias. The first lists every user, ordered by name, and marks which ones may use a group; when
 * conTodos is set, it marks all of them. The second joins log rows with their user and use case,
 * narrows them by optional filters, counts the matches and returns one page, highest log number
 * first, together with that total. Each method opens and disposes its own context, so calls share
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;

namespace SabioAPI.Services;

public sealed partial class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
{
    public async Task<IReadOnlyList<UsuarioGrupoCheckDTO>> ObtenerUsuariosConAccesoAGrupoAsync(
        string? alias,
        short numGrupo,
        bool conTodos,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);

        // When conTodos is true, the allowed numbers are every user's number and numGrupo is
        // ignored; otherwise they come only from membership rows whose Grupo equals numGrupo.
        List<short> permitidos;
        if (conTodos)
        {
            permitidos = await db.Usuarios.AsNoTracking()
                .Select(u => u.Numero)
                .ToListAsync(ct);
        }
        else
        {
            permitidos = await db.Gruposusuarios.AsNoTracking()
                .Where(g => g.Grupo == numGrupo)
                .Select(g => g.Numero)
                .ToListAsync(ct);
        }

        // Duplicate membership rows collapse here; Tiene is true for a user only when that user's
        // number is in this set.
        var permitidosSet = permitidos.ToHashSet();

        var todos = await db.Usuarios.AsNoTracking()
            .OrderBy(u => u.Nombre)
            .Select(u => new UsuarioGrupoCheckDTO
            {
                Numero = u.Numero,
                Nombre = u.Nombre ?? "",
                Login = u.Login,
                Inactivo = u.Inactivo,
                Empleado = u.Empleado,
                Tiene = permitidosSet.Contains(u.Numero)
            })
            .ToListAsync(ct);

        return todos;
    }

    // The interface's ConsultarLogsPaginadoAsync: its callers (LogsAgenteService, the logs endpoint)
    // read this shape of LOGS.
    public async Task<LogsPaginadoDTO> ConsultarLogsPaginadoAsync(
        string? alias,
        LogFiltroDTO filtros,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);

        // These are inner joins: a log row whose Usuari matches no user, or whose Casous matches
        // no Usecase code, is left out of both the count and the page.
        var query = db.Logs.AsNoTracking()
            .Join(db.Usuarios.AsNoTracking(), l => l.Usuari, u => u.Numero, (l, u) => new { l, u })
            .Join(db.Usecase.AsNoTracking(), h => h.l.Casous, uc => uc.Codigo, (h, uc) => new { h.l, h.u, uc });

        if (!string.IsNullOrWhiteSpace(filtros.Usuari))
        {
            var usuari = filtros.Usuari.Trim();
            // The user's number is compared as text against the trimmed input, so " 12 " finds
            // user 12 and non-numeric input matches nothing.
            query = query.Where(x => x.u.Numero.ToString() == usuari);
        }

        if (!string.IsNullOrWhiteSpace(filtros.Casous))
        {
            query = query.Where(x => x.l.Casous == filtros.Casous.Trim());
        }

        if (!string.IsNullOrWhiteSpace(filtros.Maquina))
        {
            var maq = filtros.Maquina.Trim();
            query = query.Where(x => x.l.Winnet != null && EF.Functions.Like(x.l.Winnet, $"%{maq}%"));
        }

        if (!string.IsNullOrWhiteSpace(filtros.Observ))
        {
            var obs = filtros.Observ.Trim();
            // Both sides are upper-cased, so this search ignores case whatever the column's
            // collation is; the Maquina search above relies on the column's own collation.
            query = query.Where(x => x.l.Observ != null && EF.Functions.Like(x.l.Observ.ToUpper(), $"%{obs.ToUpper()}%"));
        }

        if (filtros.FechaDesde.HasValue)
        {
            query = query.Where(x => x.l.Fecha >= filtros.FechaDesde.Value.Date);
        }

        if (filtros.FechaHasta.HasValue)
        {
            // The end date is inclusive: comparing with "less than the next midnight" keeps every
            // entry on the FechaHasta day, including those with a time part.
            var hastaExcl = filtros.FechaHasta.Value.Date.AddDays(1);
            query = query.Where(x => x.l.Fecha < hastaExcl);
        }

        // A missing page or one below 1 becomes 1, and the size is clamped to the range 1–200; for
        // example, Page 3 with PageSize 50 skips 100 rows.
        var page = Math.Max(1, filtros.Page ?? 0);
        var pageSize = Math.Clamp(filtros.PageSize ?? 0, 1, 200);

        // The count covers every filtered row before paging, so callers can work out how many
        // pages there are.
        var total = await query.CountAsync(ct);

        var itemsRows = await query
            .OrderByDescending(x => x.l.Numero)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new LogItemDTO
            {
                Nombre = x.u.Nombre ?? "",
                Numero = x.l.Numero,
                Casous = x.l.Casous,
                Fecha = x.l.Fecha,
                Hora = x.l.Hora,
                Descri = x.uc.Descri,
                Winuse = x.l.Winuse,
                Winnet = x.l.Winnet,
                Pknume = x.l.Pknume,
                Observ = x.l.Observ
            })
            .ToListAsync(ct);

        return new LogsPaginadoDTO
        {
            Items = itemsRows,
            Total = total,
            Page = page,
            PageSize = pageSize
        };
    }
}
