/*
 * Serves delivery runs (repartos) for the company named by the caller's Alias claim. It covers a
 * filtered, paged header list, plus create, read, edit, state change and delete, the driver-side
 * list of open deliveries, and delivery confirmation. Public methods build a context for the
 * lowercased alias, validate input and return error DTOs from ServiceErrorBase helpers instead of
 * throwing. Writes run in an EF Core execution strategy around an explicit transaction. Create,
 * edit and state change then push a mapped order state through
 * AplicarEstadosPedidosDelRepartoAsync and roll back if it fails. After commit, affected orders go
 * to EncolarAvisos, which mails customers on a background task.
 */
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using SabioAPI.Interfaces;
using SabioAPI.Services.Mail;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Repartos;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Run headers are stored in Logrepartos and their bultos in Det_Logrepartos, linked by Numrto
    /// to the header Numero. Reads mostly use the V_Repartos view, which returns several rows per
    /// run and per bulto, each with Peso, Volumen and Cantid. Results are therefore grouped back in
    /// memory by run, remito or order.
    /// </summary>
    public class RepartosService : ServiceErrorBase, IRepartosService
    {
        /// <summary>
        /// Builds a context from the alias; each public method disposes the context it creates.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        /// <summary>
        /// Source of the Alias and UserId claims of the current user.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Audit log writer; each call passes the active context, a user number, a text and the run
        /// or order number as reference.
        /// </summary>
        private readonly IUseCaseEventLogService _useCaseEventLogService;
        /// <summary>
        /// Consulted only to decide whether mail notifications are diverted in the Development
        /// environment.
        /// </summary>
        private readonly IHostEnvironment _hostEnvironment;

        public RepartosService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            IUseCaseEventLogService useCaseEventLogService,
            IHostEnvironment hostEnvironment)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _httpContextAccessor = httpContextAccessor;
            _useCaseEventLogService = useCaseEventLogService;
            _hostEnvironment = hostEnvironment;
        }

        /// <summary>
        /// Lists run headers whose Fecha falls in the requested range and that match the supplied
        /// filters. It then builds one header per run with bulto count, weight and volume, sorts
        /// newest first and pages in memory. Filtering happens in SQL, but grouping and paging
        /// happen after loading the matching view rows, so TotalCount counts runs, not view rows.
        /// </summary>
        public async Task<ObtenerCabeceraRepartosResponseDTO> ObtenerCabeceraRepartosAsync(FiltrosRepartosDTO filtros)
        {
            var response = new ObtenerCabeceraRepartosResponseDTO();

            try
            {
                // The claim value is lowercased before it reaches the context factory; an absent
                // or empty alias ends the call as unauthorized before any database access.
                var alias = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                // With no FechaDesde the range starts at midnight 15 days before today; .Date
                // drops any time part sent by the client.
                DateTime fechaDesde = (filtros.FechaDesde ?? DateTime.Today.AddDays(-15)).Date;
                // The upper bound is the last tick of the FechaHasta day, so a run late on that
                // day is still included; FechaHasta D becomes D plus 23:59:59.9999999.
                DateTime fechaHastaEod = (filtros.FechaHasta ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
                // Page numbers below 1 are raised to 1, and page size is clamped to 1..100, so
                // PageSize 0 yields 1 and PageSize 250 yields 100.
                int pagina = Math.Max(1, filtros.Pagina);
                int pageSize = Math.Clamp(filtros.PageSize, 1, 100);

                using var db = _sabioDbContextFactory.CreateDbContext(alias!);
                // Each null filter makes its Where condition true inside the SQL, so only supplied
                // filters narrow the result; Provincia is cast to int to compare with Idprovincia.
                var query = db.V_Repartos
                    .AsNoTracking()
                    .Where(r => r.Fecha >= fechaDesde && r.Fecha <= fechaHastaEod)
                    .Where(r => filtros.Hora == null || r.Hora == filtros.Hora)
                    .Where(r => filtros.Estado == null || r.Estado == filtros.Estado)
                    .Where(r => filtros.Vehiculo == null || r.Vehiculo == filtros.Vehiculo)
                    .Where(r => filtros.Transporte == null || r.Transporte == filtros.Transporte)
                    .Where(r => filtros.Cliente == null || r.Ctacte == filtros.Cliente)
                    .Where(r => filtros.Zona == null || r.Zona == filtros.Zona)
                    .Where(r => filtros.Localidad == null || r.Idlocali == filtros.Localidad)
                    .Where(r => filtros.Provincia == null || r.Idprovincia == (int)filtros.Provincia)
                    .Where(r => filtros.Vendedor == null || r.Vended == filtros.Vendedor)
                    .Where(r => filtros.Repartidor == null || r.Repartidor == filtros.Repartidor);

                // Loads the matching view rows in full, because the per-run totals below need all
                // rows of a run.
                var rows = await query.ToListAsync();

                // Batch lookup de nombres de repartidores
                var idsRepartidor = rows
                    .Where(r => r.Repartidor > 0)
                    .Select(r => r.Repartidor!.Value)
                    .Distinct()
                    .ToList();

                // Driver names are fetched in one query for the distinct positive Repartidor
                // numbers, and the query is skipped when there are none. A user with a blank
                // Nombre is shown by Login.
                Dictionary<short, string> nombresRepartidor = idsRepartidor.Count == 0
                    ? new()
                    : await db.Usuarios
                        .AsNoTracking()
                        .Where(u => idsRepartidor.Contains(u.Numero))
                        .ToDictionaryAsync(u => u.Numero, u => string.IsNullOrWhiteSpace(u.Nombre) ? u.Login : u.Nombre);

                // One group per run number; header fields are taken from the group's first row.
                var grupos = rows
                    .GroupBy(r => r.Numero)
                    .Select(g =>
                    {
                        var first = g.First();
                        // Bultos counts distinct Bulto values rather than rows, since a bulto
                        // spans several item rows.
                        int bultos = g.Select(x => x.Bulto).Distinct().Count();
                        // Weight is summed per bulto: a bulto with a non-zero Peso_Bulto
                        // contributes that value once, otherwise its rows contribute Peso times
                        // Cantid. For example, bulto A with Peso_Bulto 8 gives 8, and bulto B with
                        // Peso_Bulto 0 and rows 2.5×4 and 1×2 gives 12, for a total of 20.
                        decimal peso = g
                            .GroupBy(x => x.Bulto)
                            .Sum(bulto =>
                            {
                                var pesoBulto = bulto.First().Peso_Bulto;
                                return pesoBulto is null or 0
                                    ? bulto.Sum(x => (x.Peso ?? 0m) * (x.Cantid ?? 0))
                                    : pesoBulto.Value;
                            });
                        // Volume has no per-bulto override: each row adds Volumen times Cantid,
                        // with nulls counted as zero.
                        decimal volumen = g.Sum(x => (x.Volumen ?? 0m) * (x.Cantid ?? 0));
                        string? nombreRepartidor = null;
                        // A Repartidor of zero or below gets no name lookup and is reported as
                        // null.
                        if (first.Repartidor is > 0)
                            nombresRepartidor.TryGetValue(first.Repartidor.Value, out nombreRepartidor);

                        return new CabeceraRepartoDTO
                        {
                            Numero = first.Numero,
                            Fecha = first.Fecha,
                            Hora = first.Hora ?? TimeSpan.Zero,
                            Usuari = first.Usuari,
                            Observ = first.Observ,
                            Estado = first.Estado,
                            Nombre_Estado = first.Nombre_Estado,
                            Vehiculo = first.Vehiculo,
                            Chofer = first.Chofer,
                            Transporte = first.Transporte,
                            Repartidor = first.Repartidor is > 0 ? first.Repartidor : null,
                            Nombre_Repartidor = nombreRepartidor,
                            Patcha = first.Patcha,
                            Patalo = first.Patalo,
                            Descri_Vehiculo = first.Descri_Vehiculo,
                            Vehiculo_Pestot = first.Vehiculo_Pestot,
                            Vehiculo_Voltot = first.Vehiculo_Voltot,
                            Nombre_Chofer = first.Nombre_Chofer,
                            Dni_Chofer = first.Dni_Chofer,
                            Nombre_Transporte = first.Nombre_Transporte,
                            Telefono_Transporte = first.Telefono_Transporte,
                            Bultos = bultos,
                            Peso = peso,
                            Volumen = volumen
                        };
                    })
                    .OrderByDescending(r => r.Fecha)
                    .ThenByDescending(r => r.Hora)
                    .ToList();

                // TotalCount and TotalPages refer to runs after grouping; 45 runs with PageSize 20
                // give 3 pages, and page 3 skips 40 and returns 5. An empty result reports 0
                // pages, and a page past the end returns an empty list.
                var total = grupos.Count;
                var totalPages = total == 0 ? 0 : (int)Math.Ceiling(total / (double)pageSize);
                var pageItems = grupos
                    .Skip((pagina - 1) * pageSize)
                    .Take(pageSize)
                    .ToList();

                response.Repartos = pageItems;
                response.TotalCount = total;
                response.Pagina = pagina;
                response.PageSize = pageSize;
                response.TotalPages = totalPages;
                response.Success = true;
                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al obtener cabecera de repartos.", ex);
                // Failures, database errors included, are logged and returned as a generic error
                // instead of propagating to the caller.
                MyLogger.logger.Error(ex, "Error en RepartosService.ObtenerCabeceraRepartosAsync");
                return response;
            }
        }

        /// <summary>
        /// Creates a run from the selected remitos. It checks claims and required fields and
        /// resolves the pending bultos of those remitos. Then, in one transaction, it inserts the
        /// header, logs it, inserts one detail per bulto and cascades the order state. Mail
        /// notifications are queued after commit.
        /// </summary>
        public async Task<CrearRepartoResponseDTO> CrearRepartoAsync(CrearRepartoRequestDTO request)
        {
            var response = new CrearRepartoResponseDTO();
            // Declared outside the try so the finally can dispose it on every exit, including
            // early validation returns and the notification step that runs after the transaction.
            SabioDbContext.SabioDbContext? db = null;

            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var userIdStr = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                // Transport, vehicle and driver numbers must be positive; the repartidor is
                // optional and checked separately.
                if (request.Transporte <= 0 || request.Vehiculo <= 0 || request.Chofer <= 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Transporte, Vehículo y Chofer son obligatorios.");
                    return response;
                }

                if (request.IdRemitos == null || request.IdRemitos.Count == 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Debe seleccionar al menos un remito.");
                    return response;
                }

                // A UserId claim that is absent, unparseable or not positive falls back to user
                // number 1 for the header and audit log.
                short usuari = short.TryParse(userIdStr, out var parsed) && parsed > 0 ? parsed : (short)1;
                // A Repartidor of zero or below is stored as null, and a non-null one must exist
                // in Usuarios.
                var repartidor = NormalizarRepartidor(request.Repartidor);
                db = _sabioDbContextFactory.CreateDbContext(alias!);

                if (!await ValidarRepartidorAsync(db, repartidor))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("El repartidor indicado no existe.");
                    return response;
                }

                // Only bultos that the pending view still offers for these remitos are taken; if
                // none remain, the run is not created.
                var bultos = await ObtenerBultosPendientesAsync(db, request.IdRemitos);

                if (bultos.Count == 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("No se encontraron bultos para los remitos seleccionados.");
                    return response;
                }

                // The new run number is the current maximum plus one, or 1 for an empty table. It
                // is computed before the transaction and reused for header, details, audit log and
                // notification.
                int proximoNumero = await db.Logrepartos.AnyAsync()
                    ? (await db.Logrepartos.MaxAsync(lr => lr.Numero)) + 1
                    : 1;

                var idsNotificar = new List<int>();
                short? estadoNotificar = null;

                // When a retrying execution strategy is configured, EF Core accepts a user-started
                // transaction only inside this delegate, and the delegate may run again from the
                // start after a transient failure.
                var strategy = db.Database.CreateExecutionStrategy();
                await strategy.ExecuteAsync(async () =>
                {
                    await using var transaction = await db.Database.BeginTransactionAsync();
                    try
                    {
                        // New runs start in state 1 and take today's date and the current time of
                        // day from the server clock.
                        var cabecera = new LogrepartosModel
                        {
                            Numero = proximoNumero,
                            Fecha = DateTime.Today,
                            Hora = DateTime.Now.TimeOfDay,
                            Usuari = usuari,
                            Observ = request.Observ ?? string.Empty,
                            Estado = 1,
                            Vehiculo = request.Vehiculo,
                            Chofer = request.Chofer,
                            Transporte = request.Transporte,
                            Repartidor = repartidor
                        };
                        db.Logrepartos.Add(cabecera);

                        // The header is saved before the audit entry and the details are added.
                        await db.SaveChangesAsync();

                        await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
                            db,
                            usuari,
                            "Creación reparto.",
                            proximoNumero,
                            proximoNumero.ToString());

                        // Orden numbers the bultos 1..n in the order ObtenerBultosPendientesAsync
                        // returned them.
                        int orden = 1;
                        foreach (var bulto in bultos)
                        {
                            db.Det_Logrepartos.Add(new Det_LogrepartosModel
                            {
                                Numrto = proximoNumero,
                                Bulto = bulto,
                                Orden = orden++
                            });
                        }

                        // Details must be saved before the cascade, because
                        // AplicarEstadosPedidosDelRepartoAsync finds the run's orders by querying
                        // V_Repartos, which cannot see unsaved entities.
                        await db.SaveChangesAsync();

                        var cascada = await AplicarEstadosPedidosDelRepartoAsync(
                            db, proximoNumero, cabecera.Estado);

                        // A cascade error, such as a configured order state that does not exist,
                        // undoes header, details and log. The return only leaves the delegate, and
                        // the method then reports the error.
                        if (!cascada.Exitoso)
                        {
                            await transaction.RollbackAsync();
                            response.Success = false;
                            response.Error = CreateParameterError(cascada.Error!);
                            return;
                        }

                        await transaction.CommitAsync();
                        response.Success = true;
                        response.NumeroReparto = proximoNumero;
                        response.PedidosActualizados = cascada.Cantidad;
                        idsNotificar = cascada.IdsPedidoCambiados;
                        estadoNotificar = cascada.EstadoPedido;
                    }
                    catch
                    {
                        // Any exception rolls back and rethrows so the execution strategy or the
                        // outer catch handles it.
                        await transaction.RollbackAsync();
                        throw;
                    }
                });

                // Notification runs after commit and outside the transaction, so a mail problem
                // cannot undo the run.
                if (response.Success)
                    await AvisarPedidosDelViajeAsync(db, alias!, proximoNumero, estadoNotificar);

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al crear el reparto.", ex);
                MyLogger.logger.Error(ex, "Error en RepartosService.CrearRepartoAsync");
                return response;
            }
            finally
            {
                db?.Dispose();
            }
        }

        /// <summary>
        /// Deletes a run and its details in one transaction and records a descriptive audit entry
        /// under the ELIMREPART code. It changes no order states and sends no mail.
        /// </summary>
        public async Task<EliminarRepartoResponseDTO> EliminarRepartoAsync(int numero)
        {
            var response = new EliminarRepartoResponseDTO();

            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var userIdStr = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                short usuari = short.TryParse(userIdStr, out var parsed) && parsed > 0 ? parsed : (short)1;

                if (numero <= 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Número de reparto inválido.");
                    return response;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var cabecera = await db.Logrepartos.FirstOrDefaultAsync(l => l.Numero == numero);

                if (cabecera == null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Reparto no encontrado.");
                    return response;
                }

                var strategy = db.Database.CreateExecutionStrategy();
                await strategy.ExecuteAsync(async () =>
                {
                    await using var transaction = await db.Database.BeginTransactionAsync();
                    try
                    {
                        // The audit text is built from the tracked header before it is removed, so
                        // it still carries the run's fields.
                        string obsolmedornLog = BuildObsolmedornLogEliminacionReparto(cabecera, usuari);
                        // Details go first, each step saved separately, so no Det_Logrepartos row
                        // still points at the header when the header is deleted.
                        var detalles = await db.Det_Logrepartos.Where(d => d.Numrto == numero).ToListAsync();
                        db.Det_Logrepartos.RemoveRange(detalles);
                        await db.SaveChangesAsync();

                        db.Logrepartos.Remove(cabecera);
                        await db.SaveChangesAsync();

                        await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                            db,
                            usuari,
                            "ELIMREPART",
                            obsolmedornLog,
                            numero,
                            numero.ToString());

                        await transaction.CommitAsync();
                        response.Success = true;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                });

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al eliminar el reparto.", ex);
                MyLogger.logger.Error(ex, "Error en RepartosService.EliminarRepartoAsync");
                return response;
            }
        }

        /// <summary>
        /// Sets a run's state to request.NuevoEstado after checking that the run and the state
        /// exist in Estados_Logrepartos. It then cascades the mapped order state in the same
        /// transaction and queues mail after commit. The response carries the state name.
        /// </summary>
        public async Task<ActualizarEstadoRepartoResponseDTO> ActualizarEstadoRepartoAsync(int numero, ActualizarEstadoRepartoRequestDTO request)
        {
            var response = new ActualizarEstadoRepartoResponseDTO();
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    // In this method an absent alias is reported as a generic error rather than as
                    // unauthorized.
                    response.Error = CreateGenericError("No se pudo identificar la empresa.");
                    return response;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var reparto = await db.Logrepartos.FirstOrDefaultAsync(r => r.Numero == numero);
                if (reparto == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("El reparto no fue encontrado.");
                    return response;
                }

                var estado = await db.Estados_Logrepartos.FirstOrDefaultAsync(e => e.Numero == request.NuevoEstado);
                if (estado == null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("El estado especificado no existe.");
                    return response;
                }

                var strategy = db.Database.CreateExecutionStrategy();
                List<int> idsNotificar = new();
                short? estadoNotificar = null;
                await strategy.ExecuteAsync(async () =>
                {
                    await using var transaction = await db.Database.BeginTransactionAsync();
                    try
                    {
                        // The new run state is saved first; the cascade receives the same state
                        // directly as its argument.
                        reparto.Estado = request.NuevoEstado;
                        db.Logrepartos.Update(reparto);
                        await db.SaveChangesAsync();

                        var cascada = await AplicarEstadosPedidosDelRepartoAsync(
                            db, numero, request.NuevoEstado);

                        if (!cascada.Exitoso)
                        {
                            await transaction.RollbackAsync();
                            response.Success = false;
                            response.Error = CreateParameterError(cascada.Error!);
                            return;
                        }

                        await transaction.CommitAsync();
                        response.Success = true;
                        response.NumeroReparto = numero;
                        response.NombreEstado = estado.Nombre;
                        response.PedidosActualizados = cascada.Cantidad;
                        idsNotificar = cascada.IdsPedidoCambiados;
                        estadoNotificar = cascada.EstadoPedido;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                });

                // Notification follows only a committed change; a failed cascade leaves Success
                // false.
                if (response.Success)
                    await AvisarPedidosDelViajeAsync(db, alias, numero, estadoNotificar);
                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al actualizar el estado del reparto.", ex);
                MyLogger.logger.Error(ex, "Error en RepartosService.ActualizarEstadoRepartoAsync");
                return response;
            }
        }

        /// <summary>
        /// Returns one run's header fields and its remitos with bulto, weight and volume totals.
        /// Nombre_Estado is null when the header's state has no row in Estados_Logrepartos.
        /// </summary>
        public async Task<ObtenerRepartoResponseDTO> ObtenerRepartoAsync(int numero)
        {
            var response = new ObtenerRepartoResponseDTO();

            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                if (numero <= 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Número de reparto inválido.");
                    return response;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias!);
                var cabecera = await db.Logrepartos
                    .AsNoTracking()
                    .FirstOrDefaultAsync(l => l.Numero == numero);

                if (cabecera == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("Reparto no encontrado.");
                    return response;
                }

                var nombreEstado = await db.Estados_Logrepartos
                    .AsNoTracking()
                    .Where(e => e.Numero == cabecera.Estado)
                    .Select(e => e.Nombre)
                    .FirstOrDefaultAsync();

                // Rows without Idremito are excluded because AgruparRemitosDesdeVRepartos groups
                // on Idremito.Value.
                var rows = await db.V_Repartos
                    .AsNoTracking()
                    .Where(r => r.Numero == numero && r.Idremito != null)
                    .ToListAsync();

                response.Numero = cabecera.Numero;
                response.Fecha = cabecera.Fecha;
                response.Hora = cabecera.Hora;
                response.Estado = cabecera.Estado;
                response.Nombre_Estado = nombreEstado;
                response.Transporte = cabecera.Transporte;
                response.Vehiculo = cabecera.Vehiculo;
                response.Chofer = cabecera.Chofer;
                // A stored Repartidor of zero or below is reported as null.
                response.Repartidor = cabecera.Repartidor is > 0 ? cabecera.Repartidor : null;
                response.Observ = cabecera.Observ;
                response.Remitos = AgruparRemitosDesdeVRepartos(rows);
                response.Success = true;
                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al obtener el reparto.", ex);
                MyLogger.logger.Error(ex, "Error en RepartosService.ObtenerRepartoAsync");
                return response;
            }
        }

        /// <summary>
        /// Edits a run's transport, vehicle, driver, repartidor and observation and rebuilds its
        /// detail list from the selected remitos. The run number and state stay the same, and
        /// bultos of remitos left out of the request are dropped from the run.
        /// </summary>
        public async Task<ActualizarRepartoResponseDTO> ActualizarRepartoAsync(int numero, ActualizarRepartoRequestDTO request)
        {
            var response = new ActualizarRepartoResponseDTO();

            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var userIdStr = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                if (numero <= 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Número de reparto inválido.");
                    return response;
                }

                if (request.Transporte <= 0 || request.Vehiculo <= 0 || request.Chofer <= 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Transporte, Vehículo y Chofer son obligatorios.");
                    return response;
                }

                if (request.IdRemitos == null || request.IdRemitos.Count == 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Debe seleccionar al menos un remito.");
                    return response;
                }

                short usuari = short.TryParse(userIdStr, out var parsed) && parsed > 0 ? parsed : (short)1;
                var repartidor = NormalizarRepartidor(request.Repartidor);
                // Duplicate remito ids are removed before they are used in queries.
                List<int> idRemitos = request.IdRemitos.Distinct().ToList();

                using var db = _sabioDbContextFactory.CreateDbContext(alias!);
                if (!await ValidarRepartidorAsync(db, repartidor))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("El repartidor indicado no existe.");
                    return response;
                }

                var cabecera = await db.Logrepartos.FirstOrDefaultAsync(l => l.Numero == numero);

                if (cabecera == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("Reparto no encontrado.");
                    return response;
                }

                // Bultos ya asignados a este reparto
                var bultosEnReparto = await db.V_Repartos.AsNoTracking()
                    .Where(r => r.Numero == numero && r.Idremito != null && idRemitos.Contains(r.Idremito!.Value))
                    .Select(r => r.Bulto)
                    .Distinct()
                    .ToListAsync();

                // Adds the bultos of the selected remitos that V_Repartos_Pendientes still offers,
                // which covers remitos newly added to the run; bultos already linked to this run
                // are gathered by the query above, since the pending view may not list them.
                var bultosNuevos = await ObtenerBultosPendientesAsync(db, idRemitos);

                // Union keeps the already linked bultos first, then the new ones, without
                // duplicates; this order becomes the new Orden sequence.
                var bultos = bultosEnReparto.Union(bultosNuevos).Distinct().ToList();

                // An empty list stops the edit before anything is written.
                if (bultos.Count == 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("No se encontraron bultos para los remitos seleccionados.");
                    return response;
                }

                var strategy = db.Database.CreateExecutionStrategy();
                List<int> idsNotificar = new();
                short? estadoNotificar = null;
                await strategy.ExecuteAsync(async () =>
                {
                    await using var transaction = await db.Database.BeginTransactionAsync();
                    try
                    {
                        cabecera.Transporte = request.Transporte;
                        cabecera.Vehiculo = request.Vehiculo;
                        cabecera.Chofer = request.Chofer;
                        cabecera.Repartidor = repartidor;
                        cabecera.Observ = request.Observ ?? string.Empty;
                        db.Logrepartos.Update(cabecera);
                        await db.SaveChangesAsync();

                        // Existing details are deleted and rewritten with fresh Orden values 1..n
                        // rather than compared one by one.
                        var detalles = await db.Det_Logrepartos.Where(d => d.Numrto == numero).ToListAsync();
                        db.Det_Logrepartos.RemoveRange(detalles);
                        await db.SaveChangesAsync();

                        int orden = 1;
                        foreach (var bulto in bultos)
                        {
                            db.Det_Logrepartos.Add(new Det_LogrepartosModel
                            {
                                Numrto = numero,
                                Bulto = bulto,
                                Orden = orden++
                            });
                        }

                        await db.SaveChangesAsync();

                        // The cascade uses the run's current state, so orders from newly added
                        // remitos receive the same mapped state as the rest of the run.
                        var cascada = await AplicarEstadosPedidosDelRepartoAsync(
                            db, numero, cabecera.Estado);

                        if (!cascada.Exitoso)
                        {
                            await transaction.RollbackAsync();
                            response.Success = false;
                            response.Error = CreateParameterError(cascada.Error!);
                            return;
                        }

                        // The audit entry is written only after the cascade has succeeded.
                        await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                            db,
                            usuari,
                            "EDITREPART",
                            $"Edición reparto Nº {numero}.",
                            numero,
                            numero.ToString());

                        await transaction.CommitAsync();
                        response.Success = true;
                        response.NumeroReparto = numero;
                        response.PedidosActualizados = cascada.Cantidad;
                        idsNotificar = cascada.IdsPedidoCambiados;
                        estadoNotificar = cascada.EstadoPedido;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                });

                if (response.Success)
                    await AvisarPedidosDelViajeAsync(db, alias!, numero, estadoNotificar);

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al actualizar el reparto.", ex);
                MyLogger.logger.Error(ex, "Error en RepartosService.ActualizarRepartoAsync");
                return response;
            }
        }

        /// <summary>
        /// Resolves which bultos of the given remitos are still pending. It first collects linked
        /// document numbers. For each Detmovnoconart row of a selected remito whose Ctrcom differs
        /// from its own Numint, it joins the row whose Numint equals that Ctrcom and takes that
        /// row's Numero. For example, remito 500 with a row whose Ctrcom points at a row of
        /// document 320 yields 320.
        /// </summary>
        private static async Task<List<int>> ObtenerBultosPendientesAsync(SabioDbContext.SabioDbContext db, List<int> idRemitos)
        {
            var idsPedidoDirecto = await db.Detmovnoconart
                .AsNoTracking()
                .Where(dnrem => idRemitos.Contains(dnrem.Numero) && dnrem.Numint != dnrem.Ctrcom)
                .Join(db.Detmovnoconart.AsNoTracking(),
                    dnrem => dnrem.Ctrcom,
                    dn => dn.Numint,
                    (dnrem, dn) => dn.Numero)
                .Distinct()
                .ToListAsync();

            // The candidate order ids are the remito ids plus the linked numbers, so {500} and
            // {320} give {500, 320}, and a pending row qualifies when its Idpedido is either.
            var idsPedido = idRemitos.Union(idsPedidoDirecto).ToList();

            // A pending row must also belong to one of the selected remitos, so bultos of other
            // remitos of the same order are excluded. The result is a distinct list of bulto ids
            // with no defined order.
            var bultos = await db.V_Repartos_Pendientes
                .AsNoTracking()
                .Where(r => r.Idpedido != null && idsPedido.Contains(r.Idpedido.Value)
                         && r.Idremito != null && idRemitos.Contains(r.Idremito.Value))
                .Select(r => r.Bulto)
                .Distinct()
                .ToListAsync();

            return bultos;
        }

        /// <summary>
        /// Maps a run state to an order state through the ESTADOSREP parameter and writes it to the
        /// run's orders on the caller's context, inside the caller's open transaction. It returns
        /// success with nothing changed when the configuration is inactive or has no mapping for
        /// the state. It returns failure when the mapped state is not in Estadosnocon. Otherwise it
        /// returns the count and ids of orders whose state changed, plus the mapped state.
        /// </summary>
        private static async Task<(bool Exitoso, string? Error, int Cantidad, List<int> IdsPedidoCambiados, short? EstadoPedido)> AplicarEstadosPedidosDelRepartoAsync(
            SabioDbContext.SabioDbContext db,
            int numeroReparto,
            short estadoLog)
        {
            // Empty list handed back by the early exits.
            var vacio = new List<int>();
            var parametro = await db.Parametros
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Codigo == "ESTADOSREP");
            var cfg = EstadosRepartoConfig.Leer(parametro);
            if (!cfg.Activo)
                return (true, null, 0, vacio, null);

            short? estadoPedido = cfg.EstadoPedidoPara(estadoLog);
            if (estadoPedido == null)
                return (true, null, 0, vacio, null);

            var existe = await db.Estadosnocon
                .AsNoTracking()
                .AnyAsync(e => e.Numero == estadoPedido.Value);
            // This failure result is what makes the callers roll back the whole run change.
            if (!existe)
                return (false, $"El estado de pedido {estadoPedido.Value} configurado en ESTADOSREP no existe.", 0, vacio, estadoPedido);

            // Orders are read back from V_Repartos, so the run's details must already be saved for
            // them to be found.
            var idsPedido = await db.V_Repartos
                .AsNoTracking()
                .Where(r => r.Numero == numeroReparto && r.Idpedido != null && r.Idpedido > 0)
                .Select(r => r.Idpedido!.Value)
                .Distinct()
                .ToListAsync();

            // A run with no orders still returns the mapped state, so callers go on to the
            // notification step, which then finds no orders.
            if (idsPedido.Count == 0)
                return (true, null, 0, vacio, estadoPedido);

            // Loaded with tracking so the state assignments below are written by SaveChangesAsync.
            var pedidos = await db.Movnocontables
                .Where(m => idsPedido.Contains(m.Numint))
                .ToListAsync();

            var idsCambiados = new List<int>();
            foreach (var pedido in pedidos)
            {
                // Orders already in the target state are left alone and not counted; three orders
                // with one already there give Cantidad 2.
                if (pedido.Estado != estadoPedido.Value)
                {
                    pedido.Estado = estadoPedido.Value;
                    idsCambiados.Add(pedido.Numint);
                }
            }

            // Saves only when some order changed.
            if (idsCambiados.Count > 0)
                await db.SaveChangesAsync();

            return (true, null, idsCambiados.Count, idsCambiados, estadoPedido);
        }

        /// <summary>
        /// Builds one remito summary per Idremito from V_Repartos rows, all of which must have a
        /// non-null Idremito. Weight and volume follow the same per-bulto rule as the run headers,
        /// and remitos are sorted by order date, newest first.
        /// </summary>
        private static List<CabeceraRemitoPendienteDTO> AgruparRemitosDesdeVRepartos(List<V_RepartosModel> rows)
        {
            return rows
                .GroupBy(r => r.Idremito!.Value)
                .Select(g =>
                {
                    var first = g.First();
                    var bultos = g.Select(x => x.Bulto).Distinct().Count();
                    var peso = g
                        .GroupBy(x => x.Bulto)
                        .Sum(bulto =>
                        {
                            var pesoBulto = bulto.First().Peso_Bulto;
                            return pesoBulto is null or 0
                                ? bulto.Sum(x => (x.Peso ?? 0m) * (x.Cantid ?? 0))
                                : pesoBulto.Value;
                        });
                    var volumen = g.Sum(x => (x.Volumen ?? 0m) * (x.Cantid ?? 0));

                    return new CabeceraRemitoPendienteDTO
                    {
                        Idremito = first.Idremito!.Value,
                        Compro_Remito = first.Compro_Remito,
                        Nrocom_Remito = first.Nrocom_Remito,
                        Idpedido = first.Idpedido,
                        Compro = first.Compro,
                        Nrocom = first.Nrocom,
                        Ctacte = first.Ctacte,
                        Fecha_Pedido = first.Fecha_Pedido,
                        Atenci = first.Atenci,
                        Obsolmedorn_Pedido = first.Obsolmedorn_Pedido,
                        Cliente = first.Cliente,
                        Zona = first.Zona,
                        Nombre_Zona = first.Nombre_Zona,
                        Domici = first.Domici,
                        Barrio = first.Barrio,
                        Idlocali = first.Idlocali,
                        Localidad = first.Localidad,
                        Idprovincia = first.Idprovincia,
                        Provincia = first.Provincia,
                        Codpos = first.Codpos,
                        Telefo = first.Telefo,
                        Movil = first.Movil,
                        Identi = first.Identi,
                        Cuit = first.Cuit,
                        Vended = first.Vended,
                        Nombre_Vendedor = first.Nombre_Vendedor,
                        Bultos = bultos,
                        Peso = peso,
                        Volumen = volumen
                    };
                })
                .OrderByDescending(r => r.Fecha_Pedido)
                .ToList();
        }

        /// <summary>
        /// Builds the deletion audit text as one line of labeled fields, so the log keeps the run's
        /// data after its rows are gone.
        /// </summary>
        private static string BuildObsolmedornLogEliminacionReparto(
            LogrepartosModel cabecera,
            short usuariElimina)
        {
            // A blank observation is replaced by a placeholder text.
            string observCabecera = string.IsNullOrWhiteSpace(cabecera.Observ)
                ? "(sin observación)"
                : cabecera.Observ.Trim();

            // The escaped custom TimeSpan format prints hours, minutes and seconds, such as
            // 14:05:09; a days component is not printed.
            string hora = cabecera.Hora.ToString(@"hh\:mm\:ss");
            // A Repartidor that is null, zero or below prints as unassigned.
            string repartidor = cabecera.Repartidor is > 0 ? cabecera.Repartidor.ToString()! : "(sin asignar)";
            return $"Eliminación reparto. Nº {cabecera.Numero}; Fecha {cabecera.Fecha:dd/MM/yyyy}; Hora {hora}; " +
                   $"Usuario cabecera: {cabecera.Usuari}; Usuario que elimina: {usuariElimina}; " +
                   $"Observación cabecera: {observCabecera}; Transporte: {cabecera.Transporte}; " +
                   $"Vehículo: {cabecera.Vehiculo}; Chofer: {cabecera.Chofer}; " +
                   $"Repartidor: {repartidor}.";
        }

        /// <summary>
        /// Treats zero, negatives and null alike as no repartidor; 0 gives null and 7 gives 7.
        /// </summary>
        private static short? NormalizarRepartidor(short? valor) =>
            valor is > 0 ? valor : null;

        /// <summary>
        /// No repartidor is accepted; otherwise the number must match a Usuarios.Numero.
        /// </summary>
        private static async Task<bool> ValidarRepartidorAsync(SabioDbContext.SabioDbContext db, short? repartidor)
        {
            if (repartidor == null || repartidor <= 0)
                return true;

            return await db.Usuarios.AsNoTracking().AnyAsync(u => u.Numero == repartidor.Value);
        }

        // ---------------------------------------------------------------
        // Entregas del chofer
        // ---------------------------------------------------------------

        public async Task<ObtenerMisEntregasResponseDTO> ObtenerMisEntregasAsync()
        {
            // Lists the current user's open deliveries. These are orders in runs whose driver is
            // linked to the user through Choxusuario, or whose Repartidor is the user. There is
            // one entry per order with its current state, and orders already in the configured
            // delivered state are left out.
            var response = new ObtenerMisEntregasResponseDTO();
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                // No fallback user applies here: an absent or non-positive UserId ends the call as
                // unauthorized.
                var userId = GetUserId();
                if (string.IsNullOrEmpty(alias) || userId == null)
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Only PedidoEntregado is used here, to hide finished orders; the Activo flag is
                // not checked.
                var cfg = await LeerConfigRepartoAsync(db);

                var choferes = await db.Choxusuario.AsNoTracking()
                    .Where(x => x.Usuario == userId.Value)
                    .Select(x => x.Chofer)
                    .ToListAsync();

                var filas = db.V_Repartos.AsNoTracking()
                    .Where(r => r.Idpedido != null && r.Idpedido > 0);
                // With linked drivers, a row matches by driver or by repartidor; without them,
                // only the repartidor match applies.
                if (choferes.Count > 0)
                    filas = filas.Where(r => choferes.Contains(r.Chofer)
                                          || r.Repartidor == userId.Value);
                else
                    filas = filas.Where(r => r.Repartidor == userId.Value);

                var rows = await filas.ToListAsync();

                var idsPedido = rows.Select(r => r.Idpedido!.Value).Distinct().ToList();
                // Having no orders is still a success, with Entregas left at its default.
                if (idsPedido.Count == 0)
                {
                    response.Success = true;
                    return response;
                }

                var pedidos = await db.Movnocontables.AsNoTracking()
                    .Where(m => idsPedido.Contains(m.Numint))
                    .Select(m => new { m.Numint, m.Estado })
                    .ToListAsync();
                // Current state per order number, used while building the entries.
                var estadoPorPedido = pedidos.ToDictionary(p => p.Numint, p => p.Estado);

                // All order state names are loaded at once for the lookups below.
                var nombresEstado = await db.Estadosnocon.AsNoTracking()
                    .ToDictionaryAsync(e => e.Numero, e => e.Nombre);

                short? entregado = cfg.PedidoEntregado;

                // Entries are sorted by customer and then order number; the Cast only restores the
                // non-null type after the nulls are filtered.
                response.Entregas = rows
                    .GroupBy(r => r.Idpedido!.Value)
                    .Select(g =>
                    {
                        var first = g.First();
                        // An order not found in Movnocontables gets the default state value.
                        estadoPorPedido.TryGetValue(g.Key, out var estado);
                        // Delivered orders become null and are filtered out below; with no
                        // PedidoEntregado configured, nothing is hidden.
                        if (entregado != null && estado == entregado.Value) return null;
                        nombresEstado.TryGetValue(estado, out var nombreEstado);
                        // NumeroReparto comes from the group's first row, so an order appearing in
                        // several runs reports one of them.
                        return new EntregaChoferDTO
                        {
                            IdPedido = g.Key,
                            NumeroReparto = first.Numero,
                            Compro = first.Compro,
                            Nrocom = first.Nrocom,
                            Cliente = first.Cliente,
                            Domicilio = first.Domici,
                            Localidad = first.Localidad,
                            Bultos = g.Select(x => x.Bulto).Distinct().Count(),
                            EstadoPedido = estado,
                            NombreEstadoPedido = nombreEstado
                        };
                    })
                    .Where(x => x != null)
                    .OrderBy(x => x!.Cliente)
                    .ThenBy(x => x!.IdPedido)
                    .Cast<EntregaChoferDTO>()
                    .ToList();

                response.Success = true;
                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al obtener las entregas del chofer.", ex);
                MyLogger.logger.Error(ex, "Error en RepartosService.ObtenerMisEntregasAsync");
                return response;
            }
        }

        /// <summary>
        /// Marks one order as delivered by the current user, identified by a delivery code that
        /// resolves to an order number. The order must be on a run of one of the user's linked
        /// drivers, or assigned to the user as repartidor. If this completes the run and a finished
        /// state is configured, the run header moves to it too. The customer mail is queued after
        /// commit.
        /// </summary>
        public async Task<ConfirmarEntregaResponseDTO> ConfirmarEntregaAsync(
            ConfirmarEntregaRequestDTO request)
        {
            var response = new ConfirmarEntregaResponseDTO();
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                var userId = GetUserId();
                if (string.IsNullOrEmpty(alias) || userId == null)
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                // The request may be null; CodigoEntregaHelper turns the code into an order
                // number, and any code it rejects ends the call here.
                if (!CodigoEntregaHelper.TryResolverNumint(request?.Codigo, out int idPedido))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("El código de entrega no es válido.");
                    return response;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var cfg = await LeerConfigRepartoAsync(db);
                // Confirmation needs an active ESTADOSREP configuration with a delivered state.
                if (!cfg.Activo || cfg.PedidoEntregado == null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("No hay estados de entrega configurados (ESTADOSREP).");
                    return response;
                }

                // El pedido debe estar en un viaje del chofer.
                var choferes = await db.Choxusuario.AsNoTracking()
                    .Where(x => x.Usuario == userId.Value)
                    .Select(x => x.Chofer)
                    .ToListAsync();
                var viajes = db.V_Repartos.AsNoTracking()
                    .Where(r => r.Idpedido == idPedido);
                // Same access rule as the delivery list: linked driver or repartidor, or only
                // repartidor when the user has no linked drivers.
                viajes = choferes.Count > 0
                    ? viajes.Where(r => choferes.Contains(r.Chofer) || r.Repartidor == userId.Value)
                    : viajes.Where(r => r.Repartidor == userId.Value);
                var gc = await viajes.ToListAsync();
                if (gc.Count == 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Este pedido no está en un viaje asignado a usted.");
                    return response;
                }
                // The run number comes from the first matching row; the query has no ordering, so
                // an order on several runs takes whichever row comes first.
                int numeroReparto = gc[0].Numero;

                // Loaded with tracking because its state is changed in the transaction below.
                var pedido = await db.Movnocontables.FirstOrDefaultAsync(m => m.Numint == idPedido);
                if (pedido == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el pedido.");
                    return response;
                }

                short estadoEntregado = cfg.PedidoEntregado.Value;

                response.IdPedido = idPedido;
                response.NumeroReparto = numeroReparto;
                // The state name is filled before the repeat check, so a repeated confirmation
                // also reports it.
                response.NombreEstadoPedido = await db.Estadosnocon.AsNoTracking()
                    .Where(e => e.Numero == estadoEntregado)
                    .Select(e => e.Nombre)
                    .FirstOrDefaultAsync();

                // A repeated confirmation succeeds with YaEntregado set and writes nothing, logs
                // nothing and sends no mail.
                if (pedido.Estado == estadoEntregado)
                {
                    response.YaEntregado = true;
                    response.Success = true;
                    return response;
                }

                // Viaje entero (para Terminado)
                var idsViaje = await db.V_Repartos.AsNoTracking()
                    .Where(r => r.Numero == numeroReparto && r.Idpedido != null && r.Idpedido > 0)
                    .Select(r => r.Idpedido!.Value)
                    .Distinct()
                    .ToListAsync();

                // Current states of the run's orders, read before the update.
                var estados = await db.Movnocontables.AsNoTracking()
                    .Where(m => idsViaje.Contains(m.Numint))
                    .Select(m => new { m.Numint, m.Estado })
                    .ToListAsync();
                // True when every other order of the run is already delivered, counting this one
                // as delivered. Orders 10, 11 and 12, with 10 and 11 delivered and 12 being
                // confirmed, give true; an empty list gives false.
                bool todosEntregados = estados.Count > 0
                    && estados.All(p => p.Numint == idPedido || p.Estado == estadoEntregado);

                var strategy = db.Database.CreateExecutionStrategy();
                await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();
                    try
                    {
                        pedido.Estado = estadoEntregado;
                        // The run header moves to LogTerminado only when one is configured and the
                        // header is not already in it; ViajeCerrado reports that move.
                        if (todosEntregados && cfg.LogTerminado is short term)
                        {
                            var cabRep = await db.Logrepartos
                                .FirstOrDefaultAsync(r => r.Numero == numeroReparto);
                            if (cabRep != null && cabRep.Estado != term)
                            {
                                cabRep.Estado = term;
                                response.ViajeCerrado = true;
                            }
                        }
                        // One SaveChanges writes the order state and any header change together.
                        await db.SaveChangesAsync();

                        // The audit entry uses the confirming user and references the order
                        // number.
                        await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
                            db, userId.Value,
                            "Confirmar entrega pedido " + idPedido,
                            idPedido, idPedido.ToString());
                        await tx.CommitAsync();
                    }
                    catch
                    {
                        await tx.RollbackAsync();
                        throw;
                    }
                });

                // Only this order is notified, with the delivered state, and only after the
                // transaction has committed.
                response.Success = true;
                // Avisar al cliente por mail.
                EncolarAvisos(alias, new List<int> { idPedido }, estadoEntregado);
                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al confirmar la entrega.", ex);
                MyLogger.logger.Error(ex, "Error en RepartosService.ConfirmarEntregaAsync");
                return response;
            }
        }

        /// <summary>
        /// Tras aplicar el estado a los pedidos de un reparto, encola el aviso
        /// por mail a sus clientes.
        /// </summary>
        private async Task AvisarPedidosDelViajeAsync(
            SabioDbContext.SabioDbContext db, string alias, int numeroReparto, short? estadoPedido)
        {
            // Nothing is sent when no order state was mapped or the run number is not positive.
            if (estadoPedido == null || numeroReparto <= 0)
                return;

            // Re-reads the run's orders, so customers are notified even when their order already
            // had the state and was not counted as changed.
            var idsPedido = await db.V_Repartos.AsNoTracking()
                .Where(r => r.Numero == numeroReparto && r.Idpedido != null && r.Idpedido > 0)
                .Select(r => r.Idpedido!.Value)
                .Distinct()
                .ToListAsync();
            EncolarAvisos(alias, idsPedido, estadoPedido);
        }

        /// <summary>Encola el aviso; no bloquea al llamador.</summary>
        private void EncolarAvisos(string alias, List<int> ids, short? estadoPedido)
        {
            // No alias, no orders or no state means no mail.
            if (string.IsNullOrEmpty(alias) || ids.Count == 0 || estadoPedido == null)
                return;

            // The ids are copied so the background task does not share the caller's list.
            var idsCopia = ids.ToList();
            // En desarrollo, los avisos se desvían.
            bool desviar = _hostEnvironment.IsDevelopment();
            // The task is not awaited, so the response returns without waiting for mail, and
            // failures are only logged as warnings. It opens its own context because the request's
            // context is disposed when the calling method returns.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var dbMail = _sabioDbContextFactory.CreateDbContext(alias);
                    await PedidoEstadoEntregaMail.NotificarAsync(dbMail, alias, idsCopia, estadoPedido, desviar);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "PedidoEstadoEntregaMail: fallo en background alias {Alias}", alias);
                }
            });
        }

        /// <summary>
        /// Returns the UserId claim as a positive short, or null when the claim is absent,
        /// unparseable or not positive; "12" gives 12 and "0" gives null.
        /// </summary>
        private short? GetUserId()
        {
            var userIdStr = _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            return short.TryParse(userIdStr, out var uid) && uid > 0 ? uid : null;
        }

        /// <summary>
        /// Reads the ESTADOSREP parameter, which is null when no such row exists, and passes it to
        /// EstadosRepartoConfig.Leer; AplicarEstadosPedidosDelRepartoAsync reads the same parameter
        /// inline.
        /// </summary>
        private static async Task<EstadosRepartoConfig.Config> LeerConfigRepartoAsync(
            SabioDbContext.SabioDbContext db)
        {
            var parametro = await db.Parametros.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Codigo == "ESTADOSREP");
            return EstadosRepartoConfig.Leer(parametro);
        }
    }
}
