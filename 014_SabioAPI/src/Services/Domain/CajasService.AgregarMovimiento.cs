/*
 * Records a manual cash income or expense against an open cash shift. It writes a header row and a
 * matching debit and credit line inside one database transaction. The method checks the company
 * alias, the general permission and the request fields, then loads the shift and checks that it is
 * open and that the user may use its cash box. It then reads the default cost center, the user's
 * deposit and the currency of the chosen cash account, and fetches a rate for that currency. The
 * header is saved before the lines so that its number can be referenced by them.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using MyLogger = Comunes.MyLogger;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Validation failures return early with Success false and a specific error. On success,
        /// NroTurno echoes the requested shift.
        /// </summary>
        public async Task<CajasAbrirResponseDTO> AgregarMovimientoAsync(CajasAgregarMovimientoRequestDTO request)
        {
            var response = new CajasAbrirResponseDTO();
            // Qué empresa trabaja este usuario.
            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoIngEgr))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError("No tiene permisos para dicha caja.");
                return response;
            }
            // Only zero is rejected here. A negative amount passes and is folded into the movement
            // direction further down.
            if (request.Monto == 0)
            {
                response.Success = false;
                response.Error = CreateParameterError("Debe ingresar un monto mayor a 0.");
                return response;
            }
            if (string.IsNullOrWhiteSpace(request.Concepto))
            {
                response.Success = false;
                response.Error = CreateParameterError("Debe ingresar un concepto.");
                return response;
            }
            // All three are required together: a positive shift number and non-blank cash and
            // imputation accounts.
            if (request.NroTurno <= 0 || string.IsNullOrWhiteSpace(request.CuentaCaja) || string.IsNullOrWhiteSpace(request.CuentaImputa))
            {
                response.Success = false;
                response.Error = CreateParameterError("Debe indicar el turno, la cuenta de la caja y la imputación.");
                return response;
            }

            try
            {
                // Crea el scope contra la empresa del usuario: la caja, el centro de costo por
                // defecto y los datos del usuario son de ella.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Turno de caja y caja del movimiento.
                var turno = await db.Movcajas.AsNoTracking()
                            .FirstOrDefaultAsync(m => m.Nromov == request.NroTurno);
                if (turno == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("No se encontró el turno de caja.");
                    return response;
                }
                // A non-null Feccie is a closing date, so the shift is closed and cannot take new
                // movements.
                if (turno.Feccie != null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Debe elegir una caja abierta.");
                    return response;
                }

                // Permiso del usuario sobre dicha caja.
                if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, turno.Nrocaj))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                    return response;
                }

                // Centro de costo por defecto (lembas.params: CENTROCOST).
                var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                // A missing CENTROCOST key aborts the movement instead of letting it fall back to
                // a guessed cost center.
                if (!parametros.TryGetValue("CENTROCOST", out var centroCosto))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("No se pudo setear el centro de costo por defecto (CENTROCOST).");
                    return response;
                }
                // A null Numer1 gives cost center 0.
                short cencos = (short)(centroCosto.Numer1 ?? 0);

                // Datos del usuario conectado: depósito asignado (lembus.deposi).
                var usuario = GetUsuarioInterno();
                // A default (unset) Fecha means today. Any time part of a supplied date is
                // dropped.
                DateTime fecha = request.Fecha != default ? request.Fecha.Date : DateTime.Today;
                // FirstOrDefaultAsync yields 0 when the user row is missing, so a missing user
                // also ends up with deposit 1.
                short deposi = await db.Usuarios.AsNoTracking()
                               .Where(u => u.Numero == usuario)
                               .Select(u => u.Deposi)
                               .FirstOrDefaultAsync();
                if (deposi == 0)
                    deposi = 1; // sin depósito asignado: el depósito por defecto.

                // Moneda de la caja (plancuentas.moneda): es la moneda del movimiento.
                short? monedaCaja = await (
                                        from cc in db.Ctacaja.AsNoTracking()
                                        join p in db.Plancuentas.AsNoTracking() on cc.Ctacaj equals p.Cuenta
                                        where cc.Caja == turno.Nrocaj && cc.Ctacaj == request.CuentaCaja
                                        select (short?)p.Moneda).FirstOrDefaultAsync();
                // A null result means no Ctacaja row links this account to the shift's cash box,
                // or the account has no plan row to join.
                if (monedaCaja == null)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("La cuenta elegida no es de esta caja. Elegí una cuenta de la caja.");
                    return response;
                }
                decimal tasa = await ObtenerTasaAsync(db, monedaCaja.Value, DateTime.MaxValue);

                // The sign of Monto combines with the Ingreso flag. For example, Ingreso true with
                // 500 gives an income, Ingreso true with -500 gives an expense, and Ingreso false
                // with -500 gives an income. The stored amount is always the absolute value.
                bool ingreso = request.Ingreso == (request.Monto > 0);
                decimal monto = Math.Abs(request.Monto);
                // On income the cash account is debited and the imputation account credited. On
                // expense the two are swapped. Both are cut to 12 characters.
                string cuentaDebe = Truncar(ingreso ? request.CuentaCaja : request.CuentaImputa, 12);
                string cuentaHaber = Truncar(ingreso ? request.CuentaImputa : request.CuentaCaja, 12);

                // The transaction is started inside the strategy delegate so that a retrying
                // strategy replays the whole unit, header and both lines, rather than part of it.
                var strategy = db.Database.CreateExecutionStrategy();
                return await strategy.ExecuteAsync(async () =>
                {
                    var tx = await db.Database.BeginTransactionAsync();
                    try
                    {
                        // seq is captured by AsientoPar and increases on every call.
                        int seq = 0; // permite dos asientos del mismo instante conservando el orden de inserción (id estable)
                        // AsientoPar keeps whole seconds and puts seq in the millisecond slot. For
                        // 10:15:30.742, the first call gives 10:15:30.000 and the next gives
                        // 10:15:30.001, so later entries sort after earlier ones.
                        DateTime AsientoPar(DateTime asiento) => asiento.Date + new TimeSpan(0, 0, 0, (int)asiento.TimeOfDay.TotalSeconds, seq++);
                        DateTime asiento = AsientoPar(DateTime.Now);

                        // Encabezado (lembcj.movcajas). Importes en pesos; MonedaCaj=1: la caja es en pesos.
                        var encabezado = SadAsientos.AgregarEncabezadoCaja(db, new MovcajasModel
                        {
                            Nromov = await _pkSequenceService.GetNextAsync<AsientosModel>(db),
                            Nrocaj = turno.Nrocaj,
                            Fecha = fecha,
                            Tipcaj = ingreso ? (short)1 : (short)2,
                            Critario = ingreso ? (short)2 : (short)1,
                            Importe = monto,
                            ImportePesos = monto,
                            MonedaCaj = 1,
                            Detalle = request.Concepto,
                            RefAuxiliar1 = request.CodReferencia
                        });
                        // The header is saved first: the debit line stores encabezado.Nromov (the
                        // entry number, from GEN_ASI) as its origin reference.
                        await db.SaveChangesAsync();

                        // This debit line points back to the header through Nroorigfl (its number
                        // as text) and Tipoorigfl (the cash box). It is recorded in pesos at the
                        // fetched rate.
                        var movimiento = new MovimContaModel
                        {
                            Nrocaja      = turno.Nrocaj,
                            Tipofl       = 1,
                            Origfl       = (decimal)SadAsientos.OrigenMovcajas.ToAgn,
                            Tipoorigfl   = turno.Nrocaj,
                            Nroorigfl    = encabezado.Nromov.ToString(),                    // Movcajas.Nromov
                            Cuenta       = cuentaDebe,
                            MonedaOrigen = 1,                                               // caja en pesos
                            ImporteOri   = monto,
                            Hojaruta     = turno.Hojaruta,                                  // Nrocajacierre del turno
                            Detalle      = request.Concepto,
                            Fecha        = fecha,
                            TasaConversion    = tasa,
                            TasaConversionFic = tasa,
                        };
                        movimiento.RefAuxiliar1 = request.CodReferencia;
                        // The debit line is only added to the context here. It is persisted by the
                        // second save below.
                        SadAsientos.AgregarMovimientoCajaDebe(db, encabezado, movimiento);

                        // The credit line gets the next AsientoPar timestamp, one millisecond
                        // after the first. It also carries the deposit, the cost center and the
                        // same amount and rate, so debit and credit balance.
                        await SadAsientos.AgregarMovimientoCajaHaber(db, encabezado, 2, 0, AsientoPar(asiento), cuentaHaber, monto,
                            SadAsientos.MonedaPesos, monto, turno.Nrocaj, turno.Hojaruta, request.Concepto,
                            fecha, deposi, cencos, tasa);

                        // This save persists both lines. The commit follows, so the header and
                        // lines become visible together or not at all.
                        await db.SaveChangesAsync();
                        await tx.CommitAsync();
                        response.Success = true;
                        response.Message = "Sus movimientos han sido actualizados con éxito.";
                        response.NroTurno = request.NroTurno;
                        return response;
                    }
                    catch (Exception ex)
                    {
                        // Rollback also discards the header saved earlier in this transaction.
                        // Because the exception is handled here and not rethrown, it does not
                        // reach the execution strategy, which therefore does not retry.
                        await tx.RollbackAsync();
                        MyLogger.logger.Error(ex, "CajasService.AgregarMovimientoAsync turno {Turno}", request.NroTurno);
                        response.Success = false;
                        response.Error = CreateGenericError("No se pudo generar el movimiento contable.", ex);
                        return response;
                    }
                });
            }
            catch (Exception ex)
            {
                // This catches errors outside the transaction delegate, such as creating the
                // context, the lookups before the transaction, or the strategy itself. Each is
                // turned into the same generic error response.
                MyLogger.logger.Error(ex, "CajasService.AgregarMovimientoAsync turno {Turno}", request.NroTurno);
                response.Success = false;
                response.Error = CreateGenericError("No se pudo generar el movimiento contable.", ex);
                return response;
            }
        }
    }
}
