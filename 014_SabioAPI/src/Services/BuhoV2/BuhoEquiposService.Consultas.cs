/*
 * Helper queries for the equipment service that read, in batches, the data its picking episodes
 * need. They return each order's display number and client name, and each user's name. They also
 * build a union map from log rows, cached per Alias, and fill each episode's picking counts while
 * adding its missing-stock lines to Faltantes.
 */
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Text.Json;
using QuataTia.DTOs;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2
{
    public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
    {

        /// <summary>El número de cada uno de los pedidos dados, como se muestra, y el nombre de su cliente.</summary>
        private static async Task<Dictionary<int, (string Numero, string Cliente)>> PedidosAsync(SabioDbContext.SabioDbContext db, IEnumerable<int> pedidos)
        {
            // An order id with no matching movement row is simply absent from the result, and an
            // empty input returns an empty dictionary.
            var numeros = new Dictionary<int, (string Numero, string Cliente)>();

            // Distinct ids are sent in chunks of 400, so each query's Contains list (an IN list in
            // SQL) stays bounded however many orders are asked for.
            foreach (var lote in pedidos.Distinct().Chunk(400))
            {
                var del = lote.ToList();

                // GroupJoin plus SelectMany over DefaultIfEmpty is a left join: a movement with no
                // matching account still yields a row, with a null client.
                var filas = await db.Movnocontables.AsNoTracking()
                    .Where(v => del.Contains(v.Numint))
                    .GroupJoin(db.Cuentas.AsNoTracking(), v => v.Ctacte, c => c.Numint,
                        (v, cs) => new { v, cs })
                    .SelectMany(x => x.cs.DefaultIfEmpty(),
                        (x, c) => new { x.v.Numint, x.v.Compro, x.v.Nrocom, Cliente = c != null ? c.Nombre : null })
                    .ToListAsync();

                // If several rows come back for one Numint, the last one read wins.
                foreach (var f in filas)
                    numeros[f.Numint] = (BuhoEquiposFiltro.Numero(f.Compro, BuhoPedidosService.NumeroParaMostrar(f.Nrocom)), f.Cliente?.Trim());
            }

            return numeros;
        }

        private async Task<Dictionary<string, string>> UnionesAsync(SabioDbContext.SabioDbContext db, bool releer = false)
        {
            // The map is cached per Alias and reused while it is younger than VidaHistoria, unless
            // releer forces a reload. The cached instance itself is returned, so callers share it.
            if (!releer && Uniones.TryGetValue(Alias, out var guardado)
                && BuhoEquiposTextos.Ahora - guardado.Listo < VidaHistoria)
                return guardado.Unidos!;

            // Ordering by Numero makes the TryAdd below keep the earliest log for each key when a
            // key appears more than once.
            var logs = await db.Logs.AsNoTracking()
                .Where(l => l.Winuse == CasoUsoUnion && l.Casous == CasoUsoUnion)
                .OrderBy(l => l.Numero)
                .Select(l => new { l.Winnet, l.Pktext })
                .ToListAsync();

            var piles = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var log in logs)
            {
                // Logs whose Winnet does not yield a header id through DeLogs with the "BUHO "
                // prefix are skipped.
                if (BuhoEquipoCabecera.DeLogs("BUHO ", log.Winnet)?.Id is not { } clave) continue;

                var texto = log.Pktext?.Trim();
                // Only a valid id different from the key is kept, so a key never maps to itself.
                if (BuhoEquipoCabecera.IdValido(texto) && texto != clave) piles.TryAdd(clave, texto!);
            }

            // Stamped with the current local time, which the age check above compares against.
            Uniones[Alias] = (BuhoEquiposTextos.Ahora, piles);
            return piles;
        }

        /// <summary>El nombre de cada uno de los usuarios dados.</summary>
        private static async Task<Dictionary<short, string>> NombresAsync(SabioDbContext.SabioDbContext db, IEnumerable<short> usuarios)
        {
            // Zero and negative user numbers are dropped. With none left, no query is run.
            var numeros = usuarios.Where(u => u > 0).Distinct().ToList();
            if (numeros.Count == 0) return new Dictionary<short, string>();
            // ToDictionary throws if two user rows share a Numero. A null name becomes an empty
            // string, and every name is trimmed.
            return (await db.Usuarios.AsNoTracking()
                    .Where(u => numeros.Contains(u.Numero))
                    .Select(u => new { u.Numero, u.Nombre })
                    .ToListAsync())
                .ToDictionary(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim());
        }

        /// <summary>
        /// Las líneas de picking de los pedidos de cada episodio: lo que preparó el operario
        /// (líneas y unidades), lo que salteó y lo que marcó sin stock, que queda como faltante.
        /// </summary>
        private static async Task LineasAsync(SabioDbContext.SabioDbContext db, Datos datos)
        {
            // Distinct order ids from the episodes, queried 400 at a time as in PedidosAsync.
            foreach (var lote in datos.Episodios.Select(e => e.Pedido).Distinct().Chunk(400))
            {
                var del = lote.ToList();
                // Only lines stored at picking locations count; locations with Manual true are
                // excluded, while null or false are kept.
                var lineas = await db.Detmovnoconart.AsNoTracking()
                    .Join(db.Ubicaciones_Art, d => d.Ubicar, u => u.Numero, (d, u) => new { d, u })
                    .Where(h => del.Contains(h.d.Numero) && h.u.Picking == true && h.u.Manual != true)
                    .Select(h => new { h.d.Numero, h.d.Usuari, h.d.Estado, h.d.Prepar, h.d.Codart, h.d.Descri, h.d.Ubicar })
                    .ToListAsync();

                // Only episodes whose order falls in this batch are updated, since the lines list
                // holds just this batch's orders.
                foreach (var ep in datos.Episodios.Where(e => del.Contains(e.Pedido)))
                {
                    // A line belongs to an episode only if both the order and the user match, so
                    // lines picked by another operator are not counted here.
                    var propias = lineas.Where(l => l.Numero == ep.Pedido && l.Usuari == ep.Usuario).ToList();
                    var preparadas = propias.Where(l => l.Estado == BuhoPedidosService.Terminada).ToList();
                    ep.Lineas = preparadas.Count;
                    // Units sum only finished lines, treating a null Prepar as 0.
                    ep.Unidades = preparadas.Sum(l => l.Prepar ?? 0m);
                    ep.Salteadas = propias.Count(l => l.Estado == BuhoPedidosService.Salteada);
                    var sinStock = propias.Where(l => l.Estado == BuhoPedidosService.SinStock).ToList();
                    ep.SinStock = sinStock.Count;
                    // The missing-stock time is the episode's end, else its start, else the
                    // current time.
                    datos.Faltantes.AddRange(sinStock.Select(l => new Faltante(ep.Pedido, ep.Usuario, ep.EquipoId,
                        (l.Codart ?? string.Empty).Trim(), (l.Descri ?? string.Empty).Trim(), l.Ubicar,
                        ep.Hasta ?? ep.Tomado ?? BuhoEquiposTextos.Ahora)));
                }
            }
        }
    }
}
