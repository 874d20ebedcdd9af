/*
 * Prices articles and works out the sales discounts for a client or a client category, reading
 * through the EF Core context that is passed into every method. CalcularPrecioArticuloAsync picks
 * a base value by the valuation code: standard cost, last purchase, weighted average, list price
 * or a price list. It then converts that value between currencies with Cotizaciones rates and may
 * add internal tax. CalcularPreciosArticulosAsync does the same for many articles, reusing base
 * data fetched beforehand by ObtenerDatosBasePreciosAsync and keeping rates for the length of the
 * call. Discount rows come from V_Descuentos_X_Vta, cached by server, database, category, client
 * and weekday when a cache service is present, then matched to each article and folded into one
 * result by ProcesarDescuentosEnMemoria. The optional cache service is the only instance state.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Escritorio;
using SabioDbContext;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Implementación del servicio de precios
    /// </summary>
    public partial class PreciosService : IPreciosService
    {
        /// <summary>
        /// Optional cache service. When it is null, both discount lookups query the database on
        /// every call instead of going through GetOrCreateAsync.
        /// </summary>
        private readonly ICacheService? _cacheService;

        public PreciosService(ICacheService? cacheService = null)
        {
            _cacheService = cacheService;
        }

        /// <summary>Prefijo de clave de caché que incorpora el servidor y la base de datos activos,
        /// de modo que las entradas no se mezclen entre ambientes (test/prod) o tenants.</summary>
        public static string PrefijoDescuentos(DbContext db)
        {
            // DataSource and Database come from the context's current connection, so two contexts
            // pointing at different servers or databases yield different prefixes, and their
            // cached discount lists stay apart.
            DbConnection conn = db.Database.GetDbConnection();
            return $"descuentos|{conn.DataSource}|{conn.Database}|";
        }

        // ==========================================
        // CÁLCULO DE PRECIOS
        // ==========================================

        public async Task<decimal> CalcularPrecioArticuloAsync(
            SabioDbContext.SabioDbContext db,
            string codart,
            short valu,
            short? nlis,
            short? mone,
            DateTime? fecVigencia,
            Dictionary<string, DatosBasePrecio>? preciosBase = null) // ✅ Recibe diccionario opcional
        {
            // Valores por defecto
            DateTime fecvig = fecVigencia ?? DateTime.Now;
            // Currency 1 is the default destination. It is also the currency in which
            // last-purchase and average prices are produced further down.
            short moneDest = mone ?? 1; // Fallback moneda 1

            // Filled either from the caller's dictionary or from a single-article query below. An
            // article found in neither place ends the method with 0.
            DatosBasePrecio datosBase;

            // ✅ ESTRATEGIA DE BÚSQUEDA INTELIGENTE
            // 1. Si no nos pasaron el diccionario O si el artículo no está en él (Fallback)
            if (preciosBase == null || !preciosBase.TryGetValue(codart, out datosBase))
            {
                // Consultamos la BD
                var datosBaseDict = await ObtenerDatosBasePreciosAsync(db, new List<string> { codart });

                // ObtenerDatosBasePreciosAsync only returns codes that exist in Articulos, so a
                // missing key means the article itself is absent.
                if (!datosBaseDict.TryGetValue(codart, out datosBase))
                {
                    // Si llegamos acá, el artículo no existe en BD
                    Comunes.MyLogger.logger.Warning($"No se encontraron datos base para artículo {codart}");
                    // Returning 0 here skips conversion and internal tax. Callers cannot tell an
                    // unknown article apart from a zero price.
                    return 0;
                }
            }

            // ---2. APLICAR LÓGICA DE VALU (Calcular precio base) ---
            decimal precioFinal = 0;
            // Bonified standard cost, with Bonifi as a percentage. Example: Cosrep 200 and Bonifi
            // 10 give 200 × 0.9 = 180. This value is also the base for the internal tax in step 4,
            // whatever valu is chosen.
            decimal cosrep = datosBase.Cosrep * (1 - (datosBase.Bonifi / 100));

            // The valuation code selects the source of the price. Codes 1 and 2 read purchase
            // history and come back already in currency 1, while the others start from the
            // article's own figures in the article's currency.
            switch (valu)
            {
                case 0: // Precio Standard
                    precioFinal = cosrep;
                    break;

                case 1: // Precio Última Compra
                    // Latest non-voided purchase. This yields 0 if the article was never bought.
                    precioFinal = await ObtenerPrecioUltimaCompraAsync(db, codart);
                    break;

                case 2: // PPP
                    // Quantity-weighted average over all non-voided purchases. This yields 0
                    // without purchases.
                    precioFinal = await ObtenerPrecioPPPAsync(db, codart);
                    break;

                case 3: // Precio Lista Standard
                    precioFinal = datosBase.Prelis;
                    break;

                case 4: // Lista de Precios
                    // Without a positive list number, code 4 degrades to the article's Prelis, the
                    // same as code 3.
                    if (nlis.HasValue && nlis.Value > 0)
                    {
                        var precioVigente = await ObtenerPrecioListaVigenteAsync(db, codart, nlis.Value, fecvig);
                        // A list row with a zero or null price counts as no price, so the list
                        // factor fallback is used instead.
                        if (precioVigente > 0)
                        {
                            precioFinal = precioVigente;
                        }
                        else
                        {
                            // Prelis scaled by the list's Factor. The factor is 1 when the list is
                            // missing, which leaves Prelis unchanged.
                            precioFinal = await CalcularPrecioConFactorListaAsync(db, nlis.Value, datosBase.Prelis);
                        }
                    }
                    else
                    {
                        precioFinal = datosBase.Prelis;
                    }
                    break;

                default:
                    // Any unknown code falls back to Prelis. Because it matches neither branch of
                    // step 3, this price is returned without currency conversion.
                    precioFinal = datosBase.Prelis;
                    break;
            }

            // --- 3. CONVERSIÓN DE MONEDA ---
            if (valu == 0 || valu == 3 || valu == 4)
            {
                // Codes 0, 3 and 4 are priced in the article's currency, so conversion runs from
                // datosBase.Moneda. When the currencies match, no rate is queried.
                if (moneDest != datosBase.Moneda)
                {
                    precioFinal = await ConvertirMonedaAsync(db, precioFinal, datosBase.Moneda, moneDest, fecvig);
                }
            }
            else if (valu == 1 || valu == 2)
            {
                // Purchase-based prices were already normalized to currency 1, so conversion
                // starts from 1 rather than from the article's currency.
                if (moneDest != 1)
                {
                    precioFinal = await ConvertirMonedaAsync(db, precioFinal, 1, moneDest, fecvig);
                }
            }

            // --- 4. APLICAR IMPUESTO INTERNO ---
            if (valu != 4)
            {
                // Internal tax is always taken from the bonified standard cost, even when the
                // price came from a purchase or Prelis. Example: cosrep 180 and Impint 5 give 180
                // / 100 × 5 = 9.
                decimal impuestoInterno = cosrep / 100 * datosBase.Impint;
                // The tax is in the article's currency and is converted separately.
                // ConvertirMonedaAsync returns it unchanged when the currencies match or the tax
                // is 0, without a query.
                impuestoInterno = await ConvertirMonedaAsync(db, impuestoInterno, datosBase.Moneda, moneDest, fecvig);
                precioFinal += impuestoInterno;
            }

            return precioFinal;
        }

        /// <summary>
        /// Consulta en masa los precios de una lista de precios vigentes a una fecha,
        /// tomando el precio más reciente de cada artículo con Fecvig &lt;= fechaVigencia.
        /// </summary>
        public async Task<Dictionary<string, decimal>> ObtenerPreciosListaVigentesAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos,
            short numeroLista,
            DateTime fechaVigencia)
        {
            // Loads every dated row up to fechaVigencia for the requested articles in one query.
            // The choice of the latest row per article is made in memory below.
            var preciosDb = await db.Precios_X_Listapre
                .AsNoTracking()
                .Where(p => p.Lista == numeroLista &&
                           codigosArticulos.Contains(p.Codart) &&
                           p.Fecvig <= fechaVigencia)
                .Select(p => new
                {
                    p.Codart,
                    p.Fecvig,
                    Precio = p.Precio ?? 0
                })
                .ToListAsync();

            // The newest Fecvig wins for each article. Articles with no row on or before the date
            // are absent from the dictionary, and a null Precio becomes 0. Example: rows dated 1
            // March at 10 and 1 May at 12, with a cut-off of 15 May, give 12.
            return preciosDb
                .GroupBy(p => p.Codart)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(p => p.Fecvig).First().Precio);
        }

        /// <summary>
        /// Convierte un monto de moneda origen a moneda destino
        /// </summary>
        public async Task<decimal> ConvertirMonedaAsync(
            SabioDbContext.SabioDbContext db,
            decimal monto,
            short monedaOrigen,
            short monedaDestino,
            DateTime? fecha = null)
        {
            // Same currency or a zero amount returns at once without touching Cotizaciones.
            if (monedaOrigen == monedaDestino || monto == 0)
            {
                return monto;
            }

            // No date means the current local time, so the latest rate on record is used.
            var fec = fecha ?? DateTime.Now;

            var precio = monto;

            // Buscar la cotización más reciente
            var (tasaDirecta, tasaInversa) = await ObtenerTasasAsync(db, monedaOrigen, monedaDestino, fec);

            // Calcular precio convertido
            return AplicarTasas(precio, (tasaDirecta, tasaInversa), monedaOrigen, monedaDestino, fec);
        }

        /// <summary>
        /// Reads two rates, a direct one (Moneda = origin, Respec = destination) and an inverse
        /// one. The inverse is only queried when no positive direct rate exists, and a missing row
        /// yields 0.
        /// </summary>
        private static async Task<(decimal directa, decimal inversa)> ObtenerTasasAsync(
            SabioDbContext.SabioDbContext db, short monedaOrigen, short monedaDestino, DateTime fec)
        {
            // Cotización más reciente hasta la fecha: primero la directa y, si no hay, la inversa.
            var tasaDirecta = await db.Cotizaciones
                .AsNoTracking()
                .Where(c => c.Respec == monedaDestino &&
                           c.Moneda == monedaOrigen &&
                           c.Fecha <= fec)
                .OrderByDescending(c => c.Fecha)
                .Select(c => c.Tasa)
                .FirstOrDefaultAsync();

            // A positive direct rate short-circuits the second query. The inverse is reported as 0
            // so that AplicarTasas uses the direct one.
            if (tasaDirecta > 0)
                return (tasaDirecta, 0);

            var tasaInversa = await db.Cotizaciones
                .AsNoTracking()
                .Where(c => c.Respec == monedaOrigen &&
                           c.Moneda == monedaDestino &&
                           c.Fecha <= fec)
                .OrderByDescending(c => c.Fecha)
                .Select(c => c.Tasa)
                .FirstOrDefaultAsync();

            // Both values can be 0 here. AplicarTasas then logs a warning and leaves the amount as
            // it is.
            return (tasaDirecta, tasaInversa);
        }

        /// <summary>
        /// Applies whichever rate is available. The direct rate multiplies and the inverse rate
        /// divides. Example: amount 10 with direct 2 gives 20, and amount 10 with inverse 4 gives
        /// 2.5.
        /// </summary>
        private static decimal AplicarTasas(
            decimal monto,
            (decimal directa, decimal inversa) tasas,
            short monedaOrigen,
            short monedaDestino,
            DateTime fec)
        {
            // The direct rate takes precedence whenever it is positive, even if an inverse rate
            // was also supplied.
            if (tasas.directa > 0)
                return monto * tasas.directa;

            if (tasas.inversa > 0)
                return monto / tasas.inversa;

            // Without any rate, the amount is returned unconverted, still in the origin currency,
            // and only a log entry records it.
            Comunes.MyLogger.logger.Warning(
                $"No se encontró cotización para convertir de moneda {monedaOrigen} a {monedaDestino} en fecha {fec:yyyy-MM-dd}");
            return monto;
        }

        /// <summary>
        /// Consulta los datos base necesarios para calcular precios (en lote)
        /// </summary>
        public async Task<Dictionary<string, DatosBasePrecio>> ObtenerDatosBasePreciosAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos)
        {
            // One query for the whole batch. Null numeric columns become 0, and codes absent from
            // Articulos are simply missing from the result. ToDictionaryAsync throws if two rows
            // share a Codigo.
            var datosDb = await db.Articulos
                .AsNoTracking() // ✅ Solo lectura: evita rastreo de cambios y reduce RAM
                .Where(a => codigosArticulos.Contains(a.Codigo))
                .Select(a => new DatosBasePrecio
                {
                    Codart = a.Codigo,
                    Cosrep = a.Cosrep ?? 0,
                    Prelis = a.Prelis ?? 0,
                    Poruti = a.Poruti ?? 0,
                    Iva = a.Iva ?? 0,
                    Bonifi = a.Bonifi ?? 0,
                    Impint = a.Impint ?? 0,
                    Moneda = (short)(a.Moneda == 0 ? 1 : a.Moneda)
                })
                .ToDictionaryAsync(x => x.Codart);

            return datosDb;
        }

        /// <summary>
        /// Calcula precios para múltiples artículos en un solo paso.
        /// VALU=4: una consulta masiva de precios de lista. Últ. compra y PPP: cálculo
        /// completo artículo a artículo.
        /// </summary>
        public async Task<Dictionary<string, decimal>> CalcularPreciosArticulosAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos,
            short valu,
            short? nlis,
            short? mone,
            DateTime? fecVigencia,
            Dictionary<string, DatosBasePrecio> preciosBase)
        {
            // Articles that have no base data are left out of the result in the valu 0 branch and
            // in the final else branch. The other branches always add an entry.
            var resultado = new Dictionary<string, decimal>();

            DateTime fecvig = fecVigencia ?? DateTime.Now;
            // Defaults are resolved once here, so the per-article delegation below receives a
            // concrete date.
            short moneDest = mone ?? 1;

            // Cache local de tasas de cambio: dura lo que dure esta llamada.
            var tasasPorMoneda = new Dictionary<short, (decimal directa, decimal inversa)>();

            // Standard cost with bonification, converted. Unlike the single-article method, no
            // internal tax is added in this branch.
            if (valu == 0)
            {
                foreach (var codart in codigosArticulos)
                {
                    if (preciosBase.TryGetValue(codart, out var datos))
                    {
                        var precioStd = datos.Cosrep * (1 - (datos.Bonifi / 100));
                        // Shares tasasPorMoneda across the loop. Ten articles in the same foreign
                        // currency therefore trigger one rate lookup, not ten.
                        resultado[codart] = await ConvertirSiNecesarioAsync(db, precioStd, datos.Moneda, moneDest, fecvig, tasasPorMoneda);
                    }
                }
            }
            else if (valu == 4 && nlis.HasValue && nlis.Value > 0)
            {
                // One query for all list prices. Articles not returned fall back to the list
                // factor.
                var preciosLista = await ObtenerPreciosListaVigentesAsync(db, codigosArticulos, nlis.Value, fecvig);

                // Null means not fetched yet. It is filled at most once, on the first article that
                // needs it.
                decimal? factorLista = null;

                foreach (var codart in codigosArticulos)
                {
                    decimal precioLista = 0;

                    // A missing or non-positive list price counts as absent, matching the
                    // single-article path.
                    if (preciosLista.TryGetValue(codart, out var pLista) && pLista > 0)
                    {
                        precioLista = pLista;
                    }
                    else if (preciosBase.TryGetValue(codart, out var datos))
                    {
                        // Sin precio específico para este artículo/lista/fecha: el factor de la
                        // lista ni siquiera se consulta hasta (y solo si) algún artículo lo pide.
                        factorLista ??= await ObtenerFactorListaAsync(db, nlis.Value);
                        // Example: Prelis 50 with a factor of 1.2 gives a list price of 60.
                        precioLista = datos.Prelis * factorLista.Value;
                    }

                    // Conversion needs the article's currency, so articles without base data keep
                    // their list price, or 0, as is. Like the single-article code 4, no internal
                    // tax is added.
                    if (preciosBase.TryGetValue(codart, out var datosBase))
                    {
                        resultado[codart] = await ConvertirSiNecesarioAsync(db, precioLista, datosBase.Moneda, moneDest, fecvig, tasasPorMoneda);
                    }
                    else
                    {
                        resultado[codart] = precioLista;
                    }
                }
            }
            else if (valu == 1 || valu == 2)
            {
                // Últ. Compra / PPP: cálculo completo de cada artículo.
                foreach (var codart in codigosArticulos)
                {
                    // Delegates per article. Each one therefore gets its own purchase query,
                    // conversion and internal tax, and an article unknown to both preciosBase and
                    // the database becomes 0.
                    resultado[codart] = await CalcularPrecioArticuloAsync(db, codart, valu, nlis, mone, fecvig, preciosBase);
                }
            }
            else
            {
                // Restantes valu: precio de lista (Prelis) de cada artículo.
                foreach (var codart in codigosArticulos)
                {
                    // Covers valu 3, any unknown code, and valu 4 without a positive list number.
                    // All of these price from Prelis converted to the destination currency.
                    if (preciosBase.TryGetValue(codart, out var datos))
                    {
                        resultado[codart] = await ConvertirSiNecesarioAsync(db, datos.Prelis, datos.Moneda, moneDest, fecvig, tasasPorMoneda);
                    }
                }
            }

            return resultado;
        }

        // ==========================================
        // HELPERS PRIVADOS
        // ==========================================

        private async Task<decimal> ConvertirSiNecesarioAsync(
            SabioDbContext.SabioDbContext db,
            decimal monto,
            short monedaOrigen,
            short monedaDestino,
            DateTime fecha,
            Dictionary<short, (decimal directa, decimal inversa)> tasasPorMoneda)
        {
            // Same early exit as ConvertirMonedaAsync. Amounts that need no conversion do not fill
            // the rate cache.
            if (monedaOrigen == monedaDestino || monto == 0)
            {
                return monto;
            }

            // Only the first article in a given origin currency reaches the database. Later ones
            // reuse the stored pair, including a pair of zeros when no rate existed.
            if (!tasasPorMoneda.TryGetValue(monedaOrigen, out var tasas))
            {
                tasas = await ObtenerTasasAsync(db, monedaOrigen, monedaDestino, fecha);
                tasasPorMoneda[monedaOrigen] = tasas;
            }

            return AplicarTasas(monto, tasas, monedaOrigen, monedaDestino, fecha);
        }

        private async Task<decimal> ObtenerPrecioListaVigenteAsync(
            SabioDbContext.SabioDbContext db,
            string codart,
            short numeroLista,
            DateTime fechaVigencia)
        {
            // Latest price dated on or before the cut-off for one article and list.
            var precio = await db.Precios_X_Listapre
                .AsNoTracking()
                .Where(precio => precio.Lista == numeroLista &&
                               precio.Codart == codart &&
                               precio.Fecvig <= fechaVigencia)
                .OrderByDescending(precio => precio.Fecvig)
                .Select(precio => precio.Precio)
                .FirstOrDefaultAsync();

            // A missing row and a null price both map to 0. CalcularPrecioArticuloAsync reads 0 as
            // "no list price".
            return precio ?? 0;
        }

        /// <summary>
        /// Precio unitario de la última compra del artículo (comprobante de tipo 2, Compras, no
        /// anulado), llevado a moneda 1 con la tasa del comprobante; 0 si nunca se compró.
        /// </summary>
        private static async Task<decimal> ObtenerPrecioUltimaCompraAsync(
            SabioDbContext.SabioDbContext db,
            string codart)
        {
            // Latest purchase first by date, then by Asient for entries on the same date. Only the
            // first row is materialized.
            var ultima = await (from d in db.Detmovcontables.AsNoTracking()
                                join m in db.Movcontables.AsNoTracking() on d.Asient equals m.Asient
                                join c in db.Comprobantes.AsNoTracking() on m.Compro equals c.Codigo
                                where d.Codart == codart && c.Tipo == 2 && m.Fecanu == null
                                orderby m.Fecha descending, m.Asient descending
                                select new { d.Preuni, m.Moneda, m.Tasa })
                .FirstOrDefaultAsync();

            if (ultima == null)
            {
                return 0;
            }

            // Foreign-currency purchases are brought to currency 1 with the entry's own rate. A
            // missing or non-positive rate keeps the raw unit price. Example: Preuni 10, Moneda 2
            // and Tasa 1000 give 10000.
            return (ultima.Preuni ?? 0) * (ultima.Moneda > 1 && ultima.Tasa > 0 ? ultima.Tasa.Value : 1);
        }

        /// <summary>
        /// Precio promedio ponderado (PPP) de las compras del artículo: Σ(cantidad × unitario) /
        /// Σ cantidad sobre los comprobantes de tipo 2 no anulados, en moneda 1; 0 sin compras.
        /// </summary>
        private static async Task<decimal> ObtenerPrecioPPPAsync(
            SabioDbContext.SabioDbContext db,
            string codart)
        {
            // Only lines with a positive quantity are read, so the summed quantity is 0 only when
            // there are no purchases.
            var compras = await (from d in db.Detmovcontables.AsNoTracking()
                                 join m in db.Movcontables.AsNoTracking() on d.Asient equals m.Asient
                                 join c in db.Comprobantes.AsNoTracking() on m.Compro equals c.Codigo
                                 where d.Codart == codart && c.Tipo == 2 && m.Fecanu == null && d.Cantid > 0
                                 select new { d.Cantid, d.Preuni, m.Moneda, m.Tasa })
                .ToListAsync();

            decimal cantidad = compras.Sum(x => x.Cantid);
            if (cantidad == 0)
            {
                return 0;
            }

            // Each line is weighted by quantity after normalizing to currency 1. Example: 10 units
            // at 5 and 30 units at 7 give (50 + 210) / 40 = 6.5.
            decimal importe = compras.Sum(x => x.Cantid * (x.Preuni ?? 0) * (x.Moneda > 1 && x.Tasa > 0 ? x.Tasa.Value : 1));
            return importe / cantidad;
        }

        private async Task<decimal> CalcularPrecioConFactorListaAsync(
            SabioDbContext.SabioDbContext db,
            short numeroLista,
            decimal prelis)
        {
            // Issues one factor query on every call, which this single-article path does not
            // cache.
            var factorLista = await ObtenerFactorListaAsync(db, numeroLista);
            return prelis * factorLista;
        }

        /// <summary>
        /// Factor multiplicativo de una lista de precios (Listaprecios.Factor); 1 si la lista
        /// no existe o no tiene factor.
        /// </summary>
        private static async Task<decimal> ObtenerFactorListaAsync(
            SabioDbContext.SabioDbContext db,
            short numeroLista)
        {
            // Only Factor is used from the selected columns.
            var lista = await db.Listaprecios
                .AsNoTracking()
                .Where(l => l.Numero == numeroLista)
                .Select(l => new { l.Factor, l.Facsub })
                .FirstOrDefaultAsync();

            return lista?.Factor ?? 1m;
        }

        /// <summary>
        /// Descuentos de varios artículos para un cliente: se juntan los descuentos generales de
        /// su categoría y los propios del cliente (con caché), y el filtrado y la prioridad de cada
        /// artículo se aplican en memoria con <see cref="ProcesarDescuentosEnMemoria"/>. El beneficio
        /// sale por marca, si no por rubro, si no el general del cliente.
        /// </summary>
        public async Task<Dictionary<string, ResultadoDescuento>> CalcularDescuentosArticulosAsync(
            SabioDbContext.SabioDbContext db,
            List<(string Codart, short Rubro, short Subrub, int Marca, short SinDto, decimal Cantidad)> articulosInfo,
            int nroCliente,
            short tipoDescuentoFiltro = 0)
        {
            var resultado = new Dictionary<string, ResultadoDescuento>();

            // A non-positive client number or an empty article list returns an empty dictionary
            // without any query.
            if (nroCliente <= 0 || !articulosInfo.Any())
            {
                return resultado;
            }

            // Only the client's category is needed. An unknown client yields an empty result.
            var clienteInfo = await db.Cuentas
                .AsNoTracking()
                .Where(c => c.Numint == nroCliente)
                .Select(c => new { c.Numint, c.Catego })
                .FirstOrDefaultAsync();

            if (clienteInfo == null)
            {
                return resultado;
            }

            // A client without a category is treated as category 0. It therefore matches only
            // discounts with category null, -1 or 0.
            short categoriaCliente = clienteInfo.Catego ?? 0;

            // The weekday is taken from local time and becomes part of both the filter and the
            // cache keys.
            string diaSemana = ObtenerDiaSemanaFormato();

            var descuentosGenerales = await ObtenerDescuentosGeneralesConCacheAsync(db, categoriaCliente, diaSemana);
            var descuentosCliente = await ObtenerDescuentosClienteConCacheAsync(db, nroCliente, categoriaCliente, diaSemana);

            // General and client-specific discounts are matched together below. Their relative
            // order is decided only by Priori.
            var todosDescuentos = descuentosGenerales.Concat(descuentosCliente).ToList();

            // Distinct brands and categories keep the two benefit queries to one round trip each.
            var marcasArticulos = articulosInfo.Select(a => a.Marca).Distinct().ToList();
            var rubrosArticulos = articulosInfo.Select(a => a.Rubro).Distinct().ToList();

            var beneficiosPorMarca = await ObtenerBeneficiosPorMarcaBatchAsync(db, nroCliente, marcasArticulos);
            var beneficiosPorRubro = await ObtenerBeneficiosPorRubroBatchAsync(db, nroCliente, rubrosArticulos);

            var beneficioGeneralDb = await db.Perfil_Cliente
                .AsNoTracking()
                .Where(p => p.Cuenta == nroCliente)
                .Select(p => p.Benefi_Gral)
                .FirstOrDefaultAsync();

            // A missing profile row and a null Benefi_Gral both give a general benefit of 0.
            var beneficio = beneficioGeneralDb ?? 0;

            // Procesar cada artículo
            foreach (var art in articulosInfo)
            {
                // Blank codes are skipped and get no entry. A repeated code overwrites the earlier
                // entry, because the dictionary uses the default case-sensitive comparer.
                if (string.IsNullOrWhiteSpace(art.Codart))
                {
                    continue;
                }

                // Null and -1 act as wildcards for Rubro, Subrub and Marca, null and 0 for SinDto,
                // and an empty Codart matches every article. Ascending Priori fixes the order in
                // which ProcesarDescuentosEnMemoria applies them and where a non-accumulative
                // discount stops.
                var descuentosAplicables = todosDescuentos
                    .Where(d => (string.IsNullOrEmpty(d.Codart) || d.Codart == art.Codart) &&
                               (d.Rubro == null || d.Rubro == -1 || d.Rubro == art.Rubro) &&
                               (d.Subrub == null || d.Subrub == -1 || d.Subrub == art.Subrub) &&
                               (d.Marca == null || d.Marca == -1 || d.Marca == art.Marca) &&
                               (d.SinDto == null || d.SinDto == 0 || d.SinDto == art.SinDto))
                    .OrderBy(d => d.Priori)
                    .ToList();

                var resultadoArt = ProcesarDescuentosEnMemoria(descuentosAplicables, tipoDescuentoFiltro, art.Cantidad);

                // The benefit is set after processing, so it is kept even when the type filter
                // emptied the discount result.
                resultadoArt.Benefi = ObtenerBeneficioDesdeCache(art.Marca, art.Rubro, beneficiosPorMarca, beneficiosPorRubro, beneficio);

                resultado[art.Codart] = resultadoArt;
            }

            return resultado;
        }

        /// <summary>
        /// Descuentos de varios artículos para una categoría de clientes: solo descuentos
        /// generales de esa categoría, filtrados y priorizados en memoria por artículo.
        /// </summary>
        public async Task<Dictionary<string, ResultadoDescuento>> CalcularDtoArticulosXCategoriaAsync(
            SabioDbContext.SabioDbContext db,
            List<(string Codart, short Rubro, short Subrub, int Marca, short SinDto, decimal Cantidad)> articulosInfo,
            short categoriaLista,
            short tipoDescuentoFiltro = 0)
        {
            // Keys are compared ignoring case here, unlike the client variant. No benefit is
            // filled in.
            var resultado = new Dictionary<string, ResultadoDescuento>(StringComparer.OrdinalIgnoreCase);

            // A non-positive category or an empty list returns nothing without querying.
            if (categoriaLista <= 0 || articulosInfo.Count == 0)
            {
                return resultado;
            }

            string diaSemana = ObtenerDiaSemanaFormato();

            var descuentosGenerales = await ObtenerDescuentosGeneralesConCacheAsync(db, categoriaLista, diaSemana);

            foreach (var art in articulosInfo)
            {
                if (string.IsNullOrWhiteSpace(art.Codart))
                {
                    continue;
                }

                // Same matching and ordering rules as in CalcularDescuentosArticulosAsync, applied
                // to general discounts only.
                var descuentosAplicables = descuentosGenerales
                    .Where(d => (string.IsNullOrEmpty(d.Codart) || d.Codart == art.Codart) &&
                               (d.Rubro == null || d.Rubro == -1 || d.Rubro == art.Rubro) &&
                               (d.Subrub == null || d.Subrub == -1 || d.Subrub == art.Subrub) &&
                               (d.Marca == null || d.Marca == -1 || d.Marca == art.Marca) &&
                               (d.SinDto == null || d.SinDto == 0 || d.SinDto == art.SinDto))
                    .OrderBy(d => d.Priori)
                    .ToList();

                resultado[art.Codart] = ProcesarDescuentosEnMemoria(descuentosAplicables, tipoDescuentoFiltro, art.Cantidad);
            }

            return resultado;
        }

        private async Task<Dictionary<int, decimal>> ObtenerBeneficiosPorMarcaBatchAsync(
            SabioDbContext.SabioDbContext db,
            int nroCliente,
            List<int> marcas)
        {
            // Benefits for this client per brand, with null stored as 0. Brands with no row are
            // absent and fall through to the category benefit.
            var beneficios = await db.Beneficio_X_Marca
                .AsNoTracking()
                .Where(bm => bm.Cuenta == nroCliente && marcas.Contains(bm.Marca))
                .ToDictionaryAsync(bm => bm.Marca, bm => bm.Benefi ?? 0);

            return beneficios;
        }

        private async Task<Dictionary<short, decimal>> ObtenerBeneficiosPorRubroBatchAsync(
            SabioDbContext.SabioDbContext db,
            int nroCliente,
            List<short> rubros)
        {
            // Benefits per category for this client, built the same way as the brand benefits.
            var beneficios = await db.Beneficio_X_Rubro
                .AsNoTracking()
                .Where(br => br.Cuenta == nroCliente && rubros.Contains(br.Rubro))
                .ToDictionaryAsync(br => br.Rubro, br => br.Benefi ?? 0);

            return beneficios;
        }

        /// <summary>
        /// The first match wins: brand, then category, then the client's general benefit. Example:
        /// with no brand row and a category row of 3, the result is 3 even if the general benefit
        /// is 5.
        /// </summary>
        private decimal ObtenerBeneficioDesdeCache(
            int marca,
            short rubro,
            Dictionary<int, decimal> beneficiosPorMarca,
            Dictionary<short, decimal> beneficiosPorRubro,
            decimal beneficioGeneral)
        {
            if (beneficiosPorMarca.TryGetValue(marca, out var beneficioMarca))
            {
                return beneficioMarca;
            }

            if (beneficiosPorRubro.TryGetValue(rubro, out var beneficioRubro))
            {
                return beneficioRubro;
            }

            return beneficioGeneral;
        }

        private async Task<List<DescuentoDto>> ObtenerDescuentosGeneralesConCacheAsync(
            SabioDbContext.SabioDbContext db,
            short categoriaCliente,
            string diaSemana)
        {
            // Clave por servidor y base (PrefijoDescuentos): no se mezclan entre ambientes.
            // Sin servicio de caché: consulta directa.
            string cacheKey = $"{PrefijoDescuentos(db)}generales:cat{categoriaCliente}:dia{diaSemana}";

            if (_cacheService is null)
            {
                return await ConsultarDescuentosGeneralesAsync(db, categoriaCliente, diaSemana);
            }

            // The date window in the query is evaluated when the factory runs. A cached list
            // therefore reflects validity at load time for up to 30 minutes.
            return await _cacheService.GetOrCreateAsync(
                cacheKey,
                async () => await ConsultarDescuentosGeneralesAsync(db, categoriaCliente, diaSemana),
                TimeSpan.FromMinutes(30));
        }

        private async Task<List<DescuentoDto>> ObtenerDescuentosClienteConCacheAsync(
            SabioDbContext.SabioDbContext db,
            int nroCliente,
            short categoriaCliente,
            string diaSemana)
        {
            // Clave por servidor y base (PrefijoDescuentos): no se mezclan entre ambientes.
            // Sin servicio de caché: consulta directa.
            string cacheKey = $"{PrefijoDescuentos(db)}cliente:{nroCliente}:cat{categoriaCliente}:dia{diaSemana}";

            if (_cacheService is null)
            {
                return await ConsultarDescuentosClienteAsync(db, nroCliente, categoriaCliente, diaSemana);
            }

            return await _cacheService.GetOrCreateAsync(
                cacheKey,
                async () => await ConsultarDescuentosClienteAsync(db, nroCliente, categoriaCliente, diaSemana),
                TimeSpan.FromMinutes(30));
        }

        private async Task<List<DescuentoDto>> ConsultarDescuentosGeneralesAsync(
            SabioDbContext.SabioDbContext db,
            short categoriaCliente,
            string diaSemana)
        {
            // Marker for a discount that applies on any weekday.
            string diasemTodos = " -TODOS-";

            // General discounts are the rows without a client (null or -1). Each row must also be
            // active (Desact 0), applicable (Puede_Aplicar 1), match the category and weekday or
            // be a wildcard, and have today's date inside its optional validity window.
            var descuentos = await db.V_Descuentos_X_Vta
                .AsNoTracking()
                .Where(d => d.Desact == 0 &&
                           (d.Client == null || d.Client == -1) &&
                           (d.Catego == null || d.Catego == -1 || d.Catego == categoriaCliente) &&
                           (d.Diasem == null || d.Diasem == diasemTodos || d.Diasem == diaSemana) &&
                           (d.Fecvig == null || DateTime.Now.Date >= d.Fecvig) &&
                           (d.Feccad == null || DateTime.Now.Date <= d.Feccad) &&
                           d.Puede_Aplicar == 1)
                .Select(d => new DescuentoDto
                {
                    Numint = d.Numint,
                    Codart = d.Codart,
                    Rubro = d.Rubro,
                    Subrub = d.Subrub,
                    Marca = d.Marca,
                    Strdes = d.Strdes,
                    Acumul = d.Acumul == 1,
                    Sumado = d.Sumado == 1,
                    Color = d.Color,
                    Nombre = d.Nombre,
                    Tipo = d.Tipo,
                    Volume = d.Volume ?? 0m,
                    Engrupo = d.Engrupo == 1,
                    Maximo = d.Maximo,
                    CtrVig = d.Ctrvig == 1,
                    Multip = d.Multip,
                    Fecvig = d.Fecvig,
                    Feccad = d.Feccad,
                    CanUsado = d.Can_Usado ?? 0m,
                    Descripcion = d.Descripcion,
                    Priori = d.Priori,
                    SinDto = (short?) (d.Sindto ?? 0)
                })
                .ToListAsync();

            return descuentos;
        }

        private async Task<List<DescuentoDto>> ConsultarDescuentosClienteAsync(
            SabioDbContext.SabioDbContext db,
            int nroCliente,
            short categoriaCliente,
            string diaSemana)
        {
            string diasemTodos = " -TODOS-";

            // Same filter as for general discounts, except that only rows bound to this exact
            // client are kept.
            var descuentos = await db.V_Descuentos_X_Vta
                .AsNoTracking()
                .Where(d => d.Desact == 0 &&
                           d.Client == nroCliente &&
                           (d.Catego == null || d.Catego == -1 || d.Catego == categoriaCliente) &&
                           (d.Diasem == null || d.Diasem == diasemTodos || d.Diasem == diaSemana) &&
                           (d.Fecvig == null || DateTime.Now.Date >= d.Fecvig) &&
                           (d.Feccad == null || DateTime.Now.Date <= d.Feccad) &&
                           d.Puede_Aplicar == 1)
                .Select(d => new DescuentoDto
                {
                    Numint = d.Numint,
                    Codart = d.Codart,
                    Rubro = d.Rubro,
                    Subrub = d.Subrub,
                    Marca = d.Marca,
                    Strdes = d.Strdes,
                    Acumul = d.Acumul == 1,
                    Sumado = d.Sumado == 1,
                    Color = d.Color,
                    Nombre = d.Nombre,
                    Tipo = d.Tipo,
                    Volume = d.Volume ?? 0m,
                    Engrupo = d.Engrupo == 1,
                    Maximo = d.Maximo,
                    CtrVig = d.Ctrvig == 1,
                    Multip = d.Multip,
                    Fecvig = d.Fecvig,
                    Feccad = d.Feccad,
                    CanUsado = d.Can_Usado ?? 0m,
                    Descripcion = d.Descripcion,
                    Priori = d.Priori,
                    SinDto = (short?) (d.Sindto ?? 0)
                })
                .ToListAsync();

            return descuentos;
        }

        /// <summary>
        /// Folds the discounts, already ordered by priority, into one result. Each entry must pass
        /// the quantity rules, is recorded, and adds its percentages. A non-accumulative entry
        /// stops the fold, and the default cantidad of -1 disables the quantity rules.
        /// </summary>
        private ResultadoDescuento ProcesarDescuentosEnMemoria(
            List<DescuentoDto> descuentos,
            short tipoDescuentoFiltro,
            decimal cantidad = -1)
        {
            var resultado = new ResultadoDescuento();

            // With no matching discounts the empty result is returned. This happens even when a
            // type filter was requested.
            if (!descuentos.Any())
            {
                return resultado;
            }

            // Running remaining-price percentages that start at 100. Chained discounts multiply
            // into them instead of being added.
            decimal porcentajeCompuesto = 100;
            decimal porcentajeCompuestoFusionado = 100;

            // No filter (0) counts as satisfied from the start. Otherwise an applied discount of
            // the requested type must be found.
            bool tieneTipoSolicitado = tipoDescuentoFiltro == 0;

            foreach (var descuento in descuentos)
            {
                // Quantity rules apply only to a positive quantity. Callers passing 0 or a
                // negative value get every discount regardless of volume, maximum or multiple.
                if (cantidad > 0)
                {
                    decimal volumen = descuento.Volume;
                    decimal maximo = descuento.Maximo ?? 0;
                    decimal canUsado = descuento.CanUsado;
                    decimal multiplo = descuento.Multip ?? 0;

                    // Skipped when below the minimum volume, or when the quantity exceeds the
                    // remaining allowance. Example: Volume 12 with quantity 10 is skipped. Maximo
                    // 100 with CanUsado 95 leaves 5, so a quantity of 10 is skipped.
                    if ((volumen > 0 && cantidad < volumen) ||
                        (maximo > 0 && cantidad > (maximo - canUsado)))
                    {
                        // A skipped entry never reaches the Acumul check, so a rejected
                        // non-accumulative discount does not stop later ones.
                        continue;
                    }

                    if (multiplo > 0)
                    {
                        // Example: Multip 6 with quantity 12 leaves 0 and applies, while quantity
                        // 13 leaves 1 and the discount is skipped.
                        decimal resto = decimal.Round(cantidad % multiplo, 2);
                        if (resto != 0)
                        {
                            continue; // No aplica descuento si no es múltiplo
                        }
                    }
                }

                // Registrar tipos de descuento
                if (descuento.Tipo != null && descuento.Tipo > 0)
                {
                    // Type and discount ids are kept without duplicates, in the order applied.
                    if (!resultado.TiposDescuentoIds.Contains(descuento.Tipo.Value))
                    {
                        resultado.TiposDescuentoIds.Add(descuento.Tipo.Value);
                    }
                }

                // Registrar IDs de descuentos para auditoría
                if (descuento.Numint != null && descuento.Numint > 0)
                {
                    if (!resultado.DescuentosIds.Contains(descuento.Numint.Value))
                    {
                        resultado.DescuentosIds.Add(descuento.Numint.Value);
                    }
                }

                // Agregar a la lista de descuentos aplicados
                resultado.Aplicados.Add(new EscritorioDescuentoVentaDTO
                {
                    Numint = descuento.Numint ?? 0,
                    Tipo = descuento.Tipo.GetValueOrDefault(),
                    Nombre = descuento.Nombre ?? "",
                    Strdes = descuento.Strdes ?? "",
                    Volume = descuento.Volume,
                    Maximo = descuento.Maximo.GetValueOrDefault(),
                    Multip = descuento.Multip.GetValueOrDefault(),
                    Fecvig = descuento.Fecvig,
                    Feccad = descuento.Feccad,
                    Color = descuento.Color ?? ""
                });

                if (tipoDescuentoFiltro != 0)
                {
                    // Any one applied discount of the requested type marks the whole result as
                    // matching.
                    if ((int?)descuento.Tipo == tipoDescuentoFiltro)
                    {
                        tieneTipoSolicitado = true;
                        resultado.TieneTipoSolicitado = true;
                    }
                }

                if (!string.IsNullOrEmpty(descuento.Color))
                {
                    // The last applied discount with a colour decides the colour.
                    resultado.Colordes = descuento.Color;
                }

                if (!string.IsNullOrEmpty(descuento.Descripcion))
                {
                    // Descriptions are concatenated, each followed by "- ".
                    resultado.Nomdes += descuento.Descripcion + "- ";
                }

                if (descuento.Volume > 0)
                {
                    // Collects rounded minimum volumes as a comma list. The trailing comma is
                    // trimmed after the loop.
                    resultado.Minimos += $"{Math.Round(descuento.Volume, 0)},";
                }

                // Decimal points become commas before parsing. Strdes may hold several percentages
                // joined by "+".
                string strDesc = (descuento.Strdes ?? "").Replace(".", ",");

                string[] descuentosIndividuales = strDesc.Split('+', StringSplitOptions.RemoveEmptyEntries);

                foreach (var descStr in descuentosIndividuales)
                {
                    if (decimal.TryParse(descStr.Trim(), out decimal valor))
                    {
                        if (descuento.Sumado)
                        {
                            // Summed discounts simply add their percentages. Strdes is then
                            // rewritten with the running total, replacing any chained text built
                            // so far.
                            resultado.Descue += valor;
                            resultado.Strdes = resultado.Descue.ToString("0.##", CultureInfo.GetCultureInfo("es-AR"));

                        }
                        else
                        {
                            // Each chained percentage is formatted with the es-AR culture and
                            // appended to the "+"-joined text.
                            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.GetCultureInfo("es-AR");
                            var valorString = valor.ToString(culture);

                            if (!string.IsNullOrEmpty(resultado.Strdes))
                            {
                                resultado.Strdes += "+";
                            }
                            resultado.Strdes += valorString;

                            // Example: "10+5" gives 100 × 0.9 × 0.95 = 85.5, so the combined
                            // discount is 14.5.
                            porcentajeCompuesto *= (1 - valor / 100);

                            if (descuento.Engrupo)
                            {
                                // Only discounts marked Engrupo feed the merged figure. The others
                                // are listed in Strnofus instead.
                                porcentajeCompuestoFusionado *= (1 - valor / 100);
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(resultado.Strnofus))
                                {
                                    resultado.Strnofus += "+";
                                }
                                resultado.Strnofus += valorString;
                            }
                        }
                    }
                }

                // A non-accumulative discount that was applied is the last one considered.
                // Lower-priority entries after it are ignored.
                if (!descuento.Acumul)
                {
                    break;
                }
            }

            // Calcular descuentos totales
            if (descuentos.Any() && !descuentos.First().Sumado)
            {
                resultado.Descue = 100 - porcentajeCompuesto;
                resultado.Fusionado = 100 - porcentajeCompuestoFusionado;
            }

            // Limpiar mínimos
            if (resultado.Minimos.EndsWith(","))
            {
                resultado.Minimos = resultado.Minimos.TrimEnd(',');
            }

            // Si no tiene el tipo solicitado, retornar vacío
            if (!tieneTipoSolicitado)
            {
                // A filter type that no applied discount carried yields an entirely empty result,
                // so ids, text and percentages are all discarded.
                resultado = new ResultadoDescuento();
            }

            return resultado;
        }

        /// <summary>
        /// Obtiene día de semana en formato "N.Día"
        /// </summary>
        private string ObtenerDiaSemanaFormato()
        {
            // Uses local time. The labels must match the Diasem values stored with the discounts,
            // because the query compares them exactly.
            return DateTime.Now.DayOfWeek switch
            {
                DayOfWeek.Monday => "1.Lunes",
                DayOfWeek.Tuesday => "2.Martes",
                DayOfWeek.Wednesday => "3.Miercoles",
                DayOfWeek.Thursday => "4.Jueves",
                DayOfWeek.Friday => "5.Viernes",
                DayOfWeek.Saturday => "6.Sabado",
                DayOfWeek.Sunday => "7.Domingo",
                _ => " -TODOS-"
            };
        }
    }
}
