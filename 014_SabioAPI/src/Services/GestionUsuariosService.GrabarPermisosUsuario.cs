/*
 * Saves a user's requested permission matrix into PERUSUARIOS, keeping only the rows that change
 * the outcome. It loads the user's current rows, the root flag, the user's group codes and each
 * code's block from the use-case catalog. For each requested code it asks EvaluarPermisoUsuario
 * what the user would get without that code's own row. A row is added or updated only when the
 * request differs from that result; otherwise any existing row is removed. Changes are saved in
 * one SaveChangesAsync call, then audited, then caches are invalidated.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;

namespace SabioAPI.Services
{
    public sealed partial class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
    {
        /// <summary>
        /// Graba la matriz de permisos del usuario: solo se guarda en PERUSUARIOS la fila de un código
        /// cuyo valor pedido difiere del que resultaría sin ella; si coincide, la fila sobra y se borra.
        /// </summary>
        public async Task GrabarPermisosUsuarioAsync(string? alias, GrabarPermisosMatrizDTO request, CancellationToken ct)
        {
            await using var db = _dbFactory.CreateDbContext(alias);

            var perActuales = await db.Perusuarios
                .Where(p => p.Usuari == request.Numero)
                .ToListAsync(ct);
            // Keys are trimmed and compared case-insensitively, so two stored rows whose codes
            // differ only in spacing or case make ToDictionary throw.
            var habiliActual = perActuales.ToDictionary(
                p => (p.Casous ?? "").Trim(),
                p => p.Habili,
                StringComparer.OrdinalIgnoreCase);

            var pedidos = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // A later item with the same code overwrites an earlier one, and blank codes are
            // dropped.
            foreach (var item in request.Items)
            {
                var codigo = Left(item.Codigo, 10).Trim();
                if (!string.IsNullOrEmpty(codigo))
                    pedidos[codigo] = item.Habili;
            }

            // An unknown user number yields false here, so such a user is evaluated as non-root.
            var esRoot = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == request.Numero)
                .Select(u => u.Esroot ?? false)
                .FirstOrDefaultAsync(ct);

            var gruposIds = await db.Usuxgru.AsNoTracking()
                .Where(x => x.Usuari == request.Numero)
                .Select(x => x.Grupo)
                .ToListAsync(ct);

            var codigosGrupo = new HashSet<string>();
            // When the user belongs to no group, the query is skipped and the group code set stays
            // empty.
            if (gruposIds.Count > 0)
            {
                var pergrupo = await db.Pergrupo.AsNoTracking()
                    .Where(p => gruposIds.Contains(p.Grupo))
                    .Select(p => p.Casous)
                    .ToListAsync(ct);
                codigosGrupo = pergrupo
                    .Select(s => (s ?? "").Trim())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            var bloques = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
            var catalogo = await db.Usecase.AsNoTracking()
                .Select(x => new { x.Codigo, x.Bloque })
                .ToListAsync(ct);
            foreach (var u in catalogo)
            {
                var codigo = (u.Codigo ?? "").Trim();
                // Only the first catalog entry for a trimmed code sets its block.
                if (!string.IsNullOrEmpty(codigo) && !bloques.ContainsKey(codigo))
                    bloques[codigo] = u.Bloque;
            }

            var porCodigo = perActuales.ToDictionary(
                p => (p.Casous ?? "").Trim(),
                p => p,
                StringComparer.OrdinalIgnoreCase);

            foreach (var (codigo, habili) in pedidos)
            {
                // Permiso que tendría el usuario sin su propia fila para este código.
                var otros = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                // This copies the rows as loaded, without edits made earlier in the loop, so each
                // code is judged against the stored state minus its own row.
                foreach (var actual in habiliActual)
                {
                    if (!string.Equals(actual.Key, codigo, StringComparison.OrdinalIgnoreCase))
                        otros[actual.Key] = actual.Value;
                }

                // A code missing from the catalog leaves bloque null.
                bloques.TryGetValue(codigo, out var bloque);
                var heredado = EvaluarPermisoUsuario(esRoot, bloque, codigo, otros, codigosGrupo) == 1;

                // Example: if the other rows and the groups already give 1 and the request is
                // true, the row is redundant and is removed; a request of false keeps or creates a
                // row with Habili false.
                if (habili == heredado)
                {
                    if (porCodigo.TryGetValue(codigo, out var sobrante))
                    {
                        db.Perusuarios.Remove(sobrante);
                        porCodigo.Remove(codigo);
                    }
                }
                else if (porCodigo.TryGetValue(codigo, out var existente))
                {
                    existente.Habili = habili;
                }
                else
                {
                    var nuevo = new SabioDbContext.PerusuariosModel { Usuari = request.Numero, Casous = codigo, Habili = habili };
                    db.Perusuarios.Add(nuevo);
                    // Registering the new row stops a second add for the same code in this save.
                    porCodigo[codigo] = nuevo;
                }
            }

            await db.SaveChangesAsync(ct);
            // The logged count is the number of requested items, not the number of rows changed.
            await AuditarAsync(
                db,
                "ABMSEGURI",
                $"Cambio de permisos del usuario #{request.Numero}: {request.Items?.Count ?? 0} código(s) tocado(s)",
                request.Numero,
                null,
                ct);
            await InvalidateCachesAsync(alias);
        }
    }
}
