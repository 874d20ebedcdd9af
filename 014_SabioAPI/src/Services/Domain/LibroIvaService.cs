/*
 * Builds the sales or purchases VAT book from the accounting movements of the company named by the
 * user's Alias claim, along with its summary pivot and the period close. Each public method
 * resolves the alias, opens a context for that company through the factory, and reports failures
 * through Success and Error on its DTO instead of throwing. ConsultarAsync and
 * ConsultarResumenAsync both read rows through LeerLibroAsync and drop hidden entries for
 * non-supervisors. ConsultarAsync then maps them to one grid row per voucher with per-rate
 * columns, while ConsultarResumenAsync splits them by rate and pivots them into currency-text
 * cells per tax-condition column. The FECIVA parameter row is the shared state: ObtenerConfigAsync
 * reads the next sheet, the voucher code and the closing date from it, and CerrarAsync writes them
 * and invalidates the parameter cache.
 */
using System.Security.Claims;
using System.Globalization;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio del Libro IVA: ventas (D) o compras (H).
    /// </summary>
    public partial class LibroIvaService : ServiceErrorBase, ILibroIvaService
    {
        /// <summary>
        /// Creates one context per company alias; each method disposes its own context through
        /// using.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISistemaConfigService _sistemaConfigService;

        /// <summary>
        /// Book type values; they are compared with filtros.TipoLibro and with Comprobantes.Libiva.
        /// </summary>
        private const short TipoVentas = 1;
        private const short TipoCompras = 2;
        private const short ImpuVentas = 5;
        private const short ImpuCompras = 2;
        private const string LetraVentas = "D";
        private const string LetraCompras = "H";
        /// <summary>
        /// Code of the Parametros row that holds the next sheet in Numer1, the voucher code in
        /// Texto1 and the last closing date in Fecha1.
        /// </summary>
        private const string CodigoFecIva = "FECIVA";
        private const string CodigoIvaBancos = "IVABANCOS";
        /// <summary>
        /// Permission code checked to fill PuedeVerDetalleComprobante.
        /// </summary>
        private const string PermisoVerDetalle = "VERDETACOM";
        /// <summary>
        /// Three-character LIKE pattern standing for every voucher code; LeerLibroAsync skips the
        /// code filter entirely when it receives this value.
        /// </summary>
        private const string VComproVacio = "___";

        public LibroIvaService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            ISistemaConfigService sistemaConfigService)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _httpContextAccessor = httpContextAccessor;
            _sistemaConfigService = sistemaConfigService;
        }

        #region Privados

        /// <summary>Lee la empresa (alias) del token del usuario.</summary>
        private string? ObtenerAlias()
        {
            HttpContext? ctx = _httpContextAccessor.HttpContext;
            ClaimsPrincipal? user = ctx?.User;
            // Returns null when there is no current request, no user or no Alias claim; every
            // public method treats null or empty as an unauthorized caller and returns before
            // opening a context.
            return user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value;
        }

        #endregion

        #region Interface

        /// <inheritdoc />
        public async Task<LibroIvaConfigDTO> ObtenerConfigAsync()
        {
            // Success and Error are the only failure signal: each early return and the catch fill
            // them on this same DTO instead of throwing.
            LibroIvaConfigDTO dto = new();
            string? alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                dto.Success = false;
                dto.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return dto;
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

                //Próxima hoja y último período cerrado salen de Parametros (FECIVA).
                var parametro = await db.Parametros.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Codigo == CodigoFecIva);
                // HayFecIva tells the caller whether the FECIVA row exists; CerrarAsync answers
                // with a not-found error when it does not.
                dto.HayFecIva = parametro != null;

                // The property pattern is false for a null row, a null Numer1 or a value of zero
                // or less, so all of those fall back to sheet 1; Numer1 = 57 gives 57.
                dto.HojaInicial = parametro?.Numer1 is > 0 ? (int)parametro.Numer1.Value : 1;

                //Siempre 3 caracteres, relleno con '_'.
                string codigo = (parametro?.Texto1 ?? string.Empty).Trim();
                // Examples: "FACTURA" gives "FAC", "AB" gives "AB_", and an empty or missing
                // Texto1 gives "___", the pattern that means every voucher code.
                dto.VCompro = codigo.Length >= 3 ? codigo[..3] : (codigo.Length == 0 ? VComproVacio : codigo.PadRight(3, '_'));

                // Null when the row or its Fecha1 is missing; CerrarAsync is what sets this date.
                dto.FechaCierreDesde = parametro?.Fecha1;

                // The permission check goes through the config service with the same alias, not
                // through this context.
                dto.PuedeVerDetalleComprobante = await _sistemaConfigService.TienePermisoAsync(alias, PermisoVerDetalle);

                // Both option lists are ordered by Numero so the filters come back in a stable
                // order.
                dto.UnidadesNegocio = await db.Unidadnegocio.AsNoTracking()
                    .OrderBy(u => u.Numero)
                    .Select(u => new FiltroOpcionDTO { Numero = u.Numero, Nombre = u.Nombre })
                    .ToListAsync();

                dto.TiposMovimiento = await db.Tipomov.AsNoTracking()
                    .OrderBy(t => t.Numero)
                    .Select(t => new FiltroOpcionDTO { Numero = t.Numero, Nombre = t.Nombre })
                    .ToListAsync();

                return dto;
            }
            catch (Exception ex)
            {
                // Any failure, including the context creation, ends here; the exception is only
                // logged and the caller gets a generic error.
                MyLogger.logger.Error(ex, "LibroIvaService.ObtenerConfigAsync");
                dto.Success = false;
                dto.Error = CreateGenericError("No se pudo leer la configuración del Libro IVA.");
                return dto;
            }
        }

        /// <inheritdoc />
        public async Task<LibroIvaConsultaDTO> ConsultarAsync(LibroIvaFiltrosDTO filtros)
        {
            LibroIvaConsultaDTO dto = new();
            string? alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                dto.Success = false;
                dto.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return dto;
            }

            // Validation runs before any database access; ValidarRango rejects missing filters, an
            // unknown book type and an inverted date range.
            var errorRango = ValidarRango(filtros);
            if (errorRango != null)
            {
                dto.Success = false;
                dto.Error = errorRango;
                return dto;
            }

            try
            {
                //Si el usuario no es supervisor se ocultan los renglones marcados como ocultos.
                bool esRoot = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);

                using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                // Passing null as the code pattern means this query applies no voucher-code
                // filter, unlike the summary, which normalizes filtros.VCompro first.
                List<RenglonIva> renglones = await LeerLibroAsync(db, filtros, null);

                if (!esRoot)
                {
                    renglones = renglones.Where(r => !r.Oculta).ToList();
                }

                // The point-of-sale filter runs after hidden rows are removed and works on the
                // formatted Nrocom, so it runs in memory and not in SQL.
                renglones = FiltrarBocas(renglones, filtros.PtoVta);

                dto.Totalizado = filtros.Totalizado;
                // Totalizado keeps RetPer as it comes; the detailed view splits RetPer from
                // OtrasRet and fills the per-rate columns.
                dto.Filas = filtros.Totalizado
                    ? renglones.Select(AFilaTotalizada).ToList()
                    : ArmarDetallado(renglones);

                // Runs after the rows are built because it fills AsientoContable on the DTO rows,
                // and only for rows whose Tabla is CANCELATORIOS.
                await CompletarAsientosCancelatoriosAsync(db, dto.Filas);

                // Sums are kept unrounded and rounded to two decimals once at the end, so rounding
                // never accumulates row by row.
                decimal totalNeto = 0, totalOtro = 0, totalIva = 0, totalRet = 0, totalGeneral = 0;
                // Both branches of the Ret/Per sum add the same amount per voucher: with RetPer 50
                // and OtrasRet 20, the detailed row shows 30 and 20 and adds 30 + 20, while the
                // totalized row shows 50 and adds 50.
                foreach (LibroIvaFilaDTO f in dto.Filas)
                {
                    totalNeto += f.Neto;
                    totalOtro += f.NoGravado;
                    totalIva += f.Iva;
                    //La intranet, totalizado, incluye las otras retenciones en Ret/Per.
                    totalRet += filtros.Totalizado ? f.RetPer : f.RetPer + f.OtrasRet;
                    totalGeneral += f.Total;
                }
                dto.TotalNeto = Math.Round(totalNeto, 2);
                dto.TotalNoGravado = Math.Round(totalOtro, 2);
                dto.TotalIva = Math.Round(totalIva, 2);
                dto.TotalRetPer = Math.Round(totalRet, 2);
                dto.TotalGeneral = Math.Round(totalGeneral, 2);

                return dto;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "LibroIvaService.ConsultarAsync");
                dto.Success = false;
                dto.Error = CreateGenericError("No se pudo consultar el Libro IVA.");
                return dto;
            }
        }

        /// <inheritdoc />
        public async Task<LibroIvaResumenDTO> ConsultarResumenAsync(LibroIvaResumenFiltrosDTO filtros)
        {
            LibroIvaResumenDTO dto = new();
            string? alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                dto.Success = false;
                dto.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return dto;
            }

            var errorRango = ValidarRango(filtros);
            if (errorRango != null)
            {
                dto.Success = false;
                dto.Error = errorRango;
                return dto;
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

                // Unlike ObtenerConfigAsync, this does not pad: "AB" stays "AB", "FACTURA" becomes
                // "FAC", and an empty value becomes "___", which LeerLibroAsync treats as no
                // filter.
                string vcompro = NormalizarVCompro(filtros.VCompro);
                List<RenglonIva> renglones = await LeerLibroAsync(db, filtros, vcompro);
                // Non-supervisors lose hidden vouchers here, before each voucher is split into one
                // row per rate.
                if (!await _sistemaConfigService.EsUsuarioSupervisorAsync(alias))
                {
                    renglones = renglones.Where(r => !r.Oculta).ToList();
                }
                // Each voucher becomes one row for its first rate, plus one more row when it
                // carries a second rate with VAT.
                List<RenglonIva> expandidos = ExpandirPorAlicuota(renglones);

                //El pivote, como la intranet, usa solo los renglones sin anular.
                List<RenglonIva> validos = expandidos.Where(r => r.Anulado == " ").ToList();

                //Sumarizado emite un único pivote; si no, uno por signo.
                int[] pasadas = filtros.Sumarizado ? [1] : [1, 2];

                foreach (int pasada in pasadas)
                {
                    // The title prefixes every row label of the pass, for example "(+) 21% -
                    // Neto"; with Sumarizado it is empty, giving "21% - Neto".
                    string titulo = filtros.Sumarizado ? "" : (pasada == 1 ? "(+) " : "(-) ");
                    // Rows whose Total is exactly zero fall into neither signed pass, so they only
                    // count when Sumarizado is set.
                    List<RenglonIva> origen = filtros.Sumarizado
                    ? validos
                    : validos.Where(r => pasada == 1 ? r.Total > 0 : r.Total < 0).ToList();

                    // Each pass that has rows appends its own blocks and its own Totales row, so
                    // the non-summarized result holds two independent pivots, one after the other.
                    dto.Filas.AddRange(ArmarPivotResumen(origen, titulo));
                }

                // The book type number is looked up in Tipocom to give the summary its heading; a
                // missing row yields an empty TipoIva, not an error.
                string? tipo = await db.Tipocom.AsNoTracking()
                    .Where(t => t.Numero == TipoLibro(filtros))
                    .Select(t => t.Nombre)
                    .FirstOrDefaultAsync();
                dto.TipoIva = tipo?.Trim() ?? string.Empty;

                return dto;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "LibroIvaService.ConsultarResumenAsync");
                dto.Success = false;
                dto.Error = CreateGenericError("No se pudieron obtener los datos para el resumen de Libro IVA.");
                return dto;
            }
        }

        /// <inheritdoc />
        public async Task<LibroIvaCierreDTO> CerrarAsync(LibroIvaCierreRequestDTO request)
        {
            LibroIvaCierreDTO dto = new();
            string? alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                dto.Success = false;
                dto.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return dto;
            }

            // A default DateTime means the date was not sent; it is rejected before opening the
            // context.
            if (request.FechaDesde == default)
            {
                dto.Success = false;
                dto.Error = CreateParameterError("Indicá la fecha desde del cierre.");
                return dto;
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

                // Loaded with tracking, unlike the reads elsewhere, so that SaveChangesAsync
                // persists the assignments below.
                ParametrosModel? parametro = await db.Parametros
                    .FirstOrDefaultAsync(p => p.Codigo == CodigoFecIva);

                if (parametro == null)
                {
                    dto.Success = false;
                    dto.Error = CreateNotFoundError("No se ha encontrado el próximo Nº de hoja.");
                    return dto;
                }

                // Only the date part is stored, dropping any time of day.
                parametro.Fecha1 = request.FechaDesde.Date;
                // Negative page counts are treated as zero: HojaInicial 10 with 5 pages stores 15,
                // and with -3 pages stores 10. The base sheet comes from the request, not from the
                // value already stored.
                parametro.Numer1 = request.HojaInicial + Math.Max(0, request.Paginas);

                await db.SaveChangesAsync();
                // The cache is invalidated only after the save succeeds, so later parameter reads
                // see the new sheet and date. If the save throws, the catch runs and the cache is
                // left as it was.
                await _sistemaConfigService.InvalidateParametrosCacheAsync(alias);

                // Both values were assigned just above, so Value cannot be null here.
                dto.FechaDesde = parametro.Fecha1.Value;
                dto.ProximaHoja = (int)parametro.Numer1.Value;
                dto.Mensaje = $"Período cerrado. Próxima hoja: {dto.ProximaHoja}.";

                return dto;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "LibroIvaService.CerrarAsync");
                dto.Success = false;
                dto.Error = CreateGenericError("No se pudo cerrar el período de IVA.");
                return dto;
            }
        }
        #endregion

        #region Lectura del libro

        /// <summary>
        /// Renglones del libro: los comprobantes de MOVCONTABLES cuyo tipo va al libro pedido
        /// (Comprobantes.Libiva del libro, o 4, todos) en el rango de fechas, con los filtros de
        /// unidad de negocio, cuenta y código de comprobante (<paramref name="vcompro"/> es un patrón
        /// LIKE de tres caracteres, "___" todos). Los importes van con el signo del comprobante en
        /// el libro (en ventas resta el de signo "-", en compras el de signo "+"); los anulados
        /// quedan en cero. Con tipo de movimiento, el renglón se prorratea por las líneas de
        /// detalle de ese tipo (o de los demás si se lo excluye).
        /// </summary>
        private static async Task<List<RenglonIva>> LeerLibroAsync(SabioDbContext.SabioDbContext db, LibroIvaFiltrosDTO filtros, string? vcompro)
        {
            // Resolved once; comprobantes whose Libiva equals this type or 4 are joined in.
            short tipoLibro = TipoLibro(filtros);
            // This is an inner join, so a movement whose Compro has no row in Comprobantes never
            // reaches the book. Nullable text columns become empty strings in the projection, so
            // later code can trim and slice them without null checks.
            var query = from m in db.Movcontables.AsNoTracking()
                        join c in db.Comprobantes.AsNoTracking() on m.Compro equals c.Codigo
                        where c.Libiva == tipoLibro || c.Libiva == 4
                        select new
                        {
                            m = new
                            {
                                m.Asient, m.Fecha, Compro = m.Compro ?? "", Nrocom = m.Nrocom ?? "", Nrocai = m.Nrocai ?? "", m.Ctacte, m.Unineg, m.Fecanu, Titula = m.Titula ?? "", Cuit = m.Cuit ?? "", m.Pordes,
                                m.Neto1, m.Neto2, m.Nograb, m.Iva1, m.Iva2, m.Alicu1, m.Alicu2, m.Retiva, m.Retdgr, m.Retgan, m.Impint, m.Totret, m.Total
                            },
                            c.Tipo, Etique = c.Etique ?? "", Signo = c.Signo ?? ""
                        };
            if (filtros.FechaDesde.HasValue)
            {
                DateTime desde = filtros.FechaDesde.Value.Date;
                query = query.Where(x => x.m.Fecha >= desde);
            }
            if (filtros.FechaHasta.HasValue)
            {
                // The upper bound is exclusive at midnight of the day after FechaHasta, so
                // movements stamped at any time on the last day are included.
                DateTime hasta = filtros.FechaHasta.Value.Date.AddDays(1);
                query = query.Where(x => x.m.Fecha < hasta);
            }
            // Zero or negative values mean no filter for business unit and account.
            if (filtros.Unineg > 0) query = query.Where(x => x.m.Unineg == filtros.Unineg);
            if (filtros.Cuenta > 0) query = query.Where(x => x.m.Ctacte == filtros.Cuenta);
            // The pattern goes to SQL LIKE, where "_" matches any single character: "F__" matches
            // every three-character code starting with F.
            if (!string.IsNullOrEmpty(vcompro) && vcompro != VComproVacio) query = query.Where(x => EF.Functions.Like(x.m.Compro, vcompro));

            // Ordering by date and then by entry number fixes the row order that both views keep.
            var filas = await query.OrderBy(x => x.m.Fecha).ThenBy(x => x.m.Asient).ToListAsync();
            // Returning early also avoids the follow-up queries with empty Contains lists.
            if (filas.Count == 0) return [];

            // The distinct entry and account numbers drive the follow-up queries, each a single
            // round trip instead of one query per row.
            List<int> asientos = filas.Select(x => x.m.Asient).Distinct().ToList();
            List<int> cuentas = filas.Select(x => x.m.Ctacte).Distinct().ToList();
            // Left join to Regiva: an account without a matching VAT condition still appears, with
            // an empty NomIva. Results are keyed by Numint for lookup per row.
            var datosCuentas = await (from cta in db.Cuentas.AsNoTracking()
                                      where cuentas.Contains(cta.Numint)
                                      join r in db.Regiva.AsNoTracking() on cta.Regiva equals r.Numero into regs
                                      from r in regs.DefaultIfEmpty()
                                      select new { cta.Numint, Nombre = cta.Nombre ?? "", Cuit = cta.Cuit ?? "", cta.Regiva, NomIva = r != null ? r.Nombre ?? "" : "" })
                .ToDictionaryAsync(x => x.Numint);
            // Only entries flagged Oculta are collected; the set is checked per row to mark hidden
            // vouchers.
            HashSet<int> ocultos = (await db.Asientos.AsNoTracking()
                .Where(a => asientos.Contains(a.Numero) && a.Oculta == true)
                .Select(a => a.Numero).ToListAsync()).ToHashSet();

            Dictionary<int, List<LineaDetalle>> detalles = new();
            // Detail lines are read only when a movement type filter is set; otherwise the
            // dictionary stays empty and no proration happens.
            if (filtros.TipMov != 0)
            {
                // Articles are left-joined, so a line without a matching article gets movement
                // type 0. Null price, discount and rate become 0, and a zero rate keeps a line out
                // of the taxed sums.
                detalles = (await (from d in db.Detmovcontables.AsNoTracking()
                                   where asientos.Contains(d.Asient)
                                   join a in db.Articulos.AsNoTracking() on d.Codart equals a.Codigo into arts
                                   from a in arts.DefaultIfEmpty()
                                   select new LineaDetalle
                                   {
                                       Asiento = d.Asient,
                                       TipMov = a != null ? a.Tipmov : (short)0,
                                       Cantid = d.Cantid,
                                       Preuni = d.Preuni ?? 0,
                                       Descue = d.Descue ?? 0,
                                       Iva = d.Iva ?? 0,
                                   }).ToListAsync())
                    .GroupBy(l => l.Asiento).ToDictionary(g => g.Key, g => g.ToList());
            }

            var renglones = new List<RenglonIva>(filas.Count);
            foreach (var x in filas)
            {
                var m = x.m;
                // A movement whose account is not in the dictionary leaves cta null, so the name
                // and CUIT fall back to the voucher's own values or empty, and the condition
                // becomes "_".
                datosCuentas.TryGetValue(m.Ctacte, out var cta);
                // For sales, a comprobante signed "-" subtracts; for purchases, one signed "+"
                // does. Every amount is taken as an absolute value first, so the stored sign is
                // ignored: a purchase with Signo "+" and Total 1210 or -1210 becomes -1210 either
                // way.
                decimal signo = tipoLibro == TipoVentas ? (x.Signo == "-" ? -1m : 1m) : (x.Signo == "+" ? -1m : 1m);
                // NumIva comes from the account's Regiva and defaults to 0, which CondicionIva
                // maps to "_".
                short numIva = cta?.Regiva ?? 0;
                var r = new RenglonIva
                {
                    Anulado = m.Fecanu != null ? "A" : " ",
                    Fecha = m.Fecha,
                    Etique = (x.Etique ?? "").Trim(),
                    Nrocom = FormatearNrocom(m.Nrocom, m.Nrocai, tipoLibro, x.Tipo),
                    // The name and CUIT on the voucher (consumidor final) win over the account's.
                    Titular = Left(string.IsNullOrWhiteSpace(m.Titula) ? cta?.Nombre : m.Titula, 40),
                    Cuit = (string.IsNullOrWhiteSpace(m.Cuit) ? cta?.Cuit : m.Cuit)?.Trim() ?? "",
                    Condicion = CondicionIva(null, numIva),
                    Alicu1 = m.Alicu1 ?? 0,
                    Alicu2 = m.Alicu2 ?? 0,
                    Neto1 = signo * Math.Abs(m.Neto1 ?? 0),
                    Neto2 = signo * Math.Abs(m.Neto2 ?? 0),
                    NoGravado = signo * Math.Abs(m.Nograb ?? 0),
                    Iva1 = signo * Math.Abs(m.Iva1 ?? 0),
                    Iva2 = signo * Math.Abs(m.Iva2 ?? 0),
                    RetPer = signo * Math.Abs((m.Retiva ?? 0) + (m.Retdgr ?? 0) + (m.Retgan ?? 0) + (m.Impint ?? 0)),
                    OtrasRet = signo * Math.Abs(m.Totret ?? 0),
                    Total = signo * Math.Abs(m.Total),
                    Asiento = m.Asient,
                    CodCom = (m.Compro ?? "").Trim(),
                    TipoComprobante = x.Tipo,
                    Tabla = "MOVCONTABLES",
                    NumIva = numIva,
                    NomIva = (cta?.NomIva ?? "").Trim(),
                    Oculta = ocultos.Contains(m.Asient),
                    Pordes = m.Pordes ?? 0,
                    Signo = signo,
                };
                // Annulled vouchers stay in the list with all amounts set to zero, so they still
                // show in the grid but add nothing to totals.
                if (r.Anulado != " ")
                {
                    PonerCeros(r);
                }
                else if (filtros.TipMov != 0)
                {
                    // Proration replaces the header amounts with sums from the matching detail
                    // lines; a voucher without detail lines ends with Total 0.
                    ProrratearPorTipMov(r, detalles.TryGetValue(m.Asient, out var dets) ? dets : [], filtros.TipMov, filtros.ExcluirTipMov);
                    // A voucher with nothing of the asked movement type does not enter the book.
                    if (r.Total == 0m) continue;
                }
                renglones.Add(r);
            }
            return renglones;
        }

        /// <summary>
        /// Reparte los importes del renglón según las líneas de detalle: las del tipo de
        /// movimiento indicado, o las de los demás si <paramref name="dist"/> es verdadero.
        /// </summary>
        private static void ProrratearPorTipMov(RenglonIva renglon, List<LineaDetalle> dets, short tmov, bool dist)
        {
            // dist inverts the match: false keeps lines of type tmov, true keeps every other type.
            // Taxed lines are then split by the voucher's two rates, so a line whose rate matches
            // neither Alicu1 nor Alicu2 lands in no taxed column.
            bool Coincide(LineaDetalle l) => dist ? l.TipMov != tmov : l.TipMov == tmov;

            (decimal neto1, decimal iva1) = SumarDetalle(dets, Coincide, renglon.Alicu1, renglon.Pordes);
            (decimal neto2, decimal iva2) = SumarDetalle(dets, Coincide, renglon.Alicu2, renglon.Pordes);
            // Lines with rate 0 count as not taxed. Here the line discount and the voucher
            // discount are each taken from the gross and not compounded: gross 200 with 10 and 5
            // percent gives 200 - 20 - 10 = 170, where SumarDetalle would give 171.
            decimal noGravado = dets
                .Where(l => Coincide(l) && l.Iva == 0m)
                .Sum(l =>
                {
                    decimal bruto = l.Cantid * l.Preuni;
                    return bruto - bruto / 100m * l.Descue - bruto / 100m * renglon.Pordes;
                });

            // The sign is read from the Total set in LeerLibroAsync before it is overwritten
            // below, so the prorated amounts keep the voucher's sign in the book.
            if (renglon.Total < 0m)
            {
                neto1 = -neto1;
                neto2 = -neto2;
                noGravado = -noGravado;
                iva1 = -iva1;
                iva2 = -iva2;
            }

            renglon.Neto1 = neto1;
            renglon.Neto2 = neto2;
            renglon.NoGravado = noGravado;
            renglon.Iva1 = iva1;
            renglon.Iva2 = iva2;
            // Withholdings are set to zero, and Total is rebuilt from the five prorated parts
            // only.
            renglon.RetPer = 0m;
            renglon.OtrasRet = 0m;
            renglon.Total = neto1 + neto2 + noGravado + iva1 + iva2;
        }

        /// <summary>Suma neto e IVA de las líneas que coinciden y tienen la alícuota dada.</summary>
        private static (decimal Neto, decimal Iva) SumarDetalle(List<LineaDetalle> dets, Func<LineaDetalle, bool> match, decimal alicuota, decimal pordes)
        {
            // A zero rate means the voucher has no such rate, so nothing is summed; lines at rate
            // 0 are counted as not taxed by the caller instead.
            if (alicuota == 0m) return (0m, 0m);

            decimal neto = 0m;
            decimal iva = 0m;
            foreach (LineaDetalle l in dets.Where(l => match(l) && l.Iva != 0m && l.Iva == alicuota))
            {
                // Discounts compound here: 2 units at 100 with a 10 percent line discount and a 5
                // percent voucher discount give 200 × 0.9 × 0.95 = 171, and at 21 percent the VAT
                // is 171 / 100 × 21 = 35.91.
                decimal importe = l.Cantid * l.Preuni * (1m - l.Descue / 100m) * (1m - pordes / 100m);
                neto += importe;
                iva += importe / 100m * l.Iva;
            }
            return (neto, iva);
        }

        /// <summary>Totalizado: una fila por renglón, con los importes tal como vienen.</summary>
        private static LibroIvaFilaDTO AFilaTotalizada(RenglonIva r) => new()
        {
            Anulado = r.Anulado,
            Fecha = r.Fecha,
            Comprobante = r.Etique + "-" + r.Nrocom,
            Nrocom = r.Nrocom,
            Titular = r.Titular,
            Cuit = r.Cuit,
            Condicion = r.Condicion,
            Alicuota = r.Alicu1,
            Neto = r.Neto1 + r.Neto2,
            NoGravado = r.NoGravado,
            Iva = r.Iva1 + r.Iva2,
            RetPer = r.RetPer,
            OtrasRet = r.OtrasRet,
            Total = r.Total,
            Asiento = r.Asiento,
            CodCom = r.CodCom,
            TipoComprobante = r.TipoComprobante,
            Tabla = r.Tabla,
            AsientoContable = string.Equals(r.Tabla, "MOVCONTABLES", StringComparison.OrdinalIgnoreCase)
                ? r.Asiento : 0,
            NumIva = r.NumIva,
        };

        /// <summary>
        /// Para las filas que salen de CANCELATORIOS, busca el asiento contable
        /// asociado al cancelatorio y lo completa si la fila no lo tiene.
        /// </summary>
        private static async Task CompletarAsientosCancelatoriosAsync(SabioDbContext.SabioDbContext db, List<LibroIvaFilaDTO> filas)
        {
            // Candidates are rows from CANCELATORIOS with a positive Asiento, used here as the
            // cancelatorio number; rows from MOVCONTABLES already carry their entry in
            // AsientoContable.
            List<int> ids = filas
                .Where(f => string.Equals(f.Tabla, "CANCELATORIOS", StringComparison.OrdinalIgnoreCase) && f.Asiento > 0)
                .Select(f => f.Asiento)
                .Distinct()
                .ToList();
            // No candidates means no query at all.
            if (ids.Count == 0) return;

            var asientos = await db.Asixcancelatorios.AsNoTracking()
                .Where(x => ids.Contains(x.Numcan))
                .Select(x => new { x.Numcan, x.Numasi })
                .ToListAsync();

            // When one cancelatorio links to several entries, the first one returned by the query
            // is used.
            Dictionary<int, int> porCancelatorio = asientos
                .GroupBy(x => x.Numcan)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Numasi).First());

            foreach (LibroIvaFilaDTO fila in filas)
            {
                // Only rows still without an entry are filled, so a value set while building the
                // row is kept.
                if (fila.AsientoContable <= 0 && porCancelatorio.TryGetValue(fila.Asiento, out int asiento))
                {
                    fila.AsientoContable = asiento;
                }
            }
        }

        /// <summary>
        /// Detalle: una fila por renglón, datos de cabecera en valor absoluto y el
        /// importe con el signo del renglón, como la grilla de la intranet.
        /// </summary>
        private static List<LibroIvaFilaDTO> ArmarDetallado(List<RenglonIva> renglones)
        {
            var filas = new List<LibroIvaFilaDTO>(renglones.Count);
            foreach (RenglonIva r in renglones)
            {
                LibroIvaFilaDTO f = new()
                {
                    Anulado = r.Anulado,
                    Fecha = r.Fecha,
                    Comprobante = r.Etique + "-" + r.Nrocom,
                    Nrocom = r.Nrocom,
                    Titular = r.Titular,
                    Cuit = r.Cuit,
                    Condicion = r.Condicion,
                    Neto = r.Neto1 + r.Neto2,
                    NoGravado = r.NoGravado,
                    Iva = r.Iva1 + r.Iva2,
                    // Ret/Per se muestra sin las otras retenciones.
                    RetPer = r.RetPer - r.OtrasRet,
                    OtrasRet = r.OtrasRet,
                    Total = r.Total,
                    Asiento = r.Asiento,
                    CodCom = r.CodCom,
                    TipoComprobante = r.TipoComprobante,
                    Tabla = r.Tabla,
                    AsientoContable = string.Equals(r.Tabla, "MOVCONTABLES", StringComparison.OrdinalIgnoreCase)
                        ? r.Asiento : 0,
                    NumIva = r.NumIva,
                };
                // Each of the two rates goes to its own column; if both rates are equal, both
                // amounts add into that one column.
                AcumularAlicuota(f, r.Alicu1, r.Neto1, r.Iva1);
                AcumularAlicuota(f, r.Alicu2, r.Neto2, r.Iva2);
                filas.Add(f);
            }
            return filas;
        }

        /// <summary>Ingresa una alícuota a su columna; las que no son 10.5/21/27 van a OtrasAlicuotas.</summary>
        private static void AcumularAlicuota(LibroIvaFilaDTO fila, decimal alicuota, decimal neto, decimal iva)
        {
            // A slot with no rate and no amounts is skipped, which is the usual case for a voucher
            // with a single rate.
            if (alicuota == 0m && neto == 0m && iva == 0m) return;

            // Rates are compared through Es with a 0.001 tolerance, so 10.5 and 10.50 land in the
            // same column.
            if (Es(alicuota, 10.5m)) { fila.Neto1050 += neto; fila.Iva1050 += iva; return; }
            if (Es(alicuota, 21m)) { fila.Neto2100 += neto; fila.Iva2100 += iva; return; }
            if (Es(alicuota, 27m)) { fila.Neto2700 += neto; fila.Iva2700 += iva; return; }

            //Si el renglón no tiene alícuota propia, no hay nada para mostrar
            if (alicuota == 0m) return;

            // Other rates are merged by value: two slots at 5 percent on one row add into a single
            // OtrasAlicuotas entry.
            LibroIvaAlicuotaDTO? otra = fila.OtrasAlicuotas.FirstOrDefault(a => Es(a.Alicuota, alicuota));
            if (otra == null)
            {
                otra = new LibroIvaAlicuotaDTO { Alicuota = alicuota };
                fila.OtrasAlicuotas.Add(otra);
            }
            otra.Neto += neto;
            otra.Iva += iva;
        }

        /// <summary>
        /// Los renglones que llevan dos alícuotas de IVA se parten en dos renglones del
        /// pivote: el de la alícuota 1 conserva el no gravado y el RetPer, el de la
        /// alícuota 2 repite la cabecera con la base en Neto1 y el IVA en Iva1.
        /// </summary>
        private static List<RenglonIva> ExpandirPorAlicuota(List<RenglonIva> renglones)
        {
            // Capacity for the worst case of two rows per voucher.
            var expandido = new List<RenglonIva>(renglones.Count * 2);
            // For the main row, RetPer and Total are recomputed unless CodCom is "---", in which
            // case they are copied. For a non-deduction row with Neto1 100, NoGravado 10, Iva1 21,
            // RetPer 50 and OtrasRet 20, RetPer becomes 30 and Total becomes 100 + 10 + 21 + 30 +
            // 20 = 181, leaving Neto2 and Iva2 to the second row.
            foreach (RenglonIva r in renglones)
            {
                //principal: alícuota del renglón 1, con NoGravado, IVA1 y RetPer
                expandido.Add(new RenglonIva
                {
                    Anulado = r.Anulado,
                    Fecha = r.Fecha,
                    Etique = r.Etique,
                    Nrocom = r.Nrocom,
                    Titular = r.Titular,
                    Cuit = r.Cuit,
                    Condicion = r.Condicion,
                    Alicu1 = r.Alicu1,
                    Neto1 = r.Neto1,
                    NoGravado = r.NoGravado,
                    Iva1 = r.Iva1,
                    RetPer = r.CodCom == "---" ? r.RetPer : (r.EsDeduccion ? 0 : r.RetPer - r.OtrasRet),
                    OtrasRet = r.OtrasRet,
                    Total = r.CodCom == "---" ? r.Total : r.Neto1 + r.NoGravado + r.Iva1 + (r.EsDeduccion ? 0m : (r.RetPer - r.OtrasRet)) + r.OtrasRet,
                    Asiento = r.Asiento,
                    CodCom = r.CodCom,
                    NumIva = r.NumIva,
                    NomIva = r.NomIva,
                    Oculta = r.Oculta,
                });

                //lateral: solo si trae segunda alícuota
                if (r.Alicu2 != 0m && r.Iva2 != 0m)
                {
                    // The second-rate row reuses the first-rate fields, so the pivot, which groups
                    // and sums only Alicu1, Neto1 and Iva1, treats both rows alike. It carries no
                    // not-taxed amount or withholdings, and its Total is just Neto2 + Iva2.
                    expandido.Add(new RenglonIva
                    {
                        Anulado = r.Anulado,
                        Fecha = r.Fecha,
                        Etique = r.Etique,
                        Nrocom = r.Nrocom,
                        Titular = r.Titular,
                        Cuit = r.Cuit,
                        Condicion = r.Condicion,
                        Alicu1 = r.Alicu2,
                        Neto1 = r.Neto2,
                        Iva1 = r.Iva2,
                        Total = r.Neto2 + r.Iva2,
                        Asiento = r.Asiento,
                        CodCom = r.CodCom,
                        NumIva = r.NumIva,
                        NomIva = r.NomIva,
                        Oculta = r.Oculta,
                    });
                }
            }
            return expandido;
        }

        /// <summary>
        /// Pivote del resumen: columnas por número de impuesto (RInscripto, CFinal,
        /// Exento, Comerc.Ext, Monotributo, No Categ., Otros) y filas por alícuota.
        /// </summary>
        private static List<LibroIvaResumenFilaDTO> ArmarPivotResumen(
            List<RenglonIva> origen,
            string titulo)
        {
            // An empty pass yields no rows at all, not even a Totales row.
            if (origen.Count == 0) return [];

            // Groups by rate, tax number and tax name; the column depends only on the number, so
            // groups that differ only by name add into the same cell.
            var grupos = origen
                .GroupBy(r => new { r.Alicu1, r.NumIva, NomIva = r.NomIva })
                .Select(g => new
                {
                    Alicu = g.Key.Alicu1,
                    g.Key.NumIva,
                    g.Key.NomIva,
                    Neto = g.Sum(x => x.Neto1),
                    NoGrab = g.Sum(x => x.NoGravado),
                    Iva = g.Sum(x => x.Iva1),
                    Percep = g.Sum(x => x.RetPer + x.OtrasRet),
                    Subtotal = g.Sum(x => x.Total)
                })
                .OrderBy(g => g.Alicu)
                .ThenBy(g => g.NumIva)
                .ToList();

            List<LibroIvaResumenFilaDTO> filas = [];
            // One block per rate text, created the first time that rate is met; because the groups
            // are sorted by rate, blocks come out in ascending order of rate.
            Dictionary<string, Dictionary<string, LibroIvaResumenFilaDTO>> bloques = new(
                StringComparer.Ordinal);

            decimal totReI = 0, totCFi = 0, totExe = 0, totCEx = 0, totMono = 0, totNCa = 0, totOtro = 0;

            foreach (var g in grupos)
            {
                string alicu = TextoAlicuota(g.Alicu);
                if (!bloques.TryGetValue(alicu, out Dictionary<string, LibroIvaResumenFilaDTO>? bloque))
                {
                    // A block's rows are appended to the result as soon as it is created, and
                    // later sums modify those same objects, so the totals end up in place inside
                    // filas.
                    bloque = CrearBloqueResumen(titulo, alicu);
                    foreach (LibroIvaResumenFilaDTO celda in bloque.Values) filas.Add(celda);
                    bloques[alicu] = bloque;
                }

                string col = ColumnaIva(g.NumIva);
                SumarCelda(bloque["Neto"], col, g.Neto);
                SumarCelda(bloque["NoGravado"], col, g.NoGrab);
                SumarCelda(bloque["Iva"], col, g.Iva);
                SumarCelda(bloque["RetPer"], col, g.Percep);
                SumarCelda(bloque["SubTotal"], col, g.Subtotal);

                // The Totales amount per column adds neto, not taxed, VAT and Ret/Per but not the
                // subtotal, which already holds those parts.
                decimal mont = g.Neto + g.NoGrab + g.Iva + g.Percep;
                // The cases mirror ColumnaIva, so a number without its own column, such as 2 or 8,
                // goes to Otros in both places.
                switch (g.NumIva)
                {
                    case 1: totReI += mont; break;
                    case 3: totCFi += mont; break;
                    case 4: totExe += mont; break;
                    case 5: totCEx += mont; break;
                    case 6: totMono += mont; break;
                    case 7: totNCa += mont; break;
                    default: totOtro += mont; break;
                }
            }

            // A single Totales row closes each pivot, with every column formatted even when it is
            // zero.
            filas.Add(new LibroIvaResumenFilaDTO
            {
                Concepto = "Totales",
                Rei = Plata(totReI),
                Cfi = Plata(totCFi),
                Exe = Plata(totExe),
                Cex = Plata(totCEx),
                Mono = Plata(totMono),
                Nca = Plata(totNCa),
                Otro = Plata(totOtro),
                SubTotal = Plata(totReI + totCFi + totExe + totCEx + totMono + totNCa + totOtro)
            });

            return filas;
        }

        /// <summary>
        /// La fila de títulos de columna y las filas de un bloque. El texto arranca
        /// con la alícuota, como en la grilla de consulta.
        /// </summary>
        private static Dictionary<string, LibroIvaResumenFilaDTO> CrearBloqueResumen(string titulo, string alicu)
        {
            // With title "(-) " and rate "10.5", the labels read "(-) 10.5% - Neto", "(-) 10.5% -
            // Iva" and so on.
            string pre = titulo + alicu + "% - ";

            // The header row keeps column titles in its amount cells; LeerPlata reads those titles
            // as zero.
            var concepto = new LibroIvaResumenFilaDTO
            {
                Concepto = pre + "Concepto",
                Rei = "Resp. Insc.",
                Cfi = "Cons. Final",
                Exe = "Exento",
                Cex = "Comer.Ext",
                Mono = "Mono",
                Nca = "No Categ.",
                Otro = "Otros",
                SubTotal = "Total"
            };

            return new Dictionary<string, LibroIvaResumenFilaDTO>
            {
                ["Concepto"] = concepto,
                ["Neto"] = new LibroIvaResumenFilaDTO { Concepto = pre + "Neto" },
                ["NoGravado"] = new LibroIvaResumenFilaDTO { Concepto = pre + "No Gravado" },
                ["Iva"] = new LibroIvaResumenFilaDTO { Concepto = pre + "Iva" },
                ["IvaNoIns"] = new LibroIvaResumenFilaDTO { Concepto = pre + "Iva no ins" },
                ["RetPer"] = new LibroIvaResumenFilaDTO { Concepto = pre + "Ret/Per" },
                ["SubTotal"] = new LibroIvaResumenFilaDTO { Concepto = pre + "SubTotal" }
            };
        }

        /// <summary>
        /// Suma un monto a una celda y al SubTotal de la fila. Se suma el valor de la
        /// celda, no el texto: el texto de una celda sin monto lo lleva LeerPlata a cero.
        /// </summary>
        private static void SumarCelda(LibroIvaResumenFilaDTO fila, string col, decimal valor)
        {
            // Cells hold formatted currency text, so each addition parses the current text, adds
            // the value and formats again; an empty cell reads as 0.
            decimal actual = LeerPlata(Celda(fila, col));
            PonerCelda(fila, col, Plata(actual + valor));
            // The row's SubTotal grows with every cell added, giving that row's total across all
            // columns.
            fila.SubTotal = Plata(LeerPlata(fila.SubTotal) + valor);
        }

        /// <summary>
        /// Any code other than the six named ones reads the Otro cell, matching the OTRO default of
        /// ColumnaIva.
        /// </summary>
        private static string Celda(LibroIvaResumenFilaDTO f, string col) => col switch
        {
            "REI" => f.Rei,
            "CFI" => f.Cfi,
            "EXE" => f.Exe,
            "CEX" => f.Cex,
            "MONO" => f.Mono,
            "NCA" => f.Nca,
            _ => f.Otro
        };

        /// <summary>
        /// Writes mirror Celda: the same six codes, with anything else going to Otro.
        /// </summary>
        private static void PonerCelda(LibroIvaResumenFilaDTO f, string col, string valor)
        {
            switch (col)
            {
                case "REI": f.Rei = valor; break;
                case "CFI": f.Cfi = valor; break;
                case "EXE": f.Exe = valor; break;
                case "CEX": f.Cex = valor; break;
                case "MONO": f.Mono = valor; break;
                case "NCA": f.Nca = valor; break;
                default: f.Otro = valor; break;
            }
        }

        /// <summary>
        /// Columna del pivote por número de impuesto.
        /// </summary>
        private static string ColumnaIva(short numIva) => numIva switch
        {
            1 => "REI",
            3 => "CFI",
            4 => "EXE",
            5 => "CEX",
            6 => "MONO",
            7 => "NCA",
            _ => "OTRO"
        };

        /// <summary>
        /// An empty or unparsable list keeps all rows. The point of sale is read from characters 3
        /// to 6 of the formatted number: "A-0001-00000123" gives "0001".
        /// </summary>
        private static List<RenglonIva> FiltrarBocas(List<RenglonIva> renglones, string? ptoVta)
        {
            HashSet<string> bocas = ParsearBocas(ptoVta);
            if (bocas.Count == 0) return renglones;
            return renglones.Where(r => bocas.Contains(Substr1(r.Nrocom, 3, 4))).ToList();
        }

        /// <summary>
        /// Separa "1,2+3" en {"0001","0002","0003"}.
        /// </summary>
        private static HashSet<string> ParsearBocas(string? ptoVta)
        {
            var bocas = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(ptoVta)) return bocas;

            // Plus signs are treated as commas, and parts that are not integers are skipped, so
            // "1,x,3" yields {"0001","0003"}.
            foreach (string parte in ptoVta.Replace('+', ',').Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(parte.Trim(), out int n))
                {
                    // Padding to four digits matches the formatted number; a value of five or more
                    // digits keeps its length and can never equal the four-character slice.
                    bocas.Add(n.ToString("0000", CultureInfo.InvariantCulture));
                }
            }
            return bocas;
        }

        /// <summary>
        /// Formatea el comprobante. En el libro de ventas, para el tipo de comprobante 1
        /// con nrocai, el último tramo sale de nrocai; si no, sale de nrocom.
        /// </summary>
        private static string FormatearNrocom(string? nrocom, string? nrocai, short tipoLibro, short tipoCompro)
        {
            string s = nrocom ?? "";
            // Only sales with voucher type 1 and a non-blank nrocai take the last part from
            // nrocai, up to 17 characters; otherwise it is characters 5 to 12 of nrocom.
            string tercer = (tipoLibro == 1 && tipoCompro == 1 && !string.IsNullOrWhiteSpace(nrocai))
                ? Substr1(nrocai, 1, 17)
                : Substr1(s, 5, 8);

            // The result is the 13th character, then characters 1 to 4, then the last part; for
            // example "000100000123A" gives "A-0001-00000123".
            return Substr1(s, 13, 13) + "-" + Substr1(s, 1, 4) + "-" + tercer;
        }

        /// <summary>
        /// A non-blank codabr other than "_" wins. The only caller passes null, so the letter comes
        /// from the number, and 0 or any unlisted number gives "_".
        /// </summary>
        private static string CondicionIva(string? codabr, short numero) => !string.IsNullOrWhiteSpace(codabr) && codabr.Trim() != "_"
        ? codabr.Trim()
        : numero switch
        {
            1 => "RI",
            2 => "RN",
            3 => "CF",
            4 => "EX",
            5 => "CE",
            6 => "RM",
            7 => "NC",
            8 => "RI",
            _ => "_"
        };

        /// <summary>
        /// Clears every amount but keeps the rates and header fields, so an annulled voucher still
        /// shows its data with zeros.
        /// </summary>
        private static void PonerCeros(RenglonIva r)
        {
            r.Neto1 = 0m;
            r.Neto2 = 0m;
            r.NoGravado = 0m;
            r.Iva1 = 0m;
            r.Iva2 = 0m;
            r.RetPer = 0m;
            r.OtrasRet = 0m;
            r.Total = 0m;
        }

        /// <summary>
        /// Rejects missing filters, a book type other than sales or purchases, and a FechaHasta
        /// before FechaDesde, comparing dates only; the same day at both ends is accepted, and
        /// either date may be missing.
        /// </summary>
        private static ErrorModelDTO? ValidarRango(LibroIvaFiltrosDTO filtros)
        {
            if (filtros == null) return CreateParameterError("Faltan los filtros.");

            if (filtros.TipoLibro != TipoVentas && filtros.TipoLibro != TipoCompras)
                return CreateParameterError("El tipo de libro tiene que ser ventas o compras.");

            if (filtros.FechaDesde != null && filtros.FechaHasta != null
                && filtros.FechaHasta.Value.Date < filtros.FechaDesde.Value.Date)
                return CreateParameterError("La fecha hasta no puede ser anterior a la fecha desde.");

            return null;
        }

        /// <summary>
        /// Any value other than sales maps to purchases; callers validate with ValidarRango first,
        /// which rejects other values.
        /// </summary>
        private static short TipoLibro(LibroIvaFiltrosDTO filtros)
            => filtros.TipoLibro == TipoVentas ? TipoVentas : TipoCompras;

        private static string NormalizarVCompro(string? valor)
        {
            string v = (valor ?? "").Trim();
            if (v.Length == 0) return VComproVacio;
            return v.Length < 3 ? v : v[..3];
        }

        /// <summary>Substr de Visual Basic: coordenadas desde 1, con longitud acotada al final.</summary>
        private static string Substr1(string? s, int start, int len)
        {
            // Start is one-based and the length is cut at the end of the string: ("ABCDE", 4, 3)
            // gives "DE", and a start past the end or below 1 gives "".
            if (string.IsNullOrEmpty(s) || start < 1) return "";
            int i = start - 1;
            if (i >= s.Length) return "";
            return s.Length < i + len ? s[i..] : s.Substring(i, len);
        }

        /// <summary>
        /// Trims before cutting, so surrounding spaces do not count toward the limit.
        /// </summary>
        private static string Left(string? s, int len)
        {
            string t = (s ?? "").Trim();
            return t.Length <= len ? t : t[..len];
        }

        /// <summary>
        /// Treats values within 0.001 as equal, so 21 and 21.0004 select the same column.
        /// </summary>
        private static bool Es(decimal a, decimal b) => Math.Abs(a - b) < 0.001m;

        /// <summary>
        /// Whole rates print without decimals and others with at most two, in the invariant
        /// culture: 21.00 gives "21" and 10.50 gives "10.5".
        /// </summary>
        private static string TextoAlicuota(decimal a) =>
            a == decimal.Truncate(a)
                ? decimal.Truncate(a).ToString(CultureInfo.InvariantCulture)
                : a.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Created once; Plata formats and LeerPlata parses with this same culture, so the currency
        /// text round-trips between them.
        /// </summary>
        private static readonly CultureInfo CulturaAr = CultureInfo.GetCultureInfo("es-AR");

        private static string Plata(decimal valor) => valor.ToString("C", CulturaAr);

        private static decimal LeerPlata(string? texto)
        {
            // Header titles and blanks read as 0, and text that does not parse as es-AR currency
            // also gives 0 instead of failing.
            if (string.IsNullOrWhiteSpace(texto) || texto.StartsWith("Resp", StringComparison.Ordinal)
                || texto is "Cons. Final" or "Exento" or "Comer.Ext" or "No Categ." or "Mono" or "Otros" or "Total")
            {
                return 0m;
            }
            return decimal.TryParse(texto, NumberStyles.Currency, CulturaAr, out decimal valor) ? valor : 0m;
        }

        #endregion

        /// <summary>
        /// Un renglón de IVA del libro.
        /// </summary>
        private sealed class RenglonIva
        {
            /// <summary>
            /// " " for a valid voucher, "A" for an annulled one; the summary keeps only " ".
            /// </summary>
            public string Anulado { get; init; } = " ";
            public DateTime Fecha { get; init; }
            public string Etique { get; init; } = "";
            public string Nrocom { get; init; } = "";
            public string Titular { get; init; } = "";
            public string Cuit { get; init; } = "";
            public string Condicion { get; init; } = "";
            /// <summary>
            /// Rates and amounts are settable because proration and expansion rewrite them after
            /// the row is created; rates are percentages such as 21.
            /// </summary>
            public decimal Alicu1 { get; set; }
            public decimal Alicu2 { get; set; }
            public decimal Neto1 { get; set; }
            public decimal Neto2 { get; set; }
            public decimal NoGravado { get; set; }
            public decimal Iva1 { get; set; }
            public decimal Iva2 { get; set; }
            /// <summary>
            /// RetPer is the signed sum of Retiva, Retdgr, Retgan and Impint, while OtrasRet comes
            /// from Totret alone.
            /// </summary>
            public decimal RetPer { get; set; }
            public decimal OtrasRet { get; set; }
            /// <summary>
            /// Total carries the book sign, so it is negative for vouchers that subtract.
            /// </summary>
            public decimal Total { get; set; }
            /// <summary>
            /// Entry number from MOVCONTABLES; hidden flags, detail lines and cancelatorio links
            /// are all looked up by it.
            /// </summary>
            public int Asiento { get; init; }
            public string CodCom { get; init; } = "";

            /// <summary>Tipo de comprobante (numero de TIPOCOM).</summary>
            public short TipoComprobante { get; init; }

            /// <summary>Tabla MOVCONTABLES ó CANCELATORIOS de la que salió.</summary>
            public string Tabla { get; init; } = "";

            /// <summary>
            /// Número de impuesto del renglón; define la columna del resumen.
            /// </summary>
            public short NumIva { get; init; }
            /// <summary>
            /// Name from Regiva; it is part of the pivot's grouping key.
            /// </summary>
            public string NomIva { get; init; } = "";
            /// <summary>
            /// True when the entry is flagged hidden; only supervisors keep such rows.
            /// </summary>
            public bool Oculta { get; init; }

            /// <summary>
            /// Porcentaje de bonificación del comprobante.
            /// </summary>
            public decimal Pordes { get; init; }

            /// <summary>Si el renglón es gravado con percepción seleccionada (recpersel).</summary>
            public bool EsDeduccion { get; init; }
            /// <summary>
            /// -1 or 1, as chosen in LeerLibroAsync from the book type and the comprobante's sign.
            /// </summary>
            public decimal Signo { get; init; } = 1m;
        }

        /// <summary>
        /// Una línea de detalle de un comprobante, con su alícuota de IVA.
        /// </summary>
        private sealed class LineaDetalle
        {
            public int Asiento { get; init; }
            /// <summary>
            /// Movement type of the line's article, or 0 when the line has no matching article.
            /// </summary>
            public short TipMov { get; init; }
            /// <summary>
            /// Cantid times Preuni is the gross amount; Descue is a line discount percentage.
            /// </summary>
            public decimal Cantid { get; init; }
            public decimal Preuni { get; init; }
            public decimal Descue { get; init; }
            /// <summary>
            /// VAT rate of the line as a percentage, compared with the voucher's rates; 0 marks a
            /// not-taxed line.
            /// </summary>
            public decimal Iva { get; init; }
        }
    }
}
