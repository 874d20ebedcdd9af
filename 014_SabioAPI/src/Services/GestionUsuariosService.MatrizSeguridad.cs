/*
 * Reads and writes security data for one database chosen by alias: group membership, a user's root
 * flag and groups, group permission codes, per-user permissions, and the catalogs used for log
 * screens. Each method opens its own context from the factory for that alias and disposes it on
 * exit. Methods that write save first, most then record an audit entry on the same context, and
 * all of them call InvalidateCachesAsync last. The two matrix readers load the tree, the use cases
 * and the selected codes without tracking, then pass them to BuildMatriz, filling either its group
 * arguments or its user arguments.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Search;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;

namespace SabioAPI.Services;

public sealed partial class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
{
    public async Task ModificarUsuariosGrupoAsync(
        string alias,
        short numGrupo,
        IReadOnlyList<UsuarioGrupoCheckDTO> usuarios,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        // Pergru zero means the user leaves the group and any other value means the user joins. A
        // row that already matches the stored state is left alone, so re-sending a member with
        // Pergru 1 changes nothing.
        foreach (var row in usuarios)
        {
            var existe = await db.Usuxgru.AnyAsync(x => x.Grupo == numGrupo && x.Usuari == row.Numero, ct);
            if (row.Pergru == 0 && existe)
            {
                var reg = await db.Usuxgru.FirstAsync(x => x.Grupo == numGrupo && x.Usuari == row.Numero, ct);
                db.Usuxgru.Remove(reg);
            }
            else if (row.Pergru != 0 && !existe)
            {
                db.Usuxgru.Add(new UsuxgruModel { Grupo = numGrupo, Usuari = row.Numero });
            }
        }
        // All adds and removes from the loop are committed by this one save.
        await db.SaveChangesAsync(ct);
        await AuditarAsync(
            db,
            "MODIGRUPOS",
            "Cambio de integrantes del grupo #" + numGrupo + ": " +
            string.Join(", ", usuarios.Select(r => "#" + r.Numero + " " + (r.Pergru == 0 ? "sale" : "entra"))),
            pkNumero: numGrupo,
            ct: ct);
        await InvalidateCachesAsync(alias);
    }

    public async Task<UsuarioOperacionResultDTO> GrabarMembresiaYSupervisorAsync(
        string alias,
        short numero,
        IReadOnlyList<short> grupos,
        bool? esroot,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var u = await db.Usuarios.FirstOrDefaultAsync(x => x.Numero == numero, ct);
        if (u is null)
        {
            // A missing user returns a failure result instead of throwing, and nothing is saved.
            return FalloUsuario("No se encontró el usuario.", esNoEncontrado: true);
        }
        // A null esroot leaves the stored flag unchanged; only true or false is written.
        if (esroot.HasValue)
        {
            u.Esroot = esroot.Value;
        }
        // The membership changes are tracked on this context, so the single save below stores them
        // together with the flag.
        await SincronizarMembresiaGruposAsync(db, numero, grupos, ct);
        await db.SaveChangesAsync(ct);
        await InvalidateCachesAsync(alias);
        return OkUsuario(numero);
    }

    public async Task<MatrizSeguridadDTO> ObtenerMatrizGrupoAsync(
        string alias,
        short numGrupo,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var arbol = await db.Arbol.AsNoTracking().ToListAsync(ct);
        var usecases = await db.Usecase.AsNoTracking().ToListAsync(ct);
        // Codes are trimmed, null becomes an empty string, and matching ignores case, so stored "
        // abc " and "ABC" count as the same selection.
        var seleccionados = (await db.Pergrupo.AsNoTracking()
            .Where(p => p.Grupo == numGrupo)
            .Select(p => p.Casous)
            .ToListAsync(ct))
            .Select(s => (s ?? "").Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return BuildMatriz(arbol, usecases, true, seleccionados, null, null, null, numGrupo);
    }

    public async Task<MatrizSeguridadDTO> ObtenerMatrizUsuarioAsync(
        string alias,
        short numUsu,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var arbol = await db.Arbol.AsNoTracking().ToListAsync(ct);
        var usecases = await db.Usecase.AsNoTracking().ToListAsync(ct);
        // A null Esroot maps to false, and FirstOrDefaultAsync also yields false when no user has
        // this number.
        var esRoot = await db.Usuarios.AsNoTracking()
            .Where(u => u.Numero == numUsu)
            .Select(u => u.Esroot ?? false)
            .FirstOrDefaultAsync(ct);
        var directo = await db.Perusuarios.AsNoTracking()
            .Where(p => p.Usuari == numUsu)
            .ToListAsync(ct);
        // The user may have at most one row per code, compared trimmed and ignoring case, or
        // ToDictionary throws.
        var direct = directo.ToDictionary(
            p => (p.Casous ?? "").Trim(),
            p => p.Habili,
            StringComparer.OrdinalIgnoreCase);
        var grupos = await db.Usuxgru.AsNoTracking()
            .Where(u => u.Usuari == numUsu)
            .Select(u => u.Grupo)
            .ToListAsync(ct);
        var porGrupo = new HashSet<string>();
        // With no groups the set stays empty and the Pergrupo query is skipped.
        if (grupos.Count > 0)
        {
            var lista = await db.Pergrupo.AsNoTracking()
                .Where(p => grupos.Contains(p.Grupo))
                .Select(p => p.Casous)
                .ToListAsync(ct);
            // The result is the union of codes from all of the user's groups.
            porGrupo = lista
                .Select(s => (s ?? "").Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        return BuildMatriz(arbol, usecases, false, null, esRoot, direct, porGrupo, numUsu);
    }

    public async Task<IReadOnlyList<string>> BuscarTextoMatrizSeguridadAsync(
        string alias,
        string query,
        int topK,
        CancellationToken ct = default)
    {
        var q = (query ?? "").Trim();
        // An empty or whitespace query, or a topK of zero or less, returns an empty list without
        // searching.
        if (string.IsNullOrEmpty(q) || topK <= 0)
        {
            return Array.Empty<string>();
        }
        var desdePermisos = await _coreSearch.BuscarAsync(alias, "permisos", q, topK, null, default);
        var desdeCasos = await _coreSearch.BuscarAsync(alias, "usecase", q, topK, null, default);
        // Results from both indexes are merged into one case-insensitive set, keeping the first
        // spelling of each, so the output order is not a search ranking.
        var combinado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in desdePermisos)
        {
            if (!string.IsNullOrWhiteSpace(s))
            {
                combinado.Add(s.Trim());
            }
        }
        foreach (var s in desdeCasos)
        {
            if (!string.IsNullOrWhiteSpace(s))
            {
                combinado.Add(s.Trim());
            }
        }
        return combinado.Count > 0 ? combinado.ToList() : new List<string>();
    }

    public async Task GrabarPermisosGrupoAsync(
        string alias,
        GrabarPermisosMatrizDTO request,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var existentes = await db.Pergrupo.Where(p => p.Grupo == request.Numero).ToListAsync(ct);
        // Existing codes are keyed trimmed and ignoring case, so each group needs unique codes
        // under that comparison.
        var mapExist = existentes.ToDictionary(p => (p.Casous ?? "").Trim(), p => p, StringComparer.OrdinalIgnoreCase);
        foreach (var item in request.Items)
        {
            // The code goes through Left with 10 and is trimmed so it matches the keys built
            // above.
            var cod = Left(item.Codigo, 10).Trim();
            mapExist.TryGetValue(cod, out var actual);
            // An enabled item is added only if it is missing, and a disabled item is removed only
            // if it exists. Codes not in the request keep their current state.
            if (item.Habili)
            {
                if (actual is null)
                {
                    db.Pergrupo.Add(new PergrupoModel { Grupo = request.Numero, Casous = cod });
                }
            }
            else
            {
                if (actual is not null)
                {
                    db.Pergrupo.Remove(actual);
                }
            }
        }
        await db.SaveChangesAsync(ct);
        await AuditarAsync(
            db,
            "ABMSEGURI",
            $"Cambio de permisos del grupo #{request.Numero}: {request.Items?.Count ?? 0} código(s) tocado(s)",
            pkNumero: request.Numero,
            ct: ct);
        await InvalidateCachesAsync(alias);
    }

    public async Task QuitarPermisosUsuarioAsync(
        string alias,
        short numUsu,
        CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        // ExecuteDeleteAsync runs the delete in the database at once, without SaveChanges, so the
        // audit below is written after the rows are already gone.
        await db.Perusuarios.Where(p => p.Usuari == numUsu).ExecuteDeleteAsync(ct);
        await AuditarAsync(
            db,
            "ABMSEGURI",
            $"Se quitaron TODOS los permisos propios del usuario #{numUsu}",
            numUsu,
            ct: ct);
        await InvalidateCachesAsync(alias);
    }

    public async Task<LogsCatalogosDTO> ObtenerCatalogosLogsAsync(string alias, CancellationToken ct = default)
    {
        await using var db = _dbFactory.CreateDbContext(alias);
        var usuarios = await db.Usuarios.AsNoTracking()
            .OrderBy(u => u.Nombre)
            .Select(u => new LogCatalogoUsuarioRowDTO {
                Numero = u.Numero,
                Nombre = (u.Nombre ?? "").Trim().Length > 0 ? u.Nombre! : (u.Login ?? "")
            })
            .ToListAsync(ct);
        var casos = await db.Usecase.AsNoTracking()
            .Where(uc => uc.Esnodo == true)
            .OrderBy(uc => uc.Label)
            .Select(uc => new LogCatalogoCasoRowDTO { Codigo = uc.Codigo ?? "", Label = uc.Label ?? "" })
            .ToListAsync(ct);
        return new LogsCatalogosDTO { Usuarios = usuarios, Casos = casos };
    }
}
