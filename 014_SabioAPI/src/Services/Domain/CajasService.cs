/*
 * Answers a treasury cash-box screen: it reports the logged user's permission flags, lists shift
 * rows from Movcajas with per-category totals, details one shift by accounting entry, and opens a
 * new shift. Each public method first reads the company alias from the token's claims and stops
 * with an unauthorized error when it is empty. It then opens a context for that alias, checks
 * supervisor and per-box permissions through the configuration service, and queries shifts with
 * left joins to Cajas and Usuarios. Totals come from ConsultarRenglonesCajaAsync rows folded by
 * Acumular, and opening a shift runs inside a transaction wrapped by the execution strategy.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using System.Globalization;
using System.IO.Compression;
using System.Security.Claims;
using System.Text.Json;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de la gestión de cajas de tesorería (consulta de turnos, lookups,
    /// permisos y apertura).
    /// </summary>
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        #region Constructor y dependencias

        /// <summary>
        /// Source of the "Alias" and "UserId" claims that every public method relies on.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Creates a context bound to the company alias; each public method disposes its own
        /// context through a using declaration.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        /// <summary>
        /// Answers supervisor and permission questions, always scoped to the alias passed in.
        /// </summary>
        private readonly ISistemaConfigService _sistemaConfigService;
        /// <summary>
        /// Supplies the next Nromov when a shift is opened.
        /// </summary>
        private readonly IPkSequenceService _pkSequenceService;
        /// <summary>
        /// Records the shift-opening event in the same context, so it is saved inside the opening
        /// transaction.
        /// </summary>
        private readonly IUseCaseEventLogService _useCaseEventLogService;
        private readonly IReportesSistemaService _reportesSistemaService;
        /// <summary>
        /// Holds the per-company filter catalog (currency names) under a key built from the
        /// lowercased alias.
        /// </summary>
        private readonly ICacheService _cacheService;
        private readonly ICobrosPagosService _cobrosPagosService;
        private readonly IReportesConDbContextService _reportesConDbContextService;
        private readonly IArchivoTemporalService _archivoTemporalService;

        /// <summary>Permisos de "acción" de la forma Caja (catálogo Sistema).</summary>
        private const string PermisoAbrir = "ABRIRCAJAS";
        /// <summary>
        /// Each code is a key into the dictionary returned by CheckPermisosAsync; a code the
        /// dictionary lacks reads as false.
        /// </summary>
        private const string PermisoCerrar = "CERRARCAJA";
        private const string PermisoAbrirOtro = "ABRECAJAOT";
        private const string PermisoTrasRap = "TRASPASRAP";
        private const string PermisoTrasDet = "TRASPASDET";
        private const string PermisoConcil = "CONCICAJAS";
        private const string PermisoImprConcil = "IMPRCONCIL";
        private const string PermisoIngEgr = "INGEGR_CAJ";
        private const string PermisoVerDet = "VERDETACOM";

        private const string ParamContCaja = "CONTCAJABI";

        /// <summary>
        /// Used to format the opening and closing times and the confirmation message.
        /// </summary>
        private static readonly CultureInfo CulturaAr = new("es-AR");

        public CajasService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService,
            IPkSequenceService pkSequenceService,
            IUseCaseEventLogService useCaseEventLogService,
            IReportesSistemaService reportesSistemaService,
            ICacheService cacheService,
            ICobrosPagosService cobrosPagosService,
            IReportesConDbContextService reportesConDbContextService,
            IArchivoTemporalService archivoTemporalService)
        {
            _httpContextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _sistemaConfigService = sistemaConfigService;
            _pkSequenceService = pkSequenceService;
            _useCaseEventLogService = useCaseEventLogService;
            _reportesSistemaService = reportesSistemaService;
            _cacheService = cacheService;
            _cobrosPagosService = cobrosPagosService;
            _reportesConDbContextService = reportesConDbContextService;
            _archivoTemporalService = archivoTemporalService;
        }

        #endregion

        #region Helpers cross-cutting (alias, usuario)

        /// <summary>
        /// Alias de la empresa del token.
        /// </summary>
        private string GetAlias()
        {
            // Yields an empty string when there is no HTTP context, no user or no "Alias" claim;
            // every caller treats empty as unauthorized.
            return _httpContextAccessor.HttpContext?.User?.Claims
                ?.FirstOrDefault(c => c.Type == "Alias")?.Value ?? string.Empty;
        }

        private short GetUsuarioInterno()
        {
            // The value is null when the claim is absent and is passed as is to NNInt32.
            var userId = _httpContextAccessor.HttpContext?.User?.Claims
                ?.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // AbrirTurnoAsync treats a result of zero or less as "cashier unknown", and compares
            // it against the requested cashier to detect opening on behalf of another user.
            return (short)FuncionesComunes.NNInt32(userId);
        }

        #endregion

        #region Permisos: GET /ObtenerPermisos

        /// <summary>
        /// Permisos del usuario logueado sobre la forma Caja: flags de acción del catálogo
        /// Sistema y nivel de supervisor.
        /// </summary>
        public async Task<CajasPermisosDTO> ObtenerPermisosAsync()
        {
            var response = new CajasPermisosDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                // All nine codes go in one call; the answer is a dictionary keyed by code, read
                // below with GetValueOrDefault.
                var permisos = await _sistemaConfigService.CheckPermisosAsync(alias,
                    PermisoAbrir, PermisoCerrar, PermisoAbrirOtro, PermisoTrasRap, PermisoTrasDet,
                    PermisoConcil, PermisoImprConcil, PermisoIngEgr, PermisoVerDet);
                // Fetched separately because it is not one of the action codes but widens
                // AbrirOtro.
                response.EsSupervisor = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);
                response.Abrir = permisos.GetValueOrDefault(PermisoAbrir);
                response.Cerrar = permisos.GetValueOrDefault(PermisoCerrar);
                // ABRECAJAOT ya incluye al supervisor.
                response.AbrirOtro = response.EsSupervisor || permisos.GetValueOrDefault(PermisoAbrirOtro);
                response.TraspasoRapido = permisos.GetValueOrDefault(PermisoTrasRap);
                response.TraspasoDetallado = permisos.GetValueOrDefault(PermisoTrasDet);
                response.Conciliar = permisos.GetValueOrDefault(PermisoConcil);
                response.ImprimirConciliacion = permisos.GetValueOrDefault(PermisoImprConcil);
                response.IngresoEgreso = permisos.GetValueOrDefault(PermisoIngEgr);
                response.VerDetalleComprobante = permisos.GetValueOrDefault(PermisoVerDet);
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.ObtenerPermisosAsync");
                response.Success = false;
                // The exception is logged, and the caller only gets a generic error with status
                // 500.
                response.Error = CreateGenericError("No se pudieron obtener los permisos de cajas.", null, 500);
                return response;
            }
        }

        #endregion

        #region Consultas: POST /consultar, POST /detalle

        /// <summary>
        /// Grilla de turnos de caja: los turnos que pasan los filtros (caja, cajero, estado, fechas
        /// de apertura, arqueados sólo con histórico) de las cajas que el usuario puede ver, con
        /// sus totales por rubro.
        /// </summary>
        public async Task<CajasTurnoConsultaDTO> ConsultarAsync(CajasTurnoFiltrosDTO filtros)
        {
            var response = new CajasTurnoConsultaDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            // A null filter behaves as all defaults: no box or user restriction, open shifts only,
            // archived shifts excluded, and no date range.
            filtros ??= new CajasTurnoFiltrosDTO();
            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // A supervisor sees every box; for anyone else each row must pass the CAJA_
                // permission check below.
                bool esRoot = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);
                // The full permission dictionary is loaded once so the per-box check needs no
                // further calls per row.
                Dictionary<string, bool> permisos = await _sistemaConfigService.GetPermisosUsuarioAsync(alias);
                // The loader lambda receives this request's context; the alias is lowercased, so
                // differently cased aliases share one entry.
                CajasCatalogoCache catalogo = await _cacheService.GetOrCreateAsync(
                    "cajas_catalogo_" + alias.ToLowerInvariant(), () => CargarCatalogoFiltrosAsync(db), CatalogoCache);
                response.NombreMoneda1 = catalogo.NombreMoneda1;
                response.NombreMoneda2 = catalogo.NombreMoneda2;

                var turnos = db.Movcajas.AsNoTracking().AsQueryable();
                // Zero or a negative value means no box filter; the same applies to the user
                // filter.
                if (filtros.Caja > 0) turnos = turnos.Where(m => m.Nrocaj == filtros.Caja);
                if (filtros.Usuario > 0) turnos = turnos.Where(m => m.Usuari == filtros.Usuario);
                // "Todas" gana sobre "Cerradas"; sin ninguna de las dos quedan las abiertas.
                if (!filtros.Todas) turnos = filtros.Cerradas ? turnos.Where(m => m.Feccie != null) : turnos.Where(m => m.Feccie == null);
                // Without Historico, a shift is kept only while Arqueo is null or 0, so any other
                // Arqueo value is hidden.
                if (!filtros.Historico) turnos = turnos.Where(m => m.Arqueo == null || m.Arqueo == 0);
                if (filtros.Desde.HasValue)
                {
                    // Only the date part counts, so the lower bound is inclusive from midnight.
                    var desde = filtros.Desde.Value.Date;
                    turnos = turnos.Where(m => m.Fecape >= desde);
                }
                if (filtros.Hasta.HasValue)
                {
                    // The upper bound becomes the following midnight, exclusive, so a Hasta of any
                    // day at 15:30 still keeps every shift opened later that day.
                    var hasta = filtros.Hasta.Value.Date.AddDays(1);
                    turnos = turnos.Where(m => m.Fecape < hasta);
                }

                // Left joins keep shifts whose box or user is missing, with null names; rows come
                // newest first by Nromov. The CAJA_ check runs in memory after ToListAsync, with
                // the box number padded to five digits, for example box 12 gives CAJA_00012.
                var filas = (await (from m in turnos
                                    join c in db.Cajas.AsNoTracking() on m.Nrocaj equals c.Numero into cj
                                    from c in cj.DefaultIfEmpty()
                                    join u in db.Usuarios.AsNoTracking() on m.Usuari equals (short?)u.Numero into uj
                                    from u in uj.DefaultIfEmpty()
                                    orderby m.Nromov descending
                                    select new { Turno = m, NomCaj = c != null ? c.Nombre : null, NomUsu = u != null ? u.Nombre : null })
                        .ToListAsync())
                    .Where(f => esRoot || permisos.GetValueOrDefault($"CAJA_{f.Turno.Nrocaj:00000}"))
                    .ToList();

                // Totals are computed only for shifts that survived the permission filter; the
                // dictionary has an entry for each, so the indexer below always finds one.
                var totales = await AcumularTotalesPorTurnoAsync(db, filas.Select(f => f.Turno.Nromov).ToList());
                foreach (var f in filas)
                {
                    // These totals take in every row of the shift, without the Presup, Respon or
                    // ForPag filters that the detail view applies.
                    CajasTurnoFilaDTO fila = FilaDeTurno(f.Turno, f.NomCaj, f.NomUsu, totales[f.Turno.Nromov]);
                    // Las columnas marcadas en los filtros se informan en cero.
                    if (filtros.SinMone2 == 1) fila.Mone2 = 0;
                    if (filtros.SinOtras == 1) fila.Otras = 0;
                    if (filtros.SinCtaCte == 1) fila.CtaCte = 0;
                    if (filtros.SinPropios == 1) fila.ChePro = 0;
                    response.Filas.Add(fila);
                }

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.ConsultarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudieron consultar las cajas.", null, 500);
                return response;
            }
        }

        /// <summary>
        /// Detalle de un turno: una fila por asiento del turno con sus importes por rubro, filtrados
        /// como los totales (reales/presupuestarios, responsable, forma de pago), los totales del
        /// turno y, si se piden, los saldos iniciales de la caja.
        /// </summary>
        public async Task<CajasDetalleConsultaDTO> ConsultarDetalleAsync(CajasDetalleFiltrosDTO filtros)
        {
            var response = new CajasDetalleConsultaDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            // A null filter or a shift number of zero or less is rejected before any database
            // work.
            if (filtros == null || filtros.NroTurno <= 0)
            {
                response.Success = false;
                response.Error = CreateParameterError("Debe indicar el turno.");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // Same left joins as the grid, so a shift with no matching box or user still loads
                // with empty names.
                var turno = await (from m in db.Movcajas.AsNoTracking()
                                   where m.Nromov == filtros.NroTurno
                                   join c in db.Cajas.AsNoTracking() on m.Nrocaj equals c.Numero into cj
                                   from c in cj.DefaultIfEmpty()
                                   join u in db.Usuarios.AsNoTracking() on m.Usuari equals (short?)u.Numero into uj
                                   from u in uj.DefaultIfEmpty()
                                   select new { Turno = m, NomCaj = c != null ? c.Nombre : null, NomUsu = u != null ? u.Nombre : null })
                    .FirstOrDefaultAsync();
                if (turno == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el turno de caja.");
                    return response;
                }

                // The permission is checked against the shift's own box, not against any box given
                // in the filter.
                if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, turno.Turno.Nrocaj))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return response;
                }

                // Shares the cache entry with ConsultarAsync, so the currency names match across
                // both views.
                CajasCatalogoCache catalogo = await _cacheService.GetOrCreateAsync(
                    "cajas_catalogo_" + alias.ToLowerInvariant(), () => CargarCatalogoFiltrosAsync(db), CatalogoCache);
                response.NombreMoneda1 = catalogo.NombreMoneda1;
                response.NombreMoneda2 = catalogo.NombreMoneda2;

                // When Reales and Presup are equal (both or neither checked), no Presup filter
                // applies; otherwise only rows whose Presup equals the filter's value remain.
                // Respon and ForPag filter only when positive.
                List<RenglonCaja> renglones = (await ConsultarRenglonesCajaAsync(db,
                        db.Movcajas.AsNoTracking().Where(m => m.Nromov == filtros.NroTurno)))
                    .Where(r => (filtros.Reales == filtros.Presup || r.Presup == filtros.Presup)
                        && (filtros.Respon <= 0 || r.Respon == filtros.Respon)
                        && (!(filtros.ForPag > 0) || r.Forpag == filtros.ForPag))
                    .ToList();
                // Entry headers are loaded once for all distinct entries to avoid a query per row.
                List<int> nros = renglones.Select(r => r.Asient).Distinct().ToList();
                var cabeceras = await db.Asientos.AsNoTracking().Where(a => nros.Contains(a.Numero))
                    .Select(a => new { a.Numero, a.Fecha, a.Hora, a.Concep }).ToListAsync();

                // Shift total accumulated over the same rows as the detail lines; rows whose entry
                // has no header go into neither.
                CajasTurnoTotalesDTO delTurno = new CajasTurnoTotalesDTO();
                // Lines are ordered by date, then time, then entry number, so entries at the same
                // moment keep a stable order.
                foreach (var a in cabeceras.OrderBy(a => a.Fecha).ThenBy(a => a.Hora).ThenBy(a => a.Numero))
                {
                    CajasTurnoTotalesDTO t = new CajasTurnoTotalesDTO();
                    foreach (RenglonCaja r in renglones.Where(r => r.Asient == a.Numero))
                    {
                        Acumular(t, r);
                        Acumular(delTurno, r);
                    }
                    // Only Mone2, Otras, CtaCte and ChePro obey the Sin flags; Cheque, TarCre and
                    // the transfer column are always shown.
                    response.Filas.Add(new CajasDetalleFilaDTO
                    {
                        Fecha = a.Fecha,
                        Concepto = a.Concep ?? string.Empty,
                        Mone1 = t.Mone1,
                        Mone2 = filtros.SinMone2 == 1 ? 0 : t.Mone2,
                        Otras = filtros.SinOtras == 1 ? 0 : t.Otras,
                        Cheque = t.Cheque,
                        TarCre = t.TarCre,
                        TraFin = t.Tranfe,
                        CtaCte = filtros.SinCtaCte == 1 ? 0 : t.CtaCte,
                        ChePro = filtros.SinPropios == 1 ? 0 : t.ChePro,
                    });
                }

                // Zeroed after accumulation so the totals line agrees with the blanked columns of
                // the detail lines.
                if (filtros.SinMone2 == 1) delTurno.Mone2 = 0;
                if (filtros.SinOtras == 1) delTurno.Otras = 0;
                if (filtros.SinCtaCte == 1) delTurno.CtaCte = 0;
                if (filtros.SinPropios == 1) delTurno.ChePro = 0;
                response.Totales = delTurno;
                // The header row uses the filtered totals, so it can differ from the same shift's
                // row in the grid from ConsultarAsync.
                response.Turno = FilaDeTurno(turno.Turno, turno.NomCaj, turno.NomUsu, delTurno);
                if (filtros.CalcularSaldosIniciales)
                {
                    // Opening balances take the box number and the same filter object, and are
                    // computed only on request.
                    response.SaldosIniciales = await ObtenerTurnoTotalesAsync(turno.Turno.Nrocaj, filtros, db);
                }

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.ConsultarDetalleAsync turno {Turno}", filtros.NroTurno);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo consultar el detalle de la caja.", null, 500);
                return response;
            }
        }

        /// <summary>
        /// Builds one grid row: a missing user becomes 0, a missing opening date becomes DateTime's
        /// default, and names are trimmed. Arqueo is true only when the stored value is exactly 1,
        /// and the opening and closing text stays empty when its date is null.
        /// </summary>
        private static CajasTurnoFilaDTO FilaDeTurno(MovcajasModel m, string? nomCaj, string? nomUsu, CajasTurnoTotalesDTO t)
        {
            return new CajasTurnoFilaDTO
            {
                NroMov = m.Nromov,
                NumCaj = m.Nrocaj,
                NumUsu = m.Usuari ?? 0,
                NomCaj = (nomCaj ?? string.Empty).Trim(),
                NomUsu = (nomUsu ?? string.Empty).Trim(),
                FecApe = m.Fecape ?? default,
                FecCie = m.Feccie,
                Mone1 = t.Mone1,
                Mone2 = t.Mone2,
                Otras = t.Otras,
                Cheque = t.Cheque,
                TarCre = t.TarCre,
                Tranfe = t.Tranfe,
                CtaCte = t.CtaCte,
                ChePro = t.ChePro,
                Arqueo = m.Arqueo == 1,
                Apertura = m.Fecape.HasValue ? FormatearAperturaCierre(m.Fecape.Value, m.Horape) : string.Empty,
                Cierre = m.Feccie.HasValue ? FormatearAperturaCierre(m.Feccie.Value, m.Horcie) : string.Empty,
            };
        }

        #endregion

        #region Totales por turno

        /// <summary>
        /// Returns one totals object per requested shift, zeroed to start, so a shift without rows
        /// shows zeros; ToDictionary requires the numbers to be distinct.
        /// </summary>
        private static async Task<Dictionary<int, CajasTurnoTotalesDTO>> AcumularTotalesPorTurnoAsync(
            SabioDbContext.SabioDbContext db, List<int> nromovs)
        {
            var totales = nromovs.ToDictionary(n => n, _ => new CajasTurnoTotalesDTO());
            // Returning early avoids querying with an empty Contains list.
            if (nromovs.Count == 0)
            {
                return totales;
            }

            var turnos = db.Movcajas.AsNoTracking().Where(m => nromovs.Contains(m.Nromov));
            var renglones = await ConsultarRenglonesCajaAsync(db, turnos);
            foreach (var g in renglones)
            {
                // Each row adds to the totals of the shift it reports in Nromov.
                Acumular(totales[g.Nromov], g);
            }

            return totales;
        }

        /// <summary>
        /// Rounds to cents with halves away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
        /// </summary>
        private static decimal RedondearMonto(decimal monto)
        {
            return Math.Round(monto, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// State 1 gives +1; a state above 1 whose previous state is also above 1 gives 0; anything
        /// else gives -1. For example (3, 2) gives 0, (3, 1) gives -1, and (3, null) gives -1,
        /// because the null comparison is false.
        /// </summary>
        private static int SignoValorEnCartera(short estado, short? estadoAnterior)
        {
            if (estado == 1)
            {
                return 1;
            }

            if (estado > 1 && estadoAnterior > 1)
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Returns -1 only for a concept starting with "Traspaso" (ordinal, case-sensitive) when
        /// the value belongs to another shift; "Traspaso a caja" with shift 10 and value shift 8
        /// gives -1, and a null concept gives +1.
        /// </summary>
        private static int SignoTraspaso(string concepto, int turno, int turnoDelValor)
        {
            if (concepto == null || !concepto.StartsWith("Traspaso", StringComparison.Ordinal) || turno == turnoDelValor)
            {
                return 1;
            }

            return -1;
        }

        /// <summary>
        /// Cash is split by currency: 1 goes to Mone1, 2 to Mone2 and above 2 to Otras, so cash
        /// with currency 0 or less adds nowhere. Categories without a case are ignored as well.
        /// </summary>
        private static void Acumular(CajasTurnoTotalesDTO totales, RenglonCaja renglon)
        {
            switch (renglon.Rubro)
            {
                case CajasService.RubroCaja.Efectivo
                    when renglon.Moneda == 1: totales.Mone1 += renglon.Monto; break;
                case CajasService.RubroCaja.Efectivo
                    when renglon.Moneda == 2: totales.Mone2 += renglon.Monto; break;
                case CajasService.RubroCaja.Efectivo
                    when renglon.Moneda > 2: totales.Otras += renglon.Monto; break;
                case CajasService.RubroCaja.ChequeTerceros: totales.Cheque += renglon.Monto; break;
                case CajasService.RubroCaja.ChequePropio: totales.ChePro += renglon.Monto; break;
                case CajasService.RubroCaja.Cupon: totales.TarCre += renglon.Monto; break;
                case CajasService.RubroCaja.Transferencia: totales.Tranfe += renglon.Monto; break;
                case CajasService.RubroCaja.CtaCte: totales.CtaCte += renglon.Monto; break;
            }
        }

        #endregion

        #region Saldos por comprobante

        /// <summary>
        /// Form of payment 1 always gives 0, and zero applied gives the full total. Otherwise a
        /// positive applied amount moves the total toward zero: 100 with 30 applied gives 70, and
        /// -100 with 30 gives -70. A negative applied amount, or a zero total, leaves the result
        /// null.
        /// </summary>
        private static decimal? SaldoCompro(short forpag, decimal total, decimal aplica)
        {
            if (forpag == 1)
            {
                return 0m;
            }

            if (aplica == 0m)
            {
                return total;
            }

            decimal? saldo = null;
            if (total > 0m && aplica > 0m)
            {
                saldo = total - aplica;
            }

            if (total < 0m && aplica > 0m)
            {
                saldo = total + aplica;
            }

            // Caps the balance so its magnitude never exceeds the total's on the total's side of
            // zero.
            if ((saldo > total && total > 0m) || (saldo < total && total < 0m))
            {
                saldo = total;
            }

            return saldo;
        }

        /// <summary>
        /// The time is added to the date part only; without a time, the stored value is formatted
        /// as is, for example any day at 9:05 becomes two-digit day/month/year followed by 09:05.
        /// </summary>
        private static string FormatearAperturaCierre(DateTime fecha, TimeSpan? hora)
        {
            var momento = hora.HasValue ? fecha.Date.Add(hora.Value) : fecha;
            return momento.ToString("dd/MM/yy HH:mm", CulturaAr);
        }

        #endregion

        #region Apertura: POST /AbrirTurno

        public async Task<CajasAbrirResponseDTO> AbrirTurnoAsync(CajasAbrirRequestDTO request)
        {
            var response = new CajasAbrirResponseDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            // request is read before the try block, so a null request is not turned into an error
            // response.
            if (request.NroCaja <= 0)
            {
                response.Success = false;
                response.Error = CreateParameterError("Debe seleccionar una caja.");
                return response;
            }

            // A positive NroUsuario names the cashier; otherwise the logged user opens the box for
            // themselves.
            var usuario = request.NroUsuario > 0 ? request.NroUsuario : GetUsuarioInterno();
            if (usuario <= 0)
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo determinar el cajero.");
                return response;
            }

            // The supervisor check runs first, and the ABRECAJAOT lookup is made only for
            // non-supervisors.
            var puedeAbrirOtro = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias)
                || await _sistemaConfigService.TienePermisoAsync(alias, PermisoAbrirOtro);
            if (usuario != GetUsuarioInterno() && !puedeAbrirOtro)
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para abrir una caja a nombre de otro usuario.");
                return response;
            }

            // The logged user needs the box permission even when opening it for someone else.
            if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, request.NroCaja))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                return response;
            }

            // When opening for another cashier, that cashier must also hold the box's key, for
            // example box 7 requires CAJA_00007.
            if (usuario != GetUsuarioInterno()
                && !await _sistemaConfigService.TienePermisoDeUsuarioAsync(alias, usuario, $"CAJA_{request.NroCaja:00000}"))
            {
                response.Success = false;
                response.Error = CreateParameterError("El cajero no tiene permiso para dicha caja.");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // A cashier with an open shift in any box is blocked, not only in the requested
                // one.
                if (await db.Movcajas.AsNoTracking().AnyAsync(m => m.Usuari == usuario && m.Feccie == null))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("El cajero tiene cajas sin cerrar. Debe primero cerrar dichas cajas para poder abrir una nueva.");
                    return response;
                }

                // A box takes at most one open shift, meaning a shift whose Feccie is still null.
                if (await db.Movcajas.AsNoTracking().AnyAsync(m => m.Nrocaj == request.NroCaja && m.Feccie == null))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("La caja ya fue abierta y no está cerrada.");
                    return response;
                }

                // EF Core requires a user-started transaction to run inside the execution strategy
                // when retries are configured, so a retry replays the whole block.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();
                    var nroTurno = await AbrirTurnoEnTransaccionAsync(db, alias, request.NroCaja, usuario);
                    // Commit comes after every write, including the carried balances and the log,
                    // so any failure before it leaves no partial opening.
                    await tx.CommitAsync();
                    response.Success = true;
                    response.NroTurno = nroTurno;
                    // The time shown is taken when the response is built, not read back from the
                    // stored Fecape.
                    response.Mensaje = "Caja abierta. Fecha y hora de apertura: " + DateTime.Now.ToString("g", CulturaAr);
                    return response;
                });
            }
            catch (CajasNegocioException ex)
            {
                response.Success = false;
                response.Error = CreateParameterError("No se pudo completar la apertura de la caja. " + ex.Message);
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.AbrirTurnoAsync caja {Caja}", request.NroCaja);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo completar la apertura de la caja.", null, 500);
                return response;
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction and returns the new shift number; the shift is
        /// saved before the previous shift is looked up.
        /// </summary>
        private async Task<int> AbrirTurnoEnTransaccionAsync(
            SabioDbContext.SabioDbContext db, string alias, short nroCaja, short usuario)
        {
            var nroTurno = await _pkSequenceService.GetNextAsync<MovcajasModel>(db);
            db.Movcajas.Add(new MovcajasModel
            {
                Nromov = nroTurno,
                Nrocaj = nroCaja,
                Usuari = usuario,
                Fecape = DateTime.Now,
                Horape = DateTime.Now.TimeOfDay,
                Arqueo = 0
            });
            await db.SaveChangesAsync();

            // Saldos del último turno cerrado de la caja que pasan al nuevo turno.
            var anterior = await db.Movcajas.AsNoTracking()
                .Where(m => m.Nrocaj == nroCaja && m.Feccie != null)
                .OrderByDescending(m => m.Nromov)
                .FirstOrDefaultAsync();
            if (anterior != null)
            {
                // Null balances count as zero; the plain group is carried with false and the x2
                // group below with true, each only when one of its three amounts is nonzero.
                if (anterior.Cmone1.GetValueOrDefault() != 0m
                    || anterior.Cmone2.GetValueOrDefault() != 0m
                    || anterior.Cotras.GetValueOrDefault() != 0m)
                {
                    await GrabarIngresoDeCambioAsync(db, alias, anterior, nroCaja, nroTurno, usuario, false);
                }

                if (anterior.Cmone1x2.GetValueOrDefault() != 0m
                    || anterior.Cmone2x2.GetValueOrDefault() != 0m
                    || anterior.Cotrasx2.GetValueOrDefault() != 0m)
                {
                    await GrabarIngresoDeCambioAsync(db, alias, anterior, nroCaja, nroTurno, usuario, true);
                }
            }

            // Logged under the ABRIRCAJAS code with the token user as actor, even when the cashier
            // is another user.
            await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, GetUsuarioInterno(), PermisoAbrir,
                $"Caja ({nroCaja}) abierta para usuario: {usuario}", nroCaja, null);
            return nroTurno;
        }

        #endregion
    }
}
