/*
 * Serves the chart of accounts (plan de cuentas) for the company named by the caller's "Alias" JWT
 * claim. It covers a paged listing with related names joined in, permission flags, lookup lists, a
 * next-code suggestion, replacement-account search, add, modify, a usage report and delete. Each
 * public method reads the alias first, opens its own context through the factory for that alias,
 * and disposes it before returning, so no tracked state is shared between calls. Add, modify and
 * delete check a permission code, validate the dot-free 12-digit code, and run the table changes
 * plus an event-log entry inside one retried transaction. Codes are stored without dots
 * (NormalizarCuenta) and shown grouped 1-2-2-3-4 (FormatearCuenta).
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;
using MyLogger = Comunes.MyLogger;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de Plan de cuentas (listado, grilla omni).
    /// </summary>
    public class PlanCuentasService : ServiceErrorBase, IPlanCuentasService
    {
        /// <summary>
        /// These three codes serve as the permission keys checked through ISistemaConfigService and
        /// as the use-case codes written to the event log for add, modify and delete.
        /// </summary>
        private const string PermisoAlta = "ALTAPLANCU";
        private const string PermisoModi = "MODIPLANCU";
        private const string PermisoElim = "ELIMPLANCU";
        /// <summary>
        /// Descriptions longer than this are cut by DescripcionAGrabar. For example, a 45-character
        /// trimmed description is stored as its first 40 characters.
        /// </summary>
        private const int LargoDescripcion = 40;

        /// <summary>
        /// Builds a separate context per company alias. Every method creates one and disposes it
        /// with await using, so entities tracked in one call never leak into another.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        /// <summary>
        /// Gives access to the current request's claims, read by TryGetAliasFromJwt and
        /// TryGetUsuariFromJwt.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISistemaConfigService _sistemaConfigService;
        private readonly IUseCaseEventLogService _useCaseEventLogService;

        public PlanCuentasService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor contextAccessor,
            ISistemaConfigService sistemaConfigService,
            IUseCaseEventLogService useCaseEventLogService)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _contextAccessor = contextAccessor;
            _sistemaConfigService = sistemaConfigService;
            _useCaseEventLogService = useCaseEventLogService;
        }

        /// <inheritdoc />
        public async Task<PlanCuentasListadoResponseDTO> ConsultarAsync(string filtro, int pagina, int registrosPorPagina, bool soloImputables = false)
        {
            // Alias sale del JWT (no confiar en el DTO).
            var alias = TryGetAliasFromJwt();
            // Without an alias no company database can be chosen, so an empty response is returned
            // without querying anything and without setting an error.
            if (string.IsNullOrEmpty(alias))
            {
                return new PlanCuentasListadoResponseDTO();
            }

            var response = new PlanCuentasListadoResponseDTO();
            try
            {
                // await using disposes the context when the method leaves, including through the
                // catch block.
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // One projected query per row. The business-unit, account-type, currency and
                // cash-box names come from correlated subqueries that use FirstOrDefault, so a
                // missing match gives null instead of dropping the account. The three Caja columns
                // each run their own subquery over Ctacaja joined to Cajas.
                var baseQuery = db.Plancuentas
                    .AsNoTracking()
                    .Select(p => new
                    {
                        p.Cuenta,
                        p.Descri,
                        p.Habili,
                        p.Cuecaj,
                        p.Gencta,
                        p.Prorra,
                        p.Unineg,
                        NombreUnineg = db.Unidadnegocio
                            .Where(u => u.Numero == p.Unineg)
                            .Select(u => u.Nombre)
                            .FirstOrDefault(),
                        p.Resumi,
                        p.Cuedes,
                        p.Tipcue,
                        NombreTipoCuenta = p.Tipcue == null
                            ? null
                            : db.Tipoplancuenta
                                .Where(t => t.Numero == p.Tipcue)
                                .Select(t => t.Nombre)
                                .FirstOrDefault(),
                        p.Presup,
                        p.Moneda,
                        NombreMoneda = p.Moneda == null
                            ? null
                            : db.Monedas
                                .Where(m => m.Numero == p.Moneda)
                                .Select(m => m.Nombre)
                                .FirstOrDefault(),
                        CajaNumero = db.Ctacaja
                            .Where(c => c.Ctacaj == p.Cuenta)
                            .Select(c => (short?)c.Caja)
                            .FirstOrDefault(),
                        CajaNombre = db.Ctacaja
                            .Where(c => c.Ctacaj == p.Cuenta)
                            .Join(db.Cajas, c => c.Caja, c => c.Numero, (_, c) => c.Nombre)
                            .FirstOrDefault(),
                        CajaUnineg = db.Ctacaja
                            .Where(c => c.Ctacaj == p.Cuenta)
                            .Join(db.Cajas, c => c.Caja, c => c.Numero, (_, c) => (short?)c.Unineg)
                            .FirstOrDefault(),
                        p.Percep
                    });

                // Only rows whose Gencta is true pass this filter; both null and false are
                // excluded.
                if (soloImputables)
                {
                    baseQuery = baseQuery.Where(p => p.Gencta == true);
                }

                // The match is a case-insensitive substring test on code or description, for
                // example "caja" becomes "CAJA". The filter is not run through NormalizarCuenta,
                // so it is compared with the stored dot-free code.
                if (!string.IsNullOrWhiteSpace(filtro))
                {
                    var filtroNorm = filtro.Trim().ToUpper();
                    baseQuery = baseQuery.Where(p =>
                        p.Cuenta.ToUpper().Contains(filtroNorm) ||
                        p.Descri.ToUpper().Contains(filtroNorm));
                }

                // The count runs after the filters but before paging, so Total is the number of
                // all matching accounts, not the size of the page.
                var totalRegistros = await baseQuery.CountAsync();

                // A non-positive page size falls back to 50 and a page below 1 becomes 1. For
                // example, pagina 3 with 20 per page skips 40 rows and takes the next 20.
                var pageSize = registrosPorPagina > 0 ? registrosPorPagina : 50;
                var pageNumber = pagina < 1 ? 1 : pagina;

                // Orden global del listado (mismo criterio para página 1..N).
                var filas = await baseQuery
                    .OrderBy(x => x.Cuenta)
                    .Skip((pageNumber - 1) * pageSize)
                    .Take(pageSize)
                    .ToListAsync();

                response.Total = totalRegistros;
                // Mapping happens in memory after ToListAsync, so Trim, FormatearCuenta and
                // GetValueOrDefault run in C#. Any null boolean flag reaches the DTO as false.
                response.Items = filas.Select(x => new PlanCuentaItemDTO
                {
                    Cuenta = x.Cuenta.Trim(),
                    CuentaFormateada = FormatearCuenta(x.Cuenta),
                    Descri = x.Descri.Trim(),
                    Habili = x.Habili.GetValueOrDefault(),
                    Cuecaj = x.Cuecaj.GetValueOrDefault(),
                    Gencta = x.Gencta.GetValueOrDefault(),
                    Prorra = x.Prorra.GetValueOrDefault(),
                    Unineg = x.Unineg,
                    NombreUnineg = x.NombreUnineg,
                    Resumi = x.Resumi.GetValueOrDefault(),
                    Cuedes = x.Cuedes.GetValueOrDefault(),
                    Tipcue = x.Tipcue,
                    NombreTipoCuenta = x.NombreTipoCuenta,
                    Presup = x.Presup.GetValueOrDefault(),
                    Moneda = x.Moneda,
                    NombreMoneda = x.NombreMoneda,
                    CajaNumero = x.CajaNumero,
                    CajaNombre = x.CajaNombre,
                    CajaUnineg = x.CajaUnineg,
                    Percep = x.Percep.GetValueOrDefault()
                }).ToList();
                // Success is set to true only on this path. The early no-alias return leaves it as
                // the DTO constructs it.
                response.Success = true;
                return response;
            }
            catch (Exception ex)
            {
                // The exception is logged and turned into a generic error with status 500 instead
                // of being rethrown.
                MyLogger.logger.Error(ex, "Error en PlanCuentasService.ConsultarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo consultar el plan de cuentas.", ex, 500);
                return response;
            }
        }

        /// <inheritdoc />
        public async Task<PlanCuentasPermisosDTO> ObtenerPermisosAsync()
        {
            // With no alias, the DTO is returned as constructed and the permission service is not
            // called.
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                return new PlanCuentasPermisosDTO();
            }

            // A single call checks all three codes. Any code missing from the returned dictionary
            // counts as not granted through GetValueOrDefault(..., false).
            var permisos = await _sistemaConfigService.CheckPermisosAsync(
                alias,
                [PermisoAlta, PermisoModi, PermisoElim]);

            return new PlanCuentasPermisosDTO
            {
                AltaPlancu = permisos.GetValueOrDefault(PermisoAlta, false),
                ModiPlancu = permisos.GetValueOrDefault(PermisoModi, false),
                ElimPlancu = permisos.GetValueOrDefault(PermisoElim, false)
            };
        }

        /// <inheritdoc />
        public async Task<PlanCuentasLookupsDTO> ObtenerLookupsAsync()
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                // Both a missing alias and an exception give the same Success = false result, with
                // no error detail.
                return new PlanCuentasLookupsDTO { Success = false };
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The four lists are awaited one after another on the same context, in the order
                // the object initializer lists them. Cash boxes, business units and account types
                // are sorted by name, and currencies by number.
                return new PlanCuentasLookupsDTO
                {
                    Cajas = await db.Cajas
                        .AsNoTracking()
                        .OrderBy(c => c.Nombre)
                        .Select(c => new PlanCuentaCajaLookupDTO
                        {
                            Numero = c.Numero,
                            Nombre = c.Nombre,
                            Unineg = c.Unineg
                        })
                        .ToListAsync(),
                    UnidadesNegocio = await db.Unidadnegocio
                        .AsNoTracking()
                        .OrderBy(u => u.Nombre)
                        .Select(u => new ContabilidadLookupItemDTO
                        {
                            Numero = u.Numero,
                            Nombre = u.Nombre
                        })
                        .ToListAsync(),
                    TiposPlanCuenta = await db.Tipoplancuenta
                        .AsNoTracking()
                        .OrderBy(t => t.Nombre)
                        .Select(t => new ContabilidadLookupItemDTO
                        {
                            Numero = t.Numero,
                            Nombre = t.Nombre
                        })
                        .ToListAsync(),
                    Monedas = await db.Monedas
                        .AsNoTracking()
                        .OrderBy(m => m.Numero)
                        .Select(m => new ContabilidadLookupItemDTO
                        {
                            Numero = m.Numero,
                            Nombre = m.Nombre
                        })
                        .ToListAsync()
                };
            }
            catch (Exception ex)
            {
                // The exception is logged only. The caller just sees Success = false.
                MyLogger.logger.Error(ex, "Error en PlanCuentasService.ObtenerLookupsAsync");
                return new PlanCuentasLookupsDTO { Success = false };
            }
        }

        /// <inheritdoc />
        public Task<PlanCuentaProximoCodigoDTO> ObtenerProximoCodigoAsync(string cuentaBase)
        {
            // Pure arithmetic on the given code, with no alias check and no database access. The
            // result is wrapped with Task.FromResult to fit the async interface.
            var response = new PlanCuentaProximoCodigoDTO();
            // Dots and surrounding spaces are removed before checking. For example,
            // "1.01.01.001.0000" becomes "101010010000".
            var cuenta = NormalizarCuenta(cuentaBase);
            if (cuenta.Length != 12 || !cuenta.All(char.IsDigit))
            {
                response.Success = false;
                response.Error = CreateParameterError("La cuenta base debe tener 12 dígitos.");
                return Task.FromResult(response);
            }

            // Only the last four digits, the imputable group, are incremented. 9999 is the last
            // value, so nothing can follow it.
            var segmento = int.Parse(cuenta[8..]);
            if (segmento >= 9999)
            {
                response.Success = false;
                response.Error = CreateParameterError("No hay más códigos disponibles en el último segmento de la cuenta base.");
                return Task.FromResult(response);
            }

            // Example: base 101010010005 gives segment 5, so the result is "101010010006",
            // formatted as "1.01.01.001.0006". The suggestion does not consult the table;
            // duplicates are rejected later by GrabarAsync.
            var proxima = cuenta[..8] + (segmento + 1).ToString("0000");
            response.Cuenta = proxima;
            response.CuentaFormateada = FormatearCuenta(proxima);
            return Task.FromResult(response);
        }

        /// <inheritdoc />
        public async Task<List<PlanCuentaReemplazoItemDTO>> BuscarCuentasReemplazoAsync(string filtro)
        {
            // A missing alias and a query failure both return an empty list, just like a search
            // with no matches.
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                return [];
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var unineg = await ObtenerUninegUsuarioAsync(db);
                // Candidates are enabled accounts whose code does not end in "0000", that is,
                // non-header accounts. This matches the imputable rule that
                // ValidarCuentaReemplazoAsync applies later.
                var query = db.Plancuentas
                    .AsNoTracking()
                    .Where(p => p.Habili == true && !p.Cuenta.EndsWith("0000"));

                // ObtenerUninegUsuarioAsync returns 0 when the user has no business unit; in that
                // case accounts from every unit are offered.
                if (unineg > 0)
                {
                    query = query.Where(p => p.Unineg == unineg);
                }

                if (!string.IsNullOrWhiteSpace(filtro))
                {
                    var filtroNorm = filtro.Trim().ToUpper();
                    // Same case-insensitive substring match on code or description as the listing
                    // uses.
                    query = query.Where(p => p.Cuenta.ToUpper().Contains(filtroNorm) || p.Descri.ToUpper().Contains(filtroNorm));
                }

                // No paging: every match is returned, ordered by code.
                var datos = await query
                    .OrderBy(p => p.Cuenta)
                    .Select(p => new { p.Cuenta, p.Descri })
                    .ToListAsync();

                return datos.Select(p => new PlanCuentaReemplazoItemDTO
                {
                    Cuenta = p.Cuenta.Trim(),
                    CuentaFormateada = FormatearCuenta(p.Cuenta),
                    Descri = p.Descri.Trim()
                }).ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en PlanCuentasService.BuscarCuentasReemplazoAsync");
                return [];
            }
        }

        /// <inheritdoc />
        public async Task<PlanCuentaABMResponseDTO> GrabarAsync(PlanCuentaGrabarRequestDTO request)
        {
            var response = new PlanCuentaABMResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            // The permission is checked before any database context is opened for the account
            // itself.
            var permiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoAlta);
            if (!permiso)
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para agregar cuentas (ALTAPLANCU).");
                return response;
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The code is normalized before validation, so a dotted input like
                // "1.01.01.001.0001" is checked and stored as "101010010001".
                var cuenta = NormalizarCuenta(request.Cuenta);
                var validacion = ValidarRequest(request, cuenta);
                if (validacion != null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError(validacion);
                    return response;
                }

                // The duplicate check uses the normalized code. An existing code returns a
                // parameter error and nothing is written.
                var existe = await db.Plancuentas.AsNoTracking().AnyAsync(p => p.Cuenta == cuenta);
                if (existe)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Ya existe una cuenta con ese código.");
                    return response;
                }

                // For a cash account, the business unit comes from the chosen cash box, not from
                // the request. For example, request Unineg 3 with a box in unit 2 stores 2. If the
                // box is not found, the value becomes 0.
                var unineg = request.Unineg;
                if (request.Cuecaj)
                {
                    unineg = (await db.Cajas
                        .AsNoTracking()
                        .Where(c => c.Numero == request.NumCaja)
                        .Select(c => (short?)c.Unineg)
                        .FirstOrDefaultAsync()).GetValueOrDefault();
                }

                // EF Core requires a user-started transaction to run inside the execution strategy
                // when a retrying strategy is configured. If a retry happens, the whole lambda
                // runs again, transaction included.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();
                    // The account and, for a cash account, its Ctacaja link are added to the
                    // tracker and saved together by the single SaveChangesAsync below.
                    db.Plancuentas.Add(MapRequestToEntity(request, cuenta, unineg));

                    if (request.Cuecaj)
                    {
                        db.Ctacaja.Add(new CtacajaModel
                        {
                            Ctacaj = cuenta,
                            Caja = request.NumCaja
                        });
                    }

                    await db.SaveChangesAsync();
                    // The user number comes from the "UserId" claim and is 0 when that claim is
                    // missing or not a valid short.
                    var aliasNumero = TryGetUsuariFromJwt();
                    // The log entry is written through the same context inside the open
                    // transaction, so it commits or rolls back together with the new account.
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db,
                        aliasNumero,
                        PermisoAlta,
                        $"Usuario: {cuenta} - {request.Descri.Trim()}",
                        0,
                        cuenta);
                    // Commit is the last database step. If anything above throws, the transaction
                    // is disposed without commit and its changes are rolled back.
                    await tx.CommitAsync();
                    response.Mensaje = "Cuenta agregada correctamente.";
                    return response;
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en PlanCuentasService.GrabarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo agregar la cuenta.", ex, 500);
                return response;
            }
        }

        /// <inheritdoc />
        public async Task<PlanCuentaABMResponseDTO> ModificarAsync(PlanCuentaGrabarRequestDTO request)
        {
            // Same structure as GrabarAsync: alias, MODIPLANCU permission, validation, then one
            // retried transaction. The account code itself is never changed, only its attributes.
            var response = new PlanCuentaABMResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            var permiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoModi);
            if (!permiso)
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para modificar cuentas (MODIPLANCU).");
                return response;
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var cuenta = NormalizarCuenta(request.Cuenta);
                var validacion = ValidarRequest(request, cuenta);
                if (validacion != null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError(validacion);
                    return response;
                }

                // The entity is loaded with tracking, so the property assignments below are
                // detected and saved by SaveChangesAsync.
                var entity = await db.Plancuentas.FirstOrDefaultAsync(p => p.Cuenta == cuenta);
                if (entity == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró la cuenta a modificar.");
                    return response;
                }

                // As in GrabarAsync, a cash account takes its business unit from the selected cash
                // box, or 0 if the box is not found.
                var unineg = request.Unineg;
                if (request.Cuecaj)
                {
                    unineg = (await db.Cajas
                        .AsNoTracking()
                        .Where(c => c.Numero == request.NumCaja)
                        .Select(c => (short?)c.Unineg)
                        .FirstOrDefaultAsync()).GetValueOrDefault();
                }

                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();

                    // Actualizar datos de la cuenta
                    entity.Descri = DescripcionAGrabar(request.Descri);
                    // These fields are copied straight from the request; only the description,
                    // business unit and currency get adjusted first.
                    entity.Habili = request.Habili;
                    entity.Cuecaj = request.Cuecaj;
                    entity.Gencta = request.Gencta;
                    entity.Prorra = request.Prorra;
                    entity.Unineg = unineg;
                    entity.Resumi = request.Resumi;
                    entity.Cuedes = request.Cuedes;
                    entity.Tipcue = request.Tipcue;
                    entity.Presup = request.Presup;
                    // A currency of zero or less is stored as 1, the same default that
                    // MapRequestToEntity applies.
                    entity.Moneda = request.Moneda <= 0 ? (short)1 : request.Moneda;
                    entity.Percep = request.Percep;

                    // Sincronizar caja asociada
                    var cajasExistentes = await db.Ctacaja.Where(c => c.Ctacaj == cuenta).ToListAsync();
                    // All existing cash links are removed and at most one is added back. The
                    // account ends with one link when Cuecaj is set and none otherwise.
                    db.Ctacaja.RemoveRange(cajasExistentes);

                    if (request.Cuecaj)
                    {
                        db.Ctacaja.Add(new CtacajaModel
                        {
                            Ctacaj = cuenta,
                            Caja = request.NumCaja
                        });
                    }

                    // One save applies the field updates, the link removals and the new link
                    // together.
                    await db.SaveChangesAsync();
                    var aliasNumero = TryGetUsuariFromJwt();
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db,
                        aliasNumero,
                        PermisoModi,
                        $"Usuario: {cuenta} - {request.Descri.Trim()}",
                        0,
                        cuenta);
                    await tx.CommitAsync();
                    response.Mensaje = "Cuenta modificada correctamente.";
                    return response;
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en PlanCuentasService.ModificarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo modificar la cuenta.", ex, 500);
                return response;
            }
        }

        /// <summary>
        /// Returns the first failing rule's message, or null when all pass. Because only one
        /// message is reported, the order of checks decides which error the user sees.
        /// </summary>
        private static string? ValidarRequest(PlanCuentaGrabarRequestDTO request, string cuenta)
        {
            // Runs on the normalized code. Any non-digit character left after dots are removed, or
            // any length other than 12, fails here.
            if (cuenta.Length != 12 || !cuenta.All(char.IsDigit))
            {
                return "El código de cuenta debe tener 12 dígitos.";
            }

            // This check also protects DescripcionAGrabar and the log message, which call Trim on
            // Descri without a null check.
            if (string.IsNullOrWhiteSpace(request.Descri))
            {
                return "Ingrese la descripción de la cuenta.";
            }

            // A posting account, one whose last four digits are not "0000", must sit under a full
            // header chain. Any empty group in its code is rejected. The slices follow the
            // 1-2-2-3-4 groups used by FormatearCuenta.
            if (cuenta[8..] != "0000" && (cuenta[..1] == "0" || cuenta[1..3] == "00" || cuenta[3..5] == "00" || cuenta[5..8] == "000"))
            {
                return "El número de cuenta imputable debe pertenecer a una cuenta título.";
            }

            // A cash account must name a box, because its business unit is taken from the box. A
            // non-cash account must name its business unit directly.
            if (request.Cuecaj && request.NumCaja <= 0)
            {
                return "Seleccione una caja por favor.";
            }

            if (!request.Cuecaj && request.Unineg <= 0)
            {
                return "Seleccione una Unidad de Negocio por favor.";
            }

            return null;
        }

        /// <summary>
        /// Trims first, then keeps at most LargoDescripcion characters, so leading and trailing
        /// spaces do not count toward the limit.
        /// </summary>
        private static string DescripcionAGrabar(string descri)
        {
            var texto = descri.Trim();
            return texto.Length <= LargoDescripcion ? texto : texto[..LargoDescripcion];
        }

        /// <summary>
        /// The business unit is passed separately because the caller may have replaced the
        /// request's value with the cash box's unit.
        /// </summary>
        private static PlancuentasModel MapRequestToEntity(PlanCuentaGrabarRequestDTO request, string cuenta, short unineg)
        {
            return new PlancuentasModel
            {
                Cuenta = cuenta,
                Descri = DescripcionAGrabar(request.Descri),
                Habili = request.Habili,
                Cuecaj = request.Cuecaj,
                Gencta = request.Gencta,
                Prorra = request.Prorra,
                Unineg = unineg,
                Resumi = request.Resumi,
                Cuedes = request.Cuedes,
                Tipcue = request.Tipcue,
                Presup = request.Presup,
                Moneda = request.Moneda <= 0 ? (short)1 : request.Moneda,
                Percep = request.Percep
            };
        }

        /// <inheritdoc />
        public async Task<PlanCuentaUsoResponseDTO> ObtenerUsoAsync(string cuenta)
        {
            // No permission code is checked here; only an alias is required.
            var response = new PlanCuentaUsoResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var cta = NormalizarCuenta(cuenta);
                // Total adds up the per-table counts. For example, 3 journal lines plus 1 cash
                // link gives Total 4.
                response.Items = await ObtenerUsoInternoAsync(db, cta);
                response.Total = response.Items.Sum(i => i.Cantidad);
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en PlanCuentasService.ObtenerUsoAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo obtener el uso de la cuenta.", ex, 500);
                return response;
            }
        }

        /// <summary>
        /// Counts references to the code in fourteen tables, one query after another on the same
        /// context. EliminarAsync uses the same list to decide whether a replacement account is
        /// required.
        /// </summary>
        private static async Task<List<PlanCuentaUsoItemDTO>> ObtenerUsoInternoAsync(SabioDbContext.SabioDbContext db, string cuenta)
        {
            var items = new List<PlanCuentaUsoItemDTO>();

            items.Add(new PlanCuentaUsoItemDTO { Tabla = "AUTOASIENTO", Descripcion = "autoasientos", Cantidad = await db.Autoasiento.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "CODBANCOS", Descripcion = "códigos bancarios", Cantidad = await db.Codbancos.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "CTACAJA", Descripcion = "cuentas de caja", Cantidad = await db.Ctacaja.AsNoTracking().CountAsync(x => x.Ctacaj == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "CUEBANCOS", Descripcion = "cuentas bancarias", Cantidad = await db.Cuebancos.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "CUENTAS", Descripcion = "cuentas corrientes", Cantidad = await db.Cuentas.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "DETASIENTOS", Descripcion = "líneas de asientos contables", Cantidad = await db.Detasientos.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "DETASIENTOSMODELOS", Descripcion = "líneas de asientos modelos", Cantidad = await db.Detasientosmodelos.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "DETINFORMES", Descripcion = "líneas de informes contables", Cantidad = await db.Detinformes.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "DETPRORRATEOS", Descripcion = "líneas de prorrateos contables", Cantidad = await db.Detprorrateos.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "PRESUP_CTAS", Descripcion = "líneas de presupuestos contables", Cantidad = await db.Presup_Ctas.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "TARJETAS", Descripcion = "marcas de tarjetas", Cantidad = await db.Tarjetas.AsNoTracking().CountAsync(x => x.Ctacon == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "TIPOCUENTA", Descripcion = "tipos de cuenta corriente", Cantidad = await db.Tipocuenta.AsNoTracking().CountAsync(x => x.Cuenta == cuenta) });
            // A Tipomov row whose income and expense columns both hold the code is counted once
            // here.
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "TIPOMOV", Descripcion = "tipos de movimientos contables", Cantidad = await db.Tipomov.AsNoTracking().CountAsync(x => x.Ctaing == cuenta || x.Ctaegr == cuenta) });
            items.Add(new PlanCuentaUsoItemDTO { Tabla = "UNIDADNEGOCIO", Descripcion = "unidades de negocio", Cantidad = await db.Unidadnegocio.AsNoTracking().CountAsync(x => x.Ctacos == cuenta) });

            // Tables with no references are dropped, so an empty list means the account is not
            // used anywhere checked.
            return items.Where(i => i.Cantidad > 0).ToList();
        }

        /// <inheritdoc />
        public async Task<PlanCuentaABMResponseDTO> EliminarAsync(string cuenta, string cuentaReemplazo)
        {
            var response = new PlanCuentaABMResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            var permiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoElim);
            if (!permiso)
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para eliminar cuentas (ELIMPLANCU).");
                return response;
            }

            try
            {
                await using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var cta = NormalizarCuenta(cuenta);
                // Loaded with tracking so that Remove can delete it later in whichever branch
                // runs.
                var entity = await db.Plancuentas.FirstOrDefaultAsync(p => p.Cuenta == cta);
                if (entity == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró la cuenta a eliminar.");
                    return response;
                }

                var uso = await ObtenerUsoInternoAsync(db, cta);
                // A null replacement is treated as empty, and dots are stripped like any other
                // code.
                var reemplazo = NormalizarCuenta(cuentaReemplazo ?? "");
                // When the account is used and no replacement was given, the response carries the
                // usage list and an explanatory message but no Error. The caller can then show
                // which tables reference the account.
                if (uso.Count > 0 && reemplazo.Length == 0)
                {
                    response.Success = false;
                    response.Mensaje = "La cuenta está en uso. Para eliminarla debe cambiar sus usos por otra cuenta.";
                    response.Uso = uso;
                    return response;
                }

                // Read once, outside the retried block, and used by both delete branches for the
                // log entry.
                var usuari = TryGetUsuariFromJwt();
                if (uso.Count > 0)
                {
                    // Checked before the transaction starts, so an invalid replacement changes
                    // nothing.
                    var validacionReemplazo = await ValidarCuentaReemplazoAsync(db, cta, reemplazo);
                    if (validacionReemplazo != null)
                    {
                        response.Success = false;
                        response.Error = CreateParameterError(validacionReemplazo);
                        return response;
                    }
                    var strategy = db.Database.CreateExecutionStrategy();
                    return await strategy.ExecuteAsync(async () =>
                    {
                        await using var tx = await db.Database.BeginTransactionAsync();

                        // ExecuteUpdateAsync sends a set-based UPDATE straight to the database,
                        // bypassing the change tracker, and runs inside the open transaction.
                        await db.Autoasiento.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));
                        await db.Codbancos.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));

                        // Cash links are not updated in place. Each one is deleted and then
                        // recreated under the replacement code with the same Caja, and the deletes
                        // are saved before the inserts are added.
                        var asociacionesCaja = await db.Ctacaja.Where(x => x.Ctacaj == cta).ToListAsync();
                        if (asociacionesCaja.Count > 0)
                        {
                            db.Ctacaja.RemoveRange(asociacionesCaja);
                            await db.SaveChangesAsync();
                            db.Ctacaja.AddRange(asociacionesCaja.Select(a => new CtacajaModel { Ctacaj = reemplazo, Caja = a.Caja }));
                            await db.SaveChangesAsync();
                        }

                        await db.Cuebancos.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));
                        await db.Cuentas.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));

                        // Journal lines are moved only when the replacement's last four digits are
                        // not "0000".
                        if (reemplazo[8..] != "0000")
                        {
                            await db.Detasientos.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));
                        }

                        await db.Detasientosmodelos.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));
                        await db.Detinformes.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));
                        await db.Detprorrateos.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));
                        await db.Presup_Ctas.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));
                        await db.Tarjetas.Where(x => x.Ctacon == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Ctacon, reemplazo));
                        await db.Tipocuenta.Where(x => x.Cuenta == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Cuenta, reemplazo));
                        // Income and expense columns are updated by separate statements, so a row
                        // holding the deleted code in both columns gets both replaced.
                        await db.Tipomov.Where(x => x.Ctaing == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Ctaing, reemplazo));
                        await db.Tipomov.Where(x => x.Ctaegr == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Ctaegr, reemplazo));
                        await db.Unidadnegocio.Where(x => x.Ctacos == cta).ExecuteUpdateAsync(s => s.SetProperty(x => x.Ctacos, reemplazo));

                        // The account is removed only after every reference has been moved. The
                        // delete, the log entry and all updates commit or roll back as one unit.
                        db.Plancuentas.Remove(entity);
                        await db.SaveChangesAsync();
                        await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                            db,
                            usuari,
                            PermisoElim,
                            $"Se eliminó cuenta {cta}, se cambió por cuenta {reemplazo}",
                            0,
                            cta);
                        await tx.CommitAsync();
                        response.Mensaje = "Cuenta eliminada; sus usos se cambiaron por la cuenta de reemplazo.";
                        return response;
                    });
                }
                else
                {
                    // Reached only when no usage was found. The cash links are still loaded and
                    // removed together with the account in one save.
                    var strategy = db.Database.CreateExecutionStrategy();
                    return await strategy.ExecuteAsync(async () =>
                    {
                        await using var txSimple = await db.Database.BeginTransactionAsync();
                        var asociacionesCaja = await db.Ctacaja.Where(c => c.Ctacaj == cta).ToListAsync();
                        db.Ctacaja.RemoveRange(asociacionesCaja);
                        db.Plancuentas.Remove(entity);
                        await db.SaveChangesAsync();
                        await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                            db,
                            usuari,
                            PermisoElim,
                            $"Usuario: {cta} - {entity.Descri.Trim()}",
                            0,
                            cta);
                        await txSimple.CommitAsync();
                        response.Mensaje = "Cuenta eliminada correctamente.";
                        return response;
                    });
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en PlanCuentasService.EliminarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo eliminar la cuenta.", ex, 500);
                return response;
            }
        }

        /// <summary>
        /// Valida que la cuenta de reemplazo exista, sea diferente a la cuenta a eliminar,
        /// sea imputable (que no termine con '0000') y esté habilitada.
        /// </summary>
        private static async Task<string?> ValidarCuentaReemplazoAsync(SabioDbContext.SabioDbContext db, string cuenta, string reemplazo)
        {
            // Applies the same 12-digit rule used for the account being deleted.
            if (reemplazo.Length != 12 || !reemplazo.All(char.IsDigit))
            {
                return "La cuenta de reemplazo debe tener 12 dígitos.";
            }

            if (reemplazo == cuenta)
            {
                return "La cuenta de reemplazo no puede ser la misma cuenta a eliminar.";
            }

            if (reemplazo[8..] == "0000")
            {
                return "La cuenta de reemplazo debe ser imputable (no puede ser una cuenta título).";
            }

            // Only Habili is projected, so a null result means no such account exists.
            var existe = await db.Plancuentas
                .AsNoTracking()
                .Where(p => p.Cuenta == reemplazo)
                .Select(p => new { p.Habili })
                .FirstOrDefaultAsync();
            if (existe == null)
            {
                return "La cuenta de reemplazo no existe.";
            }

            // A null Habili counts as disabled.
            if (!existe.Habili.GetValueOrDefault())
            {
                return "La cuenta de reemplazo debe estar habilitada.";
            }

            return null;
        }

        /// <summary>
        /// A null input becomes an empty string. Only dots and outer spaces are removed, so other
        /// separators remain and later fail the digit check.
        /// </summary>
        private static string NormalizarCuenta(string cuenta)
        {
            return (cuenta ?? "").Trim().Replace(".", "");
        }

        /// <summary>
        /// Codes that are not exactly 12 characters after trimming come back unchanged. Example:
        /// "101010010001" becomes "1.01.01.001.0001".
        /// </summary>
        private static string FormatearCuenta(string cuenta)
        {
            var c = (cuenta ?? "").Trim();
            if (c.Length != 12)
            {
                return c;
            }

            return $"{c[..1]}.{c[1..3]}.{c[3..5]}.{c[5..8]}.{c[8..]}";
        }

        private string? TryGetAliasFromJwt()
        {
            // Returns null when there is no HTTP context or user, or when the "Alias" claim is
            // absent. The value is lowercased before use.
            var user = _contextAccessor.HttpContext?.User;
            if (user == null)
            {
                return null;
            }

            var alias = user.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value;
            return alias?.ToLowerInvariant();
        }

        private short TryGetUsuariFromJwt()
        {
            // Parses the "UserId" claim as a short and falls back to 0 when it is missing,
            // non-numeric, or out of range; for example, "40000" gives 0.
            var userId = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            return short.TryParse(userId, out var parsed) ? parsed : (short)0;
        }

        /// <summary>
        /// Lee la unidad de negocio (`Unineg`) del usuario desde `usuarios`.
        /// Si no tiene asociado un valor, retorna 0 (no filtra).
        /// </summary>
        private async Task<short> ObtenerUninegUsuarioAsync(SabioDbContext.SabioDbContext db)
        {
            var usuari = TryGetUsuariFromJwt();
            // With no usable user number the query is skipped and 0 is returned, which callers
            // treat as no business-unit filter.
            if (usuari <= 0)
            {
                return 0;
            }

            var unineg = await db.Usuarios
                .AsNoTracking()
                .Where(u => u.Numero == usuari)
                .Select(u => (short?)u.Unineg)
                .FirstOrDefaultAsync();

            // A user number with no matching row also yields 0.
            return unineg ?? 0;
        }
    }
}
