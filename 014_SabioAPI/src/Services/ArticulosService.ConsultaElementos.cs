/*
 * Builds the item list for the element lookup from catalogue rows that are already loaded. It
 * preloads every dependent value in batches and then maps each row without further queries.
 * Article codes are split into chunks of MaxCodartsPorLoteFirebird for physical and committed
 * stock, unit data and, when a valuation is chosen, prices; location numbers are chunked the same
 * way. The results are merged into dictionaries that the per-row projection only reads, so every
 * preload must finish before mapping starts.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Stock.ConsultaElementos;
using SabioDbContext;
using System.Data;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        /// <summary>A partir de las filas del catálogo base precarga stock, unidades, ubicaciones y montos por lotes y mapea los ítems.</summary>
        private async Task<List<ConsultaElementoItemDTO>> ProcesarFilasConsultaElementosAsync(
            SabioDbContext.SabioDbContext db, ConsultaElementosFiltrosDTO filtros, List<CatalogoBaseRow> rows)
        {
            // With no rows nothing is queried and an empty list is returned.
            if (rows.Count == 0)
                return [];

            var codarts = rows.Select(r => r.Codart).ToList();
            // An empty deposit list is passed on as null, the same as when no deposits were given.
            var depositosFiltro = filtros.Depositos != null && filtros.Depositos.Count > 0 ? filtros.Depositos : null;

            // 2) Pre-cargar stock por depósitos seleccionados (por lotes)
            var stockFisicoDict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var stockComprometidoDict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Each pass uses Skip/Take to take the next slice, so no call carries more than
            // MaxCodartsPorLoteFirebird codes; every slice's results go into one case-insensitive
            // dictionary.
            for (var sk = 0; sk < codarts.Count; sk += MaxCodartsPorLoteFirebird)
            {
                var lote = codarts.Skip(sk).Take(MaxCodartsPorLoteFirebird).ToList();
                var stockLoteFisico = await _stockService.ObtenerStockFisicoConCacheAsync(
                    db, lote, depositosFiltro, CacheService);
                foreach (var kv in stockLoteFisico)
                    stockFisicoDict[kv.Key] = kv.Value;

                var stockLoteComp = await _stockReglasService.ObtenerStockComprometidoConCacheAsync(
                    db, lote, 0, CacheService);
                foreach (var kv in stockLoteComp)
                    stockComprometidoDict[kv.Key] = kv.Value;
            }

            // 3) Pre-cargar unidad+cantidad (Articulos) y nombres de ubicación (Ubicaciones_Art) en lote
            var unidadDict = new Dictionary<string, (short, decimal)>(StringComparer.OrdinalIgnoreCase);
            for (var sk = 0; sk < codarts.Count; sk += MaxCodartsPorLoteFirebird)
            {
                var lote = codarts.Skip(sk).Take(MaxCodartsPorLoteFirebird).ToList();
                // Unit and per-unit quantity come from Articulos; a null Cantid becomes 1, so Kg
                // later equals the physical stock.
                var artsLote = await db.Articulos
                    .AsNoTracking()
                    .Where(a => lote.Contains(a.Codigo))
                    .Select(a => new { a.Codigo, Unidad = a.Unidad, Cantid = a.Cantid })
                    .ToListAsync();
                foreach (var a in artsLote)
                    unidadDict[a.Codigo] = (a.Unidad, a.Cantid ?? 1m);
            }
            // Only positive location numbers are looked up, deduplicated so each is fetched once;
            // rows with zero or negative Ubicac get an empty location name.
            var numerosUbicacion = rows
                .Where(r => r.Ubicac > 0)
                .Select(r => r.Ubicac)
                .Distinct()
                .ToList();
            var ubiDict = new Dictionary<int, string>();
            for (var sk = 0; sk < numerosUbicacion.Count; sk += MaxCodartsPorLoteFirebird)
            {
                var lote = numerosUbicacion.Skip(sk).Take(MaxCodartsPorLoteFirebird).ToList();
                var ubisLote = await db.Ubicaciones_Art
                    .AsNoTracking()
                    .Where(u => lote.Contains(u.Numero))
                    .Select(u => new { u.Numero, Nombre = u.Nombre ?? string.Empty })
                    .ToListAsync();
                foreach (var u in ubisLote)
                    ubiDict[u.Numero] = u.Nombre;
            }

            // 4) Pre-cargar montos del catálogo si aplica
            var montoDict = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Valuation runs only for Valuac 1 through 5; any other value skips the price step and
            // leaves every Valor at 0.
            var valuaActiva = filtros.Valuac >= 1 && filtros.Valuac <= 5;
            if (valuaActiva)
            {
                // The price list index is Valuac minus one, so Valuac 3 gives list 2; only Valuac
                // 5 also passes filtros.Lista as an explicit list override.
                var nrolis = (short)(filtros.Valuac - 1);
                short? numlisOverride = filtros.Valuac == 5 ? filtros.Lista : null;
                // Pass pre-loaded price data to avoid re-querying Precios per row
                var preciosBase = rows.ToDictionary(r => r.Codart, r => new DatosBasePrecio
                {
                    Codart = r.Codart,
                    Cosrep = r.Cosrep ?? 0,
                    Prelis = r.Prelis ?? 0,
                    Poruti = r.Poruti ?? 0m,
                    Iva = r.Iva ?? 0m,
                    Bonifi = r.Bonifi ?? 0m,
                    Impint = r.Impint ?? 0m,
                    Moneda = r.Moneda,
                });
                // The base price fields already on each row, with nulls turned to zero, are handed
                // to the price service per batch so it can work from them.
                for (var sk = 0; sk < codarts.Count; sk += MaxCodartsPorLoteFirebird)
                {
                    var lote = codarts.Skip(sk).Take(MaxCodartsPorLoteFirebird).ToList();
                    // Only codes present in the row-based price dictionary go into the slice that
                    // is passed along.
                    var preciosLote = lote.Where(c => preciosBase.ContainsKey(c)).ToDictionary(c => c, c => preciosBase[c]);
                    var montos = await _preciosService.CalcularPreciosArticulosAsync(
                        db, lote, nrolis, numlisOverride, filtros.Moneda, filtros.Fecha, preciosLote);
                    foreach (var kv in montos)
                        montoDict[kv.Key] = kv.Value;
                }
            }
            // 5) Sin queries por ítem en el mapeo
            return rows.Select(r =>
            {
                // Codes missing from Articulos default to unit 0 and quantity 1.
                var unidad = unidadDict.GetValueOrDefault(r.Codart, ((short)0, 1m));
                var nombreUbicacion = ubiDict.GetValueOrDefault(r.Ubicac, string.Empty);
                // The amount is 0 when there is no valuation or when the price service returned
                // nothing for the code.
                var monto = valuaActiva && montoDict.TryGetValue(r.Codart, out var m) ? m : 0m;

                return MapearConsultaElementoItem(
                    r, monto, stockFisicoDict, stockComprometidoDict, unidad, nombreUbicacion);
            }).ToList();
        }

        /// <summary>Maps one catalogue row to its item: stock from the preloaded dictionaries (missing code = 0),
        /// available = physical - committed, Kg = physical x quantity per unit, Valor = price x physical stock.</summary>
        private static ConsultaElementoItemDTO MapearConsultaElementoItem(
            CatalogoBaseRow r, decimal monto, Dictionary<string, decimal> stockFisicoDict,
            Dictionary<string, decimal> stockComprometidoDict, (short Unidad, decimal Cantid) unidad, string nombreUbicacion)
        {
            // A code absent from either stock dictionary counts as 0, so available stock is
            // physical minus committed and can go negative.
            var fis = stockFisicoDict.GetValueOrDefault(r.Codart, 0m);
            var comp = stockComprometidoDict.GetValueOrDefault(r.Codart, 0m);
            // Example: physical 10, committed 4, Cantid 2.5 and price 1.2345 give StkDis 6 and Kg
            // 25. Valor is 12.345, which Math.Round to two places turns into 12.34, since it
            // rounds midpoints to even by default.
            return new ConsultaElementoItemDTO
            {
                Codart = r.Codart,
                Descri = r.Descri ?? string.Empty,
                NomRub = r.Nomrub ?? string.Empty,
                StkFis = fis,
                StkEgr = comp,
                StkDis = fis - comp,
                Kg = fis * unidad.Cantid,
                Valor = Math.Round(monto * fis, 2),
                NomUbi = nombreUbicacion
            };
        }
    }
}
