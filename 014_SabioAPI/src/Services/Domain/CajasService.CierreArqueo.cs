/*
 * Closes a cash register shift, sets or clears the count (arqueo) flag on shifts, and performs a
 * quick transfer of a shift's cash, cheques and coupons to another register. Each public method
 * first resolves the company alias and checks permissions through _sistemaConfigService, then
 * opens a per-company context from the factory. Problems are reported as errors on the returned
 * response object rather than thrown. The transfer reads balances before any transaction is
 * opened. Inside a retryable execution strategy it reloads the shift, optionally closes it, writes
 * up to two journal entries and stores the change split, then commits.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Cierre/reapertura/arqueo/traspaso rápido de cajas.
    /// </summary>
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// The general close permission is checked before opening a context. The per-register
        /// permission needs the shift's Nrocaj, so it can only be checked after the shift is
        /// loaded.
        /// </summary>
        public async Task<ResponseModelDTO> CerrarTurnoAsync(CajasCerrarRequestDTO request)
        {
            var response = new ResponseModelDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            var tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoCerrar);
            if (!tienePermiso)
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para cerrar cajas.");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var turno = await db.Movcajas.FirstOrDefaultAsync(m => m.Nromov == request.NroTurno);
                if (turno == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el turno de caja.");
                    return response;
                }

                var permisoCaja = await _sistemaConfigService.TienePermisoCajaAsync(alias, turno.Nrocaj);
                if (!permisoCaja)
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return response;
                }

                // A non-null Feccie marks the shift as closed, so closing it a second time returns
                // a parameter error instead of succeeding again.
                if (turno.Feccie != null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("La caja ya se encuentra cerrada.");
                    return response;
                }

                // The closing date goes to Feccie and the local time of day to Horcie, both from
                // the server clock. The event log is appended only after SaveChangesAsync has
                // stored the close.
                turno.Feccie = DateTime.Today;
                turno.Horcie = DateTime.Now.TimeOfDay;
                await db.SaveChangesAsync();

                await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, GetUsuarioInterno(), PermisoCerrar,
                    $"Caja ({turno.Nrocaj}) - Turno ({turno.Nromov}) cerrada", turno.Nromov);

                // On success nothing is set on the response; the caller gets the object exactly as
                // it was constructed.
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.CerrarTurnoAsync turno {Turno}", request.NroTurno);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo cerrar el turno de la caja.");
                return response;
            }
        }

        /// <summary>
        /// There is no general permission check here, only a per-register check for each shift that
        /// is found. Items whose NroTurno matches no stored shift are skipped silently.
        /// </summary>
        public async Task<ResponseModelDTO> ArquearAsync(CajasArqueoRequestDTO request)
        {
            var response = new ResponseModelDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            if (request.Items == null || request.Items.Count == 0)
            {
                response.Success = false;
                response.Error = CreateParameterError("No hay turnos para arquear.");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // All requested shifts are loaded in one query through Contains over the id list,
                // then matched in memory for each item.
                var ids = request.Items.Select(i => i.NroTurno).ToList();
                var turnos = await db.Movcajas.Where(m => ids.Contains(m.Nromov)).ToListAsync();

                foreach (var item in request.Items)
                {
                    var turno = turnos.FirstOrDefault(t => t.Nromov == item.NroTurno);
                    if (turno != null)
                    {
                        // The permission query runs once per found item, even when several items
                        // share a register. A single denial returns before SaveChangesAsync, so
                        // none of the flags in the request are stored.
                        var permisoCaja = await _sistemaConfigService.TienePermisoCajaAsync(alias, turno.Nrocaj);
                        if (!permisoCaja)
                        {
                            response.Success = false;
                            response.Error = CreateUnauthorizedError($"No tiene permiso para la caja {turno.Nrocaj}.");
                            return response;
                        }

                        // The bool is stored as 1 or 0. If the same NroTurno appears twice, both
                        // items update the same tracked entity, so the later item's value is the
                        // one saved.
                        turno.Arqueo = (short)(item.Arqueo ? 1 : 0);
                    }
                }

                await db.SaveChangesAsync();
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.ArquearAsync");
                response.Success = false;
                response.Error = CreateGenericError("No se pudo grabar el arqueo.");
                return response;
            }
        }

        public async Task<CajasTraspasoResponseDTO> TraspasoRapidoAsync(CajasTraspasoRapidoRequestDTO request)
        {
            var response = new CajasTraspasoResponseDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            var tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoTrasRap);
            if (!tienePermiso)
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para el traspaso rápido.");
                return response;
            }

            // Comparing with true treats a null CerrarCaja as false. The close permission is only
            // required when closing is actually requested.
            if (request.CerrarCaja == true && !await _sistemaConfigService.TienePermisoAsync(alias, PermisoCerrar))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para cerrar cajas.");
                return response;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var turno = await db.Movcajas.FirstOrDefaultAsync(m => m.Nromov == request.NroTurno);
                if (turno == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el turno de caja.");
                    return response;
                }

                var permisoCaja = await _sistemaConfigService.TienePermisoCajaAsync(alias, turno.Nrocaj);
                if (!permisoCaja)
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return response;
                }

                // Negative change amounts are rejected only after the shift and its register
                // permission are confirmed.
                if (request.CambioMone1 < 0 || request.CambioMone2 < 0 || request.CambioOtras < 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("El cambio no puede ser negativo.");
                    return response;
                }

                // The destination counts as open if any of its shifts has no Feccie. The read is
                // not tracked because only existence matters.
                var cajaDestinoAbierta = await db.Movcajas.AsNoTracking()
                    .AnyAsync(m => m.Nrocaj == request.NroCajaDestino && m.Feccie == null);
                if (!cajaDestinoAbierta)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("La caja destino del traspaso se encuentra cerrada.");
                    return response;
                }

                // Each kind of value (cash, pending cheques, coupons) is read twice. The first
                // call's flags select the portion later posted by the first entry, and the second
                // call's flags select the portion posted by the "presup." entry.
                var efe1 = await ConsultarEfectivoPorTurnoAsync(db, request.NroTurno, turno.Nrocaj, true, false, false);
                var efe2 = await ConsultarEfectivoPorTurnoAsync(db, request.NroTurno, turno.Nrocaj, false, true, false);
                var che1 = await LeerChequesPendientesAsync(db, request.NroTurno, true, false);
                var che2 = await LeerChequesPendientesAsync(db, request.NroTurno, false, true);
                var cup1 = await ConsultarCuponesPorTurnoAsync(db, request.NroTurno, true, false);
                var cup2 = await ConsultarCuponesPorTurnoAsync(db, request.NroTurno, false, true);

                // Balances add both portions per currency: Moneda 1, Moneda 2, and every other
                // code grouped as "otras". Example: efe1 totals 100 in Moneda 1 and efe2 totals
                // 50, so saldoMone1 is 150.
                decimal saldoMone1 = efe1.Where(e => e.Moneda == 1).Sum(e => e.Total) + efe2.Where(e => e.Moneda == 1).Sum(e => e.Total);
                decimal saldoMone2 = efe1.Where(e => e.Moneda == 2).Sum(e => e.Total) + efe2.Where(e => e.Moneda == 2).Sum(e => e.Total);
                decimal saldoOtras = efe1.Where(e => e.Moneda != 1 && e.Moneda != 2).Sum(e => e.Total)
                    + efe2.Where(e => e.Moneda != 1 && e.Moneda != 2).Sum(e => e.Total);

                // Change is capped only when that balance is zero or positive. With saldoMone1 =
                // 150, CambioMone1 = 200 is rejected. With saldoMone1 = -20, any non-negative
                // change passes.
                if ((saldoMone1 >= 0 && request.CambioMone1 > saldoMone1)
                    || (saldoMone2 >= 0 && request.CambioMone2 > saldoMone2)
                    || (saldoOtras >= 0 && request.CambioOtras > saldoOtras))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("El cambio no puede superar el saldo de esa moneda.");
                    return response;
                }

                // The proportions come from the pre-transaction reads and are reused unchanged by
                // every retry. Code 3 is passed for the "otras" bucket.
                var prop1 = GetProporcion(efe1, efe2, 1);
                var prop2 = GetProporcion(efe1, efe2, 2);
                var propo = GetProporcion(efe1, efe2, 3);

                // A retrying execution strategy replays the whole delegate, and a user-opened
                // transaction must run inside it. The delegate therefore has to be repeatable from
                // scratch on each attempt.
                var es = db.Database.CreateExecutionStrategy();
                var result = await es.ExecuteAsync(async () =>
                {
                    // Each attempt starts from a clean context, the shift as stored and an empty list of entries.
                    db.ChangeTracker.Clear();
                    response.Asientos.Clear();
                    // The shift is reloaded after the tracker is cleared, so the update below
                    // applies to a tracked entity. FirstAsync throws if the shift has disappeared,
                    // and the generic catch turns that into an error response.
                    turno = await db.Movcajas.FirstAsync(m => m.Nromov == request.NroTurno);
                    await using var tx = await db.Database.BeginTransactionAsync();
                    // Cerrar turno si queda marcado.
                    if (request.CerrarCaja == true)
                    {
                        // Closing runs inside the same transaction, so it is rolled back along
                        // with everything else if a later step fails.
                        await CerrarTurnoEnTraspasoAsync(db, request.NroTurno);
                    }
                    var usuario = GetUsuarioInterno();
                    var ctas1 = await ConsultarCtasDestinoAsync(db, request.NroCajaDestino);
                    AplicarCambio(efe1, ctas1, request.CambioMone1, request.CambioMone2, request.CambioOtras, prop1, prop2, propo, true);
                    var lin1 = CrearLineasTraspaso(ctas1, efe1, che1, cup1);
                    if (lin1.Count > 0)
                    {
                        int asiento1 = await GrabarTraspasoAsync(db, alias, lin1, request.NroTurno, request.NroCajaDestino, false, "Traspaso de caja por cierre", usuario);
                        if (asiento1 > 0) response.Asientos.Add(asiento1);
                    }

                    // The destination accounts are read again for the second portion instead of
                    // reusing ctas1, which has already been passed through AplicarCambio.
                    var ctas2 = await ConsultarCtasDestinoAsync(db, request.NroCajaDestino);
                    AplicarCambio(efe2, ctas2, request.CambioMone1, request.CambioMone2, request.CambioOtras, prop1, prop2, propo, false);
                    var lin2 = CrearLineasTraspaso(ctas2, efe2, che2, cup2);
                    // An entry is written only when there are lines to post. Its number is added
                    // to the response only when GrabarTraspasoAsync returns a positive value.
                    if (lin2.Count > 0)
                    {
                        int asiento2 = await GrabarTraspasoAsync(db, alias, lin2, request.NroTurno, request.NroCajaDestino, true, "Traspaso de caja por cierre presup.", usuario);
                        if (asiento2 > 0) response.Asientos.Add(asiento2);
                    }

                    // c. Actualizar movcajas (arqueo + cambios)
                    turno.Arqueo = (short)(request.ConArqueo ? 1 : 0);
                    // Each change amount is split between the two portions. The first field gets
                    // the amount times its proportion, rounded to 4 decimals, and the x2 field
                    // gets the exact remainder, so the pair always adds up to the requested
                    // change. Example: 100 with prop1 = 0.6 gives Cmone1 = 60 and Cmone1x2 = 40.
                    turno.Cmone1 = Math.Round(request.CambioMone1 * prop1, 4);
                    turno.Cmone2 = Math.Round(request.CambioMone2 * prop2, 4);
                    turno.Cotras = Math.Round(request.CambioOtras * propo, 4);
                    turno.Cmone1x2 = (request.CambioMone1 - Math.Round(request.CambioMone1 * prop1, 4));
                    turno.Cmone2x2 = (request.CambioMone2 - Math.Round(request.CambioMone2 * prop2, 4));
                    turno.Cotrasx2 = (request.CambioOtras - Math.Round(request.CambioOtras * propo, 4));


                    // Changes are saved before commit. If anything throws first, the transaction
                    // is disposed uncommitted and all work in the attempt is rolled back.
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                    return response;
                });

                return result;
            }
            catch (CajasNegocioException ex)
            {
                // Excepción de negocio
                response.Success = false;
                // Business exceptions are not logged. Their message is returned as a parameter
                // error.
                response.Error = CreateParameterError(ex.Message);
                return response;
            }
            catch (Exception ex)
            {
                // Any other exception, including one that outlasts the strategy's retries, is
                // logged with the shift number and returned as a generic error.
                MyLogger.logger.Error(ex, "CajasService.TraspasoRapidoAsync turno {Turno}", request.NroTurno);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo completar el traspaso de cajas.");
                return response;
            }
        }
    }
}
