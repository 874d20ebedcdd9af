/*
 * Records operations on third-party cheques as double-entry accounting through the given EF Core
 * context: depositing cheques into a bank account, undoing a deposit, rejecting a cheque, and
 * exchanging cheques for new cheques, cash or transfers. Each writing method runs its steps inside
 * one database transaction, wrapped in the context's execution strategy. It calls SaveChangesAsync
 * between steps, and the deposit and exchange paths check that the Debe and Haber totals match
 * before they commit, so a failure rolls back every row. Entry numbers and new cheque numbers come
 * from IPkSequenceService, while the rejection path also records debit notes through
 * RechazoChequeNotaDebitoHelper. PrepararReversoRechazoAsync builds the ReversoDepositoRechazo
 * that RechazarAsync takes as its optional reverso argument. A cheque's state is kept as a history
 * of Movcheques3 rows: 1 in portfolio, 2 deposited, 4 written for cheques given out in an
 * exchange, and 6 rejected.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>Grabación atómica de operaciones de cheques de terceros (depósito, anulación, rechazo y canje).</summary>
public class ChequesTercerosGrabacionService
{
    /// <summary>
    /// Supplies the next key for Asientos and Cheques3 here, and is also handed to the note helper
    /// during a rejection.
    /// </summary>
    private readonly IPkSequenceService _pkSequenceService;
    /// <summary>
    /// Used only through RechazoChequeNotaDebitoHelper, when RechazarAsync records its debit notes.
    /// </summary>
    private readonly IComprobantesContablesService _comprobantesContablesService;

    // Código de banco "CHEQUE RECHAZADO".
    private const short CodBancoChequeRechazado = 8;

    public ChequesTercerosGrabacionService(IPkSequenceService pkSequenceService, IComprobantesContablesService comprobantesContablesService)
    {
        _pkSequenceService = pkSequenceService;
        _comprobantesContablesService = comprobantesContablesService;
    }

    /// <summary>
    /// Deposits the given cheques into bank account dto.CueBan as one entry. The entry has a single
    /// Debe line on the bank's ledger account for dto.MontoTotal and one Haber line per cheque, and
    /// each cheque also gets a state-2 movement and a bank movement. Validation failures return
    /// before any transaction opens. Any exception inside the transaction becomes a rolled-back
    /// (false, 0, message).
    /// </summary>
    public async Task<(bool ok, int nroAsiento, string? mensaje)> DepositarAsync(SabioDbContext.SabioDbContext db,
        DepositarChequesRequestDTO dto, List<ChequeDepositoLineaDTO> lineas, short usuario, short deposito, short unineg, CancellationToken ct = default)
    {
        // An empty list is refused here, which also protects lineas[0] below, the source of the
        // cash shift.
        if (lineas.Count == 0)
            return (false, 0, "No hay cheques para depositar.");

        // Read untracked; only its Cuenta is used, as the ledger account of the Debe line.
        var cueBan = await db.Cuebancos.AsNoTracking().FirstOrDefaultAsync(c => c.Numero == dto.CueBan, ct);
        if (cueBan == null)
            return (false, 0, "Cuenta bancaria inválida.");

        // La grabación usa Commit/Rollback explícitos, así que se envuelve en la estrategia de ejecución
        // configurada (reintentos) para tolerar errores transitorios.
        var strategy = db.Database.CreateExecutionStrategy();
        // The lambda can run again after a transient error, so every write happens inside it and
        // inside its own transaction.
        return await strategy.ExecuteAsync(async () =>
        {
            // await using disposes the transaction after either the commit or the rollback.
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                // This one number serves as Numero and Asinum of the header and as the key of
                // every line, cheque movement and bank movement written below.
                var nroAsiento = await _pkSequenceService.GetNextAsync<AsientosModel>(db);
                // Only outer spaces are trimmed. The concept is then capped at 250 characters, so
                // a 260-character concept keeps its first 250.
                var concepto = $"Depósito de Cheques. Comp: {dto.Compro} - Num.Ban.: {dto.CueBan} - {dto.Obsolmedornes}".Trim();
                if (concepto.Length > 250)
                    concepto = concepto[..250];

                db.Asientos.Add(new AsientosModel
                {
                    Numero = nroAsiento,
                    Fecha = dto.Fecha.Date,
                    Concep = concepto,
                    Tipo = 1,
                    Oculta = false,
                    Deposi = deposito,
                    Asidep = deposito,
                    Asinum = nroAsiento,
                    Respon = usuario,
                    Unineg = unineg,
                    Fecing = DateTime.Now,
                    Presup = dto.EsPresup,
                    Hora = DateTime.Now.TimeOfDay
                });
                // The header is saved on its own before the rows that refer to it by number.
                await db.SaveChangesAsync(ct);

                // The first cheque's Nromov becomes the cash shift linked to the whole entry,
                // while each cheque movement below keeps its own Nromov as Caja.
                int turnoCaja = lineas[0].Nromov;
                db.Asixcaja.Add(new AsixcajaModel { Asient = nroAsiento, Nromov = turnoCaja });
                await db.SaveChangesAsync(ct);

                short reglon = 0;
                decimal totalDebe = 0m;
                decimal totalHaber = 0m;

                reglon++;
                db.Detasientos.Add(new DetasientosModel
                {
                    Numero = nroAsiento,
                    Reglon = reglon,
                    Cuenta = cueBan.Cuenta,
                    Tipo = "D",
                    Monto = dto.MontoTotal,
                    Observ = concepto,
                    Cencos = 1
                });
                // The Debe comes from the request total, not from the cheque sum, so only the
                // balance check below ties the two together.
                totalDebe += dto.MontoTotal;

                // Without an accreditation date, the deposit date becomes the bank movement's due
                // date.
                DateTime fecAcreditacion = (dto.FecAcreditacion ?? dto.Fecha).Date;

                foreach (var ch in lineas)
                {
                    reglon++;
                    db.Detasientos.Add(new DetasientosModel
                    {
                        Numero = nroAsiento,
                        Reglon = reglon,
                        Cuenta = ch.Cuenta,
                        Tipo = "H",
                        Monto = ch.Monto,
                        Observ = $"Dep.Cheq. N° {ch.Numero}",
                        Cencos = 1
                    });
                    totalHaber += ch.Monto;

                    // State 2 marks the cheque as deposited. AnularDepositoAsync looks for this
                    // row by Numint and requires this state.
                    db.Movcheques3.Add(new Movcheques3Model
                    {
                        Numint = ch.Numint,
                        Asient = nroAsiento,
                        Reglon = reglon,
                        Fecha = dto.Fecha.Date,
                        Estado = 2,
                        Caja = ch.Nromov
                    });

                    // One type-9 bank movement per cheque, keyed by entry and line.
                    // AnularDepositoAsync and PrepararReversoRechazoAsync find it again from the
                    // cheque's Asient and Reglon.
                    db.Movbancos.Add(new MovbancosModel
                    {
                        Numero = dto.CueBan,
                        Fecha = dto.Fecha.Date,
                        Feccon = null,
                        Fecven = fecAcreditacion,
                        Asient = nroAsiento,
                        Reglon = reglon,
                        Monto = ch.Monto,
                        Tipmov = 9,
                        Observ = $"{dto.Obsolmedornes} Nº {ch.Numero} {ch.Titula}".Trim(),
                        Nrocom = dto.Compro ?? string.Empty
                    });
                }

                // Both totals are rounded to cents before comparing. Example: a MontoTotal of
                // 1500.00 against cheques of 1000.00 and 500.00 balances. Against 1000.00 and
                // 499.99 it throws, the catch rolls back, and the caller gets "Asiento
                // desbalanceado.".
                totalDebe = Math.Round(totalDebe, 2);
                totalHaber = Math.Round(totalHaber, 2);

                if (totalDebe != totalHaber)
                    throw new InvalidOperationException("Asiento desbalanceado.");

                // The cheque lines and movements are saved only after the balance check. The
                // header and cash link saved earlier are undone by the rollback if anything fails.
                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);

                return (true, nroAsiento, null);
            }
            catch (Exception ex)
            {
                // The exception message is returned as is, with 0 as the entry number, and nothing
                // is logged.
                await tx.RollbackAsync(ct);
                return (false, 0, ex.Message);
            }
        });
    }

    /// <summary>
    /// Anula el depósito de un cheque: elimina su imputación, el movimiento bancario y el renglón del asiento.
    /// Si en el asiento quedan otros cheques, ajusta el Debe al nuevo total; si no, elimina el asiento completo.
    /// </summary>
    public async Task<(bool ok, string? mensaje)> AnularDepositoAsync(SabioDbContext.SabioDbContext db, int numint, CancellationToken ct = default)
    {
        // The cheque's latest movement is taken to be the one with the highest entry number. Only
        // when that movement is a deposit (state 2) is there something to undo, so a cheque that
        // has moved on since being deposited is refused.
        var mov = await db.Movcheques3.AsNoTracking()
            .Where(m => m.Numint == numint)
            .OrderByDescending(m => m.Asient)
            .FirstOrDefaultAsync(ct);
        if (mov == null || mov.Estado != 2)
            return (false, "El cheque no está depositado.");

        // Entry and line are read once, before the strategy, so every retry deletes by the same
        // keys.
        int asient = mov.Asient;
        short reglon = mov.Reglon;

        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                // Deletion runs from the cheque movement to the bank movement to the entry line,
                // saving after each step, all keyed by the deposit's entry and line.
                var m = await db.Movcheques3.Where(x => x.Numint == numint && x.Asient == asient).ToListAsync(ct);
                db.Movcheques3.RemoveRange(m);
                await db.SaveChangesAsync(ct);

                var mb = await db.Movbancos.Where(x => x.Asient == asient && x.Reglon == reglon).ToListAsync(ct);
                db.Movbancos.RemoveRange(mb);
                await db.SaveChangesAsync(ct);

                var detas = await db.Detasientos.Where(x => x.Numero == asient && x.Reglon == reglon).ToListAsync(ct);
                db.Detasientos.RemoveRange(detas);
                await db.SaveChangesAsync(ct);

                // What remains on the Haber side is the sum of the other cheques in the deposit.
                // Example: a deposit with cheque lines of 1000 and 500 and a Debe of 1500, after
                // cancelling the 500 cheque, keeps a Haber of 1000, and the Debe is set to 1000.
                var totalCheques = await db.Detasientos.AsNoTracking()
                    .Where(d => d.Numero == asient && d.Tipo == "H").Select(d => d.Monto).ToListAsync(ct);
                if (totalCheques.Count > 0)
                {
                    var totalCheque = totalCheques.Sum();
                    // Every Debe line of the entry is set to the full remaining total. A deposit
                    // written by DepositarAsync has a single Debe line.
                    var lineasDebe = await db.Detasientos.Where(d => d.Numero == asient && d.Tipo == "D").ToListAsync(ct);
                    foreach (var ld in lineasDebe)
                        ld.Monto = totalCheque;
                }
                else
                {
                    // No cheque line is left, so the remaining lines and the cash-shift links are
                    // removed and saved first. The header is removed after them.
                    var remanentes = await db.Detasientos.Where(d => d.Numero == asient).ToListAsync(ct);
                    db.Detasientos.RemoveRange(remanentes);

                    var asixcaja = await db.Asixcaja.Where(a => a.Asient == asient).ToListAsync(ct);
                    db.Asixcaja.RemoveRange(asixcaja);
                    await db.SaveChangesAsync(ct);

                    // A missing header is tolerated; the lines and links are still removed.
                    var asiento = await db.Asientos.FirstOrDefaultAsync(a => a.Numero == asient, ct);
                    if (asiento != null)
                        db.Asientos.Remove(asiento);
                }

                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return (true, null);
            }
            catch (Exception ex)
            {
                // Unlike in DepositarAsync, the failure is logged with the cheque and entry, and
                // the returned message is prefixed.
                await tx.RollbackAsync(ct);
                MyLogger.logger.Error(ex, "No se pudo anular el depósito del cheque {Numint} (asiento {Asiento})", numint, asient);
                return (false, $"No se pudo anular el depósito: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Prepara, sin grabar, los datos para revertir el depósito de un cheque que se rechaza: la cuenta bancaria
    /// del depósito y su cuenta contable, la cuenta del código de banco
    /// <see cref="CodBancoChequeRechazado">CHEQUE RECHAZADO</see>, y el asiento y renglón del depósito.
    /// No aplica si el cheque no está en estado 2 o 4; devuelve un error si falta algún dato para revertirlo.
    /// </summary>
    public static async Task<(ReversoDepositoRechazo? reverso, string? errorGrave)> PrepararReversoRechazoAsync(SabioDbContext.SabioDbContext db,
        ChequeTerceroItemDTO cheque, CancellationToken ct = default)
    {
        // Only states 2 and 4 have an entry to reverse. Any other state returns (null, null),
        // which means rejecting without a reverse, not an error.
        if (cheque.Numest != 2 && cheque.Numest != 4)
            return (null, null);

        // The bank account is found through the bank movement at the cheque's entry and line. With
        // no such movement the query yields the default 0, and any result of 0 or less again means
        // there is nothing to reverse.
        var nroCueBan = await db.Movbancos.AsNoTracking()
            .Where(mb => mb.Asient == cheque.Asient && mb.Reglon == cheque.Reglon)
            .Select(mb => mb.Numero)
            .FirstOrDefaultAsync(ct);
        if (nroCueBan <= 0)
            return (null, null);

        // La cuenta contable de la cuenta bancaria del depósito.
        var cuentaBanco = await db.Cuebancos.AsNoTracking()
            .Where(c => c.Numero == nroCueBan)
            .Select(c => c.Cuenta)
            .FirstOrDefaultAsync(ct);
        // From here on, missing data produces an error message, because a reverse is needed but
        // cannot be built.
        if (string.IsNullOrWhiteSpace(cuentaBanco))
            return (null, $"La cuenta bancaria {nroCueBan} del depósito no tiene cuenta contable. Completala en Cuentas bancarias y volvé a rechazar.");

        // Sin el asiento y el renglón del depósito no se puede reversar: se aborta el rechazo.
        var asientoDeposito = await db.Asientos.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Numero == cheque.Asient, ct);
        // This line's Tipo decides the sides of the mirror entry in RechazarAsync, and its Observ,
        // Cencos and Tasa are copied there.
        var renglonDeposito = await db.Detasientos.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Numero == cheque.Asient && d.Reglon == cheque.Reglon, ct);
        if (asientoDeposito == null || renglonDeposito == null)
            return (null, $"No se encontró el renglón {cheque.Reglon} del asiento {cheque.Asient} del depósito para reversarlo.");

        // The rejected-cheques ledger account is read from bank code CodBancoChequeRechazado.
        var cuentaRecha = await db.Codbancos.AsNoTracking()
            .Where(c => c.Numero == CodBancoChequeRechazado)
            .Select(c => c.Cuenta)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(cuentaRecha))
            return (null, $"El código de banco {CodBancoChequeRechazado} (cheque rechazado) no tiene cuenta contable. Cargala en Códigos de banco y volvé a rechazar.");

        // Both accounts are trimmed here, so RechazarAsync writes them as they come.
        return (new ReversoDepositoRechazo(nroCueBan, cuentaBanco.Trim(), cuentaRecha.Trim(),
            asientoDeposito, renglonDeposito), null);
    }

    /// <summary>
    /// Rechaza un cheque de terceros en una única transacción: graba la nota de débito al proveedor (si la hay),
    /// el asiento espejo que revierte el depósito (si lo hay), la nota de débito al cliente y el movimiento del
    /// cheque a estado rechazado (6). Ante cualquier falla se revierte todo y, si el comprobante no llegó a
    /// confirmarse ni a autorizarse, los números de talonario tomados se devuelven fuera de la transacción.
    /// </summary>
    public async Task<RechazoChequeResultado> RechazarAsync(SabioDbContext.SabioDbContext db,
        ChequeTerceroItemDTO cheque, ReversoDepositoRechazo? reverso, GrabarVenComRequest? notaProveedor,
        GrabarVenComRequest notaCliente, int turnoCaja, short usuario, short deposito, short unineg,
        CancellationToken ct = default)
    {
        // These three are captured by the strategy lambda and read after it. tomados collects the
        // document numbers taken, confirmando records whether the final save succeeded, and vta
        // holds the client note once it is recorded.
        var tomados = new List<NumeroTalonarioTomado>();
        bool confirmando = false;
        GrabarVenComResponse? vta = null;
        // The client note's date, without its time, is used for the reverse entry, its bank
        // movement and the rejected-cheque movement.
        var fecha = notaCliente.Cabecera.Fecha.Date;

        var strategy = db.Database.CreateExecutionStrategy();
        var resultado = await strategy.ExecuteAsync(async () =>
        {
            // Each attempt starts from a clean slate, so numbers and state left by a failed
            // attempt do not carry into a retry.
            tomados.Clear();
            confirmando = false;
            vta = null;
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                // Both notes go through the same helper, which receives tomados to record the
                // numbers it takes.
                GrabarVenComResponse? vtaProv = null;

                // La nota de débito al proveedor, si corresponde, va primero.
                if (notaProveedor != null)
                    vtaProv = await RechazoChequeNotaDebitoHelper.GrabarEnTransaccionAsync(
                        _comprobantesContablesService, _pkSequenceService, db, notaProveedor, tomados, ct, "del rechazo", null);

                // El reverso del depósito: asiento espejo entre la cuenta de cheques rechazados y la del banco.
                if (reverso != null)
                {
                    // The reverse gets its own entry number. Oculta, Presup, Subtip and Hora are
                    // copied from the deposit entry, while user, warehouse and business unit come
                    // from this call.
                    var nroReverso = await _pkSequenceService.GetNextAsync<AsientosModel>(db);
                    var asi = reverso.AsientoDeposito;

                    // 1) Asiento, con los datos del asiento de depósito.
                    db.Asientos.Add(new AsientosModel
                    {
                        Numero = nroReverso,
                        Fecha = fecha,
                        Concep = $"Reverso depósito x cheq. rechazado: {cheque.Numero}",
                        Tipo = 1,
                        Oculta = asi.Oculta,
                        Deposi = deposito,
                        Asidep = deposito,
                        Asinum = nroReverso,
                        Respon = usuario,
                        Unineg = unineg,
                        Fecing = DateTime.Now,
                        Presup = asi.Presup,
                        Subtip = asi.Subtip,
                        Hora = asi.Hora
                    });
                    await db.SaveChangesAsync(ct);

                    // 2) Renglones: el 1 en la cuenta de cheques rechazados, con el tipo opuesto al del renglón
                    // del depósito; el 2 en la cuenta del banco, con el tipo contrario. Observación, centro de
                    // costo y tasa se copian del renglón del depósito.
                    var renBanco = reverso.RenglonDeposito;
                    var tipoRechazadosRev = renBanco.Tipo == "D" ? "H" : "D";
                    var tipoBancoRev = tipoRechazadosRev == "D" ? "H" : "D";

                    db.Detasientos.Add(new DetasientosModel { Numero = nroReverso, Reglon = 1, Cuenta = reverso.CuentaRechazados, Tipo = tipoRechazadosRev, Monto = cheque.Monto, Observ = renBanco.Observ, Cencos = renBanco.Cencos, Tasa = renBanco.Tasa });
                    db.Detasientos.Add(new DetasientosModel { Numero = nroReverso, Reglon = 2, Cuenta = reverso.CuentaBanco, Tipo = tipoBancoRev, Monto = cheque.Monto, Observ = renBanco.Observ, Cencos = renBanco.Cencos, Tasa = renBanco.Tasa });
                    await db.SaveChangesAsync(ct);

                    // 3) Movimiento bancario del cheque rechazado en la cuenta bancaria del depósito.
                    db.Movbancos.Add(new MovbancosModel
                    {
                        Numero = reverso.CueBan,
                        Asient = nroReverso,
                        Reglon = 1,
                        Fecha = fecha,
                        Fecven = fecha,
                        Monto = cheque.Monto,
                        Nrocom = string.Empty,
                        Observ = $"Cheq.Rech.: {cheque.Numero}",
                        Alicuo = 0m,
                        Tipmov = 8
                    });
                    await db.SaveChangesAsync(ct);
                }

                // Nota de débito al cliente.
                vta = await RechazoChequeNotaDebitoHelper.GrabarEnTransaccionAsync(
                    _comprobantesContablesService, _pkSequenceService, db, notaCliente, tomados, ct, "del rechazo", null);

                // El cheque queda rechazado (estado 6), imputado al asiento de la nota al cliente.
                db.Movcheques3.Add(new Movcheques3Model
                {
                    Numint = cheque.Numint,
                    Asient = vta.NumeroAsiento,
                    Reglon = 1,
                    Fecha = fecha,
                    Estado = 6,
                    Caja = turnoCaja
                });
                // After this save every row is written. confirmando is set only now, so a failure
                // at commit is reported as a confirming failure and the taken numbers are not
                // handed back.
                await db.SaveChangesAsync(ct);
                confirmando = true;

                await tx.CommitAsync(ct);

                // The provider fields are null when no provider note was recorded.
                return new RechazoChequeResultado(true, null,
                    vta.NumeroAsiento, vta.Nrocom, vtaProv?.NumeroAsiento, vtaProv?.Nrocom);
            }
            catch (Exception ex)
            {
                // A failing rollback is only logged as a warning, so the original exception still
                // decides the message.
                try { await tx.RollbackAsync(ct); }
                catch (Exception exRollback)
                {
                    MyLogger.logger.Warning(exRollback, "Rechazo del cheque {Numint}: falló el rollback.", cheque.Numint);
                }
                MyLogger.logger.Error(ex, "No se pudo rechazar el cheque {Numint} (confirmando {Confirmando})", cheque.Numint, confirmando);
                // The helper builds the message from the exception, the client document code,
                // whether the client note was recorded and whether the failure came while
                // confirming.
                return new RechazoChequeResultado(false,
                    RechazoChequeNotaDebitoHelper.MensajeFalla(ex, notaCliente.CodigoComprobante, vta, confirmando),
                    null, null, null, null);
            }
        });

        // Si el rechazo no se grabó, no se llegó a confirmar y no hay comprobante autorizado, los números
        // tomados se devuelven fuera de la transacción revertida.
        if (!resultado.Ok && !confirmando && !RechazoChequeNotaDebitoHelper.CaeAutorizado(vta))
            await RechazoChequeNotaDebitoHelper.DevolverNumerosAsync(_pkSequenceService, db, tomados,
                $"Rechazo del cheque {cheque.Numint}");

        // Any number return has already run at this point, outside the strategy and after the
        // transaction ended. Numbers are kept when confirmando is true or when the helper reports
        // the client note as authorized.
        return resultado;
    }

    /// <summary>
    /// Canjea cheques en cartera por cheques nuevos, efectivo y/o transferencias en una única transacción.
    /// Primero traspasa a la caja destino los cheques que estén en otra caja; luego graba el asiento del canje:
    /// los cheques nuevos, la diferencia, el efectivo y las transferencias (con su diferencia de cambio cuando
    /// están en otra moneda) de un lado, y cada cheque saliente del lado opuesto a su imputación en cartera.
    /// </summary>
    public async Task<(bool ok, int nroAsiento, string? mensaje)> CanjearAsync(SabioDbContext.SabioDbContext db, CanjeChequesRequestDTO dto,
        List<ChequeDepositoLineaDTO> chequesSalientes, int turnoDestino, bool esPresup, short usuario, short deposito, short unineg, CancellationToken ct = default)
    {
        // Today's date, not dto.Fecha, is used for every rate lookup in the exchange.
        var hoy = DateTime.Today;

        // Null lists count as empty, and new cheques of zero or negative amount are dropped. Every
        // remaining one needs a positive bank and a positive number.
        var chequesNuevos = (dto.ChequesNuevos ?? new List<CanjeChequeNuevoLineaDTO>())
            .Where(c => c.Monto > decimal.Zero).ToList();
        if (chequesNuevos.Any(c => c.NumBan <= 0 || !(c.Numero > 0)))
            return (false, 0, "Los cheques nuevos deben tener banco y número.");

        // Cuentas con su moneda, para valorizar cada línea de efectivo.
        var cuentasMoneda = await db.Plancuentas.AsNoTracking()
            .Select(p => new { p.Cuenta, p.Moneda })
            .ToListAsync(ct);
        // Each cash line keeps its amount in its own currency together with the rate to pesos,
        // which the difference and exchange lines below need.
        var efectivo = new List<(string Cuenta, decimal Monto, short Moneda, decimal Tasa)>();
        foreach (var ef in (dto.Efectivo ?? new List<CanjeEfectivoLineaDTO>()).Where(e => e.Monto != decimal.Zero))
        {
            var cuenta = (ef.Cuenta ?? string.Empty).Trim();
            // The account is matched trimmed and case-insensitively against the whole chart loaded
            // above. An unknown account, or a currency of 0 or less, is taken as currency 1 at
            // rate 1.
            var cuentaMoneda = cuentasMoneda.FirstOrDefault(c => string.Equals(c.Cuenta.Trim(), cuenta, StringComparison.OrdinalIgnoreCase));
            short moneda = cuentaMoneda == null || cuentaMoneda.Moneda <= 0 ? (short)1 : cuentaMoneda.Moneda;
            // A missing rate stops the exchange before any transaction opens.
            var tasa = await ObtenerTasaAsync(db, moneda, hoy, ct);
            if (tasa == null)
                return (false, 0, $"No hay cotización cargada para la moneda {moneda}.");
            efectivo.Add((cuenta, ef.Monto, moneda, tasa.Value));
        }

        var transferencias = new List<(short CueBan, string Cuenta, decimal Monto, short Moneda, decimal Tasa, string Referencia)>();
        foreach (var tr in (dto.Transferencias ?? new List<CanjeTransferenciaLineaDTO>()).Where(t => t.Monto != decimal.Zero))
        {
            // The transfer's bank account (CueBan) is looked up by its number.
            var nroCueBanTr = tr.CueBan;
            var cueBanTr = await db.Cuebancos.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Numero == nroCueBanTr, ct);
            if (cueBanTr == null || string.IsNullOrWhiteSpace(cueBanTr.Cuenta))
                return (false, 0, $"La cuenta bancaria {nroCueBanTr} no existe o no tiene cuenta contable.");
            // The currency comes from the bank account, defaulting to 1 as for cash lines.
            short moneda = cueBanTr.Moneda <= 0 ? (short)1 : cueBanTr.Moneda;
            var tasa = await ObtenerTasaAsync(db, moneda, hoy, ct);
            if (tasa == null)
                return (false, 0, $"No hay cotización cargada para la moneda {moneda}.");
            // The Observ text becomes the reference used for the bank movement's Nrocom and Observ
            // and in the line observation.
            transferencias.Add((cueBanTr.Numero, cueBanTr.Cuenta.Trim(), tr.Monto, moneda, tasa.Value, tr.Observ ?? string.Empty));
        }

        // Lo que no cubren las entradas (en pesos) respecto de los cheques salientes.
        var diferencia = Math.Round(chequesSalientes.Sum(c => c.Monto)
            - efectivo.Sum(e => e.Tasa * e.Monto)
            - chequesNuevos.Sum(c => c.Monto)
            - transferencias.Sum(t => t.Tasa * t.Monto), 2);
        // Worked example: outgoing cheques of 1000 and 500, cash of 100 at rate 10 and a new
        // cheque of 300 give 1500 - 1000 - 300 - 0 = 200. Only a non-zero difference needs the
        // exchange-difference account. That account is read before the transaction, so a missing
        // one throws out of CanjearAsync instead of returning a failure tuple.
        var cuentaDiferencia = diferencia != decimal.Zero
            ? await ObtenerCuentaDiferenciaCambioAsync(db, ct)
            : string.Empty;

        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                // Los cheques que están en otra caja se traspasan antes a la caja destino.
                var gruposCartera = chequesSalientes
                    .GroupBy(c => c.Nromov)
                    .OrderBy(g => g.Key);
                // Groups are handled in ascending shift order. Each group not already in
                // turnoDestino gets its own transfer entry, which places every outgoing cheque in
                // the destination shift before the exchange entry is written.
                foreach (var grupo in gruposCartera)
                {
                    if (grupo.Key == turnoDestino)
                        continue;
                    await GrabarTraspasoCanjeAsync(db, grupo.ToList(), grupo.Key, turnoDestino, esPresup, usuario, deposito, ct);
                }

                var nroAsiento = await _pkSequenceService.GetNextAsync<AsientosModel>(db);
                // The concept defaults to "Canje de Cheques" and is capped at 250 characters.
                var concepto = string.IsNullOrWhiteSpace(dto.Concepto) ? "Canje de Cheques" : dto.Concepto.Trim();
                if (concepto.Length > 250)
                    concepto = concepto[..250];

                db.Asientos.Add(new AsientosModel
                {
                    Numero = nroAsiento,
                    Fecha = dto.Fecha.Date,
                    Concep = concepto,
                    Tipo = 1,
                    Oculta = false,
                    Asinum = nroAsiento,
                    Deposi = deposito,
                    Asidep = deposito,
                    Respon = usuario,
                    Unineg = unineg,
                    Fecing = DateTime.Now,
                    Presup = esPresup,
                    Hora = DateTime.Now.TimeOfDay,
                });
                await db.SaveChangesAsync(ct);

                // reglon runs across all sections in order: new cheques, the difference, cash with
                // its exchange lines, transfers with theirs, and the outgoing cheques last.
                short reglon = 0;
                // Every line's amount is added to its side through Acumular, for the balance check
                // at the end.
                var totales = new Totales();

                // Centro de costo del primer cheque saliente, y lado de las entradas según el autoasiento REC.
                var primerMovimiento = await UltimoMovimientoCarteraAsync(db, chequesSalientes[0].Numint, ct);
                short cencos = primerMovimiento.HasValue ? primerMovimiento.Value.cencos : (short)1;
                // Imputation 9 of the REC auto-entry gives the side of incoming values, with D as
                // the fallback. Negative amounts and differences go to the opposite side.
                var autoEntrada = await ObtenerAutoasientoAsync(db, "REC", unineg, 9, ct);
                string tipoEntrada = autoEntrada?.Tipo ?? "D";

                // --- Cheques nuevos: alta en cartera ---
                if (chequesNuevos.Count > 0)
                {
                    // Imputation 10 gives the portfolio account and side for new cheques. It is
                    // required only when there are new cheques.
                    var autoCartera = await ObtenerAutoasientoAsync(db, "REC", unineg, 10, ct);
                    if (!autoCartera.HasValue || string.IsNullOrWhiteSpace(autoCartera.Value.Cuenta))
                        throw new InvalidOperationException($"No se pudo determinar la cuenta para nuevos cheques de terceros: falta la imputación 10 (cheques en cartera) del autoasiento REC para la unidad de negocio {unineg}.");

                    foreach (var nuevo in chequesNuevos)
                    {
                        short moneda = nuevo.NumMon <= 0 ? (short)1 : nuevo.NumMon;
                        // Each new cheque gets a fresh Numint and is saved before its entry line
                        // and its state-1 movement in the destination shift.
                        int numint = await _pkSequenceService.GetNextAsync<Cheques3Model>(db);
                        var chequeNuevo = new Cheques3Model
                        {
                            Numint = numint,
                            Banco = nuevo.NumBan,
                            Numero = nuevo.Numero,
                            Fecha = nuevo.Fecha.Date,
                            Fecven = nuevo.Fecven.Date,
                            Monto = nuevo.Monto,
                            Moneda = moneda
                        };
                        // When the cheque's currency has no rate, 1 is stored here instead of
                        // failing.
                        chequeNuevo.Tasa = (await ObtenerTasaAsync(db, moneda, hoy, ct)).GetValueOrDefault(decimal.One);
                        chequeNuevo.Titula = nuevo.Titula;
                        chequeNuevo.Noalao = nuevo.Noalao;
                        chequeNuevo.Tercer = nuevo.Tercer;
                        chequeNuevo.Docume = nuevo.Docume;
                        db.Cheques3.Add(chequeNuevo);
                        await db.SaveChangesAsync(ct);

                        reglon++;
                        // An empty Tipo in the auto-entry falls back to D.
                        var tipoCartera = string.IsNullOrWhiteSpace(autoCartera.Value.Tipo) ? "D" : autoCartera.Value.Tipo.Trim();
                        db.Detasientos.Add(new DetasientosModel { Numero = nroAsiento, Reglon = reglon, Cuenta = autoCartera.Value.Cuenta.Trim(), Tipo = tipoCartera, Monto = nuevo.Monto, Cencos = cencos });
                        Acumular(tipoCartera, nuevo.Monto, ref totales);
                        await db.SaveChangesAsync(ct);

                        db.Movcheques3.Add(new Movcheques3Model
                        {
                            Numint = numint,
                            Asient = nroAsiento,
                            Reglon = reglon,
                            Fecha = dto.Fecha.Date,
                            Estado = 1,
                            Caja = turnoDestino
                        });
                        await db.SaveChangesAsync(ct);
                    }
                }

                // The exchange entry is linked to the destination shift only.
                db.Asixcaja.Add(new AsixcajaModel { Asient = nroAsiento, Nromov = turnoDestino });
                await db.SaveChangesAsync(ct);

                // --- Diferencia ---
                if (cuentaDiferencia.Length > 0)
                {
                    reglon++;
                    // Following the example, a difference of 200 goes on the incoming side, while
                    // -200 would go on the opposite side as 200.
                    var tipoDiferencia = diferencia < decimal.Zero ? InvertirTipo(tipoEntrada) : tipoEntrada;
                    var montoDiferencia = Math.Abs(diferencia);
                    db.Detasientos.Add(new DetasientosModel { Numero = nroAsiento, Reglon = reglon, Cuenta = cuentaDiferencia, Tipo = tipoDiferencia, Monto = montoDiferencia, Cencos = cencos });
                    Acumular(tipoDiferencia, montoDiferencia, ref totales);
                }

                // --- Efectivo (y su diferencia de cambio si no está en pesos) ---
                string? cuentaDifCambio = null;
                foreach (var ef in efectivo)
                {
                    reglon++;
                    // Cash lines carry the amount in the account's currency, and the exchange line
                    // that follows adds the rest in pesos. Example: 100 at rate 10 writes 100,
                    // plus a difference of 10*100 - 100 = 900, together the 1000 pesos counted in
                    // diferencia.
                    var tipoEfectivo = ef.Monto < decimal.Zero ? InvertirTipo(tipoEntrada) : tipoEntrada;
                    db.Detasientos.Add(new DetasientosModel { Numero = nroAsiento, Reglon = reglon, Cuenta = ef.Cuenta, Tipo = tipoEfectivo, Monto = Math.Abs(ef.Monto), Cencos = cencos });
                    Acumular(tipoEfectivo, Math.Abs(ef.Monto), ref totales);

                    // Currency 1 needs no exchange line. The exchange account is read on first
                    // need and reused for later lines, including the transfers.
                    if (ef.Moneda == 1)
                        continue;

                    cuentaDifCambio ??= await ObtenerCuentaDiferenciaCambioAsync(db, ct);
                    var difCambio = Math.Round(ef.Tasa * ef.Monto - ef.Monto, 2);
                    var tipoDifCambio = difCambio < decimal.Zero ? InvertirTipo(tipoEntrada) : tipoEntrada;
                    reglon++;
                    db.Detasientos.Add(new DetasientosModel { Numero = nroAsiento, Reglon = reglon, Cuenta = cuentaDifCambio, Tipo = tipoDifCambio, Monto = Math.Abs(difCambio), Cencos = cencos, Tasa = 1 });
                    Acumular(tipoDifCambio, Math.Abs(difCambio), ref totales);
                }
                await db.SaveChangesAsync(ct);

                // --- Transferencias (con su movimiento bancario y diferencia de cambio) ---
                foreach (var tr in transferencias)
                {
                    reglon++;
                    // Each transfer also creates a type-9 bank movement on its own bank account
                    // for the absolute amount, keyed by entry and line.
                    var tipoTransferencia = tr.Monto < decimal.Zero ? InvertirTipo(tipoEntrada) : tipoEntrada;
                    var observTransferencia = "Dep.Cheq.x Canje: " + tr.Referencia;
                    db.Detasientos.Add(new DetasientosModel { Numero = nroAsiento, Reglon = reglon, Cuenta = tr.Cuenta, Tipo = tipoTransferencia, Monto = Math.Abs(tr.Monto), Observ = Truncar(observTransferencia, 50), Cencos = cencos });
                    Acumular(tipoTransferencia, Math.Abs(tr.Monto), ref totales);
                    await db.SaveChangesAsync(ct);

                    db.Movbancos.Add(new MovbancosModel
                    {
                        Numero = tr.CueBan,
                        Asient = nroAsiento,
                        Reglon = reglon,
                        Fecha = dto.Fecha.Date,
                        Fecven = dto.Fecha.Date,
                        Monto = Math.Abs(tr.Monto),
                        Alicuo = 0m,
                        Tipmov = 9,
                        Nrocom = tr.Referencia,
                        Observ = tr.Referencia
                    });

                    // No exchange line is written for pesos, or when the rate is exactly 1.
                    if (tr.Moneda == 1 || tr.Tasa == decimal.One)
                        continue;

                    cuentaDifCambio ??= await ObtenerCuentaDiferenciaCambioAsync(db, ct);
                    // The side follows the sign of the pesos amount, and the amount is the
                    // difference of absolute values. For example, 50 at rate 10 gives 500 - 50 =
                    // 450.
                    var enPesos = tr.Tasa * tr.Monto;
                    var tipoDifTransferencia = enPesos < decimal.Zero ? InvertirTipo(tipoEntrada) : tipoEntrada;
                    var difTransferencia = Math.Round(Math.Abs(enPesos) - Math.Abs(tr.Monto), 2);
                    reglon++;
                    db.Detasientos.Add(new DetasientosModel { Numero = nroAsiento, Reglon = reglon, Cuenta = cuentaDifCambio, Tipo = tipoDifTransferencia, Monto = difTransferencia, Observ = Truncar(observTransferencia, 50), Cencos = cencos });
                    Acumular(tipoDifTransferencia, difTransferencia, ref totales);
                }
                await db.SaveChangesAsync(ct);

                // --- Cheques salientes: del lado opuesto a su imputación en cartera ---
                foreach (var saliente in chequesSalientes)
                {
                    // Each outgoing cheque is written on its own portfolio account and cost
                    // centre, on the side opposite its latest state-1 line. A cheque without such
                    // a line aborts the exchange. Completing the example with both auto-entry
                    // sides on D: the 1500 of outgoing cheques goes on H against 300 + 200 + 100 +
                    // 900 = 1500 on D.
                    var cartera = await UltimoMovimientoCarteraAsync(db, saliente.Numint, ct);
                    if (!cartera.HasValue)
                        throw new InvalidOperationException($"No se encontró el movimiento en cartera del cheque {saliente.Numero}.");

                    var (tipoCartera, cuentaCartera, cencosCartera) = cartera.Value;
                    reglon++;
                    var tipoSaliente = tipoCartera == "D" ? "H" : "D";
                    db.Detasientos.Add(new DetasientosModel { Numero = nroAsiento, Reglon = reglon, Cuenta = cuentaCartera, Tipo = tipoSaliente, Monto = saliente.Monto, Cencos = cencosCartera });
                    Acumular(tipoSaliente, saliente.Monto, ref totales);
                    await db.SaveChangesAsync(ct);

                    // State 4 records the cheque as given out in this exchange, in the destination
                    // shift.
                    db.Movcheques3.Add(new Movcheques3Model
                    {
                        Numint = saliente.Numint,
                        Asient = nroAsiento,
                        Reglon = reglon,
                        Fecha = dto.Fecha.Date,
                        Estado = 4,
                        Caja = turnoDestino
                    });
                }

                // Totals are rounded to cents before the check. An unbalanced entry throws, and
                // the whole exchange is rolled back, transfer entries included.
                totales.Debe = Math.Round(totales.Debe, 2);
                totales.Haber = Math.Round(totales.Haber, 2);
                if (totales.Debe != totales.Haber)
                    throw new InvalidOperationException($"Asiento desbalanceado (Debe {totales.Debe:N2} / Haber {totales.Haber:N2}).");
                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return (true, nroAsiento, null);
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync(ct);
                // The log lists every outgoing Numint, joined by commas.
                MyLogger.logger.Error(ex, "No se pudo grabar el canje de los cheques {Numints}", string.Join(",", chequesSalientes.Select(c => c.Numint)));
                return (false, 0, $"No se pudo grabar el canje: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Traspasa un grupo de cheques de una caja a otra antes del canje: graba un asiento con un renglón al Debe
    /// y otro al Haber por cheque, imputado a ambas cajas, y deja cada cheque en cartera (estado 1) en la caja destino.
    /// </summary>
    private async Task GrabarTraspasoCanjeAsync(SabioDbContext.SabioDbContext db, List<ChequeDepositoLineaDTO> cheques,
        int turnoOrigen, int turnoDestino, bool esPresup, short usuario, short deposito, CancellationToken ct)
    {
        // Conceptos de los renglones: banco, número y titular del cheque.
        var numints = cheques.Select(c => c.Numint).ToList();
        // A cheque missing from Cheques3 prints 0 as its bank, through GetValueOrDefault below.
        var depositadoEn = await db.Cheques3.AsNoTracking()
            .Where(c => numints.Contains(c.Numint))
            .Select(c => new { c.Numint, c.Banco })
            .ToDictionaryAsync(c => c.Numint, c => c.Banco, ct);

        int nroAsiento = await _pkSequenceService.GetNextAsync<AsientosModel>(db);
        // The transfer entry is dated today and fixed to business unit 1 and subtype 0, whatever
        // the exchange's date or business unit.
        db.Asientos.Add(new AsientosModel
        {
            Numero = nroAsiento,
            Fecha = DateTime.Today,
            Concep = "Traspaso de Cajas",
            Tipo = 1,
            Oculta = false,
            Deposi = deposito,
            Asidep = deposito,
            Asinum = nroAsiento,
            Respon = usuario,
            Unineg = 1,
            Fecing = DateTime.Now,
            Hora = DateTime.Now.TimeOfDay,
            Presup = esPresup,
            Subtip = 0
        });
        await db.SaveChangesAsync(ct);

        // One entry, linked to both the origin and the destination shift.
        db.Asixcaja.Add(new AsixcajaModel { Asient = nroAsiento, Nromov = turnoOrigen });
        db.Asixcaja.Add(new AsixcajaModel { Asient = nroAsiento, Nromov = turnoDestino });
        await db.SaveChangesAsync(ct);

        short reglon = 0;
        var grabados = new List<(int Numint, short Reglon)>();
        foreach (var ch in cheques)
        {
            var concepto = Truncar($"{depositadoEn.GetValueOrDefault(ch.Numint)}-{ch.Numero}-{ch.Titula}", 50);
            reglon++;
            db.Detasientos.Add(new DetasientosModel
            {
                Numero = nroAsiento,
                Reglon = reglon,
                Cuenta = ch.Cuenta,
                Tipo = "D",
                Monto = ch.Monto,
                Observ = concepto,
                Cencos = 1,
                Tasa = 1
            });
            // Only the D line's number is kept. The state-1 movement points to it, and
            // UltimoMovimientoCarteraAsync reads the D side from it when this is the cheque's
            // latest state-1 movement.
            grabados.Add((ch.Numint, reglon));
            reglon++;
            db.Detasientos.Add(new DetasientosModel
            {
                Numero = nroAsiento,
                Reglon = reglon,
                Cuenta = ch.Cuenta,
                Tipo = "H",
                Monto = ch.Monto,
                Observ = concepto,
                Cencos = 1,
                Tasa = 1
            });
        }
        await db.SaveChangesAsync(ct);

        foreach (var (numint, rg) in grabados)
        {
            // Fecha here is DateTime.Now with its time, unlike the date-only values used
            // elsewhere.
            db.Movcheques3.Add(new Movcheques3Model
            {
                Numint = numint,
                Asient = nroAsiento,
                Reglon = rg,
                Fecha = DateTime.Now,
                Estado = 1,
                Caja = turnoDestino
            });
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Último apunte en cartera (estado 1) de un cheque: tipo, cuenta y centro de costo del renglón.</summary>
    private static async Task<(string tipo, string cuenta, short cencos)?> UltimoMovimientoCarteraAsync(SabioDbContext.SabioDbContext db, int numint, CancellationToken ct)
    {
        // Each movement is joined to the entry line it points to by entry number and line, and the
        // highest entry number among state-1 movements wins. The result is null when the cheque
        // has no state-1 movement, and a null cost centre becomes 0.
        var datos = await (from m in db.Movcheques3.AsNoTracking()
                           join d in db.Detasientos.AsNoTracking()
                               on new { Num = m.Asient, m.Reglon } equals new { Num = d.Numero, d.Reglon }
                           where m.Numint == numint && m.Estado == 1
                           orderby m.Asient descending
                           select new { d.Tipo, d.Cuenta, d.Cencos })
            .FirstOrDefaultAsync(ct);
        return datos == null ? null : (datos.Tipo.Trim(), datos.Cuenta.Trim(), datos.Cencos.GetValueOrDefault());
    }

    /// <summary>
    /// Returns pesos per unit of the currency from the latest rate on or before the date, or null
    /// when none exists. Currency 1 or less counts as pesos at rate 1.
    /// </summary>
    private static async Task<decimal?> ObtenerTasaAsync(SabioDbContext.SabioDbContext db, short moneda, DateTime fecha, CancellationToken ct)
    {
        if (moneda <= 1) return 1m;

        // Cotización de la moneda contra el peso (Respec=1); si sólo está cargada al revés,
        // se usa la inversa.
        var tasaMonDir = await db.Cotizaciones.AsNoTracking()
            .Where(c => c.Moneda == moneda && c.Respec == 1 && c.Fecha <= fecha)
            .OrderByDescending(c => c.Fecha)
            .Select(c => c.Tasa)
            .FirstOrDefaultAsync(ct);

        // A missing row and a stored zero both read as 0 here, so both fall through to the inverse
        // lookup.
        if (tasaMonDir != decimal.Zero)
            return tasaMonDir;

        var tasaPesosEnMon = await db.Cotizaciones.AsNoTracking()
            .Where(c => c.Moneda == 1 && c.Respec == moneda && c.Fecha <= fecha)
            .OrderByDescending(c => c.Fecha)
            .Select(c => c.Tasa)
            .FirstOrDefaultAsync(ct);

        // Example: a stored pesos-to-currency rate of 0.1 gives 1 / 0.1 = 10.
        return tasaPesosEnMon == decimal.Zero ? null : decimal.One / tasaPesosEnMon;
    }

    /// <summary>
    /// Takes the first account flagged Gencta in the chart and throws when there is none or it is
    /// blank. Inside a transaction, that throw becomes a rolled-back failure.
    /// </summary>
    private static async Task<string> ObtenerCuentaDiferenciaCambioAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var cuenta = await db.Plancuentas.AsNoTracking()
            .Where(p => p.Gencta == true)
            .Select(p => p.Cuenta)
            .FirstOrDefaultAsync(ct);
        return !string.IsNullOrWhiteSpace(cuenta)
            ? cuenta.Trim()
            : throw new InvalidOperationException("No se encontró la cuenta para diferencia de cambio (PLANCUENTAS con GENCTA).");
    }

    /// <summary>
    /// Lee el primer renglón (por Orden) del autoasiento para un comprobante, unidad de negocio e imputación:
    /// devuelve su tipo (D/H) y su cuenta.
    /// </summary>
    private static async Task<(string Tipo, string Cuenta)?> ObtenerAutoasientoAsync(SabioDbContext.SabioDbContext db,
        string compro, short unineg, short codimp, CancellationToken ct)
    {
        // Tipo is trimmed and null becomes empty. Cuenta comes back untrimmed, so callers trim it.
        var datos = await db.Autoasiento.AsNoTracking()
            .Where(a => a.Compro == compro && a.Unineg == unineg && a.Codimp == codimp)
            .OrderBy(a => a.Orden)
            .Select(a => new { a.Tipo, a.Cuenta })
            .FirstOrDefaultAsync(ct);
        return datos == null ? null : ((datos.Tipo ?? string.Empty).Trim(), datos.Cuenta ?? string.Empty);
    }

    /// <summary>
    /// Cuts the text to its first largo characters; shorter text is returned unchanged.
    /// </summary>
    private static string Truncar(string texto, int largo) => texto.Length <= largo ? texto : texto[..largo];

    /// <summary>
    /// Any tipo other than exactly "D" is added to Haber.
    /// </summary>
    private static void Acumular(string tipo, decimal monto, ref Totales totales)
    {
        if (tipo == "D")
        {
            totales.Debe += monto;
            return;
        }
        totales.Haber += monto;
    }

    /// <summary>
    /// Anything other than "D" becomes "D", so an empty side maps to D.
    /// </summary>
    internal static string InvertirTipo(string tipo) => tipo == "D" ? "H" : "D";

    /// <summary>
    /// Because Totales is a struct, it is passed by ref to Acumular so the sums reach the caller's
    /// copy.
    /// </summary>
    private struct Totales
    {
        public decimal Debe;
        public decimal Haber;
    }
}
