/*
 * Handles third-party cheques: listing them, showing their movements, editing their data,
 * depositing, undoing a deposit, rejecting, swapping them between cash shifts and deleting
 * movements. Each public operation reads the tenant alias from the caller's claims and opens a
 * database context for that alias. Write operations first check a permission code or a cash-box
 * permission through the configuration service, then validate the cheques. The ledger writes
 * themselves go to the recording service, which receives the context opened here. Depositing and
 * swapping share PrepararDepositoAsync to keep only cheques in portfolio, and rejecting and
 * swapping hold a per-cheque lock while they work.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Servicio de aplicación de cheques de terceros: consulta, modificación,
/// depósito, anulación de depósito, rechazo, canje y eliminación de movimientos.
/// </summary>
public partial class ChequesTercerosService : ServiceErrorBase, IChequesTercerosService
{
    private ISabioDbContextFactory _sabioDbContextFactory;
    private ISistemaConfigService _sistemaConfigService;
    private ITesoreriaService _tesoreriaService;
    private ICobrosPagosService _cobrosPagosService;
    /// <summary>
    /// Does the actual postings for deposit, deposit annulment, rejection and swap, always working
    /// inside the database context that the calling method passes in.
    /// </summary>
    private ChequesTercerosGrabacionService _grabacionService;
    private readonly IHttpContextAccessor _contextAccessor;

    public ChequesTercerosService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        ITesoreriaService tesoreriaService,
        ICobrosPagosService cobrosPagosService,
        ChequesTercerosGrabacionService grabacionService)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _tesoreriaService = tesoreriaService;
        _cobrosPagosService = cobrosPagosService;
        _grabacionService = grabacionService;
        _contextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Returns an empty string when there is no HttpContext, no user or no "Alias" claim; almost
    /// every public method treats that empty value as an error before touching the database.
    /// </summary>
    private string GetAlias()
    {
        return _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value ?? string.Empty;
    }

    /// <summary>
    /// The claim value is converted by NNInt32 and then narrowed to short, so the user number must
    /// fit in 16 bits to come through unchanged.
    /// </summary>
    private short GetUserId()
    {
        string? userId = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        return (short)FuncionesComunes.NNInt32(userId);
    }

    /// <summary>
    /// The CONTAPRESU flag is resolved from the alias parameters before the context is opened, and
    /// the filtering itself is left to the treasury service.
    /// </summary>
    public async Task<ChequesTercerosResponseDTO> ConsultarAsync(ChequesTercerosFiltrosDTO filtros)
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return ErrorConsulta("Alias no disponible.");

        bool contaPresu = await ObtenerContaPresuAsync(alias);

        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        return await _tesoreriaService.ConsultarChequesTercerosAsync(db, filtros, contaPresu);
    }

    /// <summary>
    /// No permission is checked here; a missing alias is the only early exit, and whatever the
    /// treasury service returns is wrapped as a successful response.
    /// </summary>
    public async Task<MovimientosChequeResponseDTO> ObtenerMovimientosAsync(int numint)
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return new MovimientosChequeResponseDTO
            {
                Success = false,
                Error = new ErrorModelDTO { Detail = "Alias no disponible." }
            };
        }

        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var items = await _tesoreriaService.ConsultarMovChequesTercerosAsync(db, numint);
        return new MovimientosChequeResponseDTO { Success = true, Items = items };
    }

    /// <summary>
    /// Requires the MODICHE3RO permission and overwrites only the descriptive fields of the cheque;
    /// amount, state and account stay as stored.
    /// </summary>
    public async Task<ModificarChequeResponseDTO> ModificarAsync(ModificarChequeRequestDTO dto)
    {
        string alias = GetAlias();
        var response = new ModificarChequeResponseDTO();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Alias no disponible." };
            return response;
        }

        if (!await _sistemaConfigService.TienePermisoAsync(alias, "MODICHE3RO"))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No posee permisos para modificar cheques de terceros." };
            return response;
        }

        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        // The query is tracked (no AsNoTracking), which is what lets the SaveChangesAsync below
        // persist the field assignments.
        var cheque = await db.Cheques3.FirstOrDefaultAsync(c => c.Numint == dto.Numint);
        if (cheque == null)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Cheque no encontrado." };
            return response;
        }

        cheque.Banco = dto.Banco;
        cheque.Numero = dto.Numero;
        // Both dates are cut to their Date part, so any time sent by the client is dropped and the
        // stored values hold midnight.
        cheque.Fecha = dto.Fecha.Date;
        cheque.Fecven = dto.Fecven.Date;
        cheque.Titula = dto.Titula;
        cheque.Noalao = dto.Noalao;
        cheque.Tercer = dto.Tercer;
        cheque.Docume = dto.Docume;
        cheque.E_Cheq = dto.E_Cheq;

        await db.SaveChangesAsync();
        response.Success = true;
        return response;
    }

    /// <summary>
    /// Requires DEPOSCHEQ3. Unlike the swap, it does not fail when only some of the requested
    /// cheques qualify: with [10, 11] where 11 is already deposited, only 10 is deposited.
    /// </summary>
    public async Task<DepositarChequesResponseDTO> DepositarAsync(DepositarChequesRequestDTO dto)
    {
        var response = new DepositarChequesResponseDTO();
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Alias no disponible." };
            return response;
        }

        if (!await _sistemaConfigService.TienePermisoAsync(alias, "DEPOSCHEQ3"))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No posee permisos para depositar cheques." };
            return response;
        }

        // PrepararDepositoAsync opens and disposes its own context, so the cheques are read in a
        // different context from the one used for recording.
        var lineas = await PrepararDepositoAsync(dto.Numints);
        if (lineas.Count == 0)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No se pudieron preparar los cheques para depósito." };
            return response;
        }

        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        short usuario = GetUserId();
        var (success, asiento, error) = await _grabacionService.DepositarAsync(db, dto, lineas, usuario, 1, 1, default);

        response.Success = success;
        response.NumeroAsiento = asiento;
        if (!success)
            response.Error = new ErrorModelDTO { Detail = error ?? "Error al depositar." };
        return response;
    }

    /// <summary>
    /// Builds deposit lines only for the valid cheques and never throws for a bad request: a
    /// missing alias or a null list gives an empty list. Duplicates are dropped and first-seen
    /// order is kept, so [5, 5, 7] checks 5 and then 7. Cheques that are not found, or that fail
    /// the portfolio, document or annulment test, are skipped without notice.
    /// </summary>
    public async Task<List<ChequeDepositoLineaDTO>> PrepararDepositoAsync(IReadOnlyList<int> numints)
    {
        var lineas = new List<ChequeDepositoLineaDTO>();
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias) || numints == null)
            return lineas;

        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        foreach (int numint in numints.Distinct())
        {
            // Sólo los cheques en cartera (NUMEST = 1), que no son documento ni están anulados.
            var cheque = await _tesoreriaService.ObtenerChequeTerceroAsync(db, numint);
            if (cheque == null || cheque.Numest != 1 || cheque.Docume == 1 || cheque.Noalao != 0)
                continue;

            lineas.Add(new ChequeDepositoLineaDTO
            {
                Numint = cheque.Numint,
                Numero = cheque.Numero,
                Monto = cheque.Monto,
                Titula = cheque.Titula ?? string.Empty,
                Cuenta = cheque.Cuenta ?? string.Empty,
                Nromov = cheque.Nromov,
                Numcaj = cheque.Numcaj
            });
        }
        return lineas;
    }

    /// <summary>
    /// Requires ANULDEPOSI and passes only the cheque number to the recording service, which
    /// decides whether a deposit exists to undo.
    /// </summary>
    public async Task<AnularDepositoResponseDTO> AnularDepositoAsync(AnularDepositoRequestDTO dto)
    {
        var response = new AnularDepositoResponseDTO();
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Alias no disponible." };
            return response;
        }

        if (!await _sistemaConfigService.TienePermisoAsync(alias, "ANULDEPOSI"))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No posee permisos para anular depósitos." };
            return response;
        }

        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var (success, error) = await _grabacionService.AnularDepositoAsync(db, dto.Numint, default);

        response.Success = success;
        if (!success)
            response.Error = new ErrorModelDTO { Detail = error ?? "No se pudo anular el depósito." };
        return response;
    }

    /// <summary>
    /// The validations run in a fixed order and each one returns at its first failure. The order is
    /// lock, cheque, sale voucher, article, document flag, state, imputable account, open shift,
    /// customer account and reversal. Nothing is written until the single recording call at the
    /// end.
    /// </summary>
    public async Task<RechazarChequeResponseDTO> RechazarAsync(RechazarChequeRequestDTO dto)
    {
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return ErrorRechazo("Alias no disponible.");

        // The lock key is "cheque3:" plus the internal number, the same key the swap uses, so a
        // rejection and a swap of the same cheque exclude each other. A null result means the lock
        // was not obtained. The lock is disposed when the method returns.
        using var bloqueo = await BloqueoAplicacionesHelper.TomarAsync(alias, [$"cheque3:{dto.Numint}"]);
        if (bloqueo == null)
            return ErrorRechazo("Otro usuario está rechazando este cheque. Esperá unos segundos y actualizá la consulta.");

        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        var cheque = await _tesoreriaService.ObtenerChequeTerceroAsync(db, dto.Numint);
        if (cheque == null)
            return ErrorRechazo("No se encontró el cheque. Actualizá la consulta y volvé a intentar.");

        // A null code is treated as empty and trimmed; an empty code or one missing from
        // Comprobantes is rejected, and the message names ComproPre or Compro depending on whether
        // the cheque is presupuestario.
        string codigoVta = (dto.CodigoComproVta ?? string.Empty).Trim();
        if (codigoVta.Length == 0 || !await db.Comprobantes.AsNoTracking().AnyAsync(c => c.Codigo == codigoVta))
            return ErrorRechazo($"No se ingresó un comprobante válido ({codigoVta}). Parametrizalo en el caso de uso ({(cheque.Espres == 1 ? "ComproPre" : "Compro")}).");

        string codArt = (dto.CodigoArticuloRechazo ?? string.Empty).Trim();
        if (codArt.Length == 0 || !await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == codArt))
            return ErrorRechazo("No se ingresó un código de artículo válido. Parametrizalo en el caso de uso (CodArt).");

        if (cheque.Docume == 1)
            return ErrorRechazo("Es un documento, no se puede rechazar.");

        // Only these four state numbers can be rejected; any other state is refused and its name
        // is shown.
        short[] estadosRechazables = [2, 3, 4, 1];
        if (!estadosRechazables.Contains(cheque.Numest))
            return ErrorRechazo("No se puede rechazar este cheque porque está en estado: " + cheque.Estado);

        var configVta = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, codigoVta);
        // The account comes from the rejection article, and the voucher configuration's EsCompras
        // flag is passed along. A non-imputable account stops the process before any shift or
        // customer lookup.
        string ctaCon = await RechazoChequeNotaDebitoHelper.CuentaArticuloAsync(db, codArt, configVta.EsCompras, default);
        if (!RechazoChequeNotaDebitoHelper.EsImputable(ctaCon))
            return ErrorRechazo($"La cuenta para rechazo no es imputable. Nro. de cuenta: {ctaCon}. Revisá el tipo de movimiento del artículo {codArt}.");

        // A zero shift number is the not-found signal: the user has no open cash shift with
        // permission, for the voucher's default box.
        int turno = await RechazoChequeNotaDebitoHelper.ObtenerTurnoCajaAbiertaAsync(db, _sistemaConfigService, alias, configVta.CajaXDefecto);
        if (turno == 0)
            return ErrorRechazo("Para rechazar cheques tenés que tener permiso en una caja abierta. Abrí un turno en Cajas y volvé a intentar.");

        // The 1 passed here selects the customer side; the 3 used further down selects the
        // supplier side. A result of 0 means the entry voucher of the cheque was not found.
        int ctacteVta = await _tesoreriaService.ConsultarCtaCteChequesTercerosAsync(db, dto.Numint, 1);
        if (ctacteVta == 0)
            return ErrorRechazo("No se encontró la cuenta del cliente que entregó el cheque (no tiene el comprobante con el que entró a cartera).");

        // The reversal of the cheque's movements is prepared and checked before any debit note is
        // built, so a cheque that cannot be reversed fails without further work.
        var (reverso, errorReverso) = await ChequesTercerosGrabacionService.PrepararReversoRechazoAsync(db, cheque, default);
        if (errorReverso != null)
            return ErrorRechazo(errorReverso);

        short usuario = GetUserId();
        // Shared description for both debit notes; cheque 123 from bank X with holder Y gives
        // "Cheq.Rechazado Nro: 123-X-Y".
        string observ = $"Cheq.Rechazado Nro: {cheque.Numero}-{cheque.Nomban}-{cheque.Titula}";

        GrabarVenComRequest? requestCom = null;
        // A supplier debit note is built only when the cheque is in state 3 and the caller asked
        // for it. It uses its own voucher, open shift and supplier account, and passes null where
        // the customer note passes the rejection account.
        if (cheque.Numest == 3 && dto.CargarComproCom)
        {
            string codigoCom = (dto.CodigoComproCom ?? string.Empty).Trim();
            if (codigoCom.Length == 0 || !await db.Comprobantes.AsNoTracking().AnyAsync(c => c.Codigo == codigoCom))
                return ErrorRechazo($"No se ingresó un comprobante de compra válido ({codigoCom}). Parametrizalo en el caso de uso ({(cheque.Espres == 1 ? "ComproComPre" : "ComproCom")}).");

            var configCom = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, codigoCom);
            int turnoCom = await RechazoChequeNotaDebitoHelper.ObtenerTurnoCajaAbiertaAsync(db, _sistemaConfigService, alias, configCom.CajaXDefecto);
            if (turnoCom == 0)
                return ErrorRechazo("Para rechazar cheques tenés que tener permiso en una caja abierta. Abrí un turno en Cajas y volvé a intentar.");

            int ctacteCom = await _tesoreriaService.ConsultarCtaCteChequesTercerosAsync(db, dto.Numint, 3);
            if (ctacteCom == 0)
                return ErrorRechazo("No se encontró la cuenta del proveedor al que se entregó el cheque (no tiene el comprobante con el que salió).");

            var (armadoCom, errorCom) = await RechazoChequeNotaDebitoHelper.ArmarAsync(
                db, configCom, codigoCom, ctacteCom, cheque.Monto, observ, codArt, null,
                dto.GastoCom, turnoCom, dto.NroComCom, usuario, default);
            if (armadoCom == null)
                return ErrorRechazo(errorCom ?? "No se pudo armar la nota de débito al proveedor.");

            requestCom = armadoCom;
        }

        // The customer note is built after the supplier one, so any supplier-side error returns
        // before the customer note is prepared.
        var (requestVta, errorVta) = await RechazoChequeNotaDebitoHelper.ArmarAsync(
            db, configVta, codigoVta, ctacteVta, cheque.Monto, observ, codArt, ctaCon,
            dto.GastoVta, turno, dto.NroComVta, usuario, default);
        if (requestVta == null)
            return ErrorRechazo(errorVta ?? "No se pudo armar la nota de débito.");

        // These values are read only now, after all validations, and are passed to the recording
        // service together with the customer-side shift.
        var (deposito, unineg) = await ObtenerDepositoUninegAsync(db);

        // Reversal, optional supplier note and customer note are recorded in one call; a null
        // requestCom means no supplier note is recorded.
        var resultado = await _grabacionService.RechazarAsync(
            db, cheque, reverso, requestCom, requestVta, turno, usuario, deposito, unineg, default);

        // Voucher and entry numbers are copied whatever the outcome, and Error is filled only when
        // the recording service reports failure.
        return new RechazarChequeResponseDTO
        {
            Success = resultado.Ok,
            AsientoVta = resultado.AsientoVta,
            NroComVta = resultado.NroComVta,
            AsientoCom = resultado.AsientoCom,
            NroComCom = resultado.NroComCom,
            Error = resultado.Ok ? null : new ErrorModelDTO { Detail = resultado.Error ?? "No se pudo rechazar el cheque." }
        };
    }

    public async Task<CanjeChequesResponseDTO> CanjearAsync(CanjeChequesRequestDTO dto)
    {
        var response = new CanjeChequesResponseDTO();
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Alias no disponible." };
            return response;
        }

        // One lock key per requested number, with the same key format as the rejection, so all
        // selected cheques are held before any is read.
        using var bloqueo = await BloqueoAplicacionesHelper.TomarAsync(alias, dto.Numints.Select(n => $"cheque3:{n}"));
        if (bloqueo == null)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Otro usuario está operando estos cheques. Esperá unos segundos y actualizá la consulta." };
            return response;
        }

        var lineas = await PrepararDepositoAsync(dto.Numints);
        // Every distinct requested cheque must pass the portfolio filter. For example, with [4, 4,
        // 9] there are 2 distinct numbers; if 9 is already deposited only one line comes back, and
        // the whole swap is refused.
        if (lineas.Count == 0 || lineas.Count != dto.Numints.Distinct().Count())
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Seleccionó cheques que no están en cartera." };
            return response;
        }

        // Reading lineas[0] is valid because an empty list has already returned above; all cheques
        // must share that cash box.
        short numcaj = lineas[0].Numcaj;
        if (lineas.Any(l => l.Numcaj != numcaj))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No puede canjear cheques de distintas cajas." };
            return response;
        }

        if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, numcaj))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No tiene permisos para la caja de los cheques." };
            return response;
        }

        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        // Un valor por tipo de contabilidad encontrado (presupuestaria o real)
        var presupuestarios = new HashSet<bool>();
        // Each cheque is read again in this context to get its Espres flag; a cheque not found
        // counts as non-presupuestario, because null?.Espres == 1 is false.
        foreach (int numint in lineas.Select(l => l.Numint))
        {
            var cheque = await _tesoreriaService.ObtenerChequeTerceroAsync(db, numint);
            presupuestarios.Add(cheque?.Espres == 1);
        }

        // Two entries in the set mean both true and false were seen, which is a mix of real and
        // presupuestario cheques.
        if (presupuestarios.Count > 1)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No puede seleccionar cheques mezclados (reales con contabilidad presupuestaria)." };
            return response;
        }

        // The destination shift must exist and have no closing date (Feccie null); its box number
        // is kept for the permission check that follows.
        var turnoDestino = await db.Movcajas.AsNoTracking()
            .Where(mc => mc.Nromov == dto.TurnoDestino && mc.Feccie == null)
            .Select(mc => new { mc.Nromov, mc.Nrocaj })
            .FirstOrDefaultAsync();
        if (turnoDestino == null)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "El turno de caja destino del canje no está abierto. Volvé a la consulta y canjeá de nuevo." };
            return response;
        }

        if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, turnoDestino.Nrocaj))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No tiene permisos para la caja destino del canje." };
            return response;
        }

        var (deposito, unineg) = await ObtenerDepositoUninegAsync(db);

        // Since the set has a single value here, Contains(true) is true exactly when every swapped
        // cheque is presupuestario.
        var (success, asiento, error) = await _grabacionService.CanjearAsync(
            db, dto, lineas, turnoDestino.Nromov, presupuestarios.Contains(true), GetUserId(), deposito, unineg, default);

        response.Success = success;
        response.NumeroAsiento = asiento;
        if (!success)
            response.Error = new ErrorModelDTO { Detail = error ?? "No se pudo realizar el canje." };
        return response;
    }

    /// <summary>
    /// Requires ELIMMOVCHE and deletes one cheque movement together with its accounting lines, all
    /// in one SaveChangesAsync call, so either everything is removed or nothing is.
    /// </summary>
    public async Task<EliminarMovimientoChequeResponseDTO> EliminarMovimientoAsync(EliminarMovimientoChequeRequestDTO dto)
    {
        var response = new EliminarMovimientoChequeResponseDTO();
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Alias no disponible." };
            return response;
        }

        if (!await _sistemaConfigService.TienePermisoAsync(alias, "ELIMMOVCHE"))
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "No posee permisos para eliminar movimientos." };
            return response;
        }

        // The state test uses the Numest sent by the caller, not a value read from the database.
        if (dto.Numest != 1 && dto.Numest != 4)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Solo se pueden eliminar movimientos de traspaso de cajas." };
            return response;
        }

        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        // If any accounting movement of the same entry has a non-empty voucher code, nothing is
        // deleted.
        bool tieneComprobante = await db.Movcontables.AsNoTracking()
            .AnyAsync(m => m.Asient == dto.Asient && m.Compro != null && m.Compro != "");
        if (tieneComprobante)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "El movimiento tiene comprobante asociado." };
            return response;
        }

        var movimiento = await db.Movcheques3
            .FirstOrDefaultAsync(m => m.Numint == dto.Numint && m.Asient == dto.Asient && m.Reglon == dto.Reglon);
        if (movimiento == null)
        {
            response.Success = false;
            response.Error = new ErrorModelDTO { Detail = "Movimiento no encontrado." };
            return response;
        }

        db.Movcheques3.Remove(movimiento);

        var detalles = await db.Detasientos
            .Where(d => d.Numero == dto.Asient && (d.Reglon == dto.Reglon || d.Reglon == dto.Reglon + 1))
            .ToListAsync();
        db.Detasientos.RemoveRange(detalles);

        await db.SaveChangesAsync();
        response.Success = true;
        return response;
    }

    /// <summary>
    /// The alias is not checked here; states are ordered by number and banks by name, and the cash
    /// boxes come from the collections service.
    /// </summary>
    public async Task<ChequesTercerosCatalogosDTO> ObtenerCatalogosAsync()
    {
        string alias = GetAlias();
        using var db = _sabioDbContextFactory.CreateDbContext(alias);

        var estados = await db.Estadoscheques.AsNoTracking()
            .OrderBy(e => e.Numero)
            .Select(e => new FiltroOpcionDTO { Numero = e.Numero, Nombre = e.Nombre })
            .ToListAsync();

        var bancos = await db.Bancos.AsNoTracking()
            .OrderBy(b => b.Nombre)
            .Select(b => new BancoItemDTO { Numero = b.Numero, Nombre = b.Nombre })
            .ToListAsync();

        List<CajaOpcionDTO> cajas = await _cobrosPagosService.ObtenerCajasAsync();

        return new ChequesTercerosCatalogosDTO { Estados = estados, Bancos = bancos, Cajas = cajas };
    }

    /// <summary>
    /// Each flag mirrors one permission code; Rechazar and Canjear are always true here, and the
    /// swap checks cash-box permissions itself when it runs.
    /// </summary>
    public async Task<ChequesTercerosPermisosDTO> ObtenerPermisosAsync()
    {
        string alias = GetAlias();
        bool contaPresu = await ObtenerContaPresuAsync(alias);

        return new ChequesTercerosPermisosDTO
        {
            ContaPresu = contaPresu,
            PermisoContaPresu = await _sistemaConfigService.TienePermisoAsync(alias, "CONTAPRESU"),
            Depositar = await _sistemaConfigService.TienePermisoAsync(alias, "DEPOSCHEQ3"),
            AnularDeposito = await _sistemaConfigService.TienePermisoAsync(alias, "ANULDEPOSI"),
            Modificar = await _sistemaConfigService.TienePermisoAsync(alias, "MODICHE3RO"),
            EliminarMovimiento = await _sistemaConfigService.TienePermisoAsync(alias, "ELIMMOVCHE"),
            Rechazar = true,
            Canjear = true
        };
    }

    /// <summary>
    /// Depósito y unidad de negocio del usuario del request; 1 cuando no están cargados.
    /// </summary>
    private async Task<(short Deposito, short Unineg)> ObtenerDepositoUninegAsync(SabioDbContext.SabioDbContext db)
    {
        // The user is looked up by the number from the claim. A missing user, or a value that is
        // zero or less, falls back to 1. A null Unineg also gives 1, because null > 0 is false.
        short usuario = GetUserId();
        var row = await db.Usuarios.AsNoTracking()
            .Where(x => x.Numero == usuario)
            .Select(x => new { x.Deposi, x.Unineg })
            .FirstOrDefaultAsync();

        return (
            row != null && row.Deposi > 0 ? row.Deposi : (short)1,
            row != null && row.Unineg > 0 ? row.Unineg.Value : (short)1);
    }

    /// <summary>
    /// Wraps a failed rejection so that every early exit in RechazarAsync returns the same shape.
    /// </summary>
    private static RechazarChequeResponseDTO ErrorRechazo(string msg)
    {
        return new RechazarChequeResponseDTO
        {
            Success = false,
            Error = new ErrorModelDTO { Detail = msg }
        };
    }

    /// <summary>
    /// True only when the CONTAPRESU parameter exists and its Boole1 is true; a missing parameter
    /// or a null Boole1 gives false.
    /// </summary>
    private async Task<bool> ObtenerContaPresuAsync(string alias)
    {
        Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);
        return parametros.TryGetValue("CONTAPRESU", out var parametro) && parametro.Boole1.GetValueOrDefault();
    }

    /// <summary>
    /// Failed-listing response used by ConsultarAsync when no alias is available.
    /// </summary>
    private static ChequesTercerosResponseDTO ErrorConsulta(string msg)
    {
        return new ChequesTercerosResponseDTO
        {
            Success = false,
            Error = new ErrorModelDTO { Detail = msg }
        };
    }
}
