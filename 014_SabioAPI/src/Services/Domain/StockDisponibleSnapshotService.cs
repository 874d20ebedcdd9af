using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio que calcula y guarda en memoria la lista de artículos con stock
    /// disponible para un filtro de bodegas. Sirve de apoyo al filtro del
    /// catálogo para no calcularla en cada consulta.
    /// </summary>
    public class StockDisponibleSnapshotService : IStockDisponibleSnapshotService
    {
        /// <summary>Cuánto tarda en vencerse un snapshot usable.</summary>
        private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(5);

        /// <summary>Espera mínima entre intentos de volver a calcular uno que
        /// falló, para no saturar el servidor.</summary>
        private static readonly TimeSpan EsperaTrasFallo = TimeSpan.FromMinutes(1);

        /// <summary>Máximo de snapshots que se dejan guardados a la vez.</summary>
        private const int MaximoSnapshots = 12;

        /// <summary>
        /// Cuánto tiene que tardar el cálculo antes de dejarlo registrado como
        /// lento.
        /// </summary>
        private const long MilisegundosParaAvisoDeLentitud = 3000;

        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        /// <summary>
        /// Keyed by ConstruirClave: lower-cased alias plus sorted warehouse list, so one entry per
        /// company and filter.
        /// </summary>
        private readonly ConcurrentDictionary<string, StockDisponibleSnapshot> _snapshots;
        /// <summary>
        /// One single-slot semaphore per key, so only one calculation per filter runs at a time;
        /// entries are never removed, even when their snapshot is discarded.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaforosPorClave;
        private readonly ConcurrentDictionary<string, DateTime> _ultimoFalloUtcPorClave;

        public StockDisponibleSnapshotService(ISabioDbContextFactory sabioDbContextFactory)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _snapshots = new ConcurrentDictionary<string, StockDisponibleSnapshot>();
            _semaforosPorClave = new ConcurrentDictionary<string, SemaphoreSlim>();
            _ultimoFalloUtcPorClave = new ConcurrentDictionary<string, DateTime>();
        }

        public async Task<StockDisponibleSnapshot> ObtenerAsync(string alias, List<short> depositos)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return null;
            }

            string clave = ConstruirClave(alias, depositos);

            // Fast path without locking: a valid snapshot is returned even while another call
            // recalculates the same key.
            if (_snapshots.TryGetValue(clave, out StockDisponibleSnapshot snapshot) && EstaVigente(snapshot))
            {
                return snapshot;
            }

            // During the minute after a failure, callers get null instead of queuing for the
            // database.
            if (HuboFalloReciente(clave))
            {
                return null;
            }

            // The check is repeated inside the semaphore because several callers can pass the
            // first check before one finishes.
            SemaphoreSlim semaforo = _semaforosPorClave.GetOrAdd(clave, _ => new SemaphoreSlim(1, 1));
            await semaforo.WaitAsync();
            try
            {
                // Otra llamada puede haber calculado el snapshot mientras esperábamos.
                if (_snapshots.TryGetValue(clave, out snapshot) && EstaVigente(snapshot))
                {
                    return snapshot;
                }

                // O puede haber fallado mientras esperábamos: se respeta la misma pausa.
                if (HuboFalloReciente(clave))
                {
                    return null;
                }

                // Only one caller per key reaches this line at a time, so a slow query makes the
                // others wait rather than run it again.
                return await CalcularYGuardarAsync(clave, alias, depositos);
            }
            finally
            {
                semaforo.Release();
            }
        }

        public void MarcarArticuloDesactualizado(string alias, string codart)
        {
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(codart))
            {
                return;
            }

            string prefijoAlias = ConstruirPrefijoAlias(alias);
            // Walks a live ConcurrentDictionary; entries added or removed meanwhile may or may not
            // be seen.
            foreach ((string clave, StockDisponibleSnapshot snapshot) in _snapshots)
            {
                // The prefix ends in ":depo", so alias "a" does not match keys of alias "ab".
                if (clave.StartsWith(prefijoAlias, StringComparison.Ordinal))
                {
                    snapshot.MarcarDesactualizado(codart);
                }
            }
        }

        /// <summary>
        /// Calcula el snapshot y, si pudo calcularlo, lo guarda para
        /// reutilizarlo después. Retorna null si no se pudo calcular.
        /// </summary>
        private async Task<StockDisponibleSnapshot> CalcularYGuardarAsync(string clave, string alias, List<short> depositos)
        {
            StockDisponibleSnapshot snapshot = await CalcularAsync(alias, depositos);
            if (snapshot == null)
            {
                // No calculó: se deja registrado el momento del fallo para no
                // volver a intentarlo de inmediato si el filtro se aplica de nuevo.
                _ultimoFalloUtcPorClave[clave] = DateTime.UtcNow;
                return null;
            }

            // A success clears the pause, so the next expiry recalculates without waiting.
            _ultimoFalloUtcPorClave.TryRemove(clave, out _);
            _snapshots[clave] = snapshot;
            // Eviction runs after insertion, so the count can briefly exceed the limit.
            DescartarSnapshotsExcedentes();

            return snapshot;
        }

        private async Task<StockDisponibleSnapshot> CalcularAsync(string alias, List<short> depositos)
        {
            try
            {
                Stopwatch tiempoCalculo = Stopwatch.StartNew();
                using SabioDbContext.SabioDbContext contextoMovimientos = _sabioDbContextFactory.CreateDbContext(alias);
                using SabioDbContext.SabioDbContext contextoComprometido = _sabioDbContextFactory.CreateDbContext(alias);

                IQueryable<V_Mov_ArtModel> movimientosQueryable = contextoMovimientos.V_Mov_Art.AsNoTracking();
                if (depositos != null && depositos.Count > 0)
                {
                    // Null or empty filter means all warehouses, matching the "0" key from
                    // ConstruirClave.
                    movimientosQueryable = movimientosQueryable.Where(m => depositos.Contains(m.Deposi));
                }

                // Stock físico y comprometido, una fila por artículo, pedidos al
                // mismo tiempo en lugar de uno atrás del otro.
                var tareaStockFisico = movimientosQueryable
                    .GroupBy(m => m.Codart)
                    .Select(g => new { Codart = g.Key, Cantidad = g.Sum(m => m.Cantid ?? 0) })
                    .Where(x => x.Cantidad > 0)
                    .ToListAsync();

                // Committed stock is not filtered by warehouse: it is subtracted in full even
                // under a warehouse filter.
                var tareaComprometido = contextoComprometido.V_Stkegr.AsNoTracking()
                    .GroupBy(v => v.Codart)
                    .Select(g => new { Codart = g.Key, Cantidad = g.Sum(v => v.Saldo ?? 0) })
                    .ToListAsync();

                await Task.WhenAll(tareaStockFisico, tareaComprometido);

                var stockFisico = await tareaStockFisico;
                var comprometidoPorArticulo = await tareaComprometido;

                Dictionary<string, decimal> comprometido = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in comprometidoPorArticulo)
                {
                    if (!string.IsNullOrWhiteSpace(f.Codart))
                    {
                        // Codes are trimmed and matched ignoring case; if two codes collapse to
                        // the same one, the last row wins.
                        comprometido[f.Codart.Trim()] = f.Cantidad;
                    }
                }
                // El disponible de cada artículo sale de su stock físico menos lo comprometido.
                IEnumerable<string> identificadores = stockFisico
                    .Where(x =>
                    {
                        if (string.IsNullOrWhiteSpace(x.Codart)) return false;
                        decimal qComprometido = comprometido.TryGetValue(x.Codart.Trim(), out decimal c) ? c : 0;
                        // Example: physical 10, committed 10 gives 0 and the article is left out;
                        // with no committed row, 0 is subtracted.
                        return (x.Cantidad - qComprometido) > 0;
                    })
                    .Select(f => f.Codart);

                // The query is evaluated here, so the elapsed time includes the in-memory
                // filtering.
                StockDisponibleSnapshot snapshot = new StockDisponibleSnapshot(identificadores);
                tiempoCalculo.Stop();
                if (tiempoCalculo.ElapsedMilliseconds > MilisegundosParaAvisoDeLentitud)
                {
                    MyLogger.logger.Warning(
                        "El cálculo del stock disponible para el filtro del catálogo tardó {Milisegundos} ms ({Articulos} artículos con stock).",
                        tiempoCalculo.ElapsedMilliseconds,
                        snapshot.CantidadConStockDisponible);
                }

                return snapshot;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "No se pudo calcular el stock disponible para el filtro del catálogo.");
                // Every exception, including cancellation, becomes null, which the caller records
                // as a failure.
                return null;
            }
        }

        private static bool EstaVigente(StockDisponibleSnapshot snapshot)
        {
            // Exactly five minutes already counts as expired because the comparison is strict.
            return (DateTime.UtcNow - snapshot.CalculadoEnUtc) < Vigencia;
        }

        private bool HuboFalloReciente(string clave)
        {
            return _ultimoFalloUtcPorClave.TryGetValue(clave, out DateTime ultimoFalloUtc)
                   && (DateTime.UtcNow - ultimoFalloUtc) < EsperaTrasFallo;
        }

        private static string ConstruirClave(string alias, List<short> depositos)
        {
            // Sorting makes [3,1] and [1,3] share one key; duplicates stay, so [1,1] differs from
            // [1].
            string depositosOrdenados = depositos != null && depositos.Count > 0
                ? string.Join(",", depositos.OrderBy(d => d))
                : "0";

            return ConstruirPrefijoAlias(alias) + depositosOrdenados;
        }

        private static string ConstruirPrefijoAlias(string alias)
        {
            return alias.ToLowerInvariant() + ":depo";
        }

        /// <summary>
        /// Descarta los snapshots más viejos cuando hay demasiados guardados, así
        /// cada combinación distinta de bodegas consultada no queda guardada para
        /// siempre.
        /// </summary>
        private void DescartarSnapshotsExcedentes()
        {
            while (_snapshots.Count > MaximoSnapshots)
            {
                // Sorts every entry on each pass; cheap because the limit is 12.
                KeyValuePair<string, StockDisponibleSnapshot> masViejo = _snapshots
                    .OrderBy(s => s.Value.CalculadoEnUtc)
                    .FirstOrDefault();

                // If another thread already removed the oldest, stop instead of looping; another
                // eviction will trim it.
                if (masViejo.Key == null || !_snapshots.TryRemove(masViejo.Key, out _))
                {
                    break;
                }
            }
        }
    }
}
