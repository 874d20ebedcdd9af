/*
 * Pages through a company's audit log, left-joining each entry to its user and use case so entries
 * without a matching user or use case still appear. Optional filters narrow the query. Then the
 * filtered total is counted, and one ordered page is projected into DTOs.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;
using System.Linq.Expressions;

namespace SabioAPI.Services;

// Another design of GestionUsuariosService.ConsultarLogsPaginadoAsync, moved here from GestionUsuariosService.ConsultarGruposUsuario.cs;
// kept out of the build (see SabioAPI.csproj).
public sealed partial class GestionUsuariosService
{
    public async Task<LogsPaginadoDTO> ConsultarLogsPaginadoAsync(string? alias, LogFiltroDTO filtros, CancellationToken ct)
    {
        // One context is opened for the given alias and disposed when the method returns.
        await using var _db = _dbFactory.CreateDbContext(alias);

        var query =
            from l in _db.Logs.AsNoTracking()
            join u in _db.Usuarios.AsNoTracking() on l.Usuario equals u.Numero into uj
            from u in uj.DefaultIfEmpty()
            join uc in _db.Usecase.AsNoTracking() on l.Usecase equals uc.NumUsecase into ucj
            from uc in ucj.DefaultIfEmpty()
            select new { l, u, uc };

        if (filtros.Usuario.HasValue)
        {
            int usuarioFiltro = filtros.Usuario.Value;
            query = query.Where(x => (int?)x.l.Usuario == usuarioFiltro);
        }

        if (filtros.Ano.HasValue)
        {
            int ano = filtros.Ano.Value;
            // The year, from and to filters all combine with AND, so a year outside the from/to
            // range yields an empty page.
            query = query.Where(x => x.l.Fecha.Year == ano);
        }

        if (filtros.DesdeFecha.HasValue)
        {
            var desde = filtros.DesdeFecha.Value;
            query = query.Where(x => x.l.Fecha >= desde);
        }

        if (filtros.HastaFecha.HasValue)
        {
            var hasta = filtros.HastaFecha.Value;
            query = query.Where(x => x.l.Fecha <= hasta);
        }

        if (!string.IsNullOrWhiteSpace(filtros.Tabla))
        {
            string tabla = filtros.Tabla.Trim();
            // ILike is PostgreSQL's case-insensitive LIKE. Wrapping the text in % makes it a
            // substring match, so a % or _ typed in the filter also acts as a wildcard.
            query = query.Where(x => x.l.Tabla != null && EF.Functions.ILike(x.l.Tabla, "%" + tabla + "%"));
        }

        // A page of 0 or less becomes 1. A size of 0 or less becomes 50, and any size over 200 is
        // capped at 200. Example: page 3 with size 50 skips 100 rows.
        int pagina = filtros.Pagina <= 0 ? 1 : filtros.Pagina;
        int tam = filtros.TamanoPagina <= 0 ? 50 : filtros.TamanoPagina;
        if (tam > 200) tam = 200;

        // The count is taken before ordering and paging, so TotalRegistros is the whole filtered
        // total.
        int total = await query.CountAsync(ct);

        var orden = (filtros.Orden ?? "fecha").Trim().ToLowerInvariant();
        var desc = string.Equals(filtros.Direccion, "desc", StringComparison.OrdinalIgnoreCase);

        // Any unknown orden sorts by date. Any Direccion other than "desc" sorts ascending.
        query = orden switch
        {
            "usuario" => desc ? query.OrderByDescending(x => x.l.Usuario) : query.OrderBy(x => x.l.Usuario),
            "tabla" => desc ? query.OrderByDescending(x => x.l.Tabla) : query.OrderBy(x => x.l.Tabla),
            _ => desc ? query.OrderByDescending(x => x.l.Fecha) : query.OrderBy(x => x.l.Fecha)
        };

        // Usuario and Usecase come out as 0 when the left join found no row.
        var items = await query
            .Skip((pagina - 1) * tam)
            .Take(tam)
            .Select(x => new LogItemDTO
            {
                Numero = x.l.Numero,
                Tabla = x.l.Tabla,
                Fecha = x.l.Fecha,

                Usuario = x.u == null ? 0 : x.u.Numero,
                Nombre = (x.u.Alias ?? "").Trim(),

                Usecase = x.uc == null ? 0 : (int)x.uc.NumUsecase,
                Programa = x.uc.Programa ?? "",
                Titulo = x.uc.Nombre ?? "",

                Instruccion = x.l.Instruccion,
                Dato = x.l.Dato,
                Information = x.l.Information
            })
            .ToListAsync(ct);

        // Pagina and TamanoPagina return the normalized values rather than the ones requested.
        return new LogsPaginadoDTO
        {
            Pagina = pagina,
            TamanoPagina = tam,
            TotalRegistros = total,
            Items = items
        };
    }
}
