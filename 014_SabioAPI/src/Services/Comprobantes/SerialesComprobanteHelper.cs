using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Globalization;
using DorleLix.Services.Comprobantes;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Ayuda común de los números de serie de un comprobante.
    /// Lo usan los dos flujos (comprobantes/con y comprobantes/nocon):
    /// el stock de un número de serie sale de SEGMOVSE, que los dos flujos escriben igual.
    /// </summary>
    public static class SerialesComprobanteHelper
    {
        /// <summary>Tope de la cantidad de números de serie que el buscador ofrece.</summary>
        private const int TopeDisponibles = 2000;

        /// <summary>Estado de un número de serie: unidades y cantidad en lote.</summary>
        public readonly record struct StockSerial(decimal Unidades, decimal Lote);

        /// <summary>
        /// El texto de un número de serie o de un lote: sin espacios de más,
        /// en mayúsculas (ABC123 y abc123 son el mismo número de serie)
        /// y con las comillas simples cambiadas por guiones.
        /// </summary>
        public static string Normalizar(string? texto)
            => (texto ?? string.Empty).Trim().ToUpperInvariant().Replace('\'', '-');

        /// <summary>Un movimiento de SEGMOVSE: de qué número de serie, en qué depósito y cuánto.</summary>
        private sealed class FilaMovimiento
        {
            public int Nroser { get; set; }

            public short Deposi { get; set; }

            public decimal CanSer { get; set; }

            public decimal CanLote { get; set; }
        }

        /// <summary>
        /// Los movimientos (SEGMOVSE) de los números de serie de una consulta.
        /// Con un depósito mayor que 0 solo se leen los de ese depósito.
        /// </summary>
        private static async Task<List<FilaMovimiento>> MovimientosAsync(SabioDbContext.SabioDbContext db, IQueryable<SerialesModel> filtro, short deposito)
        {
            // A deposit of 0 or less reads every deposit, so the totals are the stock summed over
            // all deposits. The join skips serials that have no movement row, which is why callers
            // fill in zeros for them.
            return await (from s in filtro
                          join m in db.Movseriales on s.Numint equals m.Nroser
                          where deposito <= 0 || m.Deposi == deposito
                          select new FilaMovimiento { Nroser = s.Numint, Deposi = m.Deposi, CanSer = m.Canser ?? 0m, CanLote = m.Canlote ?? 0m })
                .AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Stock de los números de serie dados.
        /// - Unidades: SUM(SEGMOVSE.CANSER).
        /// - Lote: SUM(SEGMOVSE.CANLOTE).
        /// </summary>
        public static async Task<Dictionary<int, StockSerial>> StockAsync(SabioDbContext.SabioDbContext db, IReadOnlyCollection<int> nroseres, short deposito = 0)
        {
            Dictionary<int, StockSerial> resultado = [];
            if (nroseres.Count == 0)
            {
                return resultado;
            }

            // Serials are queried in pages of 500 so the list passed to Contains stays bounded.
            // Distinct stops a repeated id from being read twice; the result is still keyed by id.
            foreach (int[] pagina in nroseres.Distinct().Chunk(500))
            {
                List<int> ids = [.. pagina];
                List<FilaMovimiento> filas = await MovimientosAsync(db, db.Seriales.Where(s => ids.Contains(s.Numint)), deposito);
                foreach (IGrouping<int, FilaMovimiento> grupo in filas.GroupBy(f => f.Nroser))
                {
                    // Both sums come from the same rows. For example, movements of +1, -1 and +1
                    // leave Unidades at 1, and lot rows of +10 and -4 leave Lote at 6.
                    resultado[grupo.Key] = new StockSerial(grupo.Sum(f => f.CanSer), grupo.Sum(f => f.CanLote));
                }
            }

            // los que no están en ningún movimiento quedan en 0 (SEGMOVSE no tiene fila)
            foreach (int nroser in nroseres)
            {
                // TryAdd leaves computed entries alone and only adds zeros, so callers can index
                // the result by any requested id without a lookup check, including ids repeated in
                // the input.
                resultado.TryAdd(nroser, new StockSerial(0m, 0m));
            }

            return resultado;
        }

        /// <summary>
        /// Los números de serie del artículo que todavía están en stock, los que se pueden
        /// elegir en una salida.
        /// La condición: sus movimientos suman al menos una unidad o algo de lote.
        /// </summary>
        public static async Task<List<SerialDisponibleDTO>> DisponiblesAsync(SabioDbContext.SabioDbContext db, string? codart, short deposito)
        {
            // An empty or blank article code returns an empty list without querying, so no serial
            // can be offered without an article.
            string cod = (codart ?? string.Empty).Trim();
            if (cod.Length == 0)
            {
                return [];
            }

            List<FilaMovimiento> filas = await MovimientosAsync(db, db.Seriales.Where(s => s.Codart == cod), deposito);
            // This groups in memory rather than through StockAsync, because all of the article's
            // movements were already read in a single query.
            Dictionary<int, StockSerial> stock = filas.GroupBy(f => f.Nroser).ToDictionary(
                                                                g => g.Key,
                                                                g => new StockSerial(g.Sum(f => f.CanSer), g.Sum(f => f.CanLote)));

            // A serial is kept if it has at least one whole unit or any positive lot quantity.
            // Units between 0 and 1 alone do not count.
            List<int> conStock = [.. stock.Where(kv => kv.Value.Unidades >= 1m || kv.Value.Lote > 0m).Select(kv => kv.Key)];
            if (conStock.Count == 0)
            {
                return [];
            }

            List<SerialesModel> seriales = [];
            // Only serials that have stock are loaded, in the same pages of 500 as StockAsync.
            foreach (int[] pagina in conStock.Chunk(500))
            {
                List<int> ids = [.. pagina];
                seriales.AddRange(await db.Seriales.AsNoTracking().Where(s => ids.Contains(s.Numint)).ToListAsync());
            }

            return [.. seriales.Select(s =>
                {
                    // This lookup cannot miss, because every loaded serial id came from the keys
                    // of the stock dictionary.
                    StockSerial st = stock[s.Numint];
                    bool eslote = s.Eslote == true;
                    // Cantidad is taken from the lot total for lots and from the unit total
                    // otherwise, so a lot with only units in stock drops out at the filter below.
                    return new SerialDisponibleDTO
                    {
                        Numint = s.Numint,
                        Serial = string.IsNullOrWhiteSpace(s.Serial) ? s.Lote ?? string.Empty : s.Serial,
                        Codart = cod,
                        EsLote = eslote,
                        Lote = s.Lote,
                        Fecven = s.Fecven,
                        Cantidad = eslote ? st.Lote : st.Unidades,
                    };
                })
                .Where(s => s.Cantidad > 0)
                .OrderBy(s => !s.EsLote ? 1 : 0) // primero los lotes...
                .ThenBy(s => s.Fecven ?? DateTime.MaxValue)  // ...el que vence primero arriba
                .ThenBy(s => s.Serial)
                .Take(TopeDisponibles)];
        }

        /// <summary>
        /// Resuelve lo que se escribió (o se leyó con la pistola): busca el número de serie en
        /// SEGSERIES y controla que sea del artículo del renglón.
        /// Si no existe, indica si el comprobante y el artículo permiten darlo de alta.
        /// Se usa en vivo, para mostrar si ya existe y cuánto stock tiene.
        /// </summary>
        public static async Task<SerialEscaneadoDTO> BuscarAsync(SabioDbContext.SabioDbContext db, string? texto, ComprobanteConfigDTO config, string? codart)
        {
            // The fallback to the plain normalised text applies both when DataMatrix reading is
            // off and when the code cannot be turned into its canonical form.
            string normal = Normalizar(texto);
            string buscado = normal;

            if (config.LeeDataMatrixTrazable)
            {
                // The SEPARAQR parameter holds a comma-separated list. If the parameter is
                // missing, the default separators are used instead.
                string? separador = await db.Parametros.AsNoTracking().Where(p => p.Codigo == "SEPARAQR")
                                           .Select(p => p.Texto1).FirstOrDefaultAsync();
                string[] separadores = separador?.Split(',') ?? DataMatrixGs1.SeparadoresPorDefecto;
                buscado = DataMatrixGs1.FormatoCanonico(texto, separadores) ?? normal;
            }

            SerialEscaneadoDTO resp = new() { Serial = buscado };
            // Blank input returns without querying, with Encontrado left false and no error.
            if (buscado.Length == 0)
            {
                return resp;
            }

            string? cod = codart?.Trim();
            // Serial text is not unique. At most 20 matches are read, ordered by Numint, so the
            // choice of the first one is stable between calls.
            List<SerialesModel> coincidencias = await db.Seriales.AsNoTracking()
                                        .Where(s => s.Serial == buscado)
                                        .OrderBy(s => s.Numint).Take(20).ToListAsync();
            if (coincidencias.Count == 0)
            {
                // no existe: solo un ingreso con números de serie de un artículo que los lleva deja darlo de alta
                if (!string.IsNullOrEmpty(cod) && config.ConNrosSerie && config.Tipo == 2 && (config.SignoStock ?? string.Empty).Trim() == "+")
                {
                    // The parameter row must say true; a null Conser or a missing article gives
                    // false.
                    resp.SePuedeDarDeAlta = await db.Articulos.AsNoTracking().Where(a => a.Codigo == cod)
                                                    .Select(a => a.Conser).FirstOrDefaultAsync() == true;
                }
                return resp; // no existe
            }

            SerialesModel ser = coincidencias[0];
            resp.Encontrado = true;
            resp.Numint = ser.Numint;
            resp.Codart = (ser.Codart ?? string.Empty).Trim();
            resp.Serial = ser.Serial ?? buscado;
            resp.EsLote = ser.Eslote == true;
            resp.Lote = ser.Lote;
            resp.Fecven = ser.Fecven;

            // Duplicates are reported only as a warning. The lowest Numint is used and the lookup
            // carries on.
            if (coincidencias.Count > 1)
            {
                resp.Aviso = $"Hay {coincidencias.Count} seriales {buscado} repetidos: se toma el primero (artículo {resp.Codart}).";
            }

            // The article must match, ignoring case and the spaces around it. When no article is
            // given, any article is accepted.
            if (!string.IsNullOrEmpty(cod) && !string.Equals(resp.Codart, cod, StringComparison.OrdinalIgnoreCase))
            {
                resp.Error = $"El número {resp.Serial} es del artículo {resp.Codart}, no de {cod}.";
                return resp;
            }

            // This checks stock across all deposits, because no deposit is passed.
            StockSerial st = (await StockAsync(db, [ser.Numint]))[ser.Numint];
            resp.Stock = resp.EsLote ? st.Lote : st.Unidades;

            // En una salida, el número de serie tiene que estar en stock; en un ingreso, no.
            if (config.AfectaStock)
            {
                string signo = (config.SignoStock ?? string.Empty).Trim();
                // A lot is refused on an outgoing document only when it has no whole unit and no
                // positive lot quantity. An incoming lot is never refused here.
                if (resp.EsLote)
                {
                    if (signo == "-" && (st.Unidades < 1m && st.Lote <= 0m))
                    {
                        resp.Error = "No hay stock físico del lote " + resp.Serial + ".";
                    }
                }
                else if (signo == "-" && st.Unidades < 1m)
                {
                    resp.Error = "No hay stock físico del número de serie " + resp.Serial + ".";
                }
                else if (signo == "+" && st.Unidades > 0m)
                {
                    resp.Error = "El número de serie " + resp.Serial + " ya está en stock: no se puede sumar otra vez.";
                }
            }

            return resp;
        }

        /// <summary>
        /// Escribe los números de serie de un renglón contable.
        /// Si el renglón viene de un comprobante no contable que tiene números de serie o lotes,
        /// se copian los de ese origen (la cantidad tiene que coincidir con la del renglón);
        /// si no, se graban los elegidos. Solo artículos que llevan número de serie o lote.
        /// </summary>
        public static async Task GrabarRenglonContableAsync(
SabioDbContext.SabioDbContext db, IPkSequenceService pkSequence, SerialesContexto ctx,
            int asient, short reglon, string? codart, decimal cantid, int numintOrigenNoCon,
            IReadOnlyList<SerialLineaDTO> elegidos)
        {
            if (!ctx.ConNrosSerie)
            {
                return;
            }

            ArticuloSerie? art = await ArticuloAsync(db, codart);
            if (art == null)
            {
                return;
            }

            // 1) Origen: se copia del comprobante de origen (debe llevar en total lo del renglón).
            if (numintOrigenNoCon > 0 && (art.Conser || art.Conlote))
            {
                List<MovserialesnoconModel> origen = await db.Movserialesnocon.AsNoTracking()
                                                             .Where(m => m.Nocont == numintOrigenNoCon).ToListAsync();
                if (origen.Count > 0)
                {
                    // A missing quantity counts as 1, which is the unit of a plain serial. For
                    // example, rows of null, null and 3 add up to 5.
                    decimal cantidOrigen = origen.Sum(m => m.Cantid ?? 1m);
                    // This compares against cantid as it is, with its sign. Line 435 uses the
                    // absolute value instead.
                    if (cantidOrigen != cantid)
                    {
                        throw new InvalidOperationException(
                            $"No coincide la cantidad de números de serie/lotes del comprobante de origen ({cantidOrigen.ToString("n4", CultureInfo.GetCultureInfo("es-AR"))}) " +
                            $"con la cantidad del artículo {codart!.Trim()} ({cantid.ToString("n4", CultureInfo.GetCultureInfo("es-AR"))}).");
                    }

                    foreach (MovserialesnoconModel copia in origen)
                    {
                        db.Movserialescontables.Add(new MovserialescontablesModel
                        {
                            Asient = asient,
                            Reglon = reglon,
                            Nroser = copia.Nroser,
                            Cantid = copia.Cantid ?? 1m,
                        });
                    }

                    // The rows are saved before the check so that StockAsync already includes the
                    // new movements.
                    await db.SaveChangesAsync();

                    // Igual que con lo elegido: ningún número de serie puede quedar fuera de 0 o 1.
                    if (ctx.ControlarNegativos)
                    {
                        // The check runs over all deposits. The deposit-level check is used only
                        // for chosen serials.
                        Dictionary<int, StockSerial> stock = await StockAsync(db, origen.Select(m => m.Nroser).ToList());
                        foreach (MovserialesnoconModel copia in origen)
                        {
                            decimal unidades = stock[copia.Nroser].Unidades;
                            if (art.Conser && (unidades < 0m || unidades > 1m))
                            {
                                string texto = await TextoSerialAsync(db, copia.Nroser);
                                throw new InvalidOperationException(
                                    $"El número de serie {texto} de {codart!.Trim()} quedaría con stock {unidades:0}: tiene que quedar en 0 o 1.");
                            }

                            // un lote queda en negativo solo si también quedan negativas las unidades
                            if (!art.Conser && art.Conlote && unidades < 0m && stock[copia.Nroser].Lote < 0m)
                            {
                                string texto = await TextoSerialAsync(db, copia.Nroser);
                                throw new InvalidOperationException(
                                    $"El lote {texto} de {codart!.Trim()} quedaría en negativo ({stock[copia.Nroser].Lote:0.####}).");
                            }
                        }
                    }

                    return;
                }
            }

            // 2) Lo elegido.
            if (elegidos.Count == 0 || !art.Conser)
            {
                return;
            }

            List<(int nroser, decimal cant, bool eslote)> grabados = await ResolverElegidosAsync(db, pkSequence, ctx, codart, cantid, art, elegidos);
            foreach ((int nroser, decimal cant, bool _) in grabados)
            {
                db.Movserialescontables.Add(new MovserialescontablesModel
                {
                    Asient = asient,
                    Reglon = reglon,
                    Nroser = nroser,
                    Cantid = cant,
                });
            }

            await db.SaveChangesAsync();

            // The caller has to undo the changes already saved if this check throws.
            await ControlarStockElegidosAsync(db, ctx, codart, grabados, controlarDeposito: true);
        }

        /// <summary>
        /// Los elegidos de un renglón: encontrado (se ata), alta por escritura (se crea en la
        /// cuenta del comprobante) o lote/cantidad. Compartido por los dos flujos: el orden y
        /// las validaciones son los mismos.
        /// </summary>
        private static async Task<List<(int Nroser, decimal Cant, bool EsLote)>> ResolverElegidosAsync(
            SabioDbContext.SabioDbContext db, IPkSequenceService pkSequence, SerialesContexto ctx, string? codart, decimal cantid,
            ArticuloSerie art, IReadOnlyList<SerialLineaDTO> elegidos)
        {
            string cod = codart!.Trim();
            List<(int Nroser, decimal Cant, bool EsLote)> resultado = [];
            HashSet<string> altas = [];

            // Existing serials are loaded in a single query before the loop, so an id that was
            // deleted in the meantime is reported as no longer existing.
            List<int> ids = elegidos.Where(e => e.Nroser > 0).Select(e => e.Nroser).Distinct().ToList();
            Dictionary<int, SerialesModel> existentes = ids.Count == 0
                ? []
                : await db.Seriales.AsNoTracking()
                        .Where(s => ids.Contains(s.Numint))
                        .ToDictionaryAsync(s => s.Numint);

            foreach (SerialLineaDTO e in elegidos)
            {
                if (e.Nroser > 0)
                {
                    // eligió uno que ya existía
                    if (!existentes.TryGetValue(e.Nroser, out SerialesModel? serie))
                    {
                        throw new InvalidOperationException($"El número de serie {e.Texto ?? e.Nroser.ToString()} de {cod} ya no existe: volvé a elegirlo.");
                    }

                    if (!string.Equals((serie.Codart ?? string.Empty).Trim(), cod, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"El número {serie.Serial} es del artículo {serie.Codart?.Trim()}, no de {cod}.");
                    }

                    bool eslote = serie.Eslote == true;
                    if (eslote && e.Cantidad <= 0m)
                    {
                        throw new InvalidOperationException($"Indicá la cantidad del lote {serie.Lote ?? serie.Serial} en {cod}.");
                    }

                    // An existing unit serial always counts as 1, whatever quantity was sent.
                    resultado.Add((serie.Numint, eslote ? e.Cantidad : 1m, eslote));
                    continue;
                }

                // Un número escrito: si ya existe en el artículo se usa; si no, se da de alta
                // cuando el comprobante lo permite.
                string normal = Normalizar(e.SerialNuevo);
                // Blank typed entries are skipped and do not count towards the total.
                if (normal.Length == 0)
                {
                    continue; // renglón vacío: lo ignora
                }

                if (!ctx.AdmiteAlta || !art.Conser)
                {
                    throw new InvalidOperationException(
                        $"El número de serie {normal} no existe. Sólo se dan de alta números nuevos en compras que suman stock de artículos con número de serie.");
                }

                if (normal.Length > 100)
                {
                    throw new InvalidOperationException($"El número de serie {normal} es demasiado largo (máximo 100 caracteres).");
                }

                if (altas.Contains(normal))
                {
                    throw new InvalidOperationException($"El número de serie {normal} está dos veces en {cod}.");
                }

                // Serial text is compared after normalisation, so stored serials are expected to
                // be in the same normalised form.
                var yaExistente = await db.Seriales.AsNoTracking().Where(s => s.Serial == normal)
                                                .Select(s => new { s.Numint, s.Codart }).FirstOrDefaultAsync();

                if (yaExistente != null)
                {
                    if (!string.Equals((yaExistente.Codart ?? string.Empty).Trim(), cod, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"Ya existe el número de serie {normal} en el artículo {yaExistente.Codart?.Trim()}.");
                    }
                    // si ya existía en el artículo lo usa
                    resultado.Add((yaExistente.Numint, 1m, false));
                    continue;
                }

                // Alta del número de serie en la cuenta del comprobante.
                int numintAlta = await pkSequence.GetNextAsync<SerialesModel>(db);
                db.Seriales.Add(new SerialesModel
                {
                    Numint = numintAlta,
                    Serial = normal,
                    Codart = cod,
                    Provee = ctx.Cuenta,
                    Gtacom = art.Gtacom,
                    Gtavta = art.Gtavta,
                    Eslote = false,
                });
                altas.Add(normal);
                resultado.Add((numintAlta, 1m, false));
            }

            // Nada puede salir dos veces en la misma operación.
            IGrouping<int, (int Nroser, decimal Cant, bool EsLote)>? repetido = resultado.GroupBy(r => r.Nroser).FirstOrDefault(g => g.Count() > 1);
            if (repetido != null)
            {
                string texto = await TextoSerialAsync(db, repetido.Key);
                throw new InvalidOperationException($"El número de serie {texto} está dos veces en {cod}.");
            }

            // Los números de serie no pueden superar la cantidad del renglón.
            decimal cantidAbs = Math.Abs(cantid);
            // Fewer unit serials than the quantity are allowed. Only having more than the quantity
            // is refused.
            int cantUnidades = resultado.Count(r => !r.EsLote);
            if (cantUnidades > cantidAbs)
            {
                throw new InvalidOperationException($"{cod} tiene {cantUnidades} números de serie para {cantidAbs:0.####} unidad(es): sobran números.");
            }

            decimal cantLotes = resultado.Where(r => r.EsLote).Sum(r => r.Cant);
            // Once any lot is present, units plus lots must equal the quantity exactly. For
            // example, 2 serials and 3 lot units for a quantity of 5 pass, and the same for 6
            // fail.
            if (cantLotes > 0m && cantUnidades + cantLotes != cantidAbs)
            {
                throw new InvalidOperationException($"La cantidad de los lotes de {cod} ({cantLotes:0.####}) no coincide con la del renglón ({cantidAbs:0.####}).");
            }

            // Las altas se graban antes del control de stock: así el stock se calcula con ellas.
            if (resultado.Count > 0)
            {
                // If any validation above throws, nothing has been saved yet, including the new
                // serials.
                await db.SaveChangesAsync();
            }

            return resultado;
        }

        /// <summary>
        /// Control de stock de los elegidos tras escribirlos (<paramref name="grabados"/>: el
        /// resultado de <see cref="ResolverElegidosAsync"/>).
        /// Un número de serie tiene que quedar con stock 0 o 1 (no se puede ingresar ni
        /// entregar dos veces), un lote no puede quedar con cantidad negativa y, si se pide
        /// (<paramref name="controlarDeposito"/>), en una salida ningún número de serie puede
        /// quedar negativo en el depósito del comprobante.
        /// </summary>
        private static async Task ControlarStockElegidosAsync(
            SabioDbContext.SabioDbContext db, SerialesContexto ctx, string? codart,
            List<(int Nroser, decimal Cant, bool EsLote)> grabados, bool controlarDeposito)
        {
            if (grabados.Count == 0)
            {
                return;
            }

            Dictionary<int, StockSerial> stock = await StockAsync(db, grabados.Select(g => g.Nroser).ToList());
            foreach ((int nroser, _, bool eslote) in grabados)
            {
                StockSerial st = stock[nroser];
                // Unit serials are always checked, even when ControlarNegativos is off. Lots are
                // checked only when it is on.
                if (!eslote && (st.Unidades < 0 || st.Unidades > 1))
                {
                    string texto = await TextoSerialAsync(db, nroser);
                    // Stock above 1 means the serial was added twice. Stock below 0 means it was
                    // given out twice.
                    string signo = st.Unidades > 1
                        ? "ya está en stock: no se puede ingresar otra vez"
                        : "no está en stock: no se puede entregar otra vez";
                    throw new InvalidOperationException($"El número de serie {texto} de {codart!.Trim()} {signo}.");
                }

                if (eslote && ctx.ControlarNegativos && st.Lote < 0m)
                {
                    string texto = await TextoSerialAsync(db, nroser);
                    throw new InvalidOperationException($"El lote {texto} de {codart!.Trim()} quedaría con cantidad negativa ({st.Lote:0.####}).");
                }
            }

            // no puede quedar en negativo en el depósito (solo los números de serie unitarios)
            if (controlarDeposito && ctx.ControlarNegativos && ctx.AfectaStock && ctx.SignoStock == "-" && ctx.Deposito > 0)
            {
                List<int> unitarios = [.. grabados.Where(g => !g.EsLote).Select(g => g.Nroser)];
                Dictionary<int, StockSerial> stockDep = await StockAsync(db, unitarios, ctx.Deposito);
                foreach (int nroser in unitarios)
                {
                    if (stockDep[nroser].Unidades < 0m)
                    {
                        string texto = await TextoSerialAsync(db, nroser);
                        throw new InvalidOperationException(
                            $"El número de serie {texto} de {codart!.Trim()} quedaría con stock negativo en el depósito {ctx.Deposito}. " +
                            "Movelo a este depósito y volvé a grabar.");
                    }
                }
            }
        }

        /// <summary>
        /// Valida los números de serie de los renglones antes de numerar el comprobante,
        /// sin grabar nada: las mismas reglas que al grabar (origen o elegidos).
        /// Devuelve el primer error encontrado, o null si todo queda bien.
        /// </summary>
        public static async Task<string?> ValidarAntesDeNumerarAsync(
            SabioDbContext.SabioDbContext db, SerialesContexto ctx,
            IEnumerable<(string? Codart, decimal Cantid, int NumintOrigen, IReadOnlyList<SerialLineaDTO>? Elegidos)> renglones,
            bool esNoContable)
        {
            if (!ctx.ConNrosSerie)
            {
                return null;
            }

            // This returns the first error found and checks nothing after it. It repeats the rules
            // of ResolverElegidosAsync without saving anything.
            foreach ((string? codart, decimal cantid, int numintOrigen, IReadOnlyList<SerialLineaDTO>? elegidos) in renglones)
            {
                string cod = (codart ?? string.Empty).Trim();
                ArticuloSerie? art = await ArticuloAsync(db, cod);
                if (art == null)
                {
                    continue;
                }

                // Chosen serials count only for articles that take a serial number, matching line
                // 312.
                bool conElegidos = elegidos != null && elegidos.Count > 0 && art.Conser;
                if (!conElegidos)
                {
                    // sin elegidos: se copia del origen, que tiene que cerrar con la cantidad
                    if (numintOrigen > 0 && !esNoContable && (art.Conser || art.Conlote))
                    {
                        List<decimal?> cantidades = await db.Movserialesnocon.AsNoTracking()
                                                        .Where(m => m.Nocont == numintOrigen).Select(m => m.Cantid).ToListAsync();
                        // For the accounting flow, a missing quantity counts as 1, as at line 262.
                        // The check is skipped when the origin has no serials.
                        decimal cantidOrigen = cantidades.Sum(c => c ?? 1m);
                        if (cantidades.Count > 0 && cantidOrigen != cantid)
                        {
                            return $"No coincide la cantidad de números de serie/lotes del comprobante de origen ({cantidOrigen.ToString("n4", CultureInfo.GetCultureInfo("es-AR"))}) " +
                                   $"con la cantidad del artículo {cod} ({cantid.ToString("n4", CultureInfo.GetCultureInfo("es-AR"))}).";
                        }
                    }
                    else if (numintOrigen > 0 && esNoContable && art.Conser && ctx.AfectaStock)
                    {
                        // For the non-accounting flow, rows are counted rather than summed,
                        // matching GrabarRenglonNoConAsync.
                        int cantOrigen = await db.Movserialesnocon.AsNoTracking().CountAsync(m => m.Nocont == numintOrigen);
                        if (cantOrigen > 0 && cantOrigen != cantid)
                        {
                            return $"No coincide la cantidad de números de serie del comprobante de origen ({cantOrigen}) con la cantidad de {cod} " +
                                   $"({cantid.ToString("0.####", CultureInfo.GetCultureInfo("es-AR"))}).";
                        }
                    }

                    continue;
                }

                List<int> ids = elegidos!.Where(e => e.Nroser > 0).Select(e => e.Nroser).Distinct().ToList();
                Dictionary<int, SerialesModel> existentes = ids.Count == 0
                    ? []
                    : await db.Seriales.AsNoTracking()
                            .Where(x => ids.Contains(x.Numint))
                            .ToDictionaryAsync(x => x.Numint);

                List<string> claves = [];
                decimal cantUnidades = 0m;
                decimal cantLotes = 0m;
                foreach (SerialLineaDTO e in elegidos!)
                {
                    if (e.Nroser > 0)
                    {
                        if (!existentes.TryGetValue(e.Nroser, out SerialesModel? serie))
                        {
                            return $"El número de serie {e.Texto ?? e.Nroser.ToString()} de {cod} ya no existe: volvé a elegirlo.";
                        }

                        if (!string.Equals((serie.Codart ?? string.Empty).Trim(), cod, StringComparison.OrdinalIgnoreCase))
                        {
                            return $"El número {serie.Serial} es del artículo {serie.Codart?.Trim()}, no de {cod}.";
                        }

                        if (serie.Eslote == true)
                        {
                            if (e.Cantidad <= 0m)
                            {
                                return $"Indicá la cantidad del lote {serie.Lote ?? serie.Serial} en {cod}.";
                            }

                            cantLotes += e.Cantidad;
                        }
                        else
                        {
                            cantUnidades++;
                        }

                        // These keys stand in for the Numint duplicate check. "#" marks an
                        // existing serial and "N" marks new text that is not saved yet, so picking
                        // an existing serial and typing the same text map to the same key.
                        claves.Add("#" + serie.Numint.ToString());
                        continue;
                    }

                    string normal = Normalizar(e.SerialNuevo);
                    if (normal.Length == 0)
                    {
                        continue; // renglón vacío: lo ignora
                    }

                    // Unlike at line 386, art.Conser is already known to be true here because of
                    // conElegidos.
                    if (!ctx.AdmiteAlta)
                    {
                        return $"El número de serie {normal} no existe. Sólo se dan de alta números nuevos en compras que suman stock de artículos con número de serie.";
                    }

                    if (normal.Length > 100)
                    {
                        return $"El número de serie {normal} es demasiado largo (máximo 100 caracteres).";
                    }

                    var yaExistente = await db.Seriales.AsNoTracking().Where(x => x.Serial == normal)
                                                    .Select(x => new { x.Numint, x.Codart }).FirstOrDefaultAsync();
                    if (yaExistente != null && !string.Equals((yaExistente.Codart ?? string.Empty).Trim(), cod, StringComparison.OrdinalIgnoreCase))
                    {
                        return $"Ya existe el número de serie {normal} en el artículo {yaExistente.Codart?.Trim()}.";
                    }

                    claves.Add(yaExistente == null ? "N" + normal : "#" + yaExistente.Numint.ToString());
                    cantUnidades++;
                }

                if (claves.GroupBy(c => c).FirstOrDefault(g => g.Count() > 1) != null)
                {
                    return "Hay un número de serie repetido en " + cod + ".";
                }

                decimal cantidAbs = Math.Abs(cantid);
                if (cantUnidades > cantidAbs)
                {
                    return $"{cod} tiene {cantUnidades:0} números de serie para {cantidAbs:0.####} unidad(es): sobran números.";
                }

                if (cantLotes > 0m && cantUnidades + cantLotes != cantidAbs)
                {
                    return $"La cantidad de los lotes de {cod} ({cantLotes:0.####}) no coincide con la del renglón ({cantidAbs:0.####}).";
                }
            }

            return null;
        }

        /// <summary>
        /// Escribe los números de serie de un renglón del flujo no contable: los elegidos o,
        /// si no hay, los copiados del comprobante de origen. Valida que las cantidades
        /// cierren solo cuando se copia (<paramref name="copiarDeOrigen"/>).
        /// </summary>
        public static async Task GrabarRenglonNoConAsync(
            SabioDbContext.SabioDbContext db, IPkSequenceService pkSequence, SerialesContexto ctx, int numintDet, string? codart, decimal cantid, int ctrcomOrigen,
            IReadOnlyList<SerialLineaDTO>? elegidos, bool copiarDeOrigen = true)
        {
            if (!ctx.ConNrosSerie)
            {
                return;
            }

            ArticuloSerie? art = await ArticuloAsync(db, codart);
            if (art == null)
            {
                return;
            }

            // los que el renglón ya tiene no se graban otra vez
            List<int> yaCargados = await db.Movserialesnocon.AsNoTracking()
                                    .Where(m => m.Nocont == numintDet).Select(m => m.Nroser).ToListAsync();
            // Rows already on the line are skipped on write so that saving again does not add
            // duplicates. They are still passed to the stock check.
            HashSet<int> cargados = yaCargados.ToHashSet();

            List<(int Nroser, decimal Cant, bool EsLote)> grabados;
            if (elegidos != null && elegidos.Count > 0 && art.Conser)
            {
                grabados = await ResolverElegidosAsync(db, pkSequence, ctx, codart, cantid, art, elegidos);
            }
            else if (copiarDeOrigen && art.Conser && ctx.AfectaStock && ctrcomOrigen > 0 && ctrcomOrigen != numintDet && cantid != 0m)
            {
                List<int> origen = await db.Movserialesnocon.AsNoTracking()
                                        .Where(m => m.Nocont == ctrcomOrigen).Select(m => m.Nroser).ToListAsync();
                if (origen.Count == 0)
                {
                    return;
                }

                // The count is compared with the signed quantity, so a negative quantity never
                // matches a non-empty origin.
                if (origen.Count != cantid)
                {
                    throw new InvalidOperationException(
                        $"No coincide la cantidad de números de serie del comprobante de origen ({origen.Count}) con la cantidad de {codart!.Trim()} " +
                        $"({cantid.ToString("0.####", CultureInfo.GetCultureInfo("es-AR"))}).");
                }

                grabados = [.. origen.Select(n => (Nroser: n, Cant: 1m, EsLote: false))];
            }
            else
            {
                return;
            }

            List<(int Nroser, decimal Cant, bool EsLote)> grabadosNuevos = [.. grabados.Where(g => !cargados.Contains(g.Nroser))];
            foreach ((int nroser, decimal cant, bool _) in grabadosNuevos)
            {
                db.Movserialesnocon.Add(new MovserialesnoconModel { Nocont = numintDet, Nroser = nroser, Cantid = cant });
            }
            if (grabadosNuevos.Count > 0)
            {
                await db.SaveChangesAsync();
            }

            // The deposit check is off in this flow, so only the overall 0–1 range and the lot
            // sign are checked.
            await ControlarStockElegidosAsync(db, ctx, codart, grabados, controlarDeposito: false);
        }

        /// <summary>
        /// Control después de borrar los números de serie de un comprobante: si alguno de los
        /// afectados queda con stock total fuera de 0/1, devuelve el mensaje para revertir
        /// el borrado, o null si todo queda bien.
        /// </summary>
        public static async Task<string?> ControlarTrasBorrarAsync(SabioDbContext.SabioDbContext db, IReadOnlyCollection<int> nroseres)
        {
            if (nroseres.Count == 0)
            {
                return null;
            }

            Dictionary<int, StockSerial> stock = await StockAsync(db, nroseres);
            foreach (int nroser in nroseres)
            {
                decimal unidades = stock[nroser].Unidades;
                // Only units are checked here. A lot whose quantity turns negative after a delete
                // passes.
                if (unidades < 0m || unidades > 1m)
                {
                    string texto = await TextoSerialAsync(db, nroser);
                    return $"No se puede: el número de serie {texto} quedaría con stock {unidades:0} " +
                           "(tiene que quedar en 0 o 1). Revisá sus movimientos posteriores.";
                }
            }

            return null;
        }

        /// <summary>Si el artículo lleva número de serie o lote, con sus GTACOM y GTAVTA.</summary>
        private static async Task<ArticuloSerie?> ArticuloAsync(SabioDbContext.SabioDbContext db, string? codart)
        {
            string cod = (codart ?? string.Empty).Trim();
            // Null flags count as false. A missing article gives null, and callers then skip the
            // line.
            return await db.Articulos.AsNoTracking().Where(a => a.Codigo == cod)
                           .Select(a => new ArticuloSerie(a.Conser == true, a.Conlote == true, a.Gtacom ?? (short)0, a.Gtavta ?? (short)0))
                           .FirstOrDefaultAsync();
        }

        private sealed record ArticuloSerie(bool Conser, bool Conlote, short Gtacom, short Gtavta);

        /// <summary>El texto de un número de serie, para mostrarlo en los mensajes de error.</summary>
        private static async Task<string> TextoSerialAsync(SabioDbContext.SabioDbContext db, int nroser)
        {
            var s = await db.Seriales.AsNoTracking().Where(x => x.Numint == nroser)
                                                .Select(x => new { x.Serial, x.Lote }).FirstOrDefaultAsync();
            // The serial text is preferred, then the lot, then the numeric id, so the message
            // always shows something readable.
            string? texto = !string.IsNullOrWhiteSpace(s?.Serial) ? s!.Serial : s?.Lote;
            return string.IsNullOrWhiteSpace(texto) ? nroser.ToString() : texto.Trim();
        }
    }
}
