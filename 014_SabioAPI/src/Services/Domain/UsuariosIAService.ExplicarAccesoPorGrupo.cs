using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        /// <summary>
        /// Por qué <paramref name="u"/> ve <paramref name="pantallas"/> sin
        /// tenerlas como permiso propio, dicho para el agente: el supervisor las
        /// ve por el tilde; si no, se buscan los grupos de la persona que se las
        /// dan y quién más las ve por ahí, con las salidas que hay.
        /// </summary>
        private static async Task<string> ExplicarAccesoPorGrupo(
            UsuariosModel u,
            IReadOnlyList<UsuarioPantallaFilaDTO> pantallas,
            IReadOnlyList<GrupoDTO> actuales,
            SabioDbContext.SabioDbContext db,
            CancellationToken ct)
        {
            var nombre = Nombrar(u);

            // Esroot is compared with true, so a null value counts as not supervisor and falls
            // through to the group check.
            if (u.Esroot == true)
                return nombre + " es supervisor: ve todo por el tilde, no por un permiso propio ni por un grupo. Para que deje de verla hay que sacarle el supervisor. No hay ficha.";

            var codigos = pantallas.Select(p => p.Codigo).ToList();
            var idsActuales = actuales.Select(g => g.Numero).ToList();

            // Los grupos de la persona que dan alguna de esas pantallas.
            var porGrupo = idsActuales.Count == 0 || codigos.Count == 0
                ? new List<short>()
                : await db.Pergrupo.AsNoTracking()
                    .Where(p => idsActuales.Contains(p.Grupo) && codigos.Contains(p.Casous))
                    .Select(p => p.Grupo)
                    .Distinct()
                    .ToListAsync(ct);

            // Reached with an empty list when either input list was empty; the query is skipped in
            // that case, so the person has nothing to remove.
            if (porGrupo.Count == 0)
                return nombre + " no tiene eso: ni como permiso propio ni por sus grupos. No hay nada que sacar ni ficha.";

            // Group names keep the order of actuales, not of the query result. A null name yields
            // an empty entry.
            var grupos = actuales
                .Where(g => porGrupo.Contains(g.Numero))
                .Select(g => (g.Nombre ?? "").Trim())
                .ToList();

            // Los demás de esos grupos.
            var otros = (await (from x in db.Usuxgru.AsNoTracking()
                                join o in db.Usuarios.AsNoTracking() on x.Usuari equals o.Numero
                                where porGrupo.Contains(x.Grupo) && x.Usuari != u.Numero && o.Habili != true
                                select o).ToListAsync(ct))
                .DistinctBy(o => o.Numero)
                .Select(Nombrar)
                .ToList();

            // The wording depends on the count. With one group it reads "el grupo X"; with several
            // it reads "los grupos X, Y".
            var via = (grupos.Count == 1 ? "el grupo " : "los grupos ") + string.Join(", ", grupos);

            return nombre + " no la tiene como permiso propio: la ve por " + via
                + (otros.Count == 0 ? "" : " (también la ven por ahí: " + Lista(otros) + ")")
                + ". No se le puede negar sólo a esa persona desde acá. Hay dos salidas: que salga de " + via
                + " (pierde también lo demás del grupo) o que la pantalla salga de " + via
                + " (la pierden todos los que están). Fuera del chat hay una tercera: en Gestión de usuarios › Seguridad se le destilda a esa persona sola y queda negada aunque el grupo la tenga. No armé nada: preguntale cuál con elegir.";
        }

        /// <summary>
        /// Número de depósito → nombre, para nombrar los depósitos sin un viaje
        /// por fila.
        /// </summary>
        private static async Task<Dictionary<short, string>> DiccionarioDepositos(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // Only the number and name are read, so each deposit row costs one round trip in total
            // rather than a full entity.
            var depositos = await db.Depositos.AsNoTracking()
                .Select(d => new { d.Numero, d.Nombre })
                .ToListAsync(ct);

            // Numero can repeat, and ToDictionary would throw on a duplicate key, so rows are
            // grouped first. With no ordering, which duplicate's name is kept is not fixed. A null
            // name becomes "".
            return depositos
                .GroupBy(d => d.Numero)
                .ToDictionary(g => g.Key, g => (g.First().Nombre ?? "").Trim());
        }
    }
}
