/*
 * Builds the grid of pending article lines that a non-accounting voucher can draw from, based on
 * the origin vouchers configured for the requested voucher code. ConsultarAsync resolves those
 * origins and splits them by the table each one writes to. It then runs one query path for
 * non-accounting movements and another for MOVCONTABLES movements, each limited by a date window,
 * the account, optional due-date and state filters, and a remaining balance above zero. Both paths
 * share the same batch lookups and are mapped onto ReglaLineaDTO. Stock figures are added
 * afterwards, only when the configuration asks to show or validate stock.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using SabioDbContext;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesNoCon;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Consulta de artículos pendientes para comprobantes no contables.
    /// Junta los renglones no contables y los renglones contables de los comprobantes de ORIGEN configurados en el comprobante,
    /// calcula el saldo y arma las líneas de la grilla que se muestra en el frontend.
    /// </summary>
    internal static partial class ReglasArticulosQuery
    {
        private const string TipoMovNoContable = "NC";

        public static async Task<List<ReglaLineaDTO>> ConsultarAsync(SabioDbContext.SabioDbContext db, ComprobanteNoContableConfigDTO config, ObtenerReglasRequest request, IStockReglasService stockReglasSvc)
        {
            // With no configured origins for this voucher code, no query runs and an empty list
            // comes back.
            var origenes = ComprobantesReglasConsultaHelper.ObtenerReglasOrigen(config.ReglasComprobantes, request.CodigoComprobante);
            if (origenes.Count == 0) return new();
            // A window of zero or less days falls back to 90, so the window starts 90 days before
            // today; each table has its own window.
            var diasNoContable = config.DiasReglasNoContable > 0 ? config.DiasReglasNoContable : 90;
            var diasContable = config.DiasReglasContable > 0 ? config.DiasReglasContable : 90;
            var fechaDesdeNc = DateTime.Today.AddDays(-diasNoContable);
            var fechaDesdeCo = DateTime.Today.AddDays(-diasContable);
            // The parsed states only filter non-accounting headers; an empty list means any state
            // is accepted.
            var estadosPermitidos = ParseEstadosPermitidos(request.EstadosPermitidos);

            // Non-accounting lines are added before accounting lines, and each group is already
            // sorted on its own, so the result is not sorted by date as a whole.
            var (origenesNC, origenesCo) = await PartirOrigenesPorTablaAsync(db, origenes);
            var lineas = new List<ReglaLineaDTO>();
            if (origenesNC.Count > 0)
                lineas.AddRange(await ConsultarNoContablesAsync(db, request, origenesNC, estadosPermitidos, fechaDesdeNc, config.SoloPreparadosPorRegla, config.PasaSoloHijos, config.TraerSoloNoVencidosPorRegla));
            if (origenesCo.Count > 0)
                lineas.AddRange(await ConsultarContablesAsync(db, request, origenesCo, fechaDesdeCo, config.TraerSoloNoVencidosPorRegla));

            // The deposit comes from the request if positive, else from the configured default if
            // positive, else deposit 1.
            var depo = request.Deposito > 0 ? request.Deposito : (short)(config.DepositoXDef > 0 ? config.DepositoXDef : 1);
            if ((config.MuestraStkEnReglas || config.ValidaStkEnReglas) && lineas.Count > 0)
            {
                // Stock is counted from the earlier of the two window starts, so it covers both
                // kinds of origin.
                var fechaStk = fechaDesdeNc < fechaDesdeCo ? fechaDesdeNc : fechaDesdeCo;
                await EnriquecerStockAsync(db, lineas, depo, stockReglasSvc, fechaStk);
            }
            return lineas;
        }

        // Separa los códigos de origen según la tabla en que graba cada comprobante (MOVCONTABLES o no contable).
        private static async Task<(List<string> noContables, List<string> contables)> PartirOrigenesPorTablaAsync(SabioDbContext.SabioDbContext db, List<string> origenes)
        {
            // Matching is done by the database on the code; the loop then uses a case-insensitive
            // set to find which origins were found.
            var lookup = await db.Comprobantes.AsNoTracking().Where(c => origenes.Contains(c.Codigo)).Select(c => new { c.Codigo, c.Tabla }).ToListAsync();
            var numCentros = new List<string>();
            var cuenta = new List<string>();
            var encontrados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in lookup)
            {
                encontrados.Add(x.Codigo);
                if (string.Equals(x.Tabla, "MOVCONTABLES", StringComparison.OrdinalIgnoreCase)) cuenta.Add(x.Codigo);
                else numCentros.Add(x.Codigo);
            }
            // Origins with no row in Comprobantes are treated as non-accounting, so they still get
            // queried there.
            foreach (var o in origenes) if (!encontrados.Contains(o)) numCentros.Add(o);
            return (numCentros, cuenta);
        }

        // Renglones no contables pendientes de los comprobantes de origen: cabeceras de la ventana (cuenta, estados, vencimiento), saldo aún no aplicado > 0.
        private static async Task<List<ReglaLineaDTO>> ConsultarNoContablesAsync(SabioDbContext.SabioDbContext db, ObtenerReglasRequest request, List<string> origenes, List<short> estadosPermitidos, DateTime fechaDesde, bool soloPreparados, bool pasaSoloHijos, bool soloNoVencidos)
        {
            var hoy = DateTime.Today;
            // Headers are filtered in SQL: origin code, date from the window start, account only
            // when NroCuenta is positive, allowed states only when any were given, and due date
            // (none or not before today) only when soloNoVencidos is set.
            var cabeceras = await db.Movnocontables.AsNoTracking()
                .Where(m => origenes.Contains(m.Compro) && m.Fecha >= fechaDesde
                    && (request.NroCuenta <= 0 || m.Ctacte == request.NroCuenta)
                    && (estadosPermitidos.Count == 0 || estadosPermitidos.Contains(m.Estado))
                    && (!soloNoVencidos || m.Fecven == null || m.Fecven >= hoy))
                .ToListAsync();
            if (cabeceras.Count == 0) return new();
            // Headers are indexed by Numint so each detail row can reach its header through
            // Numero.
            var porNumint = cabeceras.ToDictionary(m => m.Numint);
            var numeros = porNumint.Keys.ToList();
            // Sin PasaSoloHijos pasan los artículos simples y los padres; con él, los hijos en lugar de sus padres.
            var renglones = await db.Detmovnoconart.AsNoTracking()
                .Where(d => numeros.Contains(d.Numero)
                    && (!soloPreparados || d.Prepar > 0)
                    && (pasaSoloHijos ? !(d.Numpad > 0 && d.Eshijo != true) : d.Eshijo != true))
                .ToListAsync();
            // Balances are keyed by detail Numint and computed against the requested voucher code.
            // Rows with no entry or a balance of zero or less are dropped next, which is why
            // saldos can be indexed directly when mapping.
            var saldos = await SaldoOrigenReglaHelper.SaldosNoContablesAsync(db, renglones.Select(d => d.Numint).ToList(), request.CodigoComprobante);
            renglones = renglones.Where(d => saldos.GetValueOrDefault(d.Numint) > 0).ToList();
            if (renglones.Count == 0) return new();

            var comprobantes = await CargarComprobantesAsync(db, cabeceras.Select(m => m.Compro));
            var nocont = renglones.Select(d => d.Numint).ToList();
            // Negotiations are keyed as (Nocont, 0) so they share the (asient, reglon) dictionary
            // shape with the accounting path; MapNoContable looks them up with the same zero. When
            // a line has several negotiations, the first one read wins.
            var negocios = (await db.Nego_Nocon.AsNoTracking().Where(n => nocont.Contains(n.Nocont)).ToListAsync())
                .GroupBy(n => (n.Nocont, (short)0)).ToDictionary(g => g.Key, g => g.First().Negoci);
            var datos = await CargarDatosAsync(db, renglones.Select(d => d.Codart), renglones.Select(d => d.Cencos), cabeceras.Select(m => m.Ctacte), negocios);
            return renglones
                .Select(d => (d, m: porNumint[d.Numero]))
                .OrderBy(x => x.m.Fecha).ThenBy(x => x.m.Numint).ThenBy(x => x.d.Orden)
                .Select(x => MapNoContable(x.d, x.m, comprobantes.GetValueOrDefault(x.m.Compro ?? ""), x.d.Cantid.GetValueOrDefault(), saldos[x.d.Numint], datos.ConCuenta(x.m.Ctacte)))
                .ToList();
        }

        // Renglones contables pendientes de los comprobantes de origen (MOVCONTABLES): ventana, cuenta, vencimiento y saldo > 0.
        private static async Task<List<ReglaLineaDTO>> ConsultarContablesAsync(SabioDbContext.SabioDbContext db, ObtenerReglasRequest request, List<string> origenes, DateTime fechaDesde, bool soloNoVencidos)
        {
            var hoy = DateTime.Today;
            // Same header filters as the non-accounting path, except there is no state filter
            // here.
            var cabeceras = await db.Movcontables.AsNoTracking()
                .Where(m => origenes.Contains(m.Compro) && m.Fecha >= fechaDesde
                    && (request.NroCuenta <= 0 || m.Ctacte == request.NroCuenta)
                    && (!soloNoVencidos || m.Fecven == null || m.Fecven >= hoy))
                .ToListAsync();
            if (cabeceras.Count == 0) return new();
            // Headers are keyed by Asient, which links them to their detail rows.
            var porAsient = cabeceras.ToDictionary(m => m.Asient);
            var asientos = porAsient.Keys.ToList();
            // Only detail rows with a non-empty article code are taken.
            var renglones = await db.Detmovcontables.AsNoTracking().Where(d => asientos.Contains(d.Asient) && d.Codart != null && d.Codart != "").ToListAsync();
            var saldos = await SaldoOrigenReglaHelper.SaldosContablesAsync(db, request.CodigoComprobante, asientos);
            // Accounting balances are keyed by (Asient, Reglon), one per detail row.
            var pendientes = renglones.Where(d => saldos.GetValueOrDefault((d.Asient, d.Reglon)) > 0).ToList();
            if (pendientes.Count == 0) return new();

            var comprobantes = await CargarComprobantesAsync(db, cabeceras.Select(m => m.Compro));
            // Whether VAT is itemised is resolved once per holder of the headers and passed into
            // each voucher reading.
            var discrimina = await LecturaVentaGrabadaHelper.DiscriminaIvaAsync(db, cabeceras.Select(LecturaVentaGrabadaHelper.Titular));
            // Readings are built from every article row of each asiento, not only the pending
            // ones, so each reading sees the full voucher. Every pending row therefore has a
            // reading under its Asient.
            var lecturas = renglones.GroupBy(d => d.Asient).ToDictionary(g => g.Key, g =>
            {
                var m = porAsient[g.Key];
                return LecturaVentaGrabadaHelper.Armar(m, g.ToList(), discrimina.GetValueOrDefault(LecturaVentaGrabadaHelper.Titular(m)));
            });
            var asientosPend = pendientes.Select(d => d.Asient).Distinct().ToList();
            var negocios = (await db.Nego_Contables.AsNoTracking().Where(n => asientosPend.Contains(n.Asient)).ToListAsync())
                .GroupBy(n => (n.Asient, n.Reglon)).ToDictionary(g => g.Key, g => g.First().Negoci);
            // No cost centres are loaded for accounting lines; MapContable sets Cencos to 0.
            var datos = await CargarDatosAsync(db, pendientes.Select(d => d.Codart), Array.Empty<short>(), cabeceras.Select(m => m.Ctacte), negocios);
            return pendientes
                .Select(d => (d, m: porAsient[d.Asient]))
                .OrderBy(x => x.m.Fecha).ThenBy(x => x.m.Asient).ThenBy(x => x.d.Reglon)
                .Select(x => MapContable(saldos[(x.d.Asient, x.d.Reglon)], x.d, x.m, comprobantes.GetValueOrDefault(x.m.Compro ?? ""), lecturas[x.d.Asient], datos.ConCuenta(x.m.Ctacte)))
                .ToList();
        }

        // Lookups de las líneas: artículo (unidad, unidades por bulto, servicio, lote, rubro), centro de costo, nombre de cada cuenta y negociación.
        private static async Task<DatosLinea> CargarDatosAsync(SabioDbContext.SabioDbContext db, IEnumerable<string?> codarts, IEnumerable<short> cencos, IEnumerable<int> cuentas, Dictionary<(int asient, short reglon), int> negocios)
        {
            var codigos = codarts.Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
            // A left join keeps articles that have no subrubro; for those Numrub is null.
            var arts = await (from a in db.Articulos.AsNoTracking()
                              join sr in db.Subrubros_Art.AsNoTracking() on a.Subrub equals sr.Numero into srs
                              from sr in srs.DefaultIfEmpty()
                              where codigos.Contains(a.Codigo)
                              select new { a.Codigo, a.Unidad, a.Cantid, a.Conser, a.Conlote, Numrub = sr == null ? (short?)null : sr.Rubro }).ToListAsync();
            var centrosIds = cencos.Distinct().ToList();
            // The cost-centre query is skipped when there are no ids; a null centre name becomes
            // an empty string.
            var centros = centrosIds.Count == 0 ? new Dictionary<short, string>()
                : await db.Centros_Costo.AsNoTracking().Where(c => centrosIds.Contains(c.Numero)).ToDictionaryAsync(c => c.Numero, c => c.Nombre ?? "");
            var ctas = cuentas.Distinct().ToList();
            var nombres = await db.Cuentas.AsNoTracking().Where(c => ctas.Contains(c.Numint)).ToDictionaryAsync(c => c.Numint, c => c.Nombre);
            // When an article code repeats, the first row wins. NombreCuenta starts as null and
            // ConCuenta fills it in per header from Nombres.
            return new DatosLinea(
                arts.GroupBy(a => a.Codigo!).ToDictionary(g => g.Key, g => { var a = g.First(); return (a.Unidad, a.Cantid, a.Conser, a.Conlote, a.Numrub); }),
                centros, null, negocios) { Nombres = nombres };
        }

        /// <summary>
        /// The article tuple holds the unit, units per package, service flag, lot flag and rubro
        /// for each code.
        /// </summary>
        private sealed record DatosLinea(Dictionary<string, (short Unidad, decimal? Unipre, bool? Conser, bool? Conlote, short? Numrub)> Articulos, Dictionary<short, string> Centros, string? NombreCuenta, Dictionary<(int asient, short reglon), int> Negocios)
        {
            public Dictionary<int, string> Nombres { get; init; } = new();
            // Los mismos datos con el nombre de la cuenta de la cabecera.
            public DatosLinea ConCuenta(int ctacte) => this with { NombreCuenta = Nombres.GetValueOrDefault(ctacte) };
        }

        /// <summary>
        /// An account named CONSUMIDOR FINAL in any letter case is replaced by the name on the
        /// header. A null account name never matches, so null is returned.
        /// </summary>
        private static string? NombreCuenta(string? nombreCuenta, string? nombreCabecera) =>
            string.Equals(nombreCuenta?.ToUpperInvariant(), "CONSUMIDOR FINAL", StringComparison.Ordinal) ? nombreCabecera : nombreCuenta;

        private static void CompletarDatos(ReglaLineaDTO linea, DatosLinea datos, string? nombreCabecera)
        {
            linea.Nombre = NombreCuenta(datos.NombreCuenta, nombreCabecera);
            // Lines with an empty or unknown article code keep the DTO's own defaults for these
            // fields.
            if (datos.Articulos.TryGetValue(linea.Codart, out var a))
            {
                linea.Unidad = a.Unidad;
                linea.Unipre = a.Unipre;
                linea.Conser = a.Conser;
                linea.Conlote = a.Conlote;
                linea.Numrub = a.Numrub;
            }
            // A cost centre of 0, as on accounting lines, only gets a description if a centre with
            // number 0 exists.
            if (datos.Centros.TryGetValue(linea.Cencos, out var ce)) linea.Descen = ce;
        }

        private static async Task<Dictionary<string, ComprobantesModel>> CargarComprobantesAsync(SabioDbContext.SabioDbContext db, IEnumerable<string> codigos)
        {
            // Blank codes are skipped, and case-insensitive deduplication keeps one query key per
            // code.
            var keys = codigos.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (keys.Count == 0) return new Dictionary<string, ComprobantesModel>(StringComparer.OrdinalIgnoreCase);
            var q = await db.Comprobantes.AsNoTracking().Where(c => keys.Contains(c.Codigo)).ToListAsync();
            // The dictionary is case-insensitive so the mappers can look up by header Compro
            // whatever its case; a null Compro on a header is looked up as an empty string.
            return q.ToDictionary(c => c.Codigo ?? "", StringComparer.OrdinalIgnoreCase);
        }

        private static ReglaLineaDTO MapNoContable(DetmovnoconartModel dn, MovnocontablesModel m, ComprobantesModel? c, decimal cantid, decimal saldo, DatosLinea datos)
        {
            // Precio unitario convertido con la tasa de la cabecera (sin tasa cargada se toma 1).
            var moneda = m.Tasa == null || m.Tasa == 0 ? 1M : m.Tasa.Value;
            var compro = m.Compro ?? "";
            // A blank discount code on the detail falls back to the header's code.
            var nrodes = string.IsNullOrWhiteSpace(dn.Nrodes) ? m.Nrodes ?? "" : dn.Nrodes;
            var linea = new ReglaLineaDTO
            {
                Codart = dn.Codart ?? "",
                Descri = dn.Descri ?? "",
                Cantid = cantid,
                Saldo = saldo,
                Aplica = 0,
                Compro = compro,
                Nrocom = FormatearNrocom(m.Nrocom),
                Fecha = m.Fecha,
                Numero = m.Numint,
                Numint = dn.Numint,
                Preuni = (dn.Preuni.GetValueOrDefault() + dn.Valadi.GetValueOrDefault()) / moneda,
                Descue = dn.Descue.GetValueOrDefault(),
                Iva = dn.Iva.GetValueOrDefault(),
                GrpCompro = compro + " - " + (c?.Descri ?? ""),
                GrpNrocom = ArmarGrpNrocom(m.Nrocom, m.Fecha, m.Observ),
                Deposi = m.Deposi,
                Vended = m.Vended,
                Cencos = dn.Cencos,
                Moneda = m.Moneda.GetValueOrDefault(),
                Presen = dn.Presen.GetValueOrDefault(),
                Cosrep = dn.Cosrep.GetValueOrDefault(),
                Fecent = dn.Fecent,
                Nrodes = nrodes ?? "",
                Strdes = dn.Strdes ?? "",
                Lispre = dn.Lispre,
                Comisi = dn.Comisi.GetValueOrDefault(),
                Ubicar = dn.Ubicar,
                Impint = dn.Impint.GetValueOrDefault(),
                Observ = m.Observ ?? "",
                PordesCab = m.Pordes.GetValueOrDefault(),
                StrdesCab = m.Strdes ?? "",
                Ctacte = m.Ctacte,
                Orden = dn.Orden,
                Tara = dn.Tara,
                Eshijo = dn.Eshijo,
                Gtacom = dn.Gtacom,
                Gtavta = dn.Gtavta,
                Texto1 = m.Texto1,
                Texto2 = m.Texto2,
                Canti1 = m.Canti1,
                Canti2 = m.Canti2,
                Negoci = datos.Negocios.TryGetValue((dn.Numint, (short)0), out var ny) ? ny : null,
                Fecven = m.Fecven,
                Orican = dn.Cantid,
            };
            // For non-accounting lines, the name that replaces a final-consumer account comes from
            // the header's Atenci field.
            CompletarDatos(linea, datos, m.Atenci);
            return linea;
        }

        private static ReglaLineaDTO MapContable(decimal saldo, DetmovcontablesModel dc, MovcontablesModel m, ComprobantesModel? c, LecturaVentaGrabadaHelper.Lectura lectura, DatosLinea datos)
        {
            // Precio unitario: el módulo de venta usa la lectura del comprobante.
            var preuni = dc.Preuni.GetValueOrDefault() + dc.Valadi.GetValueOrDefault();
            if (lectura.SumarIva)
                preuni = Math.Round(preuni * (1 + dc.Iva.GetValueOrDefault() / 100M), 4, MidpointRounding.AwayFromZero);
            var linea = new ReglaLineaDTO
            {
                Codart = dc.Codart ?? "",
                Descri = dc.Descri ?? "",
                Cantid = dc.Cantid,
                Saldo = saldo,
                Aplica = 0,
                Compro = m.Compro ?? "",
                Nrocom = FormatearNrocom(m.Nrocom),
                Fecha = m.Fecha,
                Numero = m.Asient,
                Numint = 0,
                Preuni = preuni,
                Descue = dc.Descue.GetValueOrDefault(),
                Iva = dc.Iva.GetValueOrDefault(),
                GrpCompro = (m.Compro ?? "") + " - " + (c?.Descri ?? ""),
                GrpNrocom = ArmarGrpNrocom(m.Nrocom, m.Fecha, m.Observ),
                Deposi = dc.Deposi,
                Cencos = 0,
                Presen = dc.Presen.GetValueOrDefault(),
                Cosrep = dc.Cosrep.GetValueOrDefault(),
                Nrodes = dc.Nrodes ?? "",
                Strdes = dc.Strdes ?? "",
                Lispre = dc.Lispre,
                Comisi = dc.Comisi.GetValueOrDefault(),
                Ubicar = dc.Ubicar,
                Asient = m.Asient,
                Reglon = dc.Reglon,
                Impint = lectura.Impint(dc),
                Observ = m.Observ ?? "",
                PordesCab = m.Pordes.GetValueOrDefault(),
                StrdesCab = m.Strdes ?? "",
                Ctacte = m.Ctacte,
                Orden = 0,
                Tara = 0,
                Eshijo = false,
                Gtacom = dc.Gtacom,
                Gtavta = dc.Gtavta,
                Texto1 = m.Texto1,
                Texto2 = m.Texto2,
                Canti1 = m.Canti1,
                Canti2 = m.Canti2,
                Negoci = datos.Negocios.TryGetValue((dc.Asient, dc.Reglon), out var ny) ? ny : null,
                Fecven = m.Fecven,
                Orican = dc.Cantid,
            };
            // For accounting lines, the replacement name comes from the header's Titula field.
            CompletarDatos(linea, datos, m.Titula);
            return linea;
        }

        // Stock por artículo (a ingresar y comprometido) en el depósito, desde la fecha dada, sobre las líneas ya armadas.
        private static async Task EnriquecerStockAsync(SabioDbContext.SabioDbContext db, List<ReglaLineaDTO> lineas, short depo, IStockReglasService stockReglasSvc, DateTime fechaDesde)
        {
            var codarts = lineas.Select(l => l.Codart).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
            // With no article codes, no stock query runs and the lines keep their stock fields
            // unchanged.
            if (codarts.Count == 0) return;
            var ingresarList = await stockReglasSvc.QueryStockAIngresarPorArticulo(db, depo, codarts, fechaDesde).ToListAsync();
            var comprometidoList = await stockReglasSvc.QueryStockComprometidoPorArticulo(db, depo, codarts, fechaDesde).ToListAsync();
            // Both dictionaries are keyed by article code, with null codes mapped to an empty
            // string.
            var aIngresar = ingresarList.ToDictionary(x => x.Codart ?? "", x => x.Cantidad);
            var comprometido = comprometidoList.ToDictionary(x => x.Codart ?? "", x => x.Cantidad);
            foreach (var linea in lineas)
            {
                // A code missing from either result leaves 0 through TryGetValue's default. Stkfis
                // receives the quantity to be received and Stkdis the committed quantity.
                aIngresar.TryGetValue(linea.Codart, out var fisico);
                comprometido.TryGetValue(linea.Codart, out var disponible);
                linea.Stkfis = fisico;
                linea.Stkdis = disponible;
            }
        }

        // Clave del grupo: número formateado, fecha DD/MM/YYYY y hasta 150 caracteres de la observación.
        private static string ArmarGrpNrocom(string? nrocom, DateTime? fecha, string? observ)
        {
            var numero = FormatearNrocom(nrocom);
            var fechaTexto = fecha?.ToString("dd/MM/yyyy") ?? "";
            var obs = (observ ?? "").Trim();
            // Observations are trimmed and cut to 150 characters. With no date and no observation,
            // the final Trim removes the trailing space.
            if (obs.Length > 150) obs = obs.Substring(0, 150);
            return $"{numero} - {fechaTexto} {obs}".Trim();
        }

        // Formato "letra-punto de venta-número": la letra es el caracter 13, el punto de venta los 4 primeros y el número del 5 al 12.
        private static string FormatearNrocom(string? nrocom)
        {
            if (string.IsNullOrEmpty(nrocom)) return "";
            // Example: "000100001234A" gives letter "A", point of sale "0001" and number
            // "00001234", so the result is "A-0001-00001234".
            var letra = nrocom.Length >= 13 ? nrocom.Substring(12, 1) : "";
            // Strings shorter than 4 characters are used whole as the point of sale with no
            // number: "12" becomes "-12-".
            var punto = nrocom.Length >= 4 ? nrocom.Substring(0, 4) : nrocom;
            // Characters after position 12, other than the letter at 13, are ignored.
            var numero = nrocom.Length > 4 ? nrocom.Substring(4, Math.Min(nrocom.Length, 12) - 4) : "";
            return $"{letra}-{punto}-{numero}";
        }

        private static List<short> ParseEstadosPermitidos(string? estadosPermitidos)
        {
            if (string.IsNullOrWhiteSpace(estadosPermitidos)) return new();
            // Example: "1, 3;x;0" gives [1, 3]. Entries split on commas or semicolons are trimmed,
            // and non-numeric, zero or negative entries are dropped.
            return estadosPermitidos
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => short.TryParse(s, out var n) ? n : (short)0)
                .Where(n => n > 0)
                .ToList();
        }
    }
}
