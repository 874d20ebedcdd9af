/*
 * Answers read-only accounting queries for an entries screen: filter option lists, an account
 * search, screen permissions and parameters, and a balance by account. Each public method gets a
 * database alias from ObtenerAlias, returns an empty result when the alias is empty, and opens its
 * own context from the factory. Most methods log any exception and return whatever was filled so
 * far; the balance instead clears its rows. The balance reads V_Asientos rows, groups them by
 * account, looks up each account's name and adjustment account with direct commands, and adds a
 * previous balance taken from ConstruirQueryMayor. It then classifies and sorts the rows, and in
 * report mode computes closing totals. CalcularNivel and ObtenerPrefijoCuentaAgrupada work out an
 * account's level or group from the trailing zeros of its code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;
using Comunes;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de consultas contables: lookups para la pantalla Consulta de Asientos.
    /// </summary>
    public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
    {
        /// <summary>
        /// Set once by the constructor. The factory builds a new context on each call, for
        /// whichever alias that call resolves.
        /// </summary>
        private ISabioDbContextFactory _factory;
        private IHttpContextAccessor _httpContextAccessor;
        private ISistemaConfigService _sistemaConfigService;
        private IPkSequenceService _pkSequenceService;
        private IUseCaseEventLogService _useCaseEventLogService;

        /// <summary>
        /// The six permission codes are sent in one CheckPermisosAsync call. A code that is missing
        /// from the returned dictionary reads as false through GetValueOrDefault. PermisoContaPresu
        /// is also used as a key into the parameters dictionary.
        /// </summary>
        private const string PermisoAlta = "ALTAASIENT";
        private const string PermisoModificar = "MODIASIENT";
        private const string PermisoEliminar = "ELIMASIENT";
        private const string PermisoContaPresu = "CONTAPRESU";
        private const string PermisoCambiaSucu = "CAMBIASUCU";
        private const string PermisoVerDetalle = "VERDETACOM";

        /// <summary>
        /// Compared with ComprobanteTipo when deciding whether the adjustment account's movements
        /// count toward a row's previous balance.
        /// </summary>
        private const short TipoAsientoAutomatico = 1;
        private const short TipoAsientoManual = 2;
        private const int LargoConcepto = 250;
        private const int LargoObservRenglon = 50;
        /// <summary>
        /// When ExcluirTraspasos is set, the balance drops entries whose concept starts with this
        /// text.
        /// </summary>
        private const string PrefijoTraspaso = "Traspaso";

        public ContabilidadConsultasService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            ISistemaConfigService sistemaConfigService,
            IPkSequenceService pkSequenceService,
            IUseCaseEventLogService useCaseEventLogService)
        {
            _factory = sabioDbContextFactory;
            _httpContextAccessor = httpContextAccessor;
            _sistemaConfigService = sistemaConfigService;
            _pkSequenceService = pkSequenceService;
            _useCaseEventLogService = useCaseEventLogService;
        }

        /// <summary>
        /// Loads four option lists one after another on the same context, each ordered by Numero.
        /// If one query throws, the lists already loaded stay in the DTO and the later ones keep
        /// their defaults.
        /// </summary>
        public async Task<ContabilidadLookupsDTO> ObtenerLookupsAsync()
        {
            ContabilidadLookupsDTO dto = new ContabilidadLookupsDTO();
            string alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return dto;
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

                dto.TiposAsiento = await db.Tipoasientos.AsNoTracking().OrderBy(t => t.Numero).Select(t => new FiltroOpcionDTO
                {
                    Numero = t.Numero,
                    Nombre = t.Nombre,
                }).ToListAsync();
                // A null Deshab passes this filter, because only true is excluded. Null names
                // become empty strings.
                dto.CentrosCosto = await db.Centros_Costo.AsNoTracking().Where(c => c.Deshab != true).OrderBy(c => c.Numero).Select(c => new FiltroOpcionDTO
                {
                    Numero = c.Numero,
                    Nombre = c.Nombre ?? string.Empty,
                }).ToListAsync();
                dto.Sucursales = await db.Sucursales.AsNoTracking().OrderBy(s => s.Numero).Select(s => new FiltroOpcionDTO
                {
                    Numero = s.Numero,
                    Nombre = s.Nombre ?? string.Empty,
                }).ToListAsync();
                dto.UnidadesNegocio = await db.Unidadnegocio.AsNoTracking().OrderBy(u => u.Numero).Select(u => new FiltroOpcionDTO
                {
                    Numero = u.Numero,
                    Nombre = u.Nombre,
                }).ToListAsync();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ContabilidadConsultasService.ObtenerLookupsAsync");
            }

            return dto;
        }

        /// <summary>
        /// top limits how many accounts come back. Accounts are taken in code order, so the result
        /// is the first top matches by code.
        /// </summary>
        public async Task<List<CuentaPlanItemDTO>> BuscarCuentasAsync(string texto, bool soloImputables, int top = 50)
        {
            List<CuentaPlanItemDTO> lista = new List<CuentaPlanItemDTO>();
            string alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return lista;
            }

            // A null or blank search text becomes empty, which means no text filter is applied.
            string filtro = texto?.Trim() ?? string.Empty;
            try
            {
                using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

                // Accounts with a null Baja count as active. Only Baja == true is left out.
                IQueryable<Cuenta_PlanModel> query = db.Cuenta_Plan
                    .AsNoTracking()
                    .Where(c => c.Baja != true);

                if (soloImputables)
                {
                    // Imputable-only means the account is not a title (Titulo != true). The
                    // Imputable column itself is not checked.
                    query = query.Where(c => c.Titulo != true);
                }

                if (!string.IsNullOrEmpty(filtro))
                {
                    // All-digit text matches either the start of the account code or anywhere in
                    // the name. For example, "110" finds code "11001000000000" and any name
                    // containing "110". Any other text is matched against the name only.
                    if (filtro.All(ch => char.IsDigit(ch)))
                    {
                        query = query.Where(c => c.Cuenta.StartsWith(filtro) || c.Nombre_Cta.Contains(filtro));
                    }
                    else
                    {
                        query = query.Where(c => c.Nombre_Cta.Contains(filtro));
                    }
                }

                // The ordering comes before Take, so the limit keeps the lowest codes rather than
                // an arbitrary set.
                List<Cuenta_PlanModel> cuentas = await query.OrderBy(c => c.Cuenta).Take(top).ToListAsync();
                foreach (Cuenta_PlanModel cuenta in cuentas)
                {
                    lista.Add(new CuentaPlanItemDTO
                    {
                        Cuenta = cuenta.Cuenta,
                        Nombre = cuenta.Nombre_Cta ?? string.Empty,
                        Titulo = cuenta.Titulo == true,
                        Imputable = cuenta.Imputable == true,
                        Nivel = CalcularNivel(cuenta.Cuenta),
                    });
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ContabilidadConsultasService.BuscarCuentasAsync");
            }

            return lista;
        }

        /// <summary>
        /// Builds the screen settings from three sources: the user's permissions, system
        /// parameters, and the current user's row. Any failure leaves the fields that follow at
        /// their defaults.
        /// </summary>
        public async Task<ContabilidadPantallaConfigDTO> ObtenerConfiguracionPantallaAsync()
        {
            ContabilidadPantallaConfigDTO dto = new ContabilidadPantallaConfigDTO();
            string alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return dto;
            }

            try
            {
                // One call checks all six codes at once.
                Dictionary<string, bool> permisos = await _sistemaConfigService.CheckPermisosAsync(alias,
                    new[] { PermisoAlta, PermisoModificar, PermisoEliminar, PermisoContaPresu, PermisoCambiaSucu, PermisoVerDetalle });
                dto.PuedeAltaAsiento = permisos.GetValueOrDefault(PermisoAlta);
                dto.PuedeModificarAsiento = permisos.GetValueOrDefault(PermisoModificar);
                dto.PuedeEliminarAsiento = permisos.GetValueOrDefault(PermisoEliminar);
                dto.PermisoContaPresu = permisos.GetValueOrDefault(PermisoContaPresu);
                dto.PuedeCambiarSucursal = permisos.GetValueOrDefault(PermisoCambiaSucu);
                dto.PuedeVerDetalleComprobante = permisos.GetValueOrDefault(PermisoVerDetalle);
                // Hidden entries can be shown to supervisors only. This flag is the supervisor
                // check itself.
                dto.VerAsientosOcultos = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);

                Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                // The CONTAPRESU parameter's Boole1 turns budget accounting on. A null value
                // counts as off.
                if (parametros.TryGetValue(PermisoContaPresu, out ParametrosModel pPresu))
                {
                    dto.ContabilidadPresupuestaria = pPresu.Boole1 ?? false;
                }
                // The FECASIENTO parameter supplies the entry-subtype flag and the fiscal year's
                // start and close dates.
                if (parametros.TryGetValue("FECASIENTO", out ParametrosModel pFec))
                {
                    dto.ConSubTiposAsiento = pFec.Boole1 ?? false;
                    dto.FechaInicioEjercicio = pFec.Fecha1;
                    dto.FechaCierreEjercicio = pFec.Fecha2;
                }
                // The default cost center is set only when Numer1 has a value, and that value is
                // narrowed to short.
                if (parametros.TryGetValue("CENTROCOST", out ParametrosModel pCc) && pCc.Numer1.HasValue)
                {
                    dto.CentroCostoPorDefecto = (short)pCc.Numer1.Value;
                }

                // The user id comes from the "UserId" claim. A missing or non-numeric claim gives
                // 0, so the lookup is skipped and UniNegUsuario keeps its default.
                string userIdStr = _httpContextAccessor.HttpContext?.User
                    ?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                int userId = int.TryParse(userIdStr, out int uid) ? uid : 0;
                if (userId > 0)
                {
                    using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
                    // If no user row matches, FirstOrDefaultAsync yields the default value of
                    // Unineg.
                    dto.UniNegUsuario = await db.Usuarios.AsNoTracking()
                        .Where(u => u.Numero == userId)
                        .Select(u => u.Unineg)
                        .FirstOrDefaultAsync();
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ContabilidadConsultasService.ObtenerConfiguracionPantallaAsync");
            }

            return dto;
        }

        /// <summary>
        /// Trims the document code and looks it up in the given dictionary. It returns 0 for a null
        /// or blank code and for a code that is not present. For example, " X1 " is looked up as
        /// "X1".
        /// </summary>
        private static short ResolverTipoComprobante(IReadOnlyDictionary<string, ComprobantesModel> comprobantes, string compro)
        {
            string codigo = compro?.Trim();
            if (string.IsNullOrEmpty(codigo))
            {
                return 0;
            }

            if (!comprobantes.TryGetValue(codigo, out ComprobantesModel comp))
            {
                return 0;
            }
            return comp.Tipo;
        }

        /// <summary>
        /// Builds the ledger query without dates: account, branch, business unit and cost center,
        /// then the shared filters. Date limits are added separately by AplicarRangoFechasMayor.
        /// </summary>
        private static IQueryable<V_AsientosModel> ConstruirQueryMayor(
            SabioDbContext.SabioDbContext db,
            MayorFiltrosDTO filtros,
            bool esRoot,
            bool? presupuesto)
        {
            IQueryable<V_AsientosModel> query = db.V_Asientos.AsNoTracking();

            // An account range takes precedence over a single account. Without an upper bound, the
            // range collapses to exactly CuentaDesde. The bounds are compared as strings, so codes
            // are ordered character by character.
            if (!string.IsNullOrWhiteSpace(filtros.CuentaDesde))
            {
                string desde = filtros.CuentaDesde.Trim();
                string hasta = string.IsNullOrWhiteSpace(filtros.CuentaHasta)
                    ? desde
                    : filtros.CuentaHasta.Trim();
                query = query.Where(v =>
                    string.Compare(v.Cuenta, desde) >= 0 &&
                    string.Compare(v.Cuenta, hasta) <= 0);
            }
            else if (!string.IsNullOrWhiteSpace(filtros.Cuenta))
            {
                string cuenta = filtros.Cuenta.Trim();
                // A single account ending in "0000" is treated as a group and matched by prefix.
                // Any other account is matched exactly.
                string prefijo = ObtenerPrefijoCuentaAgrupada(cuenta);
                query = prefijo == null
                    ? query.Where(v => v.Cuenta == cuenta)
                    : query.Where(v => v.Cuenta.StartsWith(prefijo));
            }

            // A value of zero or less means "all" for branch, unit and cost center.
            if (filtros.Sucursal > 0)
            {
                query = query.Where(v => v.Numsuc == filtros.Sucursal);
            }
            if (filtros.UniNeg > 0)
            {
                query = query.Where(v => v.Unineg == filtros.UniNeg);
            }
            if (filtros.CenCos > 0)
            {
                query = query.Where(v => v.Cencos == filtros.CenCos);
            }

            // The supervisor flag, the budget mode and the branch-exclusion list are passed on to
            // the shared filters.
            query = AplicarFiltrosComunes(db, query, esRoot, presupuesto, filtros.ExcluirSucursales);

            return query;
        }

        /// <summary>
        /// Both bounds are cut to whole days. With the entry-date option, a null Fecing falls back
        /// to Fecha, and the upper bound becomes the next midnight, exclusive. For example,
        /// FechaHasta of the 10th gives a limit of the 11th, so a Fecing on the 10th at 15:00 still
        /// passes. Without that option the upper test is Fecha &lt;= the 10th at midnight.
        /// </summary>
        private static IQueryable<V_AsientosModel> AplicarRangoFechasMayor(
            IQueryable<V_AsientosModel> query,
            MayorFiltrosDTO filtros)
        {
            if (filtros.FechaDesde.HasValue)
            {
                DateTime desde = filtros.FechaDesde.Value.Date;
                query = filtros.UsarFechaIngreso
                    ? query.Where(v => (v.Fecing ?? v.Fecha) >= desde)
                    : query.Where(v => v.Fecha >= desde);
            }
            if (filtros.FechaHasta.HasValue)
            {
                DateTime hasta = filtros.FechaHasta.Value.Date;
                DateTime hastaExclusivo = hasta.AddDays(1);
                query = filtros.UsarFechaIngreso
                    ? query.Where(v => (v.Fecing ?? v.Fecha) < hastaExclusivo)
                    : query.Where(v => v.Fecha <= hasta);
            }
            return query;
        }

        /// <summary>
        /// Strips trailing zero blocks in steps of 4, 3, 2 and 2, stopping at the first block that
        /// is not all zeros. For example, "11000000000000" becomes "1100000000", then "1100000",
        /// then "11000", then "110". "11010000000000" stops at "11010". A code exactly "0000"
        /// yields an empty prefix, which StartsWith matches for every account.
        /// </summary>
        private static string ObtenerPrefijoCuentaAgrupada(string cuenta)
        {
            if (!cuenta.EndsWith("0000"))
            {
                return null;
            }

            string prefijo = cuenta[..^4];
            if (prefijo.EndsWith("000"))
            {
                prefijo = prefijo[..^3];
                if (prefijo.EndsWith("00"))
                {
                    prefijo = prefijo[..^2];
                    if (prefijo.EndsWith("00"))
                    {
                        prefijo = prefijo[..^2];
                    }
                }
            }

            return prefijo;
        }

        /// <summary>
        /// Answers the balance for a date range. It filters in the database, applies the branch
        /// exclusion in memory, groups by account, and enriches each account through direct
        /// commands. It then adds previous balances, classifies and sorts the rows, and in report
        /// mode computes balanced totals.
        /// </summary>
        public async Task<BalanceResponseDTO> ConsultarBalanceAsync(BalanceFiltrosDTO filtros)
        {
            BalanceResponseDTO response = new BalanceResponseDTO();
            string alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return response;
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

                // esRoot drives the shared filters. Hidden entries are shown only when the request
                // asks for them and the user is a supervisor.
                bool esRoot = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);
                bool verOcultos = filtros.VerAsientosOcultos && (await _sistemaConfigService.EsUsuarioSupervisorAsync(alias) || await _sistemaConfigService.EsUsuarioSupervisorAsync(alias));

                IQueryable<V_AsientosModel> query = db.V_Asientos.AsNoTracking();

                // The same whole-day scheme as AplicarRangoFechasMayor applies here: an exclusive
                // next-midnight limit for the entry date, and an inclusive Fecha <= hasta
                // otherwise.
                DateTime desde = filtros.FechaDesde.Date;
                DateTime hasta = filtros.FechaHasta.Date;
                DateTime hastaExclusivo = hasta.AddDays(1);

                if (filtros.UsarFechaIngreso)
                {
                    query = query.Where(v => (v.Fecing ?? v.Fecha) >= desde && (v.Fecing ?? v.Fecha) < hastaExclusivo);
                }
                else
                {
                    query = query.Where(v => v.Fecha >= desde && v.Fecha <= hasta);
                }

                // Budget mode keeps only rows with Presup == 1 and is also passed to the shared
                // filters. Outside budget mode this step does not filter by Presup.
                if (filtros.Presupuesto)
                {
                    query = query.Where(v => v.Presup == 1);
                }

                if (filtros.Sucursal > 0)
                {
                    query = query.Where(v => v.Numsuc == filtros.Sucursal);
                }
                if (filtros.UniNeg > 0)
                {
                    query = query.Where(v => v.Unineg == filtros.UniNeg);
                }
                if (filtros.CenCos > 0)
                {
                    query = query.Where(v => v.Cencos == filtros.CenCos);
                }

                query = AplicarFiltrosComunes(db, query, esRoot, filtros.Presupuesto, filtros.ExcluirSucursales);
                query = FiltrarAsientosOcultos(query, verOcultos);

                if (filtros.ExcluirTraspasos)
                {
                    // Rows with a null concept are kept.
                    query = query.Where(v => v.Concep == null || !v.Concep.StartsWith(PrefijoTraspaso));
                }

                // Every step after this one works on the rows in memory.
                List<V_AsientosModel> datos = await query.ToListAsync();

                // For a non-empty exclusion list, every distinct non-zero Excluirsucs value in the
                // whole view is read. A value is kept if ExcluirSucursal links it to
                // filtros.Sucursal in either direction. Rows carrying a kept value are then
                // dropped. For example, with Sucursal 3 and a pair (3,5), rows with Excluirsucs 5
                // are removed, while rows with 0 or null stay.
                if (filtros.ExcluirSucursales.Count > 0)
                {
                    HashSet<int> excluibles = new HashSet<int>();
                    IDbConnection connExcSuc = db.Database.GetDbConnection();
                    // The connection is opened only if needed, and the finally block closes it
                    // even if reading fails.
                    if (connExcSuc.State != ConnectionState.Open)
                    {
                        connExcSuc.Open();
                    }
                    try
                    {
                        using IDbCommand cmdExcSuc = connExcSuc.CreateCommand();
                        cmdExcSuc.CommandText = "SELECT DISTINCT Excluirsucs FROM V_Asientos WHERE Excluirsucs IS NOT NULL AND Excluirsucs <> 0";
                        List<int> candidatas = new List<int>();
                        using (IDataReader r = cmdExcSuc.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                if (r.IsDBNull(0))
                                {
                                    continue;
                                }

                                candidatas.Add(Convert.ToInt32(r.GetValue(0)));
                            }
                        }

                        foreach (int v in candidatas)
                        {
                            // Runs one query per candidate value, checking both directions of the
                            // pair.
                            bool relacionada = await db.ExcluirSucursal.AsNoTracking().AnyAsync(e =>
                                (e.NumeroSucursal == filtros.Sucursal && e.NumeroSucursalExcluir == v) ||
                                (e.NumeroSucursalExcluir == filtros.Sucursal && e.NumeroSucursal == v));
                            if (relacionada)
                            {
                                excluibles.Add(v);
                            }
                        }
                    }
                    finally
                    {
                        connExcSuc.Close();
                    }

                    datos = datos.Where(v =>
                    {
                        int ef = v.Excluirsucs ?? 0;
                        return ef <= 0 || !excluibles.Contains(ef);
                    }).ToList();
                }

                List<FilaBalance> agrupados = new List<FilaBalance>();
                // One row per account. Fecha and Secuencia come from the first row of the group.
                // Debe sums Monto where Tipo is "D", and Haber sums it where Tipo is "H". Null
                // amounts count as 0, and other types are ignored. For example, D 100, D 50 and H
                // 30 give Debe 150 and Haber 30.
                foreach (IGrouping<string, V_AsientosModel> gr in datos.GroupBy(v => v.Cuenta))
                {
                    V_AsientosModel base0 = gr.First();
                    FilaBalance nuevo = new FilaBalance
                    {
                        Cuenta = gr.Key,
                        Fecha = base0.Fecha,
                        Secuencia = base0.Reglon,
                        MonedaLocal = filtros.MonedaLocal,
                        Debe = gr.Sum(v => v.Tipo == "D" ? v.Monto ?? 0 : 0),
                        Haber = gr.Sum(v => v.Tipo == "H" ? v.Monto ?? 0 : 0),
                    };
                    agrupados.Add(nuevo);
                }

                using IDbConnection balConn = db.Database.GetDbConnection();
                if (balConn.State != ConnectionState.Open)
                {
                    balConn.Open();
                }

                // Runs two scalar queries per account, each with the code bound to the named
                // parameter "cta".
                foreach (FilaBalance a in agrupados)
                {
                    string cuenta = a.Cuenta;
                    string nivelStr = CalcularNivel(cuenta).ToString();

                    using IDbCommand cmdN = balConn.CreateCommand();
                    cmdN.CommandText = "SELECT COALESCE(NOMBRE_CTA,CUENTA) FROM CUENTA_PLAN WHERE CUENTA=:cta";
                    IDbDataParameter pC1 = cmdN.CreateParameter();
                    pC1.ParameterName = "cta";
                    pC1.Value = cuenta;
                    cmdN.Parameters.Add(pC1);
                    object nm = cmdN.ExecuteScalar();
                    // The name falls back to the account code when there is no row or the value is
                    // null.
                    string nombreCta = nm != null && nm != DBNull.Value ? (string)nm : cuenta;

                    using IDbCommand cmdAj = balConn.CreateCommand();
                    cmdAj.CommandText = "SELECT AJUSTE FROM CUENTA_PLAN WHERE CUENTA=:cta";
                    IDbDataParameter pC2 = cmdAj.CreateParameter();
                    pC2.ParameterName = "cta";
                    pC2.Value = cuenta;
                    cmdAj.Parameters.Add(pC2);
                    object ajObj = cmdAj.ExecuteScalar();
                    // Only a string value is kept as the adjustment account. DBNull or no row
                    // gives null.
                    string cuentaAjuste = ajObj is string ajStr ? ajStr : null;

                    // CuentaMoneda is 1 for local currency and 2 otherwise. The root code starts
                    // out equal to the full code. Zero totals are stored as null instead of 0.
                    response.Registros.Add(new BalanceRegistroDTO
                    {
                        CuentaSucursal = a.Numsuc,
                        CuentaUniNeg = a.Unineg,
                        CuentaCenCos = a.Cencos,
                        CuentaMoneda = a.MonedaLocal ? 1 : 2,
                        CuentaCuenta = cuenta,
                        CuentaCuentaRaiz = cuenta,
                        CuentaNombre = nombreCta,
                        CuentaNivel = nivelStr,
                        CuentaAjuste = cuentaAjuste,
                        Debe = a.Debe > 0 ? (double?)a.Debe : null,
                        Haber = a.Haber > 0 ? (double?)a.Haber : null,
                    });
                }

                // Counted before any report filtering; the count is set again after report rows
                // are removed.
                response.CantidadTotalItems = response.Registros.Count;

                // Print order from BALCONTABLE is only needed for the report.
                if (filtros.Reporte && response.Registros.Count > 0)
                {
                    AsignarOrdenBalancePorBalcontable(db, response.Registros);
                }

                // The ledger filters set no account, and ConstruirQueryMayor applies no dates. So
                // the loaded list holds every movement that passes the branch, unit, cost-center
                // and shared filters. Each row then picks its own subset in memory.
                if (response.Registros.Count > 0)
                {
                    MayorFiltrosDTO mayorFiltros = new MayorFiltrosDTO
                    {
                        FechaDesde = new DateTime(1900, 1, 1),
                        FechaHasta = filtros.FechaHasta,
                        Presupuesto = filtros.Presupuesto,
                        Sucursal = filtros.Sucursal,
                        UniNeg = filtros.UniNeg,
                        CenCos = filtros.CenCos,
                        ExcluirSucursales = filtros.ExcluirSucursales,
                        ExcluirTraspasos = filtros.ExcluirTraspasos,
                        VerAsientosOcultos = verOcultos,
                    };
                    IQueryable<V_AsientosModel> queryAcumPrevio = ConstruirQueryMayor(db, mayorFiltros, esRoot, filtros.Presupuesto);
                    List<V_AsientosModel> acumPrevios = await queryAcumPrevio.ToListAsync();

                    foreach (BalanceRegistroDTO item in response.Registros)
                    {
                        string cuenta = item.CuentaCuentaRaiz;
                        string cuentaAj = item.CuentaAjuste;

                        List<V_AsientosModel> otrosRegistros;
                        // Level 1 and 2 accounts collect every movement whose code starts with
                        // their first three characters. For example, "11000000000000" (level 1)
                        // sums all codes starting "110". Deeper levels use only their exact code.
                        if (item.CuentaNivel == "1" || item.CuentaNivel == "2")
                        {
                            string prefijoRubro = cuenta.Length >= 3 ? cuenta[..3] : cuenta;
                            otrosRegistros = acumPrevios.Where(v => !string.IsNullOrEmpty(v.Cuenta) && v.Cuenta.StartsWith(prefijoRubro)).ToList();
                        }
                        else
                        {
                            otrosRegistros = acumPrevios.Where(v => v.Cuenta == cuenta).ToList();
                        }

                        // When the row's document type is automatic or manual and an adjustment
                        // account exists, the adjustment account's movements are added to the
                        // previous balance.
                        if ((item.ComprobanteTipo == TipoAsientoAutomatico || item.ComprobanteTipo == TipoAsientoManual) &&
                            !string.IsNullOrEmpty(cuentaAj))
                        {
                            otrosRegistros.AddRange(acumPrevios.Where(v => v.Cuenta == cuentaAj));
                        }

                        // The previous balance is debits minus credits, with null amounts counted
                        // as 0.
                        item.Anterior = otrosRegistros.Sum(v => v.Tipo == "D" ? v.Monto ?? 0 : 0) - otrosRegistros.Sum(v => v.Tipo == "H" ? v.Monto ?? 0 : 0);
                    }
                }

                HashSet<string> tiposResultado = new HashSet<string> { "7", "8", "9" };
                if (!filtros.Reporte)
                {
                    for (int i = response.Registros.Count - 1; i >= 0; i--)
                    {
                        BalanceRegistroDTO registroActual = response.Registros[i];
                        string nivelActual = registroActual.CuentaNivel ?? "1";
                        if (tiposResultado.Contains(nivelActual))
                        {
                            string cuentaRaizActual = registroActual.CuentaCuentaRaiz;
                            string viejaRaizActual = registroActual.CuentaCuenta;
                            BalanceRegistroDTO registroSup = response.Registros.FirstOrDefault(r =>
                                (r.CuentaCuentaRaiz == cuentaRaizActual || r.CuentaCuenta == viejaRaizActual));
                            if (registroSup != null)
                            {
                                if (!tiposResultado.Contains(registroSup.CuentaNivel ?? "1"))
                                {
                                    registroSup.Debe = registroSup.Debe + registroActual.Debe;
                                    registroSup.Haber = registroSup.Haber + registroActual.Haber;
                                }
                            }
                        }
                    }
                }

                // Classifies each row into a type, and the first matching rule wins. A first digit
                // of 1, 5, 6 or 9 gives 0, and 8 gives 1. Specific codes give 4, 3 or 2. Full
                // codes starting with 4 give 5, and those starting with 7 give 7. Anything else
                // gives -1. For example, "40100000000000" becomes 5 and "21000000000000" becomes
                // -1.
                foreach (BalanceRegistroDTO r in response.Registros)
                {
                    string raiz = r.CuentaCuentaRaiz;
                    string cuentaCompleta = r.CuentaCuenta;
                    string prefijo1 = raiz.Length >= 1 ? raiz[..1] : raiz;
                    string prefijo3 = raiz.Length >= 3 ? raiz[..3] : raiz;

                    if (prefijo1 == "1" || prefijo1 == "5" || prefijo1 == "6" || prefijo1 == "9")
                    {
                        r.CuentaTipo = 0;
                    }
                    else if (prefijo1 == "8")
                    {
                        r.CuentaTipo = 1;
                    }
                    else if (raiz == "304")
                    {
                        r.CuentaTipo = 4;
                    }
                    else if (raiz == "303" || raiz == "707" || raiz == "708" || raiz == "708")
                    {
                        r.CuentaTipo = 3;
                    }
                    else if (cuentaCompleta == "30302000000000" || cuentaCompleta == "30302000000+" || raiz == "307" || raiz == "708a")
                    {
                        r.CuentaTipo = 2;
                    }
                    else if ((cuentaCompleta ?? "").StartsWith("4"))
                    {
                        r.CuentaTipo = 5;
                    }
                    else if (prefijo3 == "604" || prefijo3 == "602" || raiz == "605")
                    {
                        r.CuentaTipo = 6;
                    }
                    else if ((cuentaCompleta ?? "").StartsWith("7"))
                    {
                        r.CuentaTipo = 7;
                    }
                    else
                    {
                        r.CuentaTipo = -1;
                    }
                }

                // Sorts by type and then by full code in ordinal order, so type -1 rows come
                // first.
                response.Registros.Sort((a, b) =>
                {
                    if (a.CuentaTipo != b.CuentaTipo)
                    {
                        return a.CuentaTipo.CompareTo(b.CuentaTipo);
                    }
                    return string.CompareOrdinal(a.CuentaCuenta, b.CuentaCuenta);
                });

                // Walks the sorted rows to build the report totals. The first type-2 row subtracts
                // its own amounts and ends the walk, so later rows do not count. For example, with
                // type 0 Debe 100, type 1 Haber 40 and type 2 Debe 10: totals become 100/0, then
                // 100/40, then 90/40. The difference of 50 is then added to Haber, giving 90/90.
                if (filtros.Reporte)
                {
                    decimal acumDebeRepTotal = 0;
                    decimal acumHaberRepTotal = 0;
                    decimal totalDebe = 0;
                    decimal totalHaber = 0;
                    foreach (BalanceRegistroDTO reg in response.Registros)
                    {
                        int tipoReg = reg.CuentaTipo;
                        HashSet<int> tiposOrdenRpt = new HashSet<int> { 0, 1, 3, 4, 5, 6, 7 };
                        if (tipoReg == 2)
                        {
                            totalDebe = totalDebe - (decimal)(reg.Debe ?? 0);
                            totalHaber = totalHaber - (decimal)(reg.Haber ?? 0);
                            break;
                        }
                        if (tipoReg != -1 && !tiposOrdenRpt.Contains(tipoReg))
                        {
                            totalDebe = totalDebe - (decimal)(reg.Debe ?? 0);
                            totalHaber = totalHaber - (decimal)(reg.Haber ?? 0);
                        }
                        // Types 0, 1, 3, 4, 5 and 6 feed the negated running accumulators that
                        // type 3 adds to Haber. Type 7 is in both sets, so it is skipped here.
                        if (tiposOrdenRpt.Contains(tipoReg) && !tiposResultado.Contains(tipoReg.ToString()))
                        {
                            acumDebeRepTotal = acumDebeRepTotal - (decimal)(reg.Debe ?? 0);
                            acumHaberRepTotal = acumHaberRepTotal - (decimal)(reg.Haber ?? 0);
                        }
                        if (tipoReg == 5)
                        {
                            totalDebe = totalDebe + (decimal)((reg.Debe ?? 0) - (reg.Haber ?? 0));
                        }
                        else if (tipoReg == 3)
                        {
                            totalHaber = totalHaber + acumDebeRepTotal - acumHaberRepTotal;
                        }
                        totalDebe = totalDebe + (decimal)(reg.Debe ?? 0);
                        totalHaber = totalHaber + (decimal)(reg.Haber ?? 0);
                    }
                    // The smaller side is raised by the difference, so TotalDebe always ends equal
                    // to TotalHaber.
                    decimal difRep = totalDebe - totalHaber;
                    if (difRep > 0)
                    {
                        totalHaber = totalHaber + difRep;
                    }
                    else if (difRep < 0)
                    {
                        totalDebe = totalDebe - difRep;
                    }
                    response.TotalDebe = totalDebe;
                    response.TotalHaber = totalHaber;

                    // Types 2, 3, 4 and -1 affect the totals but are removed from the report rows.
                    response.Registros = response.Registros.Where(r =>
                        r.CuentaTipo != 2 &&
                        r.CuentaTipo != 3 &&
                        r.CuentaTipo != 4 &&
                        r.CuentaTipo != -1).ToList();
                    response.CantidadTotalItems = response.Registros.Count;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ContabilidadConsultasService.ConsultarBalanceAsync");
                // On any failure the caller gets no rows and a count of 0.
                response.Registros.Clear();
                response.CantidadTotalItems = 0;
            }

            return response;
        }

        /// <summary>
        /// Renglón del balance por cuenta: debe y haber sumados de sus movimientos.
        /// </summary>
        private sealed class FilaBalance
        {
            public string Cuenta { get; set; } = string.Empty;
            public DateTime Fecha { get; set; }
            /// <summary>
            /// Takes Reglon from the first movement of the account's group.
            /// </summary>
            public short Secuencia { get; set; }
            public bool MonedaLocal { get; set; }
            public decimal Debe { get; set; }
            public decimal Haber { get; set; }
            public short Numsuc { get; set; }
            public short Unineg { get; set; }
            public short Cencos { get; set; }
        }

        /// <summary>
        /// Orden de cada cuenta en el balance contable impreso, tomado de CUENTA_PLAN.BALCONTABLE.
        /// </summary>
        private static void AsignarOrdenBalancePorBalcontable(SabioDbContext.SabioDbContext db, List<BalanceRegistroDTO> registros)
        {
            List<string> cuentas = registros.Select(r => r.CuentaCuenta).Distinct().ToList();
            // One query covers all distinct codes. A missing account or a null Balcontable gives
            // order 0. ToDictionary would throw if Cuenta_Plan returned the same code twice.
            Dictionary<string, short?> orden = db.Cuenta_Plan.AsNoTracking()
                .Where(c => cuentas.Contains(c.Cuenta))
                .Select(c => new { c.Cuenta, c.Balcontable })
                .ToDictionary(c => c.Cuenta, c => c.Balcontable);
            foreach (BalanceRegistroDTO r in registros)
            {
                r.OrdenBalance = orden.GetValueOrDefault(r.CuentaCuenta) ?? 0;
            }
        }

        /// <summary>
        /// Checks the longest zero suffix first. Codes shorter than 12 characters are level 5. For
        /// example, "11000000000000" is level 1, "11010000000000" is 2, "11010010000000" is 3,
        /// "11010010010000" is 4, and anything without four trailing zeros is 5.
        /// </summary>
        private static int CalcularNivel(string cuenta)
        {
            if (cuenta.Length < 12)
            {
                return 5;
            }
            if (cuenta.EndsWith("00000000000"))
            {
                return 1;
            }
            if (cuenta.EndsWith("000000000"))
            {
                return 2;
            }
            if (cuenta.EndsWith("0000000"))
            {
                return 3;
            }
            if (cuenta.EndsWith("0000"))
            {
                return 4;
            }
            return 5;
        }

    }
}
