using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Grabación de modificar/anular/recuperar cheques propios — espejo del
/// caso de uso COM ChequesPropiosGrabacionService, atómico y sin codeunits.
/// </summary>
public class ChequesPropiosGrabacionService
{
    private readonly IUseCaseEventLogService useCaseEventLogService;
    private readonly IPkSequenceService pkSequenceService;
    private readonly IComprobantesContablesService comprobantesContablesService;

    /// <param name="useCaseEventLogService">Servicio de log de operaciones, incorporado acá para la auditoría de modificar/anular/recuperar un cheque propio.</param>
    public ChequesPropiosGrabacionService(
        IUseCaseEventLogService useCaseEventLogService,
        IPkSequenceService pkSequenceService,
        IComprobantesContablesService comprobantesContablesService)
    {
        this.useCaseEventLogService = useCaseEventLogService;
        this.pkSequenceService = pkSequenceService;
        this.comprobantesContablesService = comprobantesContablesService;
    }

    /// <summary>
    /// Modifica un cheque propio que está en estado emitido (codeunit
    /// cheProModificar): actualiza la fecha de vencimiento y el titular en
    /// la ficha del cheque manteniendo su estado.
    /// </summary>
    public async Task<(bool Ok, string? Mensaje)> ModificarAsync(
        SabioDbContext.SabioDbContext db,
        ModificarChequePropioRequestDTO dto,
        CancellationToken ct = default)
    {
        // The cheque book is read untracked only to confirm it exists; nothing in it is changed
        // here.
        var chequera = await db.Chequeras.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Numero == dto.Cheque, ct);
        if (chequera is null)
            return (false, "No se pudo validar la chequera.");

        // A cheque with no movements reports state 0, so it fails this check in the same way as
        // any state other than 5.
        var estado = await ObtenerUltimoEstadoAsync(db, dto.Cheque, dto.Numero, ct);
        if (estado != 5)
            return (false, "Debe estar en estado propio emitido.");

        var cheque = await db.Chequespro.FirstOrDefaultAsync(
            c => c.Cheque == dto.Cheque && c.Numero == dto.Numero, ct);
        if (cheque is null)
            return (false, "Cheque no encontrado.");

        // Only the date part is kept, so a time sent by the client never reaches the due date.
        cheque.Fecven = dto.Fecven.Date;
        // A null holder is stored as an empty string, never as null.
        cheque.Titula = dto.Titula?.Trim() ?? "";
        // This runs without an explicit transaction because it is a single SaveChanges on one
        // tracked row.
        await db.SaveChangesAsync(ct);

