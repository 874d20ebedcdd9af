/*
 * Handles manual creation, modification and deletion of accounting entries (asientos) for the
 * company resolved from the caller's alias. Each operation follows the same steps: it checks the
 * alias and then a permission code, opens a context for that alias, and validates the request and
 * the fiscal-year date. It then resolves the responsible user before writing anything. Writes run
 * inside an execution strategy with an explicit transaction, so the header, its detail lines and
 * the use-case log entry commit or roll back together. Any exception that escapes the strategy is
 * logged and turned into a failure response instead of being rethrown.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;


namespace SabioAPI.Services.Domain;

public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{
    /// <summary>Alta manual de asiento. Numeración por secuencia.</summary>
    public async Task<AsientoAccionResponseDTO> GrabarAsientoAsync(AsientoGrabarRequestDTO request)
    {
        // The response object is created before any check, so every early return passes the same
        // instance to Fallo.
        var response = new AsientoAccionResponseDTO();
        var alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
            return Fallo(response, CreateUnauthorizedError("No se pudo identificar la empresa."));

        try
        {
            var tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoAlta);
            if (!tienePermiso)
                return Fallo(response, CreateUnauthorizedError("No tiene permiso para dar de alta asientos."));

            // A null request is replaced with a default DTO, so the checks below run against
            // default values instead of dereferencing null.
            request ??= new AsientoGrabarRequestDTO();
            // Tipo 1 marks automatic entries; they can be edited through ModificarAsientoAsync but
            // never created here.
            if (request.Tipo == 1)
                return Fallo(response, CreateParameterError("No se puede crear manualmente un asiento de tipo automático."));

            using var db = _factory.CreateDbContext(alias);

            // The shared validation returns either an error or the detail lines that are inserted
            // later.
            var (erVal, renglones) = await ValidarAsientoComunAsync(db, request);
            if (erVal is not null) return Fallo(response, erVal);

            var erFecha = await ValidarFechaEjercicioAsync(alias, request.Fecha);
            if (erFecha is not null) return Fallo(response, erFecha);

            // A missing or non-positive Tipo defaults to 2 (for example, 0 becomes 2 and 5 stays
            // 5), and the result must then exist in Tipoasientos.
            var tipo = request.Tipo <= 0 ? (short)2 : request.Tipo;
            var existeTipo = await db.Tipoasientos.AsNoTracking().AnyAsync(t => t.Numero == tipo);
            if (!existeTipo) return Fallo(response, CreateParameterError($"El tipo de asiento {tipo} no existe."));

            var (respon, erResp) = await ObtenerResponAsync(db);
            if (erResp is not null) return Fallo(response, erResp);

            // FirstOrDefaultAsync yields 0 when no user row matches, and the next line treats that
            // the same as an unset deposit.
            var deposi = await db.Usuarios.AsNoTracking().Where(u => u.Numero == respon)
                .Select(u => u.Deposi).FirstOrDefaultAsync();
            // A deposit of 0 falls back to 1, and the same value fills both Deposi and Asidep.
            if (deposi == 0) deposi = 1;

            var concepto = Recortar(request.Concepto.Trim(), LargoConcepto);
            // The budget flag is stored only when it is requested and budget accounting is active;
            // the && skips the lookup when it is not requested.
            var presup = request.Presupuesto && await EsContaPresuActivoAsync(alias);
            var unineg = request.UniNeg <= 0 ? (short)1 : request.UniNeg;

            // The strategy may run the lambda again after a transient failure, so everything
            // inside it must be repeatable from scratch.
            var strategy = db.Database.CreateExecutionStrategy();
            return await strategy.ExecuteAsync(async () =>
            {
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // The number is taken inside the lambda, so a retry asks for it again; one
                    // value serves as Numero, as Asinum and as the key of every detail line.
                    var numero = await _pkSequenceService.GetNextAsync<AsientosModel>(db);

                    db.Asientos.Add(new AsientosModel
                    {
                        Numero = numero,
                        Asinum = numero,
                        Fecha = request.Fecha.Date,
                        Hora = DateTime.Now.TimeOfDay,
                        Concep = concepto,
                        Tipo = tipo,
                        Oculta = request.Oculta,
                        Deposi = deposi,
                        Asidep = deposi,
                        Respon = respon,
                        Unineg = unineg,
                        Fecing = DateTime.Now,
                        Presup = presup
                    });

                    // El DEBE SIEMPRE en el renglón 1.
                    var ordenados = renglones.OrderByDescending(r => r.Tipo == "D" ? r.Monto : 0)
                        .ToList();
                    short reglon = 0;
                    foreach (var r in ordenados)
                    {
                        reglon++;
                        db.Detasientos.Add(new DetasientosModel
                        {
                            Numero = numero,
                            Reglon = reglon,
                            Cuenta = r.Cuenta,
                            Tipo = r.Tipo,
                            Monto = r.Monto,
                            Observ = r.Observ,
                            Cencos = r.Cencos,
                            Tasa = r.Tasa
                        });
                    }

                    // The header and all details are inserted by a single SaveChangesAsync. The
                    // log entry is written after that but before commit, so a logging failure also
                    // rolls back the entry.
                    await db.SaveChangesAsync();
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, respon, PermisoAlta, concepto, numero);
                    await transaction.CommitAsync();

                    // The response is filled only after a successful commit.
                    response.Numero = numero;
                    response.Mensaje = $"Asiento {numero} grabado correctamente.";
                    return response;
                }
                catch (Exception)
                {
                    await transaction.RollbackAsync();
                    // Clearing detaches the added header and detail lines, so a retry does not try
                    // to insert them a second time.
                    db.ChangeTracker.Clear();
                    throw;
                }
            });
        }
        catch (Exception ex)
        {
            // This is reached for errors before the strategy starts or once retries give up; the
            // caller always gets a failure response, never an exception.
            MyLogger.logger.Error(ex, "ContabilidadConsultasService.GrabarAsientoAsync");
            return Fallo(response, ErrorDeGrabacion(ex, "No se pudo grabar el asiento."));
        }
    }

    /// <summary>Modificación manual de un asiento existente.</summary>
    public async Task<AsientoAccionResponseDTO> ModificarAsientoAsync(AsientoModificarRequestDTO request)
    {
        var response = new AsientoAccionResponseDTO();
        var alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
            return Fallo(response, CreateUnauthorizedError("No se pudo identificar la empresa."));

        try
        {
            var tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoModificar);
            if (!tienePermiso)
                return Fallo(response, CreateUnauthorizedError("No tiene permiso para modificar asientos (MODIASIENT)."));

            request ??= new AsientoModificarRequestDTO();

            using var db = _factory.CreateDbContext(alias);

            // The header is loaded with tracking, so the property assignments inside the
            // transaction become an update on SaveChangesAsync.
            var cabecera = await db.Asientos.FirstOrDefaultAsync(a => a.Numero == request.Numero);
            if (cabecera is null)
                return Fallo(response, CreateNotFoundError($"No se encontró el asiento {request.Numero}."));

            var (erVal, renglones) = await ValidarAsientoComunAsync(db, request);
            if (erVal is not null) return Fallo(response, erVal);

            // La fecha anterior también debe pertenecer a un ejercicio abierto.
            {
                // The current date is checked first. The new date is checked only if the current
                // one passes and the day changes, so moving an entry to another day needs both
                // days in open exercises.
                var erFechaActual = await ValidarFechaEjercicioAsync(alias, cabecera.Fecha);
                if (erFechaActual is null && request.Fecha.Date != cabecera.Fecha.Date)
                    erFechaActual = await ValidarFechaEjercicioAsync(alias, request.Fecha);
                if (erFechaActual is not null) return Fallo(response, erFechaActual);
            }

            // Automatic entries keep their Tipo. For manual entries, a non-positive request.Tipo
            // also keeps the current type.
            var esAutomatico = cabecera.Tipo == 1;
            if (!esAutomatico && request.Tipo > 0)
            {
                var existeTipo = await db.Tipoasientos.AsNoTracking().AnyAsync(t => t.Numero == request.Tipo);
                if (!existeTipo) return Fallo(response, CreateParameterError($"El tipo de asiento {request.Tipo} no existe."));
            }

            var (respon, erResp) = await ObtenerResponAsync(db);
            if (erResp is not null) return Fallo(response, erResp);

            var concepto = Recortar(request.Concepto.Trim(), LargoConcepto);
            // The flag is read once, outside the transaction. When it is inactive, Presup is left
            // as it is rather than cleared.
            var contaPresuActivo = await EsContaPresuActivoAsync(alias);

            var strategy = db.Database.CreateExecutionStrategy();
            return await strategy.ExecuteAsync(async () =>
            {
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    cabecera.Fecha = request.Fecha.Date;
                    cabecera.Concep = concepto;
                    if (!esAutomatico && request.Tipo > 0) cabecera.Tipo = request.Tipo;
                    cabecera.Oculta = request.Oculta;
                    // A non-positive UniNeg resets the business unit to 1, unlike Tipo, which
                    // keeps its stored value.
                    cabecera.Unineg = request.UniNeg <= 0 ? (short)1 : request.UniNeg;
                    if (contaPresuActivo) cabecera.Presup = request.Presupuesto;

                    // This query runs inside the lambda, so after the tracker is cleared a retry
                    // reloads the detail lines from the database.
                    var existentes = await db.Detasientos
                        .Where(d => d.Numero == request.Numero).ToListAsync();

                    if (esAutomatico)
                    {
                        // Automatic entries update their existing lines and keep their reglon
                        // numbers instead of being rebuilt.
                        ModificarRenglonesConservandoReglon(db, request.Numero, existentes, renglones);
                    }
                    else
                    {
                        // Manual: los renglones se sustituyen.
                        db.Detasientos.RemoveRange(existentes);
                        // Manual lines are numbered 1 to n in the order the validation returned
                        // them.
                        short reglon = 0;
                        foreach (var r in renglones)
                        {
                            reglon++;
                            db.Detasientos.Add(new DetasientosModel
                            {
                                Numero = request.Numero,
                                Reglon = reglon,
                                Cuenta = r.Cuenta,
                                Tipo = r.Tipo,
                                Monto = r.Monto,
                                Observ = r.Observ,
                                Cencos = r.Cencos,
                                Tasa = r.Tasa
                            });
                        }
                    }

                    await db.SaveChangesAsync();
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, respon, PermisoModificar, concepto, request.Numero);
                    await transaction.CommitAsync();

                    response.Numero = request.Numero;
                    response.Mensaje = $"Asiento {request.Numero} modificado correctamente.";
                    return response;
                }
                catch (Exception)
                {
                    await transaction.RollbackAsync();
                    // A retry starts over with only the header tracked, to be written whole.
                    db.ChangeTracker.Clear();
                    db.Asientos.Update(cabecera);
                    throw;
                }
            });
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ContabilidadConsultasService.ModificarAsientoAsync");
            return Fallo(response, ErrorDeGrabacion(ex, "No se pudo modificar el asiento."));
        }
    }

    /// <summary>Eliminación manual de un asiento (solo sin comprobantes de por medio).</summary>
    public async Task<AsientoAccionResponseDTO> EliminarAsientoAsync(int numero)
    {
        // Numero is set up front, so failure responses also carry the requested entry number.
        var response = new AsientoAccionResponseDTO { Numero = numero };
        var alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
            return Fallo(response, CreateUnauthorizedError("No se pudo identificar la empresa."));

        try
        {
            var tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoEliminar);
            if (!tienePermiso)
                return Fallo(response, CreateUnauthorizedError("No tiene permiso para eliminar asientos (ELIMASIENT)."));

            using var db = _factory.CreateDbContext(alias);

            var cabecera = await db.Asientos.FirstOrDefaultAsync(a => a.Numero == numero);
            if (cabecera is null)
                return Fallo(response, CreateNotFoundError($"No se encontró el asiento {numero}."));

            // Any Movcontables row that points at this entry blocks deletion; such entries can
            // only go away together with their comprobante.
            var pertenece = await db.Movcontables.AsNoTracking().AnyAsync(m => m.Asient == numero);
            if (pertenece)
                return Fallo(response, CreateParameterError("El asiento pertenece a un comprobante: eliminá el comprobante desde la consulta de comprobantes."));

            var erFecha = await ValidarFechaEjercicioAsync(alias, cabecera.Fecha);
            if (erFecha is not null) return Fallo(response, erFecha);

            var (respon, erResp) = await ObtenerResponAsync(db);
            if (erResp is not null) return Fallo(response, erResp);

            // The concept is captured before the header is removed, for use in the log entry; a
            // null concept becomes an empty string.
            var concepto = cabecera.Concep?.Trim() ?? "";

            var strategy = db.Database.CreateExecutionStrategy();
            return await strategy.ExecuteAsync(async () =>
            {
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // Asiento de traspaso de cuentas: se eliminan también los movimientos de
                    // cupones y cheques asociados al asiento.
                    if ((cabecera.Concep ?? "").StartsWith(PrefijoTraspaso, StringComparison.Ordinal))
                    {
                        // The prefix test is an ordinal, case-sensitive comparison.
                        // ExecuteDeleteAsync sends its delete immediately inside the open
                        // transaction, bypassing the change tracker.
                        await db.Movcupones.Where(m => m.Asient == numero).ExecuteDeleteAsync();
                        await db.Movcheques3.Where(m => m.Asient == numero).ExecuteDeleteAsync();
                    }

                    // The detail lines are deleted by a direct statement, while the header removal
                    // is tracked and applied by SaveChangesAsync; both belong to the same
                    // transaction.
                    await db.Detasientos.Where(d => d.Numero == numero).ExecuteDeleteAsync();
                    db.Asientos.Remove(cabecera);

                    await db.SaveChangesAsync();
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, respon, PermisoEliminar, concepto, numero);
                    await transaction.CommitAsync();

                    response.Mensaje = $"Asiento {numero} eliminado correctamente.";
                    return response;
                }
                catch (Exception)
                {
                    // Rolling back undoes the direct deletes as well as any header removal already
                    // sent.
                    await transaction.RollbackAsync();
                    throw;
                }
            });
        }
        catch (Exception ex)
        {
            // Errors are logged under the method name and returned as a failure response with the
            // same Numero.
            MyLogger.logger.Error(ex, "ContabilidadConsultasService.EliminarAsientoAsync");
            return Fallo(response, ErrorDeGrabacion(ex, "No se pudo eliminar el asiento."));
        }
    }
}
