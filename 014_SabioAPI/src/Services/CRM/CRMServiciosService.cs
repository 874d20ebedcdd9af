/*
 * Manages a CRM service catalogue, the services contracted per account, and summaries of the
 * billing-plan lines of accounts. Every public method first reads an alias from the current
 * request's user, opens its own database context from the factory with that alias, and disposes it
 * when the method ends. When no alias is found, a method returns an empty list, null, false or a
 * result carrying a warning instead of throwing. Other errors are logged and rethrown.
 * SincronizarDesdePlanFacAsync chains the private helpers so that each billing-plan line of an
 * account becomes one per-account service row, creating catalogue entries for it along the way.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public class CRMServiciosService : ICRMServiciosService
    {
        /// <summary>
        /// Each method asks this factory for a fresh context built from the caller's alias, so no
        /// context or tracked entity is shared between calls.
        /// </summary>
        private readonly ISabioDbContextFactory _dbContextFactory;
        /// <summary>
        /// Outside an HTTP request HttpContext is null, the alias becomes null, and every method
        /// takes its "no alias" early exit.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CRMServiciosService(ISabioDbContextFactory dbContextFactory, IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Returns the catalogue ordered by Numero. No alias and an empty catalogue both give an
        /// empty list, so callers cannot tell the two apart.
        /// </summary>
        public async Task<List<CrmServicioDTO>> ObtenerServiciosAsync()
        {
            try
            {
                // The null-conditional chain turns a missing context or user into a null alias
                // rather than an exception, and IsNullOrEmpty then catches both null and "".
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<CrmServicioDTO>();
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                // The projection runs inside the query, so only the three mapped columns are read
                // and nothing is tracked.
                var servicios = await context.Crm_Servicios
                    .OrderBy(s => s.Numero)
                    .Select(s => new CrmServicioDTO
                    {
                        Numero = s.Numero,
                        Nombre = s.Nombre,
                        Parado = s.Parado,
                    })
                    .ToListAsync();

                return servicios;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener servicios CRM");
                // A bare throw rethrows the original exception with its stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Returns null both when there is no alias and when no service has that Numero.
        /// </summary>
        public async Task<CrmServicioDTO?> ObtenerServicioPorIdAsync(int id)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return null;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var servicio = await context.Crm_Servicios
                    .Where(s => s.Numero == id)
                    .Select(s => new CrmServicioDTO
                    {
                        Numero = s.Numero,
                        Nombre = s.Nombre,
                        Parado = s.Parado,
                    })
                    .FirstOrDefaultAsync();

                return servicio;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener servicio CRM con ID {Id}", id);
                throw;
            }
        }

        /// <summary>
        /// The new Numero is not taken from the request. It is computed as the current highest
        /// Numero plus one, read in a separate query before the insert.
        /// </summary>
        public async Task<bool> CrearServicioAsync(CrearCrmServicioRequestDTO dto)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var nuevoServicio = new Crm_ServiciosModel
                {
                    Numero = await ObtenerProximoNumeroCrmServicioAsync(context),
                    Nombre = dto.Nombre,
                    Parado = dto.Parado,
                };

                context.Crm_Servicios.Add(nuevoServicio);
                // SaveChangesAsync returns the count of rows written, so true means the insert
                // reached the database.
                var result = await context.SaveChangesAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al crear servicio CRM: {Nombre}", dto.Nombre);
                throw;
            }
        }

        /// <summary>
        /// Numero only identifies the row and is never changed. Only Nombre and Parado are
        /// overwritten.
        /// </summary>
        public async Task<bool> ModificarServicioAsync(ModificarCrmServicioRequestDTO dto)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var servicioExistente = await context.Crm_Servicios.FirstOrDefaultAsync(s => s.Numero == dto.Numero);
                if (servicioExistente == null)
                {
                    MyLogger.logger.Warning("No se encontró el servicio CRM con ID: {Id}", dto.Numero);
                    return false;
                }

                servicioExistente.Nombre = dto.Nombre;
                servicioExistente.Parado = dto.Parado;

                // EF Core compares current values with the snapshot it took at load time, so
                // sending the same Nombre and Parado writes zero rows and the method returns false
                // even though the service exists.
                var result = await context.SaveChangesAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar servicio CRM con ID: {Id}", dto.Numero);
                throw;
            }
        }

        /// <summary>
        /// Returns false for no alias or an unknown id. A delete blocked by a foreign key surfaces
        /// as InvalidOperationException, and other database failures are rethrown unchanged after
        /// logging.
        /// </summary>
        public async Task<bool> EliminarServicioAsync(int id)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var servicio = await context.Crm_Servicios.FirstOrDefaultAsync(s => s.Numero == id);

                if (servicio == null)
                {
                    MyLogger.logger.Warning("No se encontró el servicio CRM con ID: {Id}", id);
                    return false;
                }

                context.Crm_Servicios.Remove(servicio);

                // The inner try wraps only the save, so only failures of the delete itself are
                // checked for a foreign-key cause.
                try
                {
                    var result = await context.SaveChangesAsync();
                    return result > 0;
                }
                catch (DbUpdateException dbEx)
                {
                    if (EsViolacionForeignKey(dbEx))
                    {
                        MyLogger.logger.Warning("Intento de eliminar servicio CRM en uso: ID {Id}", id);
                        // The original DbUpdateException is kept as the inner exception so the
                        // database message is not lost.
                        throw new InvalidOperationException("El registro se encuentra en uso", dbEx);
                    }

                    throw;
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar servicio CRM con ID: {Id}", id);
                throw;
            }
        }

        /// <summary>
        /// Returns the versions ordered by Numero, projected to number and name.
        /// </summary>
        public async Task<List<CrmVersionDTO>> ObtenerVersionesAsync()
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<CrmVersionDTO>();
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var versiones = await context.Crm_Versiones
                    .OrderBy(v => v.Numero)
                    .Select(v => new CrmVersionDTO
                    {
                        Numero = v.Numero,
                        Nombre = v.Nombre,
                    })
                    .ToListAsync();

                return versiones;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener versiones CRM");
                throw;
            }
        }

        /// <summary>
        /// For each requested account that has rows, counts its per-account services and those with
        /// Parado equal to 0. Accounts without rows are absent from the result rather than reported
        /// with zeros. For example, account 7 with three rows whose Parado values are 0, 1 and 0
        /// gives CantidadTotal 3 and CantidadActivos 2.
        /// </summary>
        public async Task<List<ServiciosCuentaAgregadoCuentaDTO>> ObtenerAgregadosServiciosCuentaAsync(IReadOnlyList<int> cuentas)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<ServiciosCuentaAgregadoCuentaDTO>();
                }

                // An empty list returns early, so no query with an empty Contains filter is sent.
                if (cuentas.Count == 0)
                {
                    return new List<ServiciosCuentaAgregadoCuentaDTO>();
                }

                // Removing duplicate ids keeps the translated IN list short. It does not change
                // the result, because grouping is done by the column value.
                var ids = cuentas.Distinct().ToList();

                using var context = _dbContextFactory.CreateDbContext(alias);
                // Only Cuenta and Parado are fetched, and the grouping and counting then happen in
                // memory on these rows.
                var rows = await context.Crm_Servicios_Cuenta
                    .AsNoTracking()
                    .Where(sc => ids.Contains(sc.Cuenta))
                    .Select(sc => new { sc.Cuenta, sc.Parado })
                    .ToListAsync();

                return rows
                    .GroupBy(x => x.Cuenta)
                    .Select(g => new ServiciosCuentaAgregadoCuentaDTO
                    {
                        Cuenta = g.Key,
                        CantidadTotal = g.Count(),
                        CantidadActivos = g.Count(x => x.Parado == 0),
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener agregados de CRM_SERVICIOS_CUENTA");
                throw;
            }
        }

        /// <summary>
        /// Same shape as the services summary, but over billing-plan lines. It adds TotalMensual,
        /// the sum of quantity times amount over active lines only, with a missing quantity or
        /// amount counted as 0.
        /// </summary>
        public async Task<List<PlanFacAgregadoCuentaDTO>> ObtenerAgregadosPlanFacAsync(IReadOnlyList<int> cuentas)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<PlanFacAgregadoCuentaDTO>();
                }

                if (cuentas.Count == 0)
                {
                    return new List<PlanFacAgregadoCuentaDTO>();
                }

                // Duplicate account numbers are removed before the query; the grouping below
                // yields one entry per account anyway.
                var ids = cuentas.Distinct().ToList();

                using var context = _dbContextFactory.CreateDbContext(alias);
                var rows = await context.Detplanesfac
                    .AsNoTracking()
                    .Where(d => ids.Contains(d.Ctacte))
                    .Select(d => new { d.Ctacte, d.Cantid, d.Monto, d.Parado })
                    .ToListAsync();

                // Example for one account with lines (Cantid 2, Monto 10.5, Parado 0), (Cantid 1,
                // Monto null, Parado 0) and (Cantid 3, Monto 4, Parado 1): CantidadTotal 3,
                // CantidadActivos 2, and TotalMensual 2×10.5 + 1×0 = 21. The stopped line is left
                // out of the total.
                return rows
                    .GroupBy(x => x.Ctacte)
                    .Select(g => new PlanFacAgregadoCuentaDTO
                    {
                        Cuenta = g.Key,
                        CantidadTotal = g.Count(),
                        CantidadActivos = g.Count(x => x.Parado == 0),
                        TotalMensual = g
                            .Where(x => x.Parado == 0)
                            .Sum(x => (x.Cantid ?? 0) * (x.Monto ?? 0)),
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener agregados del plan de facturación");
                throw;
            }
        }

        /// <summary>
        /// Lists one account's billing-plan lines ordered by article code and then concept, each
        /// with its article description. It takes two queries: the lines first, then the
        /// descriptions for the distinct codes found.
        /// </summary>
        public async Task<List<PlanFacServicioDTO>> ObtenerPlanFacDeCuentaAsync(int cuenta)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<PlanFacServicioDTO>();
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var renglones = await context.Detplanesfac
                    .AsNoTracking()
                    .Where(d => d.Ctacte == cuenta)
                    .OrderBy(d => d.Codart)
                    .ThenBy(d => d.Concep)
                    .ToListAsync();

                // With no lines there are no codes, so returning here skips the article query.
                if (renglones.Count == 0)
                {
                    return new List<PlanFacServicioDTO>();
                }

                // Distinct codes keep the lookup query small when several lines share an article.
                var codigos = renglones.Select(l => l.Codart).Distinct().ToList();
                var articulos = await context.Articulos
                    .AsNoTracking()
                    .Where(a => codigos.Contains(a.Codigo))
                    .Select(a => new { a.Codigo, a.Descri })
                    .ToDictionaryAsync(a => a.Codigo, a => a.Descri);

                // GetValueOrDefault leaves the description at its default when a line's code has
                // no matching article, instead of throwing.
                return renglones.Select(d => new PlanFacServicioDTO
                {
                    Ctacte = d.Ctacte,
                    Codart = d.Codart,
                    Concep = d.Concep,
                    DescriArticulo = articulos.GetValueOrDefault(d.Codart),
                    Cantid = d.Cantid,
                    Monto = d.Monto,
                    Parado = d.Parado,
                    Fecven = d.Fecven,
                }).ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener plan de facturación de la cuenta {Cuenta}", cuenta);
                throw;
            }
        }

        /// <summary>
        /// Returns every per-account service row of the account ordered by Nroser, including the
        /// config, logo, icon and licence fields.
        /// </summary>
        public async Task<List<ServicioCuentaDTO>> ObtenerServiciosDeCuentaAsync(int cuenta, int? sucursal = null)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<ServicioCuentaDTO>();
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var lista = await context.Crm_Servicios_Cuenta
                    .AsNoTracking()
                    .Where(sc => sc.Cuenta == cuenta)
                    .OrderBy(sc => sc.Nroser)
                    .Select(sc => new ServicioCuentaDTO
                    {
                        Cuenta = sc.Cuenta,
                        Nroser = sc.Nroser,
                        Nombre = sc.Nombre,
                        Sucursal = sc.Sucursal,
                        Cantid = sc.Cantid,
                        Urlapi = sc.Urlapi,
                        Urlweb = sc.Urlweb,
                        Parado = sc.Parado,
                        Estest = sc.Estest,
                        Version = sc.Version,
                        Config = sc.Config,
                        Svg_Logo_Horizontal = sc.Svg_Logo_Horizontal,
                        Svg_Logo_Vertical = sc.Svg_Logo_Vertical,
                        Svg_Icon = sc.Svg_Icon,
                        Licence_Key = sc.Licence_Key
                    })
                    .ToListAsync();

                return lista;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener servicios de la cuenta {Cuenta}", cuenta);
                throw;
            }
        }

        /// <summary>
        /// The four fields Cuenta, Nroser, Nombre and Sucursal together identify a row. A request
        /// repeating an existing combination is logged and answered with false rather than an
        /// error.
        /// </summary>
        public async Task<bool> CrearServicioCuentaAsync(CrearServicioCuentaRequestDTO dto)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);

                var existe = await context.Crm_Servicios_Cuenta.AnyAsync(sc =>
                    sc.Cuenta == dto.Cuenta &&
                    sc.Nroser == dto.Nroser &&
                    sc.Nombre == dto.Nombre &&
                    sc.Sucursal == dto.Sucursal);

                if (existe)
                {
                    MyLogger.logger.Warning(
                        "Ya existe contratación CRM_SERVICIOS_CUENTA para cuenta {Cuenta}, servicio {Nroser}, nombre {Nombre}, sucursal {Sucursal}",
                        dto.Cuenta, dto.Nroser, dto.Nombre, dto.Sucursal);
                    return false;
                }

                // MapToModel copies every request field, so the row is stored exactly as sent.
                var nuevo = MapToModel(dto);
                context.Crm_Servicios_Cuenta.Add(nuevo);
                var result = await context.SaveChangesAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al crear contratación CRM_SERVICIOS_CUENTA para cuenta {Cuenta}", dto.Cuenta);
                throw;
            }
        }

        /// <summary>
        /// The row is found by the same four-field identity, so this method cannot change those
        /// fields. Everything else is replaced through AplicarEdicion.
        /// </summary>
        public async Task<bool> ModificarServicioCuentaAsync(ModificarServicioCuentaRequestDTO dto)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var existente = await context.Crm_Servicios_Cuenta.FirstOrDefaultAsync(sc =>
                    sc.Cuenta == dto.Cuenta &&
                    sc.Nroser == dto.Nroser &&
                    sc.Nombre == dto.Nombre &&
                    sc.Sucursal == dto.Sucursal);

                if (existente == null)
                {
                    MyLogger.logger.Warning("No se encontró contratación CRM_SERVICIOS_CUENTA para cuenta {Cuenta}, servicio {Nroser}", dto.Cuenta, dto.Nroser);
                    return false;
                }

                AplicarEdicion(existente, dto);
                // As with the catalogue update, a request whose values all equal the stored ones
                // saves zero rows and returns false.
                var result = await context.SaveChangesAsync();
                return result > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar contratación CRM_SERVICIOS_CUENTA para cuenta {Cuenta}", dto.Cuenta);
                throw;
            }
        }

        /// <summary>
        /// Deletes the row matching the four-field identity. A blocking foreign key is turned into
        /// InvalidOperationException, and the second catch lets it pass without the error log, as
        /// in EliminarServicioAsync.
        /// </summary>
        public async Task<bool> EliminarServicioCuentaAsync(EliminarServicioCuentaRequestDTO dto)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var servicio = await context.Crm_Servicios_Cuenta.FirstOrDefaultAsync(sc =>
                    sc.Cuenta == dto.Cuenta &&
                    sc.Nroser == dto.Nroser &&
                    sc.Nombre == dto.Nombre &&
                    sc.Sucursal == dto.Sucursal);

                if (servicio == null)
                {
                    MyLogger.logger.Warning("No se encontró contratación CRM_SERVICIOS_CUENTA para eliminar: cuenta {Cuenta}", dto.Cuenta);
                    return false;
                }

                context.Crm_Servicios_Cuenta.Remove(servicio);

                try
                {
                    var result = await context.SaveChangesAsync();
                    return result > 0;
                }
                catch (DbUpdateException dbEx)
                {
                    if (EsViolacionForeignKey(dbEx))
                    {
                        MyLogger.logger.Warning("Intento de eliminar contratación CRM_SERVICIOS_CUENTA en uso: cuenta {Cuenta}", dto.Cuenta);
                        throw new InvalidOperationException("El registro se encuentra en uso", dbEx);
                    }

                    throw;
                }
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar contratación CRM_SERVICIOS_CUENTA para cuenta {Cuenta}", dto.Cuenta);
                throw;
            }
        }

        /// <summary>
        /// Imports an account's billing-plan lines as per-account service rows and reports counts
        /// of created and skipped rows plus warnings. Every row goes to the account's
        /// lowest-numbered branch and the lowest-numbered version. Each article code is mapped to a
        /// catalogue service, which is created when none has a matching name.
        /// </summary>
        public async Task<SincronizarPlanFacResultDTO> SincronizarDesdePlanFacAsync(int cuenta)
        {
            try
            {
                // The result object is created before any check, so every early exit can return it
                // with an explanatory warning instead of throwing.
                var resultado = new SincronizarPlanFacResultDTO();
                var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    resultado.Advertencias.Add("No hay sesión activa.");
                    return resultado;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);

                var lineasPlan = await context.Detplanesfac
                    .AsNoTracking()
                    .Where(d => d.Ctacte == cuenta)
                    .OrderBy(d => d.Codart)
                    .ThenBy(d => d.Concep)
                    .ToListAsync();

                if (lineasPlan.Count == 0)
                {
                    resultado.Advertencias.Add("La cuenta no tiene líneas en el plan de facturación.");
                    return resultado;
                }

                // Casting to int? makes an account without branches yield null rather than 0, so
                // that case can be told apart below.
                var sucursalId = await context.Crm_Sucursales
                    .AsNoTracking()
                    .Where(s => s.Cuenta == cuenta)
                    .OrderBy(s => s.Numero)
                    .Select(s => (int?)s.Numero)
                    .FirstOrDefaultAsync();

                if (sucursalId == null || sucursalId.Value <= 0)
                {
                    resultado.Advertencias.Add("La cuenta no tiene sucursales CRM. Creá al menos una sucursal antes de importar.");
                    return resultado;
                }

                // There is no cast here, so an empty version table yields 0, which the check below
                // rejects.
                var versionNumero = await context.Crm_Versiones
                    .AsNoTracking()
                    .OrderBy(v => v.Numero)
                    .Select(v => v.Numero)
                    .FirstOrDefaultAsync();

                if (versionNumero <= 0)
                {
                    resultado.Advertencias.Add("No hay versiones CRM configuradas.");
                    return resultado;
                }

                // This cache of code to catalogue number is shared across the loop. Because it
                // ignores case, codes "abc" and "ABC" resolve to the same catalogue service within
                // one run.
                var nroserPorCodart = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                var codigos = lineasPlan.Select(l => l.Codart).Distinct().ToList();
                // Descriptions are loaded once for all distinct codes instead of once per line.
                var descriPorCodigo = await context.Articulos
                    .AsNoTracking()
                    .Where(a => codigos.Contains(a.Codigo))
                    .Select(a => new { a.Codigo, a.Descri })
                    .ToDictionaryAsync(a => a.Codigo, a => a.Descri);

                // The keys of existing rows are built with the same ClavePkInstancia format as the
                // new rows, so both can be compared directly. They include rows on every branch of
                // the account, not only the one chosen above.
                var existentes = await context.Crm_Servicios_Cuenta
                    .AsNoTracking()
                    .Where(sc => sc.Cuenta == cuenta)
                    .Select(sc => new { sc.Nroser, sc.Sucursal, sc.Nombre })
                    .ToListAsync();

                var clavesExistentes = existentes
                    .Select(p => ClavePkInstancia(p.Nroser, p.Sucursal, p.Nombre))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var linea in lineasPlan)
                {
                    // When the code has no article, TryGetValue leaves the description null, and
                    // the helpers fall back to the code itself.
                    descriPorCodigo.TryGetValue(linea.Codart, out var descriArticulo);
                    // This call may insert and save a catalogue service right away. That save also
                    // writes any per-account rows already added to this context in earlier
                    // iterations.
                    var nroser = await ObtenerOCrearNroserPorCodartAsync(context, linea.Codart, descriArticulo, nroserPorCodart);
                    var nombre = TruncarNombreInstancia(linea.Concep, descriArticulo, linea.Codart);
                    var clave = ClavePkInstancia(nroser, sucursalId.Value, nombre);

                    // Two plan lines with the same code and concept give the same key; the second
                    // is counted in Omitidos and not inserted.
                    if (clavesExistentes.Contains(clave))
                    {
                        resultado.Omitidos++;
                        continue;
                    }

                    // Cantid is rounded with ties away from zero, so 2.5 becomes 3 and -2.5
                    // becomes -3, while a missing quantity stays null. The URL, config, logo and
                    // licence fields keep their defaults.
                    context.Crm_Servicios_Cuenta.Add(new Crm_Servicios_CuentaModel
                    {
                        Cuenta = cuenta,
                        Nroser = nroser,
                        Nombre = nombre,
                        Sucursal = sucursalId.Value,
                        Cantid = linea.Cantid is { } cantidad ? (int)Math.Round(cantidad, MidpointRounding.AwayFromZero) : (int?)null,
                        Parado = linea.Parado,
                        Estest = 0,
                        Version = versionNumero
                    });

                    // Adding the key here stops a later line of the same run from creating a
                    // duplicate of this row.
                    clavesExistentes.Add(clave);
                    resultado.Creados++;
                }

                // Saving only when something was created avoids an empty round trip. Rows already
                // written by the catalogue helper's saves stay written either way.
                if (resultado.Creados > 0)
                {
                    await context.SaveChangesAsync();
                }

                return resultado;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al importar plan de facturación para cuenta {Cuenta}", cuenta);
                throw;
            }
        }

        /// <summary>
        /// Picks the instance name in order of preference: the concept, then the article
        /// description, then the code, each trimmed, and keeps at most the first 40 characters. For
        /// example, a blank concept with description "  Hosting  " gives "Hosting".
        /// </summary>
        private static string TruncarNombreInstancia(string? concep, string? descriArticulo, string codart)
        {
            var valor = !string.IsNullOrWhiteSpace(concep)
                ? concep.Trim()
                : !string.IsNullOrWhiteSpace(descriArticulo)
                    ? descriArticulo.Trim()
                    : codart.Trim();

            if (valor.Length > 40)
            {
                return valor[..40];
            }

            return valor;
        }

        /// <summary>
        /// Builds a text key such as "5|2|HOSTING" from (5, 2, " Hosting "). Trimming and
        /// upper-casing make names that differ only by case or surrounding spaces count as the same
        /// row.
        /// </summary>
        private static string ClavePkInstancia(int nroser, int sucursal, string nombre)
        {
            return $"{nroser}|{sucursal}|{nombre.Trim().ToUpperInvariant()}";
        }

        /// <summary>
        /// Resolves an article code to a catalogue Numero in three steps: the run's cache, then a
        /// catalogue service whose name equals the description or code cut to 100 characters, then
        /// a newly created service. Matching is by name, so two codes with the same description
        /// share one catalogue service.
        /// </summary>
        private static async Task<int> ObtenerOCrearNroserPorCodartAsync(
            SabioDbContext.SabioDbContext context,
            string codart,
            string? descriArticulo,
            Dictionary<string, int> indiceNroserPorCodart)
        {
            if (indiceNroserPorCodart.TryGetValue(codart, out var nroserEnCache))
            {
                return nroserEnCache;
            }

            var nombreCatalogo = TruncarNombreCatalogo(
                !string.IsNullOrWhiteSpace(descriArticulo) ? descriArticulo : codart);

            var nroserExistente = await context.Crm_Servicios
                .AsNoTracking()
                .Where(s => s.Nombre == nombreCatalogo)
                .Select(s => (int?)s.Numero)
                .FirstOrDefaultAsync();

            // A missing row and a Numero of 0 or below both fall through to creating a new
            // catalogue service.
            if (nroserExistente is > 0)
            {
                indiceNroserPorCodart[codart] = nroserExistente.Value;
                return nroserExistente.Value;
            }

            var nuevoServicio = new Crm_ServiciosModel
            {
                Numero = await ObtenerProximoNumeroCrmServicioAsync(context),
                Nombre = nombreCatalogo,
                Parado = 0
            };

            context.Crm_Servicios.Add(nuevoServicio);
            // The new service is saved at once. The next number is read from the database with
            // MaxAsync, which does not see unsaved additions, so without this save two new
            // services in one run would get the same Numero.
            await context.SaveChangesAsync();
            indiceNroserPorCodart[codart] = nuevoServicio.Numero;
            return nuevoServicio.Numero;
        }

        /// <summary>
        /// Returns the highest stored Numero plus one: 12 gives 13, and an empty table gives (null
        /// ?? 0) + 1 = 1.
        /// </summary>
        private static async Task<int> ObtenerProximoNumeroCrmServicioAsync(SabioDbContext.SabioDbContext context)
        {
            var maxNumero = await context.Crm_Servicios.MaxAsync(s => (int?)s.Numero);
            return (maxNumero ?? 0) + 1;
        }

        /// <summary>
        /// Trims the name and keeps at most its first 100 characters, the limit used for catalogue
        /// names.
        /// </summary>
        private static string TruncarNombreCatalogo(string valor)
        {
            var nombre = valor.Trim();
            if (nombre.Length > 100)
            {
                return nombre[..100];
            }

            return nombre;
        }

        /// <summary>
        /// Copies every field of the create request one to one into a new per-account service
        /// entity.
        /// </summary>
        private static Crm_Servicios_CuentaModel MapToModel(CrearServicioCuentaRequestDTO dto) => new()
        {
            Cuenta = dto.Cuenta,
            Nroser = dto.Nroser,
            Nombre = dto.Nombre,
            Sucursal = dto.Sucursal,
            Cantid = dto.Cantid,
            Urlapi = dto.Urlapi,
            Urlweb = dto.Urlweb,
            Parado = dto.Parado,
            Estest = dto.Estest,
            Version = dto.Version,
            Config = dto.Config,
            Svg_Logo_Horizontal = dto.Svg_Logo_Horizontal,
            Svg_Logo_Vertical = dto.Svg_Logo_Vertical,
            Svg_Icon = dto.Svg_Icon,
            Licence_Key = dto.Licence_Key
        };

        /// <summary>
        /// Leaves the four identity fields untouched and overwrites the rest from the request.
        /// </summary>
        private static void AplicarEdicion(Crm_Servicios_CuentaModel existente, ServicioCuentaEditableDTO dto)
        {
            existente.Cantid = dto.Cantid;
            existente.Urlapi = dto.Urlapi;
            existente.Urlweb = dto.Urlweb;
            existente.Parado = dto.Parado;
            existente.Estest = dto.Estest;
            existente.Version = dto.Version;
            existente.Config = dto.Config;
            // Los logos se preservan si el cliente no los reenvía.
            existente.Svg_Logo_Horizontal = dto.Svg_Logo_Horizontal ?? existente.Svg_Logo_Horizontal;
            existente.Svg_Logo_Vertical = dto.Svg_Logo_Vertical ?? existente.Svg_Logo_Vertical;
            existente.Svg_Icon = dto.Svg_Icon ?? existente.Svg_Icon;
            // Unlike the logos, the licence key and the other fields above are overwritten even
            // when the request sends null.
            existente.Licence_Key = dto.Licence_Key;
        }

        /// <summary>
        /// Detects a foreign-key failure only from the text of the inner exception's message,
        /// ignoring case. Any message containing "FOREIGN KEY" counts, and no inner exception gives
        /// an empty text and false.
        /// </summary>
        private static bool EsViolacionForeignKey(DbUpdateException dbEx)
        {
            var mensajeInnerException = dbEx.InnerException?.Message ?? string.Empty;
            return mensajeInnerException.Contains("violation of FOREIGN KEY constraint",
                StringComparison.OrdinalIgnoreCase) ||
                mensajeInnerException.Contains("foreign key constraint fails",
                    StringComparison.OrdinalIgnoreCase) ||
                mensajeInnerException.Contains("FOREIGN KEY",
                    StringComparison.OrdinalIgnoreCase);
        }
    }
}
