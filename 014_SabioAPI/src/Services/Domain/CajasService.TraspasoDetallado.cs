/*
 * Handles the detailed transfer of money between cash registers, the query that supplies its
 * starting data, and the saving of a shift's banknote count. ConsultarOrigenesTraspasoAsync
 * returns the source shift's cash per account, its cheques and vouchers, and optionally the
 * destination register's accounts with zero amounts. TraspasoDetalladoAsync takes those same line
 * shapes back and re-reads the shift's current holdings. It checks that every chosen item still
 * exists and that cash leaving equals cash assigned per currency, then optionally closes the shift
 * and records the transfer in one retried transaction. Each public method checks the company
 * alias, then use-case permissions, then register permission before touching data.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Tesoreria;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using Comunes;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Validation runs before any write, and each failed check returns at once with Success
        /// false and an error set. Only after all of them pass does the transactional part run, so
        /// a rejected request leaves the database unchanged.
        /// </summary>
        public async Task<CajasTraspasoResponseDTO> TraspasoDetalladoAsync(CajasTraspasoDetalladoRequestDTO request)
        {
            var response = new CajasTraspasoResponseDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }
            if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoTrasDet))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para el traspaso detallado.");
                return response;
            }
            // CerrarCaja is nullable, so the closing permission is required only when it is
            // explicitly true; null or false skips both the check and the closing.
            if (request.CerrarCaja == true && !await _sistemaConfigService.TienePermisoAsync(alias, PermisoCerrar))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para cerrar cajas.");
                return response;
            }
            // A null Lineas or Destinos list is treated as empty, so the loops below simply run
            // zero times instead of throwing.
            var lineasReq = request.Lineas ?? new List<CajasTraspasoLineaDTO>();
            var destinosReq = request.Destinos ?? new List<CajasTraspasoLineaDTO>();
            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // Read without tracking because it only supplies the register number for the
                // permission check; the closing step re-reads the row tracked.
                var turno = await db.Movcajas.AsNoTracking().FirstOrDefaultAsync(m => m.Nromov == request.NroTurnoOrig);
                if (turno == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el turno de origen.");
                    return response;
                }
                if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, turno.Nrocaj))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return response;
                }
                var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                // Budget mode needs both the request flag and the CONTAPRESU parameter with Boole1
                // true; if the parameter is missing, TryGetValue fails and presup stays false. The
                // two flags then go to the queries as opposite values.
                var presup = request.Presup && parametros.TryGetValue("CONTAPRESU", out var pPre) && pPre.Boole1 == true;
                var efectivoCaj = await ConsultarEfectivoPorTurnoAsync(db, request.NroTurnoOrig, turno.Nrocaj, !presup, presup, valuada: true);
                var efe = new List<EfectivoCaja>();
                // Only cash lines (TipCon 1) with a nonzero amount count. Each must match an
                // account that still has cash in the shift, or the whole transfer is refused.
                foreach (var linea in lineasReq.Where(l => l.TipCon == 1 && l.Monto != 0))
                {
                    var e = efectivoCaj.FirstOrDefault(x => x.Cuenta == linea.Cuenta);
                    if (e == null)
                    {
                        response.Success = false;
                        response.Error = CreateParameterError($"La cuenta {linea.Cuenta} no tiene efectivo en este turno. Volvé a abrir el traspaso para ver los saldos actuales.");
                        return response;
                    }
                    // Keeps the shift's current total for the account next to the amount the user
                    // wants to move out of it.
                    efe.Add(new EfectivoCaja(e.Cuenta, e.Descri, e.Moneda, e.Total, linea.Monto));
                }
                // Cheques are TipCon 2 and vouchers TipCon 3. A null from either filter means at
                // least one marked item is no longer held in the shift.
                var cheques = FiltrarMarcados(await LeerChequesPendientesAsync(db, request.NroTurnoOrig, !presup, presup), lineasReq, 2);
                var cupones = FiltrarMarcados(await ConsultarCuponesPorTurnoAsync(db, request.NroTurnoOrig, !presup, presup), lineasReq, 3);
                if (cheques == null || cupones == null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Algún cheque o cupón marcado ya no está en cartera en este turno. Volvé a abrir el traspaso.");
                    return response;
                }
                var ctasDest = await ConsultarCtasDestinoAsync(db, request.NroCajaDest);
                // Se agrupan los montos que el usuario repartió.
                // Cada monto debe caer en una cuenta de la caja destino.
                foreach (var destino in destinosReq.Where(d => d.Monto != 0))
                {
                    var cta = ctasDest.FirstOrDefault(d => d.Cuenta == destino.Cuenta);
                    if (cta == null)
                    {
                        response.Success = false;
                        response.Error = CreateParameterError($"La cuenta {destino.Cuenta} no es de la caja destino. Elegí otra cuenta.");
                        return response;
                    }
                    // Amounts are added rather than assigned, so several request entries for the
                    // same account accumulate: entries of 100 and 50 on one account give 150
                    // there.
                    cta.Monto += destino.Monto;
                }
                // El traspaso compara en bruto y no convierte monedas: cada una va por su lado.
                foreach (var moneda in new short[] { 1, 2 })
                {
                    // Example: cash out in currency 1 of 200 from one account and 100 from another
                    // must be matched by destination amounts in currency 1 summing to exactly 300;
                    // currency 2 is checked separately in the same way.
                    if (efe.Where(e => e.Moneda == moneda).Sum(e => e.Monto) != ctasDest.Where(d => d.Moneda == moneda).Sum(d => d.Monto))
                    {
                        response.Success = false;
                        response.Error = CreateParameterError("No coinciden los montos de efectivo del origen y destino. Repartí en las cuentas destino lo mismo que sale de cada moneda.");
                        return response;
                    }
                }
                var lineas = CrearLineasTraspaso(ctasDest, efe, cheques, cupones);
                // An empty result means the request moved no cash and marked no cheque or voucher,
                // which is rejected instead of recording an empty entry.
                if (lineas.Count == 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("No se realizó ninguna modificación: cargá un monto de efectivo o marcá cheques o cupones.");
                    return response;
                }
                // These values are captured before the retry delegate, so every attempt uses the
                // same inputs and the same user.
                var nroTurno = request.NroTurnoOrig;
                var nroCajaDest = request.NroCajaDest;
                var obsolmedornes = (request.Obsolmedorn ?? string.Empty).Trim();
                var cerrarCaja = request.CerrarCaja == true;
                var usuario = GetUsuarioInterno();
                // Todo en una transacción, bajo la estrategia de reintento.
                var strategy = db.Database.CreateExecutionStrategy();
                // The execution strategy may run this delegate more than once on transient
                // failures, which is why the shared context and response are reset at the start of
                // each attempt.
                return await strategy.ExecuteAsync(async () =>
                {
                    // Each attempt starts from a clean context and an empty list of entries.
                    db.ChangeTracker.Clear();
                    response.Asientos.Clear();
                    // A fresh transaction is opened on each attempt; disposing it without a commit
                    // rolls back everything the attempt wrote.
                    var tx = await db.Database.BeginTransactionAsync();
                    try
                    {
                        if (cerrarCaja)
                        {
                            // Closing runs inside the same transaction as the transfer, so if
                            // recording the transfer fails the shift is not left closed.
                            await CerrarTurnoEnTraspasoAsync(db, nroTurno);
                        }
                        var asiento = await GrabarTraspasoAsync(db, alias, lineas, nroTurno, nroCajaDest, presup, obsolmedornes, usuario);
                        // Only a positive entry number is reported back to the caller.
                        if (asiento > 0)
                        {
                            response.Asientos.Add(asiento);
                        }
                        await tx.CommitAsync();
                        return response;
                    }
                    finally
                    {
                        if (tx != null) { await tx.DisposeAsync(); }
                    }
                });
            }
            catch (CajasNegocioException ex)
            {
                response.Success = false;
                response.Error = CreateParameterError(ex.Message);
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.TraspasoDetalladoAsync turno {Turno}", request.NroTurnoOrig);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo completar el traspaso entre cajas.", null, 500);
                return response;
            }
        }

        // Cierra el turno de caja: se marca la fecha y la hora de cierre.
        // Un turno ya cerrado se deja como está.
        private async Task CerrarTurnoEnTraspasoAsync(SabioDbContext.SabioDbContext db, int nroTurno)
        {
            // Queried with tracking so that SaveChangesAsync writes the new closing date and time.
            // A missing shift returns silently here.
            var turno = await db.Movcajas.FirstOrDefaultAsync(m => m.Nromov == nroTurno);
            if (turno == null || turno.Feccie.HasValue)
            {
                return;
            }
            // The closing date keeps only the day, and the time is stored separately from the
            // server's local clock.
            turno.Feccie = DateTime.Today;
            turno.Horcie = DateTime.Now.TimeOfDay;
            await db.SaveChangesAsync();
            // The use-case log entry is written only when the shift was actually closed now, not
            // when it was already closed.
            await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, GetUsuarioInterno(), PermisoCerrar, $"Caja ({turno.Nrocaj}) - Turno ({turno.Nromov}) cerrada", turno.Nromov);
        }

        // Un marcado de la lista es válido sólo si todavía está en cartera en el turno.
        // Si alguno ya no está, se aborta el traspaso.
        private static List<CajasTraspasoLineaDTO>? FiltrarMarcados(List<CajasTraspasoLineaDTO> cartera, List<CajasTraspasoLineaDTO> lineasReq, int tipCon)
        {
            // Example: marked numbers {5, 7} with only 5 held gives one distinct match against two
            // marked, so the result is null. With no marked items, both counts are zero and an
            // empty list is returned, not null.
            var marcados = lineasReq.Where(l => l.TipCon == tipCon).Select(l => l.NumInt).ToHashSet();
            var encontrados = cartera.Where(c => marcados.Contains(c.NumInt)).ToList();
            return encontrados.Select(c => c.NumInt).Distinct().Count() == marcados.Count ? encontrados : null;
        }

        /// <summary>
        /// Orígenes del traspaso para un turno: efectivo por cuenta y moneda, cheques y
        /// cupones del turno y, si se indica la caja destino, sus cuentas.
        /// </summary>
        public async Task<CajasOrigenesTraspasoDTO> ConsultarOrigenesTraspasoAsync(int nroTurno, bool presup = false, short nroCajaDest = 0)
        {
            var response = new CajasOrigenesTraspasoDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }
            if (nroTurno <= 0)
            {
                response.Success = false;
                response.Error = CreateParameterError("Debe indicar el turno.");
                return response;
            }
            if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoTrasDet))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para el traspaso detallado.");
                return response;
            }
            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The projection returns 0 when no shift row exists, so register number 0 is
                // treated as a missing shift.
                var nroCaja = await db.Movcajas.AsNoTracking()
                    .Where(m => m.Nromov == nroTurno)
                    .Select(m => m.Nrocaj)
                    .FirstOrDefaultAsync();
                if (nroCaja == 0)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el turno de caja.");
                    return response;
                }
                if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, nroCaja))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return response;
                }
                var efectivo = await ConsultarEfectivoPorTurnoAsync(db, nroTurno, nroCaja, !presup, presup, valuada: true);
                // Cash lines go out with the available total and Monto 0, in the same shape
                // TraspasoDetalladoAsync later reads back from Lineas.
                response.Efectivo = efectivo.Select(e => new CajasTraspasoLineaDTO
                {
                    TipCon = 1, Cuenta = e.Cuenta, Descri = e.Descri, Moneda = e.Moneda, Total = e.Total, Monto = 0
                }).ToList();
                response.Cheques = await LeerChequesPendientesAsync(db, nroTurno, !presup, presup);
                response.Cupones = await ConsultarCuponesPorTurnoAsync(db, nroTurno, !presup, presup);
                // Destination accounts are loaded only when a register is given. Otherwise
                // Destinos keeps whatever default the response type gives it.
                if (nroCajaDest > 0)
                {
                    var ctas = await ConsultarCtasDestinoAsync(db, nroCajaDest);
                    // En las cuentas destino los montos arrancan en cero: son lo que el
                    // usuario reparte.
                    response.Destinos = ctas.Select(d => new CajasTraspasoLineaDTO
                    {
                        TipCon = 1, Cuenta = d.Cuenta, Descri = d.Descri, Moneda = d.Moneda, Monto = 0
                    }).ToList();
                }
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.ConsultarOrigenesTraspasoAsync turno {Turno}", nroTurno);
                response.Success = false;
                response.Error = CreateGenericError("No se pudieron consultar los orígenes del traspaso.", null, 500);
                return response;
            }
        }

        /// <summary>Graba la conciliación de billetes del turno, reemplazando la anterior.</summary>
        public async Task<ResponseModelDTO> GrabarBilletesAsync(CajasBilletesRequestDTO request)
        {
            var response = new ResponseModelDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }
            if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoConcil))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permiso para conciliar cajas.");
                return response;
            }
            if (request.Filas == null || request.Filas.Count == 0)
            {
                response.Success = false;
                response.Error = CreateParameterError("No hay conciliación para grabar.");
                return response;
            }
            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var nroCaja = await db.Movcajas.AsNoTracking()
                    .Where(m => m.Nromov == request.NroTurno)
                    .Select(m => m.Nrocaj)
                    .FirstOrDefaultAsync();
                // A missing shift and a lack of register permission produce the same unauthorized
                // error.
                if (nroCaja == 0 || !await _sistemaConfigService.TienePermisoCajaAsync(alias, nroCaja))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return response;
                }
                // Banknote rows are keyed by the shift number stored in Caja. The old rows are
                // removed and the new ones are added before a single SaveChangesAsync, so the
                // replacement is saved in one operation.
                var existentes = await db.Billetes.Where(b => b.Caja == request.NroTurno).ToListAsync();
                db.Billetes.RemoveRange(existentes);
                // Rows with a quantity of zero or less are not stored. If every row is zero, the
                // save only deletes the previous count.
                foreach (var fila in request.Filas.Where(f => f.Cantid > 0))
                {
                    db.Billetes.Add(new BilletesModel { Caja = request.NroTurno, Tipo = fila.Numero, Cantid = fila.Cantid });
                }
                await db.SaveChangesAsync();
                // Logged under the reconciliation use-case code, with the shift number as both the
                // text and the reference.
                await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, GetUsuarioInterno(), PermisoConcil, request.NroTurno.ToString(), request.NroTurno);
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.GrabarBilletesAsync turno {Turno}", request.NroTurno);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo grabar la conciliación de billetes.", null, 500);
                return response;
            }
        }
    }
}
