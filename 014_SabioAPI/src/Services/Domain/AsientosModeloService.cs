/*
 * Manages model journal entries, stored as a header row in Asientosmodelos and numbered detail
 * lines in Detasientosmodelos, in the company database chosen by the Alias claim of the current
 * request. Every public method reads that alias first and opens its own short-lived context from
 * the factory. Reads list, detail and look up headers, lines, accounts and cost centers. Create,
 * modify and delete validate through ValidarRequest where a request body is involved, build lines
 * with AgregarRenglones, and run header changes, line changes and the event log call in one
 * explicit transaction inside the execution strategy. Database exceptions are logged and turned
 * into error DTOs, null or empty results.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Errors are reported through the Success and Error fields of response DTOs, built with the
    /// Create*Error helpers of ServiceErrorBase.
    /// </summary>
    public class AsientosModeloService : ServiceErrorBase, IAsientosModeloService
    {
        /// <summary>
        /// Creates a separate context per call, keyed by the lowercased company alias, so each
        /// request only touches its own company's data.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Receives the same context as the write operations and is called before the commit.
        /// </summary>
        private readonly IUseCaseEventLogService _useCaseEventLogService;
        /// <summary>
        /// Names longer than this are silently truncated by Recortar, not rejected.
        /// </summary>
        private const int LargoNombre = 60;
        /// <summary>
        /// Maximum stored length of a line description, also applied by truncation.
        /// </summary>
        private const int LargoObservRenglon = 50;

        public AsientosModeloService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor contextAccessor,
            IUseCaseEventLogService useCaseEventLogService)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _contextAccessor = contextAccessor;
            _useCaseEventLogService = useCaseEventLogService;
        }

        /// <summary>
        /// Returns headers filtered by text, ordered by number and optionally paged, along with the
        /// total match count.
        /// </summary>
        public async Task<AsientosModeloListadoResponseDTO> ListarAsync(
            string filtro,
            int pagina,
            int registrosPorPagina)
        {
            var response = new AsientosModeloListadoResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var query = db.Asientosmodelos
                    .AsNoTracking()
                    .Select(a => new AsientoModeloItemDTO
                    {
                        Numero = a.Numero,
                        Nombre = a.Nombre
                    });

                // The filter is trimmed and uppercased and compared against uppercased names. A
                // numeric filter also matches the exact number: "12" returns entry 12 plus any
                // entry whose name contains "12".
                if (!string.IsNullOrWhiteSpace(filtro))
                {
                    var filtroNormalizado = filtro.Trim().ToUpper();
                    query = int.TryParse(filtroNormalizado, out var numero)
                        ? query.Where(a => a.Numero == numero || a.Nombre.ToUpper().Contains(filtroNormalizado))
                        : query.Where(a => a.Nombre.ToUpper().Contains(filtroNormalizado));
                }

                // Ordering comes before Skip/Take so that pages are stable between calls.
                query = query.OrderBy(a => a.Numero);
                // Counted on the filtered query before paging, so TotalRegistros is the full
                // number of matches, not the page size.
                response.TotalRegistros = await query.CountAsync();

                // With zero or negative page size, every match is returned and Pagina and
                // TotalPaginas keep their DTO defaults.
                if (registrosPorPagina > 0)
                {
                    // Pages below 1 are clamped to 1. A page past the end yields an empty Items
                    // list while the totals stay correct.
                    var paginaNormalizada = pagina < 1 ? 1 : pagina;
                    response.Pagina = paginaNormalizada;
                    // For example, 45 records at 20 per page gives ceil(2.25) = 3 pages. Zero
                    // records still reports 1 page.
                    response.TotalPaginas = Math.Max(1, (int)Math.Ceiling(response.TotalRegistros / (double)registrosPorPagina));
                    query = query
                        .Skip((paginaNormalizada - 1) * registrosPorPagina)
                        .Take(registrosPorPagina);
                }

                response.Items = await query.ToListAsync();
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en AsientosModeloService.ListarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudieron consultar los asientos modelo.", ex);
                return response;
            }
        }
        /// <summary>
        /// Returns null when the alias is missing, the number does not exist, or the query fails,
        /// so callers cannot tell these cases apart.
        /// </summary>
        public async Task<AsientoModeloDetalleDTO> ObtenerDetalleAsync(int numero)
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
                return null;

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var datos = await (from asiento in db.Asientosmodelos.AsNoTracking()
                    where asiento.Numero == numero
                    select new
                    {
                        asiento.Numero,
                        asiento.Nombre
                    }).FirstOrDefaultAsync();

                if (datos == null)
                    return null;

                // Left joins keep lines whose account or cost center has no match. Their names
                // come back null and are handled below.
                var renglones = await (from dato in db.Detasientosmodelos.AsNoTracking()
                    join plan in db.Plancuentas.AsNoTracking() on dato.Cuenta equals plan.Cuenta into cuentaJoin
                    from plan in cuentaJoin.DefaultIfEmpty()
                    join centro in db.Centros_Costo.AsNoTracking() on dato.Cencos equals centro.Numero into centroJoin
                    from centro in centroJoin.DefaultIfEmpty()
                    where dato.Numero == numero
                    orderby dato.Reglon
                    select new
                    {
                        dato.Reglon,
                        dato.Cuenta,
                        dato.Tipo,
                        dato.Monto,
                        dato.Observ,
                        dato.Cencos,
                        NombreCuenta = plan.Descri,
                        NombreCentro = centro.Nombre
                    }).ToListAsync();

                return new AsientoModeloDetalleDTO
                {
                    Numero = datos.Numero,
                    Nombre = datos.Nombre,
                    Renglones = renglones.Select(f =>
                    {
                        // Only "H" counts as credit. Any other stored type, including null, is
                        // shown as debit and reported as "D".
                        bool esHaber = f.Tipo == "H";
                        var nombreCuenta = (f.NombreCuenta ?? "").Trim();

                        // The amount is split into Debe or Haber by type. Credit lines get their
                        // account name prefixed with two spaces, "a" and two spaces, so they
                        // display indented. A null amount becomes 0 in all three amount fields.
                        return new AsientoModeloRenglonDTO
                        {
                            Reglon        = f.Reglon,
                            Cuenta        = f.Cuenta.Trim(),
                            NombreCuenta  = esHaber ? $"  a  {nombreCuenta}" : nombreCuenta,
                            Debe          = esHaber ? 0 : (f.Monto ?? 0),
                            Haber         = esHaber ? (f.Monto ?? 0) : 0,
                            Tipo          = esHaber ? "H" : "D",
                            Monto         = f.Monto ?? 0,
                            Observ        = f.Observ?.Trim(),
                            Cencos        = f.Cencos,
                            NombreCentro  = f.NombreCentro?.Trim()
                        };
                    }).ToList()
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en AsientosModeloService.ObtenerDetalleAsync");
                return null;
            }
        }

        /// <summary>
        /// Only cost centers whose Deshab is not true are returned, so null counts as enabled.
        /// Failures return an object with Success false and no list.
        /// </summary>
        public async Task<AsientosModeloLookupsDTO> ObtenerLookupsAsync()
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
                return new AsientosModeloLookupsDTO { Success = false };

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                return new AsientosModeloLookupsDTO
                {
                    CentrosCosto = await db.Centros_Costo
                        .AsNoTracking()
                        .Where(c => c.Deshab != true)
                        .OrderBy(c => c.Numero)
                        .Select(c => new ContabilidadLookupItemDTO
                        {
                            Numero = c.Numero,
                            Nombre = c.Nombre ?? ""
                        })
                        .ToListAsync()
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en AsientosModeloService.ObtenerLookupsAsync");
                return new AsientosModeloLookupsDTO { Success = false };
            }
        }

        /// <summary>
        /// Lists enabled accounts that can take entries. Accounts whose code ends in "0000" are
        /// excluded, matching the "imputable" rule in ValidarRequest.
        /// </summary>
        public async Task<List<AsientoModeloCuentaLookupDTO>> BuscarCuentasImputablesAsync(string filtro)
        {
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
                return new List<AsientoModeloCuentaLookupDTO>();

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var query = db.Plancuentas
                    .AsNoTracking()
                    .Where(p => p.Habili == true && !p.Cuenta.EndsWith("0000"));

                if (!string.IsNullOrWhiteSpace(filtro))
                {
                    var filtroNormalizado = filtro.Trim().ToUpper();
                    // The filter matches either the account code or the description,
                    // case-insensitively, through uppercasing both sides.
                    query = query.Where(p => p.Cuenta.ToUpper().Contains(filtroNormalizado) ||
                        p.Descri.ToUpper().Contains(filtroNormalizado));
                }

                // Only the two columns are loaded. Trimming and FormatearCuenta then run in memory
                // on the fetched rows.
                var cuentas = await query
                    .OrderBy(p => p.Cuenta)
                    .Select(p => new
                    {
                        p.Cuenta,
                        p.Descri
                    })
                    .ToListAsync();

                return cuentas.Select(p => new AsientoModeloCuentaLookupDTO
                {
                    Cuenta = p.Cuenta.Trim(),
                    CuentaFormateada = FormatearCuenta(p.Cuenta),
                    Descri = p.Descri.Trim()
                }).ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en AsientosModeloService.BuscarCuentasImputablesAsync");
                return new List<AsientoModeloCuentaLookupDTO>();
            }
        }

        /// <summary>
        /// Creates a new entry with the next free number. Validation runs before any database
        /// access, so invalid input never opens a context.
        /// </summary>
        public async Task<AsientoModeloResponseDTO> GrabarAsync(AsientoModeloGrabarRequestDTO request)
        {
            var response = new AsientoModeloResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            var errorValidacion = ValidarRequest(request);
            if (errorValidacion != null)
            {
                response.Success = false;
                response.Error = CreateParameterError(errorValidacion);
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The execution strategy runs the whole transactional block as one unit. If it
                // retries, everything from BeginTransactionAsync onward is replayed.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();
                    // The next number is the current maximum plus one, or 1 for an empty table.
                    // For example, a maximum of 37 gives 38. It is read inside the transaction,
                    // before inserting.
                    var numero = (await db.Asientosmodelos.MaxAsync(a => (int?)a.Numero) ?? 0) + 1;
                    db.Asientosmodelos.Add(new AsientosmodelosModel
                    {
                        Numero = numero,
                        Nombre = Recortar(request.Nombre.Trim(), LargoNombre)
                    });

                    // Lines are numbered 1, 2, 3… in request order under the new header number.
                    AgregarRenglones(db, numero, request.Renglones);
                    await db.SaveChangesAsync();
                    // The user id falls back to 0 when the claim is absent. The log call happens
                    // before the commit, so it runs inside the open transaction.
                    await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
                        db,
                        TryGetUsuariFromJwt(),
                        $"Alta asiento modelo {numero} - {request.Nombre.Trim()}",
                        numero);
                    await tx.CommitAsync();

                    // NumeroGenerado is set only after a successful commit.
                    response.NumeroGenerado = numero;
                    response.Mensaje = "Asiento Modelo Agregado!";
                    return response;
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en AsientosModeloService.GrabarAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo completar la grabación del asiento modelo.", ex);
                return response;
            }
        }

        /// <summary>
        /// Replaces the name and all lines of an existing entry. Lines are deleted and rewritten
        /// rather than updated one by one.
        /// </summary>
        public async Task<AsientoModeloResponseDTO> ModificarAsync(AsientoModeloGrabarRequestDTO request)
        {
            var response = new AsientoModeloResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            var errorValidacion = ValidarRequest(request);
            if (errorValidacion != null)
            {
                response.Success = false;
                response.Error = CreateParameterError(errorValidacion);
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // Loaded tracked and before the transaction, so the name change below is picked up
                // by SaveChangesAsync. A missing entry returns not-found without opening a
                // transaction.
                var entity = await db.Asientosmodelos.FirstOrDefaultAsync(a => a.Numero == request.Numero);
                if (entity == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el asiento modelo a modificar.");
                    return response;
                }

                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();
                    entity.Nombre = Recortar(request.Nombre.Trim(), LargoNombre);
                    await db.Detasientosmodelos.Where(d => d.Numero == request.Numero).ExecuteDeleteAsync();
                    AgregarRenglones(db, request.Numero, request.Renglones);

                    await db.SaveChangesAsync();
                    await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
                        db,
                        TryGetUsuariFromJwt(),
                        $"Modificación asiento modelo {request.Numero} - {request.Nombre.Trim()}",
                        request.Numero);
                    await tx.CommitAsync();

                    response.Mensaje = "Asiento Modelo Modificado!";
                    return response;
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en AsientosModeloService.ModificarAsync para {Numero}", request.Numero);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo completar la actualización del asiento modelo.", ex);
                return response;
            }
        }

        /// <summary>
        /// Deletes the lines first, then the header, in one transaction. If either step fails,
        /// neither is committed.
        /// </summary>
        public async Task<AsientoModeloResponseDTO> EliminarAsync(int numero)
        {
            var response = new AsientoModeloResponseDTO();
            var alias = TryGetAliasFromJwt();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var entity = await db.Asientosmodelos.FirstOrDefaultAsync(a => a.Numero == numero);
                if (entity == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el asiento modelo a eliminar.");
                    return response;
                }

                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();
                    // Bulk delete of all lines of this entry, done before removing the header so
                    // no lines remain pointing at a deleted number.
                    await db.Detasientosmodelos.Where(d => d.Numero == numero).ExecuteDeleteAsync();
                    db.Asientosmodelos.Remove(entity);
                    await db.SaveChangesAsync();
                    // entity.Nombre is still readable here because the removed entity stays in
                    // memory after SaveChangesAsync.
                    await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
                        db,
                        TryGetUsuariFromJwt(),
                        $"Baja asiento modelo {numero} - {entity.Nombre.Trim()}",
                        numero);
                    await tx.CommitAsync();

                    response.Mensaje = "Asiento Modelo Eliminado!";
                    return response;
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en AsientosModeloService.EliminarAsync para {Numero}", numero);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo eliminar el asiento modelo.", ex);
                return response;
            }
        }

        /// <summary>
        /// Returns the first error message found, or null when the request is acceptable. An empty
        /// line list passes. Amounts and debit/credit balance are not checked.
        /// </summary>
        private static string? ValidarRequest(AsientoModeloGrabarRequestDTO request)
        {
            if (string.IsNullOrWhiteSpace(request.Nombre))
                return "Ingrese el concepto del asiento modelo.";

            foreach (var renglon in request.Renglones)
            {
                // Dots are stripped before checking, so "1.01.01.001.0001" becomes "101010010001",
                // which has 12 digits and passes.
                var cuenta = (renglon.Cuenta ?? "").Trim().Replace(".", "");
                if (cuenta.Length != 12 || !cuenta.All(char.IsDigit))
                    return "No puede haber renglones sin Cuentas.";

                // The last four digits must not all be zero. For example, "101010010000" is a
                // grouping account and is rejected.
                if (cuenta[8..] == "0000")
                    return "La cuenta debe ser imputable.";
                // The comparison is case-sensitive, so "d" or "h" is rejected.
                if (renglon.Tipo != "D" && renglon.Tipo != "H")
                    return "Todos los renglones deben tener un Debe o un Haber.";
                if (string.IsNullOrWhiteSpace(renglon.Observ))
                    return "No puede haber renglones sin Descripción.";
            }

            return null;
        }

        /// <summary>
        /// Only adds entities to the context. The caller must call SaveChangesAsync inside its
        /// transaction.
        /// </summary>
        private static void AgregarRenglones(
            SabioDbContext.SabioDbContext db,
            int numero,
            List<AsientoModeloRenglonRequestDTO> renglones)
        {
            short numeroSecuencial = 0;
            foreach (var renglon in renglones)
            {
                // Incremented before use, so the first line is numbered 1.
                numeroSecuencial++;
                var observ = renglon.Observ.Trim();
                // The account is stored without dots, in the same form ValidarRequest checked. The
                // description is trimmed and truncated to 50 characters. A cost center of zero or
                // below defaults to 1.
                db.Detasientosmodelos.Add(new DetasientosmodelosModel
                {
                    Numero = numero,
                    Reglon = numeroSecuencial,
                    Cuenta = renglon.Cuenta.Trim().Replace(".", ""),
                    Tipo = renglon.Tipo,
                    Monto = renglon.Monto,
                    Observ = Recortar(observ, LargoObservRenglon),
                    Cencos = renglon.Cencos <= 0 ? (short)1 : renglon.Cencos
                });
            }
        }

        /// <summary>
        /// Cuts to the first largo characters. A 70-character name kept at 60 loses its last 10.
        /// </summary>
        private static string Recortar(string texto, int largo)
        {
            return texto.Length <= largo ? texto : texto[..largo];
        }

        /// <summary>
        /// Inserts dots into 12-character codes as 1-2-2-3-4 groups: "101010010001" becomes
        /// "1.01.01.001.0001". Codes of any other length are returned trimmed but unformatted.
        /// </summary>
        private static string FormatearCuenta(string? cuenta)
        {
            var valor = (cuenta ?? "").Trim();
            return valor.Length == 12
                ? $"{valor[..1]}.{valor[1..3]}.{valor[3..5]}.{valor[5..8]}.{valor[8..]}"
                : valor;
        }

        /// <summary>
        /// Returns the lowercased Alias claim, or null when there is no HTTP context or no such
        /// claim. Callers treat null or empty as unauthorized.
        /// </summary>
        private string? TryGetAliasFromJwt()
        {
            var httpContext = _contextAccessor.HttpContext;
            if (httpContext == null)
                return null;

            var identity = httpContext.User;
            var aliasClaim = identity?.Claims.FirstOrDefault(c => c.Type == "Alias");
            return aliasClaim?.Value?.ToLowerInvariant();
        }

        /// <summary>
        /// Parses the UserId claim as a short. Returns 0 when the claim is missing, not numeric, or
        /// out of range.
        /// </summary>
        private short TryGetUsuariFromJwt()
        {
            var userIdRaw = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            return short.TryParse(userIdRaw, out var userId) ? userId : (short)0;
        }
    }
}
