/*
 * Builds, for one database alias, a per-user map from each requested use-case code to whether that
 * code is enabled. It loads use cases, users, direct user permissions, user-group links and group
 * permissions in separate no-tracking queries, then indexes them in memory. Each user is then
 * resolved: root users get every requested code as true. Other users take their direct setting
 * first, and otherwise get true only if one of their groups grants the code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services
{
    public partial class SistemaConfigService : ISistemaConfigService
    {
        /// <summary>
        /// Devuelve un mapa Usuario → (Vista → Habilitado).
        /// - Para usuarios ROOT: cada vista en <paramref name="codigos"/> (codigo de usecase) aparece como habilitada.
        /// - Para el resto: override directo (perusuarios) > UNION permisos de grupos (pergrupo) > default false.
        /// </summary>
        public async Task<Dictionary<short, Dictionary<string, bool>>> ObtenerMapaPermisosUsuariosAsync(
            IReadOnlyCollection<string> codigos,
            string alias)
        {
            // With no alias or no requested codes, an empty map is returned without opening a
            // context.
            if (string.IsNullOrEmpty(alias) || codigos.Count == 0)
                return new Dictionary<short, Dictionary<string, bool>>();

            // The context is built for the given alias and disposed when the method returns.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // 1) Permisos por bloque para las vistas solicitadas (usecase maestra).
            var bloques = await db.Usecase.AsNoTracking()
                .Where(u => codigos.Contains(u.Codigo))
                .Select(u => new { u.Codigo, u.Bloque })
                .ToListAsync();

            // 2) Todos los usuarios + flag root.
            var usuarios = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero > 0)
                .Select(u => new { u.Numero, EsRoot = u.Esroot ?? false })
                .ToListAsync();

            // 3) Override directo por usuario.
            var directos = await db.Perusuarios.AsNoTracking()
                .Where(p => codigos.Contains(p.Casous))
                .Select(p => new { Usuari = (short)p.Usuari, p.Casous, p.Habili })
                .ToListAsync();

            // Direct overrides are indexed by user, then by code, keeping each stored enabled
            // flag, which may be false.
            var directosPorUsuario = directos
                .GroupBy(p => p.Usuari)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToDictionary(p => p.Casous, p => p.Habili));

            // 4) Relación usuario → grupos directos.
            var usuxgru = await db.Usuxgru.AsNoTracking()
                .Select(x => new { Usuari = (short)x.Usuari, Grupo = (short)x.Grupo })
                .ToListAsync();

            // Links are grouped in memory, so a user with no group rows has no key here.
            var gruposPorUsuario = usuxgru
                .GroupBy(x => x.Usuari)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Grupo).ToList());

            // 5) Relación grupo → vistas habilitadas (filtrado por codigos solicitados).
            var pergrupo = await db.Pergrupo.AsNoTracking()
                .Where(p => codigos.Contains(p.Casous))
                .Select(p => new { Grupo = (short)p.Grupo, p.Casous })
                .ToListAsync();

            // Each group maps to the set of requested codes it grants; group rows carry no enabled
            // flag, so presence alone means granted.
            var vistasPorGrupo = pergrupo
                .GroupBy(p => p.Grupo)
                .ToDictionary(g => g.Key, g => g.Select(p => p.Casous).ToHashSet());

            // Every user with Numero above zero gets an entry, even when all of its values are
            // false.
            var resultado = new Dictionary<short, Dictionary<string, bool>>(usuarios.Count);

            foreach (var u in usuarios)
            {
                // Root users skip direct overrides, since their result ignores them.
                var directosDelUsuario = u.EsRoot
                    ? new Dictionary<string, bool>()
                    : directosPorUsuario.GetValueOrDefault(u.Numero) ?? new Dictionary<string, bool>();

                var porGrupo = new HashSet<string>();
                // The union across all of a user's groups means any single granting group is
                // enough; groups with no permission rows add nothing.
                if (!u.EsRoot && gruposPorUsuario.TryGetValue(u.Numero, out var grupos))
                {
                    foreach (var g in grupos)
                    {
                        if (vistasPorGrupo.TryGetValue(g, out var vistas))
                            porGrupo.UnionWith(vistas);
                    }
                }

                // Root maps are keyed on the distinct requested codes, even ones missing from the
                // use-case table, while non-root maps hold only codes found there. For example, if
                // user 5 has a direct false for A and a group granting A and B, the result is A
                // false, B true, and any other found code false.
                resultado[u.Numero] = u.EsRoot
                    ? codigos.Distinct().ToDictionary(c => c, _ => true)
                    : bloques.ToDictionary(
                        x => x.Codigo,
                        x => directosDelUsuario.TryGetValue(x.Codigo, out var habilitado)
                            ? habilitado
                            : porGrupo.Contains(x.Codigo));
            }

            return resultado;
        }
    }
}
