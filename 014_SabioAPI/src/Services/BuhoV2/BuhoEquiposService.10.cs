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
        private static async Task<Dictionary<int, (string Numero, string Cliente)>> NumerosDePedido(IEnumerable<int> pedidos,
            SabioDbContext.SabioDbContext db)
        {
            var numeros = new Dictionary<int, (string Numero, string Cliente)>();

            // Repeated ids are dropped first, and ids go to the database in groups of 400 so each
            // query carries a bounded IN list; an empty input yields an empty map with no query
            // run.
            foreach (var lote in pedidos.Distinct().Chunk(400))
            {
                var del = lote.ToList();

                // Left join on the account, so an order with no matching account still comes back,
                // with a null customer.
                var filas = await db.Movnocontables.AsNoTracking()
                    .Where(v => del.Contains(v.Numint))
                    .GroupJoin(db.Cuentas.AsNoTracking(), v => v.Ctacte, c => c.Numint,
                        (v, cs) => new { v, cs })
                    .SelectMany(x => x.cs.DefaultIfEmpty(),
                        (x, c) => new { x.v.Numint, x.v.Compro, x.v.Nrocom, Cliente = c != null ? c.Nombre : null })
                    .ToListAsync();

                // Ids with no row are left out of the map, so callers must expect missing keys.
                foreach (var f in filas)
                    numeros[f.Numint] = (BuhoEquiposFiltro.Numero(f.Compro, BuhoPedidosService.NumeroParaMostrar(f.Nrocom)), f.Cliente?.Trim());
            }

            return numeros;
        }

        private async Task<Dictionary<string, string>> UnionesLookup(bool releer, SabioDbContext.SabioDbContext db)
        {
            // The cached map is reused per alias until VidaHistoria has passed since it was read;
            // releer forces a fresh read.
            if (!releer && Uniones.TryGetValue(Alias, out var guardado)
                && BuhoEquiposTextos.Ahora - guardado.Inicio < VidaHistoria)
                return guardado.Piles;

            // Ordered by log number so that, with TryAdd below, the earliest entry wins for each
            // order key.
            var logs = await db.Logs.AsNoTracking()
                .Where(l => l.Winuse == CasoUsoUnion && l.Casous == CasoUsoUnion)
                .OrderBy(l => l.Numero)
                .Select(l => new { l.Winnet, l.Pktext })
                .ToListAsync();

            var piles = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var log in logs)
            {
                // Entries whose header yields no order key are skipped.
                if (BuhoEquipoCabecera.DeLogs("BUHO ", log.Winnet)?.ClaveOrden is not { } clave) continue;

                var texto = log.Pktext?.Trim();
                // Only valid ids are kept, and an id pointing to its own key is ignored so no
                // order maps to itself.
                if (BuhoEquipoCabecera.IdValido(texto) && texto != clave) piles.TryAdd(clave, texto!);
            }

            // The cache entry is replaced whole, stamped with the time of this read.
            Uniones[Alias] = (BuhoEquiposTextos.Ahora, piles);
            return piles;
        }
    }
}