        return (true, null);
    }

    /// <summary>
    /// Anula un cheque propio (codeunit cheProAnular): lo pasa a estado 7
    /// (anulado) grabando su movimiento; si la ficha del cheque falta, la crea.
    /// </summary>
    public async Task<(bool Ok, string? Mensaje)> AnularAsync(
        SabioDbContext.SabioDbContext db,
        AnularChequePropioRequestDTO dto,
        short usuario,
        CancellationToken ct = default)
    {
        // The execution strategy may rerun the whole lambda on a transient failure, so the
        // transaction has to be opened inside it.
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                // El movimiento virtual del movchequesproAnul requiere el asiento interno -1
                var ficha = await db.Chequespro.FirstOrDefaultAsync(
                    c => c.Cheque == dto.Cheque && c.Numero == dto.Numero, ct);
                if (ficha is null)
                {
                    // The placeholder record has amount 0 and today's dates, so that the movement
                    // inserted below has a parent cheque row.
                    ficha = new ChequesproModel
                    {
                        Cheque = dto.Cheque,
                        Numero = dto.Numero,
                        Fecha = DateTime.Today,
                        Fecven = DateTime.Today,
                        Monto = 0,
                        Titula = "",
                    };
                    db.Chequespro.Add(ficha);
                    await db.SaveChangesAsync(ct);
                }
                // This has to run before the movement is added, because that movement points at
                // internal entry -1.
                await AsegurarAsientoInternoAsync(db, usuario, ct);

                // A movement with state 7 on entry -1 is the only form that RecuperarAsync looks
                // for when it undoes an annulment.
                db.Movchequespro.Add(new MovchequesproModel
                {
                    Cheque = dto.Cheque,
                    Numero = dto.Numero,
                    Asient = -1,
                    Reglon = 1,
                    Fecha = DateTime.Today,
                    Estado = 7,
                    Caja = 0,
                });
                await db.SaveChangesAsync(ct);

                // The log runs on the same context and before the commit, so a logging failure
                // rolls back the annulment too.
                await useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                    db,
                    usuario,
                    "MODICHEQUE",
                    $"Chequera {dto.Cheque}, Cheque {dto.Numero} Anulado.",
                    dto.Numero,
                    dto.Cheque.ToString(),
                    ct);

                await tx.CommitAsync(ct);
                return (true, null);
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync(ct);
                // Any exception is returned as a message instead of being thrown, so callers must
                // check Ok.
                return (false, ex.Message);
            }
        });
    }

    /// <summary>
    /// Recupera un cheque propio anulado (codeunit cheProRecuperar): borra el
    /// movimiento de anulación (estado 7, asiento -1) que queda en el historial
    /// y vuelve al cheque a su estado anterior a la anulación. El estado no se
    /// guarda en ningún campo: surge del último movchequespro — borrar el de
    /// anulación reexpone al de antes.
    /// </summary>
    public async Task<(bool Ok, string? Mensaje)> RecuperarAsync(
        SabioDbContext.SabioDbContext db,
        RecuperarChequePropioRequestDTO dto,
        short usuario,
        CancellationToken ct = default)
    {
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                // Only the annulment movement on entry -1 is matched; a state 7 movement on any
                // other entry stays in place.
                var movAnulado = await db.Movchequespro.FirstOrDefaultAsync(
                    m => m.Cheque == dto.Cheque && m.Numero == dto.Numero
                         && m.Asient == -1
                         && m.Estado == 7, ct);
                if (movAnulado is null)
                    return (false, "Error al validar el movimiento del cheque propio.");

                // The movement, and the cheque record when it only backed the annulment, are
                // removed in the one SaveChanges below.
                db.Movchequespro.Remove(movAnulado);

                var ficha = await db.Chequespro.FirstOrDefaultAsync(
                    c => c.Cheque == dto.Cheque && c.Numero == dto.Numero, ct);
                var tieneOtrosMovimientos = await db.Movchequespro.AnyAsync(
                    m => m.Cheque == dto.Cheque && m.Numero == dto.Numero && m.Asient != -1, ct);
                // A missing cheque record is no error; only the movement is removed in that case.
                if (ficha is not null && !tieneOtrosMovimientos)
                    db.Chequespro.Remove(ficha);

                await db.SaveChangesAsync(ct);

                await useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                    db,
                    usuario,
                    "ELIMCHEQUE",
                    $"Chequera {dto.Cheque}, Cheque {dto.Numero} Recuperado.",
                    dto.Numero,
                    dto.Cheque.ToString(),
                    ct);

                await tx.CommitAsync(ct);
                return (true, null);
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync(ct);
                return (false, ex.Message);
            }
        });
    }

    /// <summary>
    /// Arma el reverso bancario de un rechazo de cheque propio, idéntico a
    /// chequesProPropuestaRechazar::insertarMovBancos: busca el banco y el tipo
    /// de movimiento (código de banco de signo '+').
    /// </summary>
    public static async Task<(ReversoBancoChequePropio? Reverso, string? Mensaje)> PrepararReversoRechazoAsync(
        SabioDbContext.SabioDbContext db,
        ChequePropioItemDTO cheque,
        CancellationToken ct = default)
    {
        // When the cheque book has no account, the first bank movement of the entry is used
        // whatever its account is.
        var cuentaBanco = await db.Chequeras.AsNoTracking()
            .Where(c => c.Numero == cheque.Cheque)
            .Select(c => (short?)c.Cuenta)
            .FirstOrDefaultAsync(ct);

        var movBanco = db.Movbancos.AsNoTracking()
            .Where(mb => mb.Asient == cheque.Asient);
        var nroCueBan = cuentaBanco.HasValue
            ? await movBanco.Where(mb => mb.Numero == cuentaBanco.Value).Select(mb => mb.Numero).FirstOrDefaultAsync(ct)
            : await movBanco.Select(mb => mb.Numero).FirstOrDefaultAsync(ct);
        // FirstOrDefault returns 0 when there is no row, so this also covers a missing bank
        // movement. The result is then no reversal and no message, and the rejection goes ahead
        // without one.
        if (nroCueBan <= 0)
            return (null, null);

        var tipMov = await db.Codbancos.AsNoTracking()
            .Where(c => c.Signo == "+")
            .Select(c => c.Numero)
            .FirstOrDefaultAsync(ct);
        // Only this case gives a message, because rejecting cannot go on without a movement type.
        if (tipMov <= 0)
            return (null, "No hay un código de banco con signo '+' para el movimiento del rechazo. Cargalo en Códigos de banco y volvé a rechazar.");

        return (new ReversoBancoChequePropio(nroCueBan, tipMov), null);
    }

    /// <summary>
    /// Rechazo de un cheque propio (codeunit cheProPropuestaGrabacionServicio::rechazar):
    /// en una transacción graba la nota de débito (TOMENUMCOMPROB_PRO), el
    /// movimiento del cheque propio en estado 6 rechazo y el reverso
    /// bancario. Transaccional por imposición: o todo o nada.
    /// </summary>
    public async Task<RechazoChequeResultado> RechazarAsync(
        SabioDbContext.SabioDbContext db,
        ChequePropioItemDTO cheque,
        ReversoBancoChequePropio? reverso,
        string? cuentaBanco,
        GrabarVenComRequest notaDebito,
        int turnoCaja,
        CancellationToken ct = default)
    {
        var strategy = db.Database.CreateExecutionStrategy();
        // These variables live outside the lambda so that the code after the strategy can see what
        // was taken and how far it got.
        var tomados = new List<NumeroTalonarioTomado>();
        var confirmando = false;
        GrabarVenComResponse? nd = null;
        var fecha = notaDebito.Cabecera.Fecha.Date;

        var resultado = await strategy.ExecuteAsync(async () =>
        {
            // A retry reruns the lambda, so the state from the failed try is reset first;
            // otherwise numbers would be counted twice.
            tomados.Clear();
            confirmando = false;
            nd = null;
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                // The debit note is written first, because its entry number is needed for the
                // cheque movement and for the bank reversal.
                nd = await RechazoChequeNotaDebitoHelper.GrabarEnTransaccionAsync(
                    comprobantesContablesService, pkSequenceService, db, notaDebito, tomados, ct, "del rechazo", null);

                db.Movchequespro.Add(new MovchequesproModel
                {
                    Cheque = cheque.Cheque,
                    Numero = cheque.Numero,
                    Asient = nd.NumeroAsiento,
                    Reglon = 1,
                    Fecha = fecha,
                    Estado = 6,
                    Caja = turnoCaja,
                });

                if (reverso is not null)
                {
                    var asientoNd = nd.NumeroAsiento;
                    var renglones = await db.Detasientos.AsNoTracking().Where(d => d.Numero == asientoNd)
                        .Select(d => new { d.Reglon, d.Cuenta })
                        .ToListAsync(ct);
                    var cta = (cuentaBanco ?? string.Empty).Trim();
                    // The bank line is the line whose account matches cuentaBanco once trimmed. If
                    // none matches, line 2 is used. If there is no line 2, the throw rolls back
                    // the whole rejection.
                    var reglonBanco = renglones
                        .FirstOrDefault(r => cta.Length > 0 && r.Cuenta.Trim() == cta)?.Reglon
                        ?? renglones
                            .FirstOrDefault(r => r.Reglon == 2)?.Reglon
                        ?? throw new InvalidOperationException(
                            $"La nota de débito (asiento {asientoNd}) no tiene el renglón del banco para el movimiento del rechazo.");

                    db.Movbancos.Add(new MovbancosModel
                    {
                        Numero = reverso.CueBan,
                        Asient = asientoNd,
                        Reglon = reglonBanco,
                        Fecha = fecha,
                        Fecven = fecha,
                        Monto = cheque.Monto ?? 0,
                        Nrocom = string.Empty,
                        Observ = $"Cheq.Rech.: {cheque.Numero}",
                        Tipmov = reverso.TipMov,
                        Alicuo = 0
                    });
                }

                await db.SaveChangesAsync(ct);
                // A partir de acá el COMMIT puede fallar de forma ambigua (llega al
                // servidor pero se corta la respuesta de red): la caja no debe
                // devolver los números, porque el rechazo pudo grabarse igual.
                confirmando = true;
                await tx.CommitAsync(ct);
                return new RechazoChequeResultado(true, null, nd.NumeroAsiento, nd.Nrocom);
            }
            catch (Exception ex)
            {
                // A rollback that itself fails is only logged, so that the original error still
                // decides the returned message.
                try { await tx.RollbackAsync(ct); }
                catch (Exception rollbackEx) { Comunes.MyLogger.logger.Warning(rollbackEx, "Rechazo del cheque propio {Chequera}-{Numero}: falló el rollback.", cheque.Cheque, cheque.Numero); }
                Comunes.MyLogger.logger.Error(ex, "No se pudo rechazar el cheque propio {Chequera}-{Numero} (confirmando {Confirmando})",
                    cheque.Cheque, cheque.Numero, confirmando);

                return new RechazoChequeResultado(
                    false,
                    RechazoChequeNotaDebitoHelper.MensajeFalla(ex, notaDebito.CodigoComprobante, nd, confirmando));
            }
        });

        // Taken numbers are given back only when the failure came before the commit and the helper
        // does not report the debit note as authorized. This runs after the strategy, outside the
        // rolled back transaction.
        if (!resultado.Ok && !confirmando && !RechazoChequeNotaDebitoHelper.CaeAutorizado(nd))
            await RechazoChequeNotaDebitoHelper.DevolverNumerosAsync(pkSequenceService, db, tomados,
                $"Rechazo del cheque propio {cheque.Cheque}-{cheque.Numero}");

        return resultado;
    }

    private static async Task<short> ObtenerUltimoEstadoAsync(
        SabioDbContext.SabioDbContext db, short chequera, int numero, CancellationToken ct)
    {
        // On the same date, the annulment movement on entry -1 ranks above any other movement;
        // the rest rank by entry number.
        var ultimo = await db.Movchequespro.AsNoTracking()
            .Where(m => m.Cheque == chequera && m.Numero == numero)
            .OrderByDescending(m => m.Fecha)
            .ThenByDescending(m => m.Asient == -1 && m.Estado == 7)
            .ThenByDescending(m => m.Asient)
            .FirstOrDefaultAsync(ct);

        return ultimo?.Estado ?? 0;
    }

    // Igual que en el COM (chePro.cls): siembra el asiento interno -1 si falta,
    // para que el movimiento virtual de anulación pueda insertarse.
    private static async Task AsegurarAsientoInternoAsync(
        SabioDbContext.SabioDbContext db, short usuario, CancellationToken ct)
    {
        // This value goes into Tasa on the seeded line.
        int simbolo = 1;
        // The entry is added only once; later annulments find it and leave at once.
        var existe = await db.Asientos.AsNoTracking().AnyAsync(
            a => a.Numero == -1, ct);
        if (existe) return;

        db.Asientos.Add(new AsientosModel
        {
            Numero = -1,
            Fecha = DateTime.Today,
            Concep = "Asiento interno del sistema",
            Tipo = 1,
            Oculta = true,
            Deposi = 1,
            Asidep = 1,
            Asinum = -1,
            Respon = usuario,
            Unineg = 1,
            Fecing = DateTime.Today,
            Presup = false,
        });

        // All account codes are loaded and then filtered in memory. A code qualifies if it has at
        // least 12 characters and everything after its first 8 characters parses as a nonzero
        // integer. For example, a 12 character code is judged by its last 4 characters.
        var cuentaInterna = (await db.Plancuentas.AsNoTracking()
            .Select(p => p.Cuenta)
            .ToListAsync(ct))
            .FirstOrDefault(c => !string.IsNullOrEmpty(c)
                                 && c.Length >= 12
                                 && int.TryParse(c[^(c.Length - 8)..], out var s) && s != 0);
        // If no account qualifies, entry -1 is stored with no detail line at all.
        if (!string.IsNullOrEmpty(cuentaInterna))
        {
            db.Detasientos.Add(new DetasientosModel
            {
                Numero = -1,
                Reglon = 1,
                Cuenta = cuentaInterna,
                Tipo = "D",
                Monto = 0,
                Observ = "",
                Cencos = 1,
                Tasa = simbolo,
            });
        }

        await db.SaveChangesAsync(ct);
    }
}
