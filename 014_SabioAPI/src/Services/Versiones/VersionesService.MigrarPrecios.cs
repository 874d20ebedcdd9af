/*
 * Copies price movements from Movprecios into the Versiones table of the database picked by alias,
 * at most once per alias while this service's shared dictionaries keep their flags. A per-alias
 * semaphore from CopiandoPrecios serializes callers, and PreciosCopiados records finished aliases.
 * Movements already present are found in batches of 500, the missing ones go to CopiarTandaAsync
 * in batches of VersionesPorTanda, and then the key generator is raised to the highest number. Two
 * helpers build number-to-name lookups for rubros and users.
 */
using System.Globalization;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Versiones;

public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
{
    /// <summary>
    /// Copia a la tabla <c>versiones</c> de la base indicada los movimientos de
    /// precios que todavia no estan, en tandas, y ajusta el generador de claves
    /// al numero mas alto. Cada base se copia una sola vez; devuelve cuantas
    /// filas se copiaron.
    /// </summary>
    public async Task<int> MigrarPreciosAsync(string? alias, CancellationToken cancellationToken = default)
    {
        // Unlocked fast path: a blank alias or one already marked copied returns 0 at once.
        if (string.IsNullOrWhiteSpace(alias) || PreciosCopiados.ContainsKey(alias))
        {
            return 0;
        }

        // Same alias waits its turn, while different aliases get their own semaphore and run in
        // parallel.
        SemaphoreSlim candado = CopiandoPrecios.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync(cancellationToken);
        try
        {
            // Checked again after waiting, because a caller holding the lock may have finished the
            // copy meanwhile.
            if (PreciosCopiados.ContainsKey(alias))
            {
                return 0;
            }

            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // Returns 0 without setting the flag, so a later call tries again.
            if (!await DisponibleAsync(db, cancellationToken))
            {
                return 0;
            }

            List<MovpreciosModel> movimientos;
            try
            {
                movimientos = await db.Movprecios
                    .AsNoTracking()
                    .OrderBy(m => m.Numero)
                    .ToListAsync(cancellationToken);
            }
            catch (Exception ex) when (TablaFalta(ex))
            {
                // A missing source table counts as done, so this alias is not queried again.
                PreciosCopiados[alias] = true;
                return 0;
            }

            List<int> numeros = movimientos.Select(m => m.Numero).ToList();
            HashSet<int> yaEstan = new HashSet<int>();
            // Keeps each Contains list at 500 numbers; for example, 1,200 numbers make three
            // queries of 500, 500 and 200.
            for (int desde = 0; desde < numeros.Count; desde += 500)
            {
                List<int> lote = numeros.Skip(desde).Take(500).ToList();
                yaEstan.UnionWith(await db.Versiones
                    .AsNoTracking()
                    .Where(v => lote.Contains(v.Numero))
                    .Select(v => v.Numero)
                    .ToListAsync(cancellationToken));
            }

            // Only numbers absent from Versiones are copied, so a rerun does not duplicate rows.
            List<MovpreciosModel> faltantes = movimientos.Where(m => !yaEstan.Contains(m.Numero)).ToList();
            int copiadas = 0;
            for (int desde = 0; desde < faltantes.Count; desde += VersionesPorTanda)
            {
                copiadas += await CopiarTandaAsync(db, faltantes.Skip(desde).Take(VersionesPorTanda).ToList(), cancellationToken);
            }

            // Skipped when there are no movements, where Max would throw; the generator is only
            // raised, never lowered, e.g. 80 with a maximum of 120 becomes 120.
            if (numeros.Count > 0 && await _pk.ActualAsync(db, Generador, cancellationToken) < numeros.Max())
            {
                await _pk.FijarAsync(db, Generador, numeros.Max(), cancellationToken);
            }

            // Set only after every batch succeeded; an exception leaves the alias unmarked for a
            // retry.
            PreciosCopiados[alias] = true;
            return copiadas;
        }
        finally
        {
            candado.Release();
        }
    }

    /// <summary>
    /// Nombre de cada rubro pedido, como "numero nombre"; los rubros sin nombre
    /// quedan con su numero solo.
    /// </summary>
    private static async Task<Dictionary<short, string>> NombresDeRubrosAsync(IEnumerable<short?> numeros, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // Nulls, zero and negative numbers are dropped and duplicates removed before querying.
        List<short> ids = numeros
            .Where(n => n.HasValue && n.GetValueOrDefault() > 0)
            .Select(n => n.Value)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<short, string>();
        }

        var filas = await db.Rubros_Art
            .AsNoTracking()
            .Where(r => ids.Contains(r.Numero))
            .Select(r => new { r.Numero, r.Nombre })
            .ToListAsync(ct);
        // Every requested number starts as its plain text; a named rubro is padded to three
        // digits, so 7 with "Pinturas" becomes "007 Pinturas".
        Dictionary<short, string> nombres = ids.ToDictionary(n => n, n => n.ToString(CultureInfo.InvariantCulture));
        foreach (var fila in filas)
        {
            if (!string.IsNullOrWhiteSpace(fila.Nombre))
            {
                nombres[fila.Numero] = fila.Numero.ToString("000", CultureInfo.InvariantCulture) + " " + fila.Nombre.Trim();
            }
        }

        return nombres;
    }

    /// <summary>
    /// Nombre de cada usuario pedido, por numero.
    /// </summary>
    private static async Task<Dictionary<short, string>> NombresDeUsuariosAsync(IEnumerable<short> numeros, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        List<short> ids = numeros.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<short, string>();
        }

        var filas = await db.Usuarios
            .AsNoTracking()
            .Where(u => ids.Contains(u.Numero))
            .Select(u => new { u.Numero, u.Nombre })
            .ToListAsync(ct);
        // Users not found are left out of the result; a null name becomes an empty string.
        return filas.ToDictionary(f => f.Numero, f => (f.Nombre ?? "").Trim());
    }
}
