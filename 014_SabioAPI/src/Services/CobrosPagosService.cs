/*
 * Serves collection and payment vouchers. The company alias, user id and user type come from HTTP
 * claims, and each call opens its own database context for that alias. Lookups for banks,
 * accounts, cash registers, cheques, chequebooks, cards, retention types and discount rules are
 * read-only queries projected to DTOs. Saving goes through GrabarComprobanteCobroPagoAsync, which
 * checks the alias, the cash shift and its permission, and salesperson ownership in that order
 * before handing off to the accounting-voucher service. Pending documents come from a raw
 * PostgreSQL query, filtered by the voucher configuration, with each open balance reduced by the
 * applied totals summed from Prosalaes.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Serilog;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using static Comunes.FuncionesComunes;

namespace SabioAPI.Services
{
    /// <summary>
    /// Servicio para cobros y pagos.
    /// </summary>
    public class CobrosPagosService : ServiceErrorBase, ICobrosPagosService
    {
        /// <summary>
        /// The service keeps no per-request state in fields; alias, user id and user type are read
        /// from the current HttpContext on each call, and every query method creates and disposes
        /// its own context through the factory.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _factory;
        private readonly ISistemaConfigService _configService;
        private readonly IComprobantesContablesService _comprobanteService;
        private readonly RetencionesCalculoService _retencionesCalculoService;
        private readonly ITarjetasLiquidacionService _tarjetasLiquidacionService;

        public CobrosPagosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService,
            IComprobantesContablesService comprobantesContablesService,
            RetencionesCalculoService retencionesCalculoService,
            ITarjetasLiquidacionService tarjetasLiquidacionService)
        {
            _contextAccessor = httpContextAccessor;
            _factory = sabioDbContextFactory;
            _configService = sistemaConfigService;
            _comprobanteService = comprobantesContablesService;
            _retencionesCalculoService = retencionesCalculoService;
            _tarjetasLiquidacionService = tarjetasLiquidacionService;
        }

        /// <summary>
        /// Returns an empty string when there is no HttpContext, no user or no "Alias" claim.
        /// GrabarComprobanteCobroPagoAsync and ObtenerReglasDtoCobranzasAsync stop on an empty
        /// alias; the other methods pass it straight to the factory or configuration service.
        /// </summary>
        private string GetAlias()
        {
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value;
            return alias ?? string.Empty;
        }

        /// <summary>
        /// The "UserId" claim is converted with NNInt32; the vendor check and the business-unit
        /// lookup both cast this value to short.
        /// </summary>
        private int GetUserId()
        {
            var userIdClaim = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            return NNInt32(userIdClaim);
        }

        /// <summary>
        /// The user type drives two branches in this class: 2 triggers the salesperson portfolio
        /// check when saving, and 0 is the only type whose business unit is read from Usuarios.
        /// </summary>
        private int GetTipoUsuario()
        {
            var tipoClaim = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
            return NNInt32(tipoClaim);
        }

        /// <summary>
        /// Thin pass-through that adds the caller's alias to the configuration lookup.
        /// </summary>
        public async Task<ComprobanteConfigDTO> GetConfigAsync(string codigoComprobante)
        {
            string alias = GetAlias();
            ComprobanteConfigDTO config = await _configService.GetConfigComprobanteContableAsync(alias, codigoComprobante);
            return config;
        }

        /// <summary>
        /// Checks run in a fixed order and each failure returns a response with Success false and
        /// only Detail set, without calling the voucher service. Only when every check passes is
        /// the DTO handed to GrabarComprobanteContableAsync, possibly with Vendedor overwritten.
        /// </summary>
        public async Task<GrabarComprobanteContableResponseDTO> GrabarComprobanteCobroPagoAsync(ComprobanteContableRequestDTO dto)
        {
            GrabarComprobanteContableResponseDTO response = new();
            string alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                {
                    Detail = "Alias de empresa no disponible."
                };
                return response;
            }

            int tipoUsuario = GetTipoUsuario();
            int userId = GetUserId();

            // The configuration is loaded before any check because the salesperson branch needs
            // GrabaVendedor; it is fetched even when the request is rejected later.
            ComprobanteConfigDTO config = await _configService.GetConfigComprobanteContableAsync(alias, dto.CodigoComprobante);

            /* Si el request trae turno de caja: debe existir (Nromov en MOVCAJAS) y el operador
               debe tener permiso sobre la caja (CAJA_{nro:00000} = SI). */
            if (dto.TurnoCaja > 0)
            {
                using SabioDbContext.SabioDbContext _ctx = _factory.CreateDbContext(alias);

                // FirstOrDefaultAsync on a short yields 0 when no Movcajas row has that Nromov, so
                // the following zero test covers a missing shift as well as a row whose register
                // number is 0.
                short nrocaj = await _ctx.Movcajas
                    .AsNoTracking()
                    .Where(mc => mc.Nromov == dto.TurnoCaja)
                    .Select(mc => mc.Nrocaj)
                    .FirstOrDefaultAsync();

                if (nrocaj == 0)
                {
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                    {
                        Detail = "El turno de caja indicado no es válido."
                    };
                    return response;
                }

                // Permission is checked against the register that owns the shift, not against
                // anything sent in the request, so a client cannot pair a valid shift with a
                // register it is not allowed to use.
                bool permisoCaja = await _configService.TienePermisoCajaAsync(alias, nrocaj);
                if (!permisoCaja)
                {
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                    {
                        Detail = "No tiene permiso para operar en esta caja."
                    };
                    return response;
                }
            }

            /* Operador vendedor: la cuenta del encabezado debe pertenecer a su cartera (CUENTAS.vended).
               Si el comprobante graba vendedor, se toma el del operador. */
            if (tipoUsuario == 2)
            {
                using SabioDbContext.SabioDbContext _ctx = _factory.CreateDbContext(alias);

                // The user id, truncated to short, serves as the salesperson number; it is
                // compared with Cuentas.Vended and, when the voucher records a salesperson,
                // written into the request.
                short vendedorNum = (short)userId;
                // Projecting to short? makes a missing account come back as null, and null never
                // equals vendedorNum, so an unknown account number is rejected with the same
                // portfolio message as an account owned by another salesperson.
                short? vendedorCuenta = await _ctx.Cuentas
                    .AsNoTracking()
                    .Where(c => c.Numint == dto.Cuenta)
                    .Select(c => c.Vended)
                    .FirstOrDefaultAsync();

                if (vendedorCuenta != vendedorNum)
                {
                    response.Success = false;
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                    {
                        Detail = "La cuenta seleccionada no pertenece a tu cartera de clientes. Elegí una cuenta tuya o pedile al administrador que te la asigne."
                    };
                    return response;
                }

                // The request's own Vendedor is replaced only when the voucher configuration
                // records a salesperson; otherwise it is left as sent.
                if (config.GrabaVendedor)
                {
                    dto.Vendedor = vendedorNum;
                }
            }

            // The accounting-voucher service's response is returned unchanged, so its own
            // validation errors reach the caller as they are.
            GrabarComprobanteContableResponseDTO result = await _comprobanteService.GrabarComprobanteContableAsync(dto);
            return result;
        }

        /// <summary>
        /// Bancos ordenados por nombre.
        /// </summary>
        public async Task<List<BancoItemDTO>> ObtenerBancosAsync()
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // Null bank names become empty strings so the client always receives a non-null
            // Nombre.
            var resultado = await db.Bancos
                .AsNoTracking()
                .OrderBy(b => b.Nombre)
                .Select(b => new BancoItemDTO
                {
                    Numero = b.Numero,
                    Nombre = b.Nombre ?? string.Empty
                })
                .ToListAsync();
            return resultado;
        }

        /// <summary>
        /// Retorna las cuentas bancarias con sus datos completos para cheques.
        /// </summary>
        public async Task<List<CuentaBancoItemDTO>> ObtenerCuentasBancosAsync()
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // A currency of zero or below is reported as 1, so every bank account offered for
            // cheques carries a positive currency number.
            var resultado = await db.Cuebancos
                .AsNoTracking()
                .OrderBy(b => b.Ctaban)
                .Select(b => new CuentaBancoItemDTO
                {
                    Numero = b.Numero,
                    Nombre = b.Ctaban ?? string.Empty,
                    Banco = b.Banco,
                    Moneda = b.Moneda <= 0 ? (short)1 : b.Moneda
                })
                .ToListAsync();
            return resultado;
        }

        /// <summary>
        /// Tabla fija de tipos de pago de la base.
        /// </summary>
        public async Task<List<TipoPagoOpcionDTO>> ObtenerTiposPagoAsync()
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // Ordered by Numero, not by name, so options keep the table's numeric order.
            var resultado = await db.Tipo_Pago
                .AsNoTracking()
                .OrderBy(t => t.Numero)
                .Select(t => new TipoPagoOpcionDTO
                {
                    Numero = t.Numero,
                    Nombre = t.Nombre ?? string.Empty
                })
                .ToListAsync();
            return resultado;
        }

        /// <summary>
        /// Cuentas descendentes/imputables de la unidad de negocio del usuario.
        /// </summary>
        public async Task<List<CuentaDescuentoOpcionDTO>> ObtenerCuentasDescuentoAsync()
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // The business unit is resolved first and restricts the accounts to that unit; for any
            // user whose type is not 0 this is unit 1.
            short unineg = await ObtenerUninegUsuarioAsync(db);

            // Only accounts flagged Cuedes true are returned; a null Cuedes does not equal true
            // and is excluded.
            var resultado = await db.Plancuentas
                .AsNoTracking()
                .Where(p => p.Cuedes == true && p.Unineg == unineg)
                .OrderBy(p => p.Cuenta)
                .Select(p => new CuentaDescuentoOpcionDTO
                {
                    Cuenta = p.Cuenta,
                    Descripcion = p.Descri
                })
                .ToListAsync();

            return resultado;
        }

        /// <summary>
        /// Cuentas contables imputables (plan de cuentas) con nombre de moneda, para el aplicado al cliente.
        /// Excluye cuentas "grupo/sumatoria" (GENCTA = 1 o que terminan en "0000").
        /// </summary>
        public async Task<List<CuentaImputableOpcionDTO>> ObtenerCuentasImputablesAsync()
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // Same business-unit resolution as the discount-account list, shared through
            // ObtenerUninegUsuarioAsync.
            short unineg = await ObtenerUninegUsuarioAsync(db);

            // The inner join with Monedas drops any account whose currency has no Monedas row. A
            // null Gencta counts as false, and account codes ending in "0000" are removed, so
            // "1100000000" is excluded while "1100000101" is kept.
            var resultado = await db.Plancuentas
                .AsNoTracking()
                .Join(db.Monedas.AsNoTracking(), p => p.Moneda, m => m.Numero, (p, m) => new { p, m })
                .Where(x => x.p.Unineg == unineg
                         && (x.p.Gencta ?? false) == false
                         && !x.p.Cuenta.EndsWith("0000"))
                .OrderBy(x => x.p.Cuenta)
                .Select(x => new CuentaImputableOpcionDTO
                {
                    Cuenta = x.p.Cuenta,
                    Descripcion = x.p.Descri,
                    Moneda = x.p.Moneda,
                    NombreMoneda = x.m.Nombre ?? string.Empty
                })
                .ToListAsync();

            return resultado;
        }

        /// <summary>
        /// Centros de costo activos de la unidad de negocio del usuario, para imputar el pago/cobro.
        /// </summary>
        public async Task<List<CentroCostoOpcionDTO>> ObtenerCentrosCostoAsync()
        {
            // Centres are limited to the user's business unit, as resolved by
            // ObtenerUninegUsuarioAsync.
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            short unineg = await ObtenerUninegUsuarioAsync(db);

            // The test is Deshab != true, so in C# terms a centre whose Deshab is null counts as
            // enabled and is listed.
            var resultado = await db.Centros_Costo
                .AsNoTracking()
                .Where(c => c.Unineg == unineg && c.Deshab != true)
                .OrderBy(c => c.Nombre)
                .Select(c => new CentroCostoOpcionDTO
                {
                    Numero = c.Numero,
                    Nombre = c.Nombre ?? string.Empty
                })
                .ToListAsync();

            return resultado;
        }

        /// <summary>
        /// Cupones de tarjeta pendientes de liquidar en Tesorería.
        /// </summary>
        public async Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesCarteraAsync(int turnoCaja = 0)
        {
            // The context created here is passed to the card-settlement service and disposed when
            // this method returns, so that service must finish all its queries with it before
            // returning.
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // Only TurnoCaja comes from the caller; Estado is fixed at 1 and TipoTar and Tarjeta
            // at 0, and the call passes true as its third argument.
            var filtros = new CuponesLiquidacionFiltrosDTO
            {
                TurnoCaja = turnoCaja,
                Estado = 1,
                TipoTar = 0,
                Tarjeta = 0
            };
            var resultado = await _tarjetasLiquidacionService.ObtenerCuponesPendientesAsync(db, filtros, true);
            return resultado;
        }

        /// <summary>Calcula retenciones del comprobante con fórmulas configuradas (Cobros Clientes / Pagos Proveedores).</summary>
        public async Task<RetencionCalculoResponseDTO> CalcularRetencionesAsync(RetencionCalculoRequestDTO request)
        {
            // Any exception from loading the configuration, opening the context or running the
            // formulas is logged with the voucher code and turned into a 500-style error DTO, so
            // callers always receive a response object instead of an exception.
            RetencionCalculoResponseDTO response = new();
            string alias = GetAlias();
            try
            {
                ComprobanteConfigDTO config = await _configService.GetConfigComprobanteContableAsync(alias, request.CodigoComprobante);
                using var db = _factory.CreateDbContext(alias);
                // The retention service gets the same context and the voucher configuration; its
                // result becomes the Retenciones list only on success.
                response.Retenciones = await _retencionesCalculoService.CalcularAsync(db, request, config);
                response.Success = true;
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CobrosPagosService.CalcularRetencionesAsync {Compro}", request.CodigoComprobante);
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                {
                    StatusCode = 500,
                    ErrorTitle = "Error",
                    Detail = "No se pudieron calcular las retenciones. Revisá las fórmulas configuradas."
                };
                return response;
            }
        }

        /// <summary>Unidad de negocio del usuario administrador (1 si no tiene o si el usuario no es administrador).</summary>
        private async Task<short> ObtenerUninegUsuarioAsync(SabioDbContext.SabioDbContext db)
        {
            // Any user type other than 0 gets business unit 1 without a query.
            if (GetTipoUsuario() != 0)
                return 1;

            // The user id is cast to short to match Usuarios.Numero. A missing user, a null Unineg
            // or a value of 0 or below all fall back to unit 1.
            short? unineg = await db.Usuarios
                .AsNoTracking()
                .Where(u => u.Numero == (short)GetUserId())
                .Select(u => u.Unineg)
                .FirstOrDefaultAsync();

            return unineg.HasValue && unineg.Value > 0 ? unineg.Value : (short)1;
        }

        /// <summary>Talonarios asociados al comprobante (COMPROXTAL x TALONARIOS).</summary>
        public async Task<List<TalonarioOpcionDTO>> ObtenerTalonariosComprobanteAsync(string codigoComprobante)
        {
            // Rows come from Comproxtal inner-joined to Talonarios, so links to a missing booklet
            // are dropped. The voucher code is matched exactly as passed, with no trimming or case
            // change, and a booklet appears once per letter, ordered by name and then letter.
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            var resultado = await db.Comproxtal
                .AsNoTracking()
                .Join(db.Talonarios.AsNoTracking(), cxt => cxt.Talona, t => t.Numero, (cxt, t) => new { cxt, t })
                .Where(x => x.cxt.Compro == codigoComprobante)
                .OrderBy(x => x.t.Nombre)
                .ThenBy(x => x.cxt.Letra)
                .Select(x => new TalonarioOpcionDTO
                {
                    Numero = x.t.Numero,
                    Nombre = x.t.Nombre ?? string.Empty,
                    Letra = x.cxt.Letra ?? string.Empty,
                    Boca = x.t.Boca
                })
                .ToListAsync();
            return resultado;
        }

        /// <summary>Cajas con turno abierto (el más reciente de cada caja). Los supervisores ven todas; el resto solo las habilitadas (CAJA_XXXXX).</summary>
        public async Task<List<CajaOpcionDTO>> ObtenerCajasAsync()
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

            // All open shifts, those with a null Feccie, are loaded into memory together with
            // their register name; grouping and permission filtering happen afterwards on the
            // client.
            var turnosActivos = await db.Movcajas
                .AsNoTracking()
                .Join(db.Cajas.AsNoTracking(), mc => mc.Nrocaj, c => c.Numero,
                    (mc, c) => new { mc, c })
                .Where(x => x.mc.Feccie == null)
                .Select(x => new { x.mc.Nrocaj, x.mc.Nromov, Nombre = x.c.Nombre ?? string.Empty })
                .ToListAsync();

            // When a register has several open shifts, only the highest Nromov is kept. For
            // example, register 3 with open shifts 120 and 135 yields one entry with
            // NromovTurnoAbierto 135.
            var cajas = turnosActivos
                .GroupBy(x => x.Nrocaj)
                .Select(g => g.OrderByDescending(x => x.Nromov).First())
                .OrderBy(x => x.Nombre)
                .ToList();

            // Supervisors skip the permission dictionary entirely and receive every register that
            // has an open shift.
            bool esSupervisor = await _configService.EsUsuarioSupervisorAsync(alias);
            if (esSupervisor)
            {
                return cajas
                    .Select(x => new CajaOpcionDTO
                    {
                        Numero = x.Nrocaj,
                        Nombre = x.Nombre,
                        NromovTurnoAbierto = x.Nromov
                    })
                    .ToList();
            }

            // The permission key is the register number padded to five digits, so register 3 is
            // looked up as "CAJA_00003"; a missing key counts as no permission.
            Dictionary<string, bool> permisos = await _configService.GetPermisosUsuarioAsync(alias);
            return cajas
                .Where(x => permisos.GetValueOrDefault($"CAJA_{x.Nrocaj:00000}", false))
                .Select(x => new CajaOpcionDTO
                {
                    Numero = x.Nrocaj,
                    Nombre = x.Nombre,
                    NromovTurnoAbierto = x.Nromov
                })
                .ToList();
        }

        /// <summary>Turno abierto más reciente (NROMOV) de la caja indicada si el usuario tiene permiso sobre ella; 0 si no hay.</summary>
        public async Task<int> ObtenerTurnoCajaAbiertaAsync(short nroCaja)
        {
            // Zero or a negative register number returns 0 without reading claims or touching the
            // database.
            if (nroCaja <= 0)
                return 0;
            string alias = GetAlias();
            // Permission is checked before the query, so a register the user may not use reports 0
            // exactly as a register with no open shift does.
            bool permiso = await _configService.TienePermisoCajaAsync(alias, nroCaja);
            if (!permiso)
                return 0;
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // The latest open shift is the highest Nromov with a null Feccie; when none exists,
            // FirstOrDefaultAsync yields 0.
            var nromov = await db.Movcajas
                .AsNoTracking()
                .Where(mc => mc.Nrocaj == nroCaja && mc.Feccie == null)
                .OrderByDescending(mc => mc.Nromov)
                .Select(mc => mc.Nromov)
                .FirstOrDefaultAsync();
            return nromov;
        }
        /// <summary>Cabecera de un comprobante de cobro/pago ya grabado (COMPROBANTE/GRALASIEN), a partir del asiento.</summary>
        public Task<CobPagGrabadoResponseDTO> ObtenerComprobanteGrabadoAsync(string codigoComprobante, int asiento)
            => _comprobanteService.ObtenerComprobanteContableGrabadoAsync(codigoComprobante, asiento);


        /// <summary>
        /// Returns an empty list for a blank voucher code or an account of 0 or below. Otherwise
        /// candidate documents come from raw SQL, are narrowed by the configured ListaCobPag codes,
        /// and their remaining balance is computed in memory; documents whose balance ends up as 0
        /// are dropped.
        /// </summary>
        public async Task<List<ComprobantePendienteAplicacionDTO>> ObtenerComprobantesPendientesAsync(string codigoComprobante, int cuenta, short sucursal = 0, DateTime? fechaCom = null)
        {
            string alias = GetAlias();
            if (string.IsNullOrWhiteSpace(codigoComprobante) || cuenta <= 0)
                return new List<ComprobantePendienteAplicacionDTO>();

            ComprobanteConfigDTO config = await _configService.GetConfigComprobanteContableAsync(alias, codigoComprobante);
            // The trimmed, upper-cased code is what the SQL compares against tr.codigo,
            // Gralasien.codigo and Prosalaes.compro.
            string codigoKey = codigoComprobante.Trim().ToUpperInvariant();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // A missing fechaCom means today. The time part is dropped because this date is both
            // the SQL cutoff for all_cte.fecha and the base for DiaFac.
            DateTime fechaRef = (fechaCom ?? DateTime.Now).Date;

            // This query is only composed here, never executed on its own. It supplies the entry
            // numbers for the account that CalcularSaldosEstiloSaldoComproAsync uses as a subquery
            // against Prosalaes; the account column is converted to int for the comparison.
            IQueryable<GralasienModel> lines = db.Gralasien
                .AsNoTracking()
                .Where(gl => Convert.ToInt32(gl.Cuenta) == cuenta
                          && (gl.Asient == 0
                              || gl.Asient == null
                              || (gl.Desfin == null || gl.Desfin == new DateTime(1, 1, 1))));

            // The value bound to @PSAL. Prosalaes rows with z equal to it, or with z null, are
            // allowed through the main filter, and a Prosalaes row with this z and the voucher
            // code can qualify a document.
            const int PSAL = 1;
            IQueryable<int> asientosCuenta = lines.Select(gl => gl.Asient);

            // Remaining amount in the SQL: prosal.total is subtracted when signo is '+', 'P' or
            // 'p' and added otherwise, so total 100 with signo '+' and prosal.total 30 leaves 70.
            // The WHERE keeps rows where that amount is non-zero and, when a Prosalaes row exists,
            // not negative. It also excludes compor texts containing EDOCAR or BOLETA.
            string sqlSaldos = $@"
SELECT pr.asient, pr.fecha, pr.fecven, pr.compro, pr.sucurs, pr.signo,
       all_cte.total, all_cte.despro, pr.numcom,
       pr.tipcom, prosal.numcom AS lastcom, prosal.recibo AS ultNro, prosal.feccom AS ultFecha,
       pr.alicu1, pr.neto1, pr.tasa,
       prosal.mboleta, prosal.tasab, prosal.montfa, prosal.tasaf,
       pr.alicu2, pr.neto2, pr.nograb, pr.retiva,
       pr.observ, pr.moneda, mon.nombre AS nommon, pr.nrodes
FROM ""Gralasien"" all_cte
INNER JOIN ""Comprobantes_A_Traspasar"" pr ON pr.asient = all_cte.asient
LEFT JOIN conta.tr_comprobante_saldo tr ON tr.asient = pr.asient AND tr.codigo = @CodigoKey
LEFT JOIN ""Monedas"" mon ON mon.numero = pr.moneda
LEFT JOIN ""Prosalaes"" prosal ON prosal.asient = all_cte.asient AND prosal.cuenta = @Cuenta";
            // The Usuarios join is added only when a branch is requested, and the matching WHERE
            // condition is appended later under the same test; both must change together or the
            // SQL references an unknown alias u.
            if (sucursal > 0)
                sqlSaldos += @" LEFT JOIN ""Usuarios"" u ON u.numero = CAST(@SucUsuario AS smallint)";
            // State is read as bit flags: a row passes when Validado is set, or when Facturado is
            // set without Agendado, and Baja must not be set. The last block also requires a
            // non-zero tr.aplicado, or a Gralasien line for the same entry with the voucher code
            // and desfin equal to @MaxDateMinus1, or a Prosalaes row with the code and z equal to
            // PSAL.
            sqlSaldos += @"
WHERE all_cte.cuenta = @Cuenta
  AND all_cte.fecha <= @FechaRef
  AND (prosal.asient IS NULL OR prosal.z = @PSAL OR prosal.z IS NULL)
  AND NOT (
        UPPER(LTRIM(RTRIM(COALESCE(pr.compor, '')))) LIKE '%EDOCAR%'
         OR UPPER(LTRIM(RTRIM(COALESCE(pr.compor, '')))) LIKE '%BOLETA%')
  AND ((all_cte.estado & @Validado) = @Validado
       OR ((all_cte.estado & @Facturado) = @Facturado
           AND (all_cte.estado & @Agendado) <> @Agendado))
  AND (all_cte.estado & @Baja) <> @Baja
  AND (prosal.baja IS NULL OR prosal.baja = 0)
  AND (prosal.asient IS NULL OR (prosal.estado & 4) <> 4)
  AND (prosal.asient IS NULL OR (prosal.estado & 8) <> 8)
  AND ( (COALESCE(all_cte.total, 0) + CASE WHEN all_cte.signo IN ('+', 'P', 'p') THEN -COALESCE(prosal.total, 0) ELSE COALESCE(prosal.total, 0) END) >= 0 OR prosal.asient IS NULL )
  AND ABS(COALESCE(all_cte.total, 0) + CASE WHEN all_cte.signo IN ('+', 'P', 'p') THEN -COALESCE(prosal.total, 0) ELSE COALESCE(prosal.total, 0) END) > 0
  AND ( COALESCE(tr.aplicado, CAST(0 AS numeric)) = CAST(0 AS numeric)
        OR ABS(COALESCE(all_cte.total, 0) + CASE WHEN all_cte.signo IN ('+', 'P', 'p') THEN -COALESCE(prosal.total, 0) ELSE COALESCE(prosal.total, 0) END) > 0 )
  AND ( COALESCE(tr.aplicado, CAST(0 AS numeric)) <> CAST(0 AS numeric)
        OR EXISTS (
              SELECT 1 FROM ""Gralasien"" ga2
               WHERE ga2.asient = all_cte.asient AND ga2.cuenta = all_cte.cuenta
                 AND ga2.codigo = @CodigoKey
                 AND ga2.desfin = @MaxDateMinus1
                 AND (ga2.estado & @Cancelados) <> @Cancelados
        )
        OR EXISTS (
              SELECT 1 FROM ""Prosalaes"" ps2
               WHERE ps2.asient = all_cte.asient AND ps2.cuenta = all_cte.cuenta
                 AND ps2.compro = @CodigoKey
                 AND COALESCE(ps2.z, 0) = @PSAL
        ))";
            // When a branch is given, a document passes if the user row or its unit is missing, or
            // if its sucurs equals that unit.
            if (sucursal > 0)
                sqlSaldos += @" AND (u.numero IS NULL OR u.unineg IS NULL OR pr.sucurs = CAST(u.unineg as smallint))";
            sqlSaldos += @"
ORDER BY all_cte.fecha";

            /* Parametros tipados para que coincidan con los tipos de las columnas. */
            int baja = (int)EstadoComprobanteValidacionDb.Baja;
            int validado = (int)EstadoComprobanteValidacionDb.Validado;
            int facturado = (int)EstadoComprobanteValidacionDb.Facturado;
            int agendado = (int)EstadoComprobanteValidacionDb.Agendado;
            int cancelados = (int)EstadoComprobanteValidacionDb.Cancelados;
            int fullMonth = (int)EstadoComprobanteValidacionDb.Validado | (int)EstadoComprobanteValidacionDb.Facturado | (int)EstadoComprobanteValidacionDb.Agendado;

            // Cuenta is sent as Smallint and the dates as Timestamp to match the column types.
            // @MaxDateMinus1 carries DateTime(1,1,1), the same value the LINQ query above treats
            // like a null Desfin.
            DbParameter[] parametros =
            [
                new NpgsqlParameter("CodigoKey", codigoKey),
                new NpgsqlParameter("Cuenta", NpgsqlTypes.NpgsqlDbType.Smallint) { Value = cuenta },
                new NpgsqlParameter("SucUsuario", sucursal),
                new NpgsqlParameter("FechaRef", NpgsqlTypes.NpgsqlDbType.Timestamp) { Value = fechaRef },
                new NpgsqlParameter("MaxDateMinus1", NpgsqlTypes.NpgsqlDbType.Timestamp) { Value = new DateTime(1, 1, 1) },
                new NpgsqlParameter("Baja", NpgsqlTypes.NpgsqlDbType.Integer) { Value = baja },
                new NpgsqlParameter("Validado", NpgsqlTypes.NpgsqlDbType.Integer) { Value = validado },
                new NpgsqlParameter("Facturado", NpgsqlTypes.NpgsqlDbType.Integer) { Value = facturado },
                new NpgsqlParameter("Agendado", NpgsqlTypes.NpgsqlDbType.Integer) { Value = agendado },
                new NpgsqlParameter("Cancelados", NpgsqlTypes.NpgsqlDbType.Integer) { Value = cancelados },
                new NpgsqlParameter("FullMonth", NpgsqlTypes.NpgsqlDbType.Integer) { Value = fullMonth },
                new NpgsqlParameter("PSAL", NpgsqlTypes.NpgsqlDbType.Integer) { Value = PSAL },
            ];

            // Columns are mapped to RowTraspaso by name, so a renamed SELECT alias such as ultNro
            // or nommon must be matched in that type.
            List<RowTraspaso> rows = await db.Database.SqlQueryRaw<RowTraspaso>(sqlSaldos, parametros).ToListAsync();
            // Entry numbers are captured before the ListaCobPag filter, so applied totals are
            // computed for every document the SQL returned, including those dropped by the next
            // step.
            int[] asientosRows = rows.Select(r => r.Asient).ToArray();

            // An empty parsed list, which covers a blank value or just "SI", means no filtering.
            // Otherwise only rows whose trimmed Compro is in the list, compared ignoring case, are
            // kept.
            HashSet<string> filtroListaCobPag = ParseListaCobPag(config.ListaCobPag).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (filtroListaCobPag.Count > 0)
                rows = rows.Where(r => filtroListaCobPag.Contains((r.Compro ?? string.Empty).Trim())).ToList();

            /* Saldo = total menos el aplicado acumulado por asiento. */
            Dictionary<int, decimal> saldos = await CalcularSaldosEstiloSaldoComproAsync(db, asientosCuenta, asientosMostrar: new HashSet<int>(asientosRows));

            // Each row's balance starts from MontoVista when present, otherwise Total, and is
            // reduced by the applied amount; rows whose balance is exactly 0 are removed before
            // the DTOs are built.
            List<(RowTraspaso Row, decimal Saldo)> resultados = rows
                .Select(r =>
                {
                    decimal total = r.MontoVista ?? r.Total;
                    decimal saldo = CalcularSaldoDesdeAplica(total, saldos.GetValueOrDefault(r.Asient));
                    return (r, saldo);
                })
                .Where(x => x.saldo != 0)
                .ToList();

            // Local projection that uses fechaRef from the enclosing method, so DiaFac is measured
            // against the same reference date as the SQL cutoff.
            ComprobantePendienteAplicacionDTO ArmarDto((RowTraspaso Row, decimal Saldo) x)
            {
                RowTraspaso a = x.Row;
                decimal saldo = x.Saldo;
                // A missing rate counts as 1, and a rate of 0 leaves MonOri equal to the balance
                // instead of dividing by zero; balance 1000 at rate 200 gives MonOri 5.
                decimal tasa = a.Tasa ?? 1m;
                decimal monOri = tasa != 0 ? saldo / tasa : saldo;
                // NoRete is 1 when the compor text contains "EXCLU_RETEN" in any letter case, and
                // 0 otherwise, including when compor is null or empty.
                int noRete = !string.IsNullOrEmpty(a.Compor) && a.Compor.ToUpperInvariant().Contains("EXCLU_RETEN") ? 1 : 0;
                decimal iva = (a.Iva1 ?? 0) + (a.Iva2 ?? 0);
                // Monto keeps the original Total while Saldo holds the computed balance. Neto adds
                // both net amounts and the non-taxed amount, treating nulls as 0, and Aplica
                // always starts at 0 for the client to fill in.
                return new ComprobantePendienteAplicacionDTO
                {
                    Asient = a.Asient,
                    Fecha = a.Fecha,
                    FecVen = a.Fecven,
                    Compro = a.Compro ?? string.Empty,
                    NroCom = a.Nrocom ?? string.Empty,
                    Signo = a.Signo ?? "+",
                    Monto = a.Total,
                    Saldo = saldo,
                    Aplica = 0m,
                    Contra = a.Contra,
                    Observ = a.Observ,
                    Alicu1 = a.Alicu1 ?? 0m,
                    Neto = (a.Neto1 ?? 0m) + (a.Neto2 ?? 0m) + (a.Nograb ?? 0m),
                    Nograb = a.Nograb ?? 0m,
                    RetIva = a.Retiva ?? 0m,
                    Tracbu = a.Tracbu,
                    TipCom = a.Tipcom,
                    Moneda = a.Moneda,
                    NomMon = a.NomMon,
                    Tasa = tasa,
                    NroDes = a.Nrodes,
                    DiaFac = (int)(fechaRef - a.Fecha.Date).TotalDays,
                    NoRete = noRete,
                    Iva = iva,
                    MonOri = monOri
                };
            }

            List<ComprobantePendienteAplicacionDTO> lista = resultados.Select(ArmarDto).ToList();

            return lista;
        }

        /// <summary>
        /// Reglas de descuento en cobranzas para el tipo de la cuenta, propias de la cuenta o generales (cuenta -2).
        /// </summary>
        public async Task<List<DescuentoCobranzaReglaDTO>> ObtenerReglasDtoCobranzasAsync(int cuenta)
        {
            // An account of 0 or below, a missing alias, or an account whose Tipo is null or
            // absent all return an empty list without reading the rules table.
            if (cuenta <= 0)
                return new List<DescuentoCobranzaReglaDTO>();

            string alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
                return new List<DescuentoCobranzaReglaDTO>();

            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

            short? tipoCta = await db.Cuentas
                .AsNoTracking()
                .Where(c => c.Numint == cuenta)
                .Select(c => c.Tipo)
                .FirstOrDefaultAsync();

            if (!tipoCta.HasValue)
                return new List<DescuentoCobranzaReglaDTO>();

            // A rule applies when its Tipo equals the account's type and its Cuenta is either this
            // account or -2. Both kinds come back together, and choosing between them is left to
            // the caller.
            var reglas = await db.Descuentos_Cobranzas
                .AsNoTracking()
                .Where(r => r.Tipo == tipoCta && (r.Cuenta == cuenta || r.Cuenta == -2))
                .ToListAsync();

            // Null columns become their type defaults: 0 for numbers, false for flags and an empty
            // string for Compro.
            return reglas
                .Select(r => new DescuentoCobranzaReglaDTO
                {
                    Cuenta = r.Cuenta.GetValueOrDefault(),
                    Tipo = r.Tipo.GetValueOrDefault(),
                    Compro = r.Compro ?? string.Empty,
                    DiasDesde = r.Diasdesde.GetValueOrDefault(),
                    DiasHasta = r.Diashasta.GetValueOrDefault(),
                    Porcentaje = r.Descuento.GetValueOrDefault(),
                    EsDescuento = r.Esdescuento.GetValueOrDefault(),
                    TomaNeto = r.Tomaneto.GetValueOrDefault(),
                    TomaFecVen = r.Tomafecven.GetValueOrDefault()
                })
                .ToList();
        }

        /// <summary>Acumulado de aplicado por asiento, a partir de las aplicaciones vigentes que referencian los asientos de la cuenta.</summary>
        private static async Task<Dictionary<int, decimal>> CalcularSaldosEstiloSaldoComproAsync(SabioDbContext.SabioDbContext db, IQueryable<int> asientosCuenta, HashSet<int> asientosMostrar)
        {
            // Only Prosalaes rows with a non-zero account, a non-zero non-null Asient and Cargo, a
            // z of 0 or null, and an Asient belonging to the account's entries take part. Nulls in
            // the projected columns become 0 or an empty string.
            var prosalasVigentes = await db.Prosalaes.AsNoTracking()
                .Where(x => x.Cuenta != 0
                    && (x.Asient != 0 && x.Asient != null)
                    && (x.Cargo != 0 && x.Cargo != null)
                    && asientosCuenta.Contains(x.Asient)
                    && (x.Z == 0 || x.Z == null))
                .Select(x => new
                {
                    Desti = x.Desti ?? 0,
                    Origen = x.Origen ?? 0,
                    Aplicado = x.Aplicado ?? 0m,
                    Total = x.Total ?? 0m,
                    Listacom = x.ListaCom ?? string.Empty
                })
                .ToListAsync();

            Dictionary<int, decimal> resultado = new();

            /* Acumular Aplicado por asiento origen. */
            List<(int Origen, int Destin, decimal Monto, decimal Total, string Listacom)> asientosAplicados = new();
            // Rows with Desti of 0 or below are skipped. The tuple stores Desti in the Origen slot
            // and Origen in the Destin slot, so the sums below are keyed by each row's Desti.
            foreach (var pv in prosalasVigentes)
            {
                if (pv.Desti <= 0)
                    continue;
                asientosAplicados.Add((pv.Desti, pv.Origen, pv.Aplicado, pv.Total, pv.Listacom));
            }

            // Each shown entry adds the Aplicado of rows pointing to it whose Total is positive,
            // plus those whose Total is 0; rows with a negative Total are not counted. For
            // example, Aplicado 30 with Total 100, 10 with Total 0 and 5 with Total -5 give 40. An
            // entry with no rows gets 0.
            foreach (int asiento in asientosMostrar)
            {
                decimal totalAplicado = asientosAplicados.Where(a => a.Origen == asiento && a.Total > 0).Sum(a => a.Monto);
                decimal totalRevertido = asientosAplicados.Where(a => a.Origen == asiento && a.Total == 0).Sum(a => a.Monto);
                resultado[asiento] = totalAplicado + totalRevertido;
            }

            return resultado;
        }

        /// <summary>
        /// An applied amount of 0 or below leaves the total as the balance. A positive total is
        /// reduced and a negative total is moved toward zero: total 100 with 30 applied gives 70,
        /// total -100 with 30 applied gives -70, and total 100 with -20 applied stays 100.
        /// </summary>
        private static decimal CalcularSaldoDesdeAplica(decimal total, decimal aplica)
        {
            if (aplica == 0m)
                return total;

            decimal saldo = total;

            if (total > 0 && aplica > 0)
                saldo = total - aplica;

            if (total < 0 && aplica > 0)
                saldo = total + aplica;

            /* Si el calculo da un saldo mayor en valor absoluto que el comprobante, se muestra
               el total completo. */
            if ((saldo > total && total > 0) || (saldo < total && total < 0))
                saldo = total;

            return saldo;
        }

        /// <summary>
        /// The text is upper-cased before matching, so returned values are upper case. "KEY=value"
        /// returns the text up to the next ';', trimmed; a bare KEY as a whole word returns "SI";
        /// anything else returns an empty string. For example, "exclu_reten; tope=50" gives "50"
        /// for "tope" and "SI" for "exclu_reten".
        /// </summary>
        private static string ExtractComporValue(string compor, string codigo)
        {
            if (string.IsNullOrEmpty(compor) || string.IsNullOrWhiteSpace(codigo))
                return string.Empty;

            string upper = compor.ToUpperInvariant();
            string key = codigo.Trim().ToUpperInvariant();

            string pattern = @"\b" + Regex.Escape(key) + @"\s*=\s*([^;]*)";
            var match = Regex.Match(upper, pattern, RegexOptions.IgnoreCase);
            if (match.Success && match.Groups.Count > 1)
                return match.Groups[1].Value.Trim();

            if (Regex.IsMatch(upper, "\\b" + Regex.Escape(key) + "\\b"))
                return "SI";

            return string.Empty;
        }

        /// <summary>
        /// A blank value, or just "SI", yields an empty list, which callers treat as no filter.
        /// Otherwise the text is split on ',' or ';', surrounding quotes are removed, items are
        /// upper-cased, and empty or "SI" items and duplicates are dropped, so "'FA', fb; SI;fa"
        /// gives FA and FB.
        /// </summary>
        private static List<string> ParseListaCobPag(string lista)
        {
            if (string.IsNullOrWhiteSpace(lista))
                return new List<string>();

            if (lista.Trim().Equals("SI", StringComparison.OrdinalIgnoreCase))
                return new List<string>();

            return lista.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().Trim('\'', '"').ToUpperInvariant())
                .Where(s => s.Length > 0 && !s.Equals("SI", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Cheques en cartera de la caja indicada. Si esPresupuesto, solo los de PRESUP=1; si no, los de PRESUP=0.</summary>
        public async Task<List<ChequeCarteraItemDTO>> ObtenerChequesCarteraAsync(short caja = 0, bool esPresupuesto = false)
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            IQueryable<V_Cheques3_1Model> query = db.V_Cheques3_1
                .AsNoTracking();

            // A register of 0 or below applies no register filter, so cheques from every register
            // are considered.
            if (caja > 0)
                query = query.Where(v => v.Numcaj == caja);

            short presup = esPresupuesto ? (short)1 : (short)0;
            // A null Presup counts as 0, so such cheques appear only in the non-budget list.
            query = query.Where(v => (v.Presup ?? (short)0) == presup);

            // All matching view rows for the register are loaded into memory because the
            // latest-state choice below is done client-side.
            List<V_Cheques3_1Model> rows = await query.ToListAsync();

            /* Último estado de cada cheque: en cartera (NUMEST = 1), no cancelado como documento
               (DOCUME != 1) ni anulado (NOALAO = 0). */
            var vigentes = rows
                .GroupBy(v => v.Numint)
                .Select(g => g.OrderByDescending(v => v.Asient).ThenByDescending(v => v.Fecest).First())
                .Where(v => v.Numest == 1)
                .Where(v => v.Docume != 1 && (v.Noalao ?? 0) == 0)
                .OrderBy(v => v.Fecven ?? v.Fecha)
                .ThenBy(v => v.Numero)
                .ToList();

            // Null names and holders become trimmed empty strings, a missing or non-positive rate
            // becomes 1, and the third-party and e-cheque flags are true only when the byte value
            // is 1.
            return vigentes
                .Select(v => new ChequeCarteraItemDTO
                {
                    NumInt = v.Numint,
                    Banco = v.Banco,
                    NombreBanco = (v.Nomban ?? string.Empty).Trim(),
                    Numero = v.Numero,
                    Fecha = v.Fecha,
                    FechaVencimiento = v.Fecven ?? v.Fecha,
                    Monto = v.Monto ?? 0m,
                    Titular = (v.Titula ?? string.Empty).Trim(),
                    Moneda = v.Moneda,
                    Tasa = (v.Tasa ?? 0m) > 0 ? v.Tasa!.Value : 1m,
                    Terceros = (v.Tercer ?? (byte)0) == 1,
                    ECheque = (v.E_Cheq ?? (byte)0) == 1,
                    Caja = (v.Nomcaj ?? string.Empty).Trim()
                })
                .ToList();
        }

        /// <summary>Lista de chequeras de cuentas no-divisas, con RANGO formateado y ProximoNumero precalculado.</summary>
        public async Task<List<ChequeraOpcionDTO>> ObtenerChequerasAsync()
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

            // Three inner joins chain chequebook to bank account, bank and currency, so a
            // chequebook missing any of those rows is omitted. Only currencies with Esdivisa false
            // are kept, and a null Esdivisa does not pass this test.
            var chequeras = await db.Chequeras
                .AsNoTracking()
                .Join(db.Cuebancos.AsNoTracking(),
                    c => c.Cuenta,
                    cb => cb.Numero,
                    (c, cb) => new { c, cb })
                .Join(db.Bancos.AsNoTracking(),
                    cb_pair => cb_pair.cb.Banco,
                    b => b.Numero,
                    (cb_pair, b) => new { cb_pair.c, cb_pair.cb, b })
                .Join(db.Monedas.AsNoTracking(),
                    cbp => cbp.cb.Moneda,
                    m => m.Numero,
                    (cbp, m) => new { cbp.c, cbp.cb, cbp.b, m })
                .Where(stage => stage.m.Esdivisa == false)
                .Select(stage => new
                {
                    Numero = stage.c.Numero,
                    Cuenta = stage.c.Cuenta,
                    Desde = stage.c.Desde,
                    Hasta = stage.c.Hasta,
                    Banco = stage.b.Nombre ?? string.Empty,
                    CuentaBancaria = stage.cb.Ctaban ?? string.Empty
                })
                .OrderBy(c => c.Banco)
                .ThenBy(c => c.CuentaBancaria)
                .ThenBy(c => c.Desde)
                .ToListAsync();

            // Counter rows are found by their "ULTIMO_Nº_CHEQUERA_" name prefix, and the day of
            // their Fecha is what the code takes as the last number.
            var ultimos = await db.Fechas_Tiporecs
                .AsNoTracking()
                .Where(f => f.Nombre.StartsWith("ULTIMO_Nº_CHEQUERA_"))
                .Select(f => new { f.Nombre, f.Fecha.Day })
                .ToListAsync();

            var ultimoPorChequera = new Dictionary<short, int>();
            foreach (var u in ultimos)
            {
                // The chequebook number is the text between the prefix and the next underscore.
                // Names without an underscore after a number, or whose number does not parse as
                // short, are skipped.
                string rest = u.Nombre.Substring("ULTIMO_Nº_CHEQUERA_".Length);
                int us = rest.IndexOf('_');
                if (us <= 0) continue;
                if (!short.TryParse(rest[..us], out short chNro)) continue;
                // When several counter rows name the same chequebook, the highest day is kept.
                if (u.Day > ultimoPorChequera.GetValueOrDefault(chNro))
                    ultimoPorChequera[chNro] = u.Day;
            }

            return chequeras
                .Select(h =>
                {
                    // A stored last number below Desde is ignored. With Desde 10, Hasta 40 and
                    // stored day 12, the next number is 13; with no counter, or a stored value of
                    // 5, the next number is 10. A next number above Hasta is reported as 0.
                    int ultimo = ultimoPorChequera.TryGetValue(h.Numero, out int u) && u >= h.Desde ? u : h.Desde - 1;
                    int proximo = ultimo + 1;
                    return new ChequeraOpcionDTO
                    {
                        Numero = h.Numero,
                        CuentaBanco = h.Cuenta,
                        Banco = h.Banco.Trim(),
                        CuentaBancaria = h.CuentaBancaria.Trim(),
                        Desde = h.Desde,
                        Hasta = h.Hasta,
                        ProximoNumero = proximo > h.Hasta ? 0 : proximo,
                        Rango = $"{h.Desde}-{h.Hasta}"
                    };
                })
                .ToList();
        }

        public async Task<List<TarjetaOpcionDTO>> ObtenerTarjetasAsync()
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // Deactivated cards are excluded while a null Desact is kept. A null Orden sorts as
            // short.MaxValue, so cards without an explicit order come after the ordered ones and
            // are then sorted by description.
            return await db.Tarjetas
                .AsNoTracking()
                .Where(t => t.Desact != true)
                .OrderBy(t => t.Orden ?? short.MaxValue).ThenBy(t => t.Descri)
                .Select(t => new TarjetaOpcionDTO
                {
                    Numero = t.Numero,
                    Descripcion = t.Descri ?? string.Empty,
                    Tipo = t.Tipo,
                    CuentaContable = t.Ctacon
                })
                .ToListAsync();
        }

        /// <summary>Tipos de comprobante de retención habilitados (tipo 8 para pagos, 7 para cobros).</summary>
        public async Task<List<RetencionTipoDTO>> ObtenerTiposRetencionesAsync(string codigoComprobante)
        {
            string alias = GetAlias();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

            ComprobanteConfigDTO config = await _configService.GetConfigComprobanteContableAsync(alias, codigoComprobante);

            /* Tipo de comprobante de retención según si es cobro o pago. */
            short tipoRetencion = config.Tipo == 4 ? (short)8 : (short)7;

            /* Pagos que no hacen retención: lista vacía. */
            if (config.EsPagos && config.NoHaceRetencion)
                return new List<RetencionTipoDTO>();

            // Only vouchers of the chosen type with Retenc equal to 1 are offered, ordered by
            // code.
            List<RetencionTipoDTO> items = await db.Comprobantes
                .AsNoTracking()
                .Where(c => c.Tipo == tipoRetencion && c.Retenc == (short)1)
                .OrderBy(c => c.Codigo)
                .Select(c => new RetencionTipoDTO
                {
                    Codigo = c.Codigo,
                    Descripcion = c.Descri ?? string.Empty
                })
                .ToListAsync();

            return items;
        }

        /// <summary>
        /// Cajas con turno abierto (MOVCAJAS.FECCIE IS NULL) habilitadas para el usuario, con el turno (NROMOV)
        /// más reciente de cada una.
        /// </summary>
        public async Task<List<CuentaCajaItemDTO>> ObtenerCuentasCajaAsync(short caja = 0, int turno = 0)
        {
            string alias = GetAlias();
            int tipoUsuario = GetTipoUsuario();
            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

            /* Permisos por caja: {"CAJA_00001": true, ...}. Los administradores no se filtran. */
            var permisos = tipoUsuario == (int)TipoCuentaDB.Administrador
                ? null
                : await _configService.GetPermisosUsuarioAsync(alias);

            /* Para cada caja con turno abierto se toma el turno más reciente. */
            var turnosActivos = await db.Movcajas
                .AsNoTracking()
                .Join(db.Cajas.AsNoTracking(), mc => mc.Nrocaj, c => c.Numero,
                    (mc, c) => new { mc, c })
                .Where(x => x.mc.Feccie == null)
                .Select(x => new { x.mc.Nrocaj, x.mc.Nromov, x.c.Nombre })
                .ToListAsync();

            // Permissions are filtered before grouping, and then the highest Nromov is kept for
            // each register. Results are sorted by register name, and a null name stays null here,
            // unlike ObtenerCajasAsync, which replaces it with an empty string.
            var resultado = turnosActivos
                .Where(x => permisos == null || (permisos.GetValueOrDefault($"CAJA_{x.Nrocaj:00000}", false)))
                .GroupBy(x => x.Nrocaj)
                .Select(g => g.OrderByDescending(x => x.Nromov).First())
                .OrderBy(x => x.Nombre)
                .Select(x => new CuentaCajaItemDTO
                {
                    Numero = x.Nrocaj,
                    Nombre = x.Nombre,
                    NromovTurnoAbierto = x.Nromov
                })
                .ToList();

            return resultado;
        }
    }
}
