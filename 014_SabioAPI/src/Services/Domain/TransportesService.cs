/*
 * Lists, reads, creates, modifies and deletes transport records, along with the vehicles (Vehxtra)
 * and drivers (Choxtra) linked to them. The database used depends on the caller's Alias claim.
 * Every method that touches the database first checks that Alias is present. It then opens its own
 * context from the factory and reports failures by setting Success and Error on the response
 * through Fallar, instead of throwing. Create and modify share GrabarAsync, which validates the
 * request and confirms the referenced vehicles and drivers exist. Inside an execution strategy and
 * a transaction, it then writes the transport, replaces its links and appends an event log entry
 * before committing. Delete uses the same strategy-plus-transaction shape, removing link rows
 * before the transport itself.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Transportes;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    public class TransportesService : ServiceErrorBase, ITransportesService
    {
        private IHttpContextAccessor _httpContextAccessor;
        private ISabioDbContextFactory _dbContextFactory;
        private IPkSequenceService _pkSequenceService;
        private IUseCaseEventLogService _useCaseEventLogService;

        public TransportesService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory, IPkSequenceService pkSequenceService, IUseCaseEventLogService useCaseEventLogService)
        {
            _httpContextAccessor = httpContextAccessor;
            _dbContextFactory = sabioDbContextFactory;
            _pkSequenceService = pkSequenceService;
            _useCaseEventLogService = useCaseEventLogService;
        }

        /// <summary>
        /// Reads the "Alias" claim and lowercases it. It yields an empty string when there is no
        /// HttpContext, user or claim, and each method treats that empty value as unauthorized.
        /// Otherwise it is the key passed to the context factory.
        /// </summary>
        private string Alias => _httpContextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? string.Empty;
        /// <summary>
        /// Used only as the user identifier passed to the event log service on delete, create and
        /// modify.
        /// </summary>
        private short UserId => (short)Comunes.FuncionesComunes.NNInt32(_httpContextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value);

        public async Task<TransportesListaResponse> ListarAsync()
        {
            TransportesListaResponse response = new();
            // The Alias check sits outside the try, so an unauthorized call never opens a context.
            if (string.IsNullOrEmpty(Alias)) return Fallar(response, CreateUnauthorizedError());
            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias);
                // The whole table is loaded and sorted in memory by uppercased name, with null
                // names treated as empty. For example, "beta", "Alfa" and null come out as null,
                // "Alfa", "beta".
                List<TransportesModel> filas = await db.Transportes.AsNoTracking().ToListAsync();
                response.Items = filas.OrderBy(t => (t.Nombre ?? "").ToUpperInvariant()).Select(ADto).ToList();
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Transportes.ListarAsync");
                // After a failure the response is returned with Success false. Items is left as
                // the response's constructor set it.
                Fallar(response, CreateGenericError("No se pudo completar la consulta de Transportes.", ex));
            }
            return response;
        }

        public async Task<TransporteDetalleResponse> ObtenerDetalleAsync(int cuenta)
        {
            TransporteDetalleResponse response = new();
            if (string.IsNullOrEmpty(Alias)) return Fallar(response, CreateUnauthorizedError());
            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias);
                // An inner join from link rows to vehicles, filtered by the transport number. Link
                // rows whose vehicle number has no match are dropped. An unknown cuenta gives
                // empty lists rather than an error.
                response.Vehiculos = await db.Vehxtra
                    .AsNoTracking()
                    .Join(db.Vehiculos.AsNoTracking(), vx => vx.Numveh, v => v.Numero,
                        (vx, v) => new { vx, v })
                    .Where(x => x.vx.Numtra == cuenta)
                    .Select(x => new TransporteVehiculoDTO
                    {
                        Numero = x.v.Numero,
                        Descri = x.v.Descri,
                        Patcha = x.v.Patcha
                    })
                    .ToListAsync();

                // Same shape as the vehicle query, joining Choxtra links to Choferes by driver
                // number.
                response.Choferes = await db.Choxtra
                    .AsNoTracking()
                    .Join(db.Choferes.AsNoTracking(), cx => cx.Numcho, c => c.Numero,
                        (cx, c) => new { cx, c })
                    .Where(x => x.cx.Numtra == cuenta)
                    .Select(x => new TransporteChoferDTO
                    {
                        Numero = x.c.Numero,
                        Nombre = x.c.Nombre,
                        Dni = x.c.Dni
                    })
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Transportes.ObtenerDetalleAsync");
                Fallar(response, CreateGenericError("No se pudieron consultar los vehículos y choferes del transporte.", ex));
            }
            return response;
        }

        public async Task<TransporteVehiculoResponse> ObtenerVehiculoAsync(short numero)
        {
            TransporteVehiculoResponse response = new();
            if (string.IsNullOrEmpty(Alias)) return Fallar(response, CreateUnauthorizedError());
            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias);
                // When no vehicle has that number, Vehiculo is null and the response is not marked
                // as failed.
                response.Vehiculo = await db.Vehiculos
                    .AsNoTracking()
                    .Where(v => v.Numero == numero)
                    .Select(v => new TransporteVehiculoDTO
                    {
                        Numero = v.Numero,
                        Descri = v.Descri,
                        Patcha = v.Patcha
                    })
                    .FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Transportes.ObtenerVehiculoAsync");
                Fallar(response, CreateGenericError("No se pudo consultar el vehículo.", ex));
            }
            return response;
        }

        public async Task<TransporteChoferResponse> ObtenerChoferAsync(short numero)
        {
            TransporteChoferResponse response = new();
            if (string.IsNullOrEmpty(Alias)) return Fallar(response, CreateUnauthorizedError());
            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias);
                // As with vehicles, a missing driver leaves Chofer null without setting an error.
                response.Chofer = await db.Choferes
                    .AsNoTracking()
                    .Where(c => c.Numero == numero)
                    .Select(c => new TransporteChoferDTO
                    {
                        Numero = c.Numero,
                        Nombre = c.Nombre,
                        Dni = c.Dni
                    })
                    .FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Transportes.ObtenerChoferAsync");
                Fallar(response, CreateGenericError("No se pudo consultar el chofer.", ex));
            }
            return response;
        }

        /// <summary>
        /// Passes 0 as the number; GrabarAsync treats 0 as the marker for a new record.
        /// </summary>
        public Task<GrabarTransporteResponse> CrearAsync(GrabarTransporteRequest request)
            => GrabarAsync(0, request);

        /// <summary>
        /// Zero or negative numbers are rejected here, because passing 0 on to GrabarAsync would
        /// turn a modify into a create.
        /// </summary>
        public Task<GrabarTransporteResponse> ModificarAsync(int cuenta, GrabarTransporteRequest request)
            => cuenta > 0 ? GrabarAsync(cuenta, request)
                          : Task.FromResult(Fallar(new GrabarTransporteResponse(), CreateParameterError("Falta el número del transporte.")));

        public async Task<GrabarTransporteResponse> EliminarAsync(int cuenta)
        {
            // Cuenta is preset so that even failure responses echo the requested number.
            GrabarTransporteResponse response = new() { Cuenta = cuenta };
            if (string.IsNullOrEmpty(Alias)) return Fallar(response, CreateUnauthorizedError());
            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias);
                // The execution strategy may rerun the whole delegate on transient failures. That
                // is why each attempt clears the change tracker and reloads the transport before
                // doing anything else.
                var strategy = db.Database.CreateExecutionStrategy();
                var elimino = await strategy.ExecuteAsync(async () =>
                {
                    db.ChangeTracker.Clear();
                    TransportesModel? transporte = await db.Transportes
                        .FirstOrDefaultAsync(t => t.Cuenta == cuenta);
                    // Returning false before any transaction is opened is mapped to the not-found
                    // error further down.
                    if (transporte == null) return false;

                    await using var tx = await db.Database.BeginTransactionAsync();

                    // Link rows are deleted and saved before the transport is removed. Both saves
                    // happen inside the same transaction, so if anything throws before the commit,
                    // neither is kept.
                    db.Vehxtra.RemoveRange(await db.Vehxtra.Where(x => x.Numtra == cuenta).ToListAsync());
                    db.Choxtra.RemoveRange(await db.Choxtra.Where(x => x.Numtra == cuenta).ToListAsync());
                    await db.SaveChangesAsync();

                    db.Transportes.Remove(transporte);
                    await db.SaveChangesAsync();

                    // Receives the same context and is awaited before the commit. Once it runs,
                    // the delete is already saved within the transaction.
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, UserId, "ELIMTRANP",
                        "Se eliminó TRANSPORTES", pknume: cuenta);

                    await tx.CommitAsync();
                    return true;
                });
                if (!elimino) return Fallar(response, CreateNotFoundError($"No existe el transporte {cuenta}."));
            }
            catch (DbUpdateException ex)
            {
                Comunes.MyLogger.logger.Warning(ex, "Transportes.EliminarAsync: el transporte {Cuenta} está en uso", cuenta);
                Fallar(response, CreateParameterError("No se pudo eliminar el transporte: está usado en otros registros."));
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Transportes.EliminarAsync");
                Fallar(response, CreateGenericError("No se pudo eliminar el Transporte.", ex));
            }
            return response;
        }

        private async Task<GrabarTransporteResponse> GrabarAsync(int cuenta, GrabarTransporteRequest request)
        {
            GrabarTransporteResponse response = new();
            if (string.IsNullOrEmpty(Alias)) return Fallar(response, CreateUnauthorizedError());

            // A missing Transporte becomes an empty DTO, so the caller gets the "missing name"
            // message rather than a null dereference.
            TransporteDTO datos = request.Transporte ?? new TransporteDTO();
            if (string.IsNullOrWhiteSpace(datos.Nombre))
                return Fallar(response, CreateParameterError("Falta el nombre del transporte."));
            if (string.IsNullOrWhiteSpace(datos.Cuit))
                return Fallar(response, CreateParameterError("Falta el CUIT del transporte."));

            // Non-positive numbers are dropped and duplicates removed. For example, [3, 0, 3, -1,
            // 5] becomes [3, 5]. A list that ends up empty is rejected just below.
            List<short> vehiculos = (request.Vehiculos ?? []).Where(n => n > 0).Distinct().ToList();
            List<short> choferes = (request.Choferes ?? []).Where(n => n > 0).Distinct().ToList();
            if (vehiculos.Count == 0) return Fallar(response, CreateParameterError("Agregue un vehiculo por favor."));
            if (choferes.Count == 0) return Fallar(response, CreateParameterError("Agregue un chofer por favor."));

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(Alias);

                // Existence is checked with one IN query per list, before any transaction. Except
                // then names the gaps. For example, requesting [3, 5, 9] when only 3 and 5 exist
                // fails with "No existen los vehículos: 9.".
                List<short> existentesVeh = await db.Vehiculos.AsNoTracking()
                    .Where(v => vehiculos.Contains(v.Numero)).Select(v => v.Numero).ToListAsync();
                List<short> faltantesVeh = vehiculos.Except(existentesVeh).ToList();
                if (faltantesVeh.Count > 0)
                    return Fallar(response, CreateParameterError("No existen los vehículos: " + string.Join(", ", faltantesVeh) + "."));

                List<short> existentesCho = await db.Choferes.AsNoTracking()
                    .Where(c => choferes.Contains(c.Numero)).Select(c => c.Numero).ToListAsync();
                List<short> faltantesCho = choferes.Except(existentesCho).ToList();
                if (faltantesCho.Count > 0)
                    return Fallar(response, CreateParameterError("No existen los choferes: " + string.Join(", ", faltantesCho) + "."));

                // esAlta is fixed outside the delegate, so every retry attempt takes the same
                // branch.
                bool esAlta = cuenta == 0;
                var strategy = db.Database.CreateExecutionStrategy();
                var cuentaGrabada = await strategy.ExecuteAsync(async () =>
                {
                    // Clearing the tracker keeps a retried attempt from saving entities left over
                    // from the failed one.
                    db.ChangeTracker.Clear();
                    await using var tx = await db.Database.BeginTransactionAsync();

                    TransportesModel? transporte;
                    if (esAlta)
                    {
                        // On create, the key comes from the sequence service using the same
                        // context, inside the open transaction.
                        transporte = new TransportesModel() { Cuenta = await _pkSequenceService.GetNextAsync<TransportesModel>(db) };
                        db.Transportes.Add(transporte);
                    }
                    else
                    {
                        transporte = await db.Transportes.FirstOrDefaultAsync(t => t.Cuenta == cuenta);
                        // Returning 0 disposes the transaction without committing. The caller
                        // turns 0 into a not-found error.
                        if (transporte == null) return 0;
                    }

                    // Cortar trims each text, turns blanks into null and cuts it to the column
                    // width. Nombre and Cuit were validated as non-blank, so they are never null
                    // here. Priori is copied unchanged.
                    transporte.Nombre = Cortar(datos.Nombre, 40);
                    transporte.Cuit = Cortar(datos.Cuit, 13);
                    transporte.Domici = Cortar(datos.Domici, 100);
                    transporte.Locali = Cortar(datos.Locali, 60);
                    transporte.Telefo = Cortar(datos.Telefo, 60);
                    transporte.Salida = Cortar(datos.Salida, 100);
                    transporte.Observ = Cortar(datos.Observ, 1024);
                    transporte.Priori = datos.Priori;
                    transporte.Color = Cortar(datos.Color, 10);

                    // On modify, every existing link for this transport is deleted. The full
                    // request lists are then inserted, so the link set is replaced rather than
                    // merged.
                    if (!esAlta)
                    {
                        db.Vehxtra.RemoveRange(await db.Vehxtra.Where(x => x.Numtra == transporte.Cuenta).ToListAsync());
                        db.Choxtra.RemoveRange(await db.Choxtra.Where(x => x.Numtra == transporte.Cuenta).ToListAsync());
                    }
                    // This first save writes the transport row, including a new one on create, and
                    // flushes the link deletions before the new link rows are added.
                    await db.SaveChangesAsync();

                    foreach (short numero in vehiculos)
                    {
                        db.Vehxtra.Add(new VehxtraModel { Numtra = transporte.Cuenta, Numveh = numero });
                    }
                    foreach (short numero in choferes)
                    {
                        db.Choxtra.Add(new ChoxtraModel { Numtra = transporte.Cuenta, Numcho = numero });
                    }
                    await db.SaveChangesAsync();

                    // For example, a create with vehicles [3, 5] and driver [7] logs "Se agregó
                    // TRANSPORTES", then "VEHXTRA: 3, 5", then "CHOXTRA: 7" on separate
                    // CRLF-delimited lines.
                    string texto = (esAlta ? "Se agregó" : "Se modificó") + " TRANSPORTES"
                        + "\r\nVEHXTRA: " + string.Join(", ", vehiculos)
                        + "\r\nCHOXTRA: " + string.Join(", ", choferes);
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, UserId,
                        esAlta ? "ALTATRANSP" : "MODITRANSP", texto, pknume: transporte.Cuenta);

                    await tx.CommitAsync();
                    return transporte.Cuenta;
                });
                // 0 means the modify target did not exist. Any other value is the saved transport
                // number and is returned to the caller.
                if (cuentaGrabada == 0) return Fallar(response, CreateNotFoundError($"No existe el transporte {cuenta}."));
                response.Cuenta = cuentaGrabada;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en Transportes.GrabarAsync");
                // The message depends on whether the call was a create (cuenta 0) or a modify.
                Fallar(response, CreateGenericError(
                    cuenta == 0 ? "No se pudo grabar el Transporte." : "No se pudo modificar el Transporte.", ex));
            }
            return response;
        }

        /// <summary>
        /// Trims, returns null for empty or whitespace-only input, and truncates to largo
        /// characters. For example, ("  ABC  ", 2) gives "AB" and ("   ", 5) gives null.
        /// </summary>
        private static string? Cortar(string? valor, int largo)
        {
            string? limpio = valor?.Trim();
            if (string.IsNullOrEmpty(limpio)) return null;
            return limpio.Length > largo ? limpio[..largo] : limpio;
        }

        /// <summary>
        /// Maps every stored column one to one; used only when building the list response.
        /// </summary>
        private static TransporteDTO ADto(TransportesModel t) => new()
        {
            Cuenta = t.Cuenta,
            Nombre = t.Nombre,
            Cuit = t.Cuit,
            Domici = t.Domici,
            Locali = t.Locali,
            Telefo = t.Telefo,
            Salida = t.Salida,
            Observ = t.Observ,
            Priori = t.Priori,
            Color = t.Color
        };

        /// <summary>
        /// Marks the same response instance as failed and returns it, so callers can fail and
        /// return in one expression. The generic parameter keeps the concrete response type.
        /// </summary>
        private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
        {
            dto.Success = false;
            dto.Error = error;
            return dto;
        }
    }
}
