/*
 * Runs the operations on the company's own cheques: listing, movement history, modification,
 * voiding, recovery, rejection, catalogs, permission flags and printing. Every operation works for
 * the tenant named by the "Alias" claim of the current HTTP user. A public method first resolves
 * that alias and runs any permission check. It then opens a context for the alias through the
 * factory and hands the data work to the treasury, recording or printing service. The (ok, error)
 * results that come back are turned into response DTOs that carry Success and an Error detail.
 * Rejection is the longest path: it takes an application lock, checks codes, cheque state, cash
 * shift and supplier account, then prepares the reversal and debit note before the single
 * recording call.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services;

public class ChequesPropiosService : ServiceErrorBase, IChequesPropiosService
{
    /// <summary>
    /// Creates a separate context for each alias; every method disposes its own context through a
    /// using declaration, so no context outlives a call.
    /// </summary>
    private readonly ISabioDbContextFactory _factory;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ITesoreriaService _tesoreriaService;
    private readonly ChequesPropiosGrabacionService _grabacionService;
    private readonly IImpresionService _impresionService;

    public ChequesPropiosService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        ITesoreriaService tesoreriaService,
        ChequesPropiosGrabacionService grabacionService,
        IImpresionService impresionService)
    {
        _factory = sabioDbContextFactory;
        _sistemaConfig = sistemaConfigService;
        _tesoreriaService = tesoreriaService;
        _grabacionService = grabacionService;
        _impresionService = impresionService;
        _contextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Returns the first "Alias" claim, or an empty string when there is no HTTP context, no user
    /// or no such claim. Most callers treat empty as a failure and stop, but ObtenerCatalogosAsync
    /// and ObtenerPermisosAsync pass it on unchecked.
    /// </summary>
    private string GetAlias() =>
    _contextAccessor.HttpContext?.User?.Claims
        .FirstOrDefault(c => c.Type == "Alias")?.Value ?? string.Empty;

    /// <summary>
    /// Converts the "UserId" claim with FuncionesComunes.NNInt32 and narrows the Int32 to short,
    /// the type that the void, recover and debit-note calls receive.
    /// </summary>
    private short GetUserId() =>
        (short)FuncionesComunes.NNInt32(
            _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value);

    /// <summary>
    /// A missing alias yields ErrorConsulta before any database work. The effective
    /// budget-accounting flag is resolved first and then passed to the treasury query together with
    /// the filters.
    /// </summary>
    public async Task<ChequesPropiosResponseDTO> ConsultarAsync(ChequesPropiosFiltrosDTO filtros)
    {
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return ErrorConsulta("Alias no disponible.");

        var phConta = await ObtenerContaPresuEfectivoAsync(alias);

        using var db = _factory.CreateDbContext(alias);
        return await _tesoreriaService.ConsultarChequesPropiosAsync(db, filtros, phConta);
    }

    /// <summary>
    /// Looks up one cheque by chequebook and number. Once an alias exists, Success is always true,
    /// so a cheque with no movements comes back as an empty list, not as an error.
    /// </summary>
    public async Task<MovimientosChequePropioResponseDTO> ObtenerMovimientosAsync(short chequera, int numero)
    {
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return new MovimientosChequePropioResponseDTO
            {
                Success = false,
                Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Alias no disponible." }
            };

        using var db = _factory.CreateDbContext(alias);
        var items = await _tesoreriaService.ConsultarMovChequesPropiosAsync(db, chequera, numero);
        return new MovimientosChequePropioResponseDTO { Success = true, Items = items };
    }

    public async Task<ModificarChequePropioResponseDTO> ModificarAsync(ModificarChequePropioRequestDTO dto)
    {
        var response = new ModificarChequePropioResponseDTO();
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias)) { response.Success = false; response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Alias no disponible." }; return response; }

        // The MODICHEQUE permission is checked before the context is created, so a denied request
        // never opens a connection. No user id is passed to this recording call.
        if (!await _sistemaConfig.TienePermisoAsync(alias, "MODICHEQUE"))
        { response.Success = false; response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "No posee permisos para modificar cheques." }; return response; }

        using var db = _factory.CreateDbContext(alias);
        var (ok, error) = await _grabacionService.ModificarAsync(db, dto);
        response.Success = ok;
        // The recording service's own message is preferred; the generic text is used only when it
        // returns a null error.
        if (!ok) response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = error ?? "No se pudo modificar el cheque." };
        return response;
    }

    public async Task<AnularChequePropioResponseDTO> AnularAsync(AnularChequePropioRequestDTO dto)
    {
        var response = new AnularChequePropioResponseDTO();
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias)) { response.Success = false; response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Alias no disponible." }; return response; }

        // Voiding checks only the alias here, not a permission. The current user id is read at
        // call time and passed to the recording service.
        using var db = _factory.CreateDbContext(alias);
        var (ok, error) = await _grabacionService.AnularAsync(db, dto, GetUserId());
        response.Success = ok;
        if (!ok) response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = error ?? "No se pudo anular el cheque." };
        return response;
    }

    public async Task<RecuperarChequePropioResponseDTO> RecuperarAsync(RecuperarChequePropioRequestDTO dto)
    {
        var response = new RecuperarChequePropioResponseDTO();
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias)) { response.Success = false; response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "Alias no disponible." }; return response; }
        // Recovery follows the same pattern as modification, but checks RECUP_CHEQ and also passes
        // the user id.
        if (!await _sistemaConfig.TienePermisoAsync(alias, "RECUP_CHEQ"))
        { response.Success = false; response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = "No tiene permisos para recuperar el cheque." }; return response; }

        using var db = _factory.CreateDbContext(alias);
        var (ok, error) = await _grabacionService.RecuperarAsync(db, dto, GetUserId());
        response.Success = ok;
        if (!ok) response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = error ?? "No se pudo recuperar el cheque." };
        return response;
    }

    /// <summary>
    /// Rechazo de un cheque PROPIO = reverso del pago + nota de débito a la cuenta del proveedor.
    /// Todo se graba en una transacción.
    /// </summary>
    public async Task<RechazarChequePropioResponseDTO> RechazarAsync(RechazarChequePropioRequestDTO dto)
    {
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return ErrorRechazo("Alias no disponible.");

        // Bloqueo compartido con el módulo Comprobantes para que no se rechace el mismo cheque dos veces a la vez.
        using var bloqueo = await Comprobantes.BloqueoAplicacionesHelper.TomarAsync(alias, [$"chequepro:{dto.Cheque}:{dto.Numero}"]);
        if (bloqueo == null)
            return ErrorRechazo("Otro usuario está rechazando este cheque. Esperá unos segundos y actualizá la consulta.");

        using var db = _factory.CreateDbContext(alias);

        // Código de Comprobante de la nota de débito: debe existir.
        var codigo = (dto.CodigoComproCom ?? string.Empty).Trim();
        if (codigo.Length == 0 || !await db.Comprobantes.AsNoTracking().AnyAsync(c => c.Codigo == codigo))
            return ErrorRechazo($"No se ingresó un comprobante válido ({codigo}). Parametrizalo en el caso de uso (Compro).");

        // Código de artículo para el rechazo: debe existir.
        var codArt = (dto.CodigoArticuloRechazo ?? string.Empty).Trim();
        if (codArt.Length == 0 || !await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == codArt))
            return ErrorRechazo("No se ingresó un código de artículo válido. Parametrizalo en el caso de uso (CodArt).");

        // 1. Datos del cheque
        var cheque = await _tesoreriaService.ObtenerChequePropioAsync(db, dto.Cheque, dto.Numero);
        if (cheque is null)
            return ErrorRechazo("No se encontró el cheque. Actualizá la consulta y volvé a intentar.");

        // 2. Validación de estado
        if (cheque.Numest != 5)
            return ErrorRechazo($"No se puede rechazar este cheque porque está en estado: {cheque.Estado}");

        // 3. Configuración contable del comprobante
        var config = await _sistemaConfig.GetConfigComprobanteContableAsync(alias, codigo);

        // Cuenta del artículo de rechazo: debe ser imputable.
        var cuentaArt = await RechazoChequeNotaDebitoHelper.CuentaArticuloAsync(db, codArt, config.EsCompras, default);
        if (!RechazoChequeNotaDebitoHelper.EsImputable(cuentaArt))
            return ErrorRechazo($"La cuenta para rechazo no es imputable. Nro. de cuenta: {cuentaArt}. Revisá el tipo de movimiento del artículo {codArt}.");

        // Turno de caja: el de caja abierta, o 0 si no hay.
        var turno = await RechazoChequeNotaDebitoHelper.ObtenerTurnoCajaAbiertaAsync(db, _sistemaConfig, alias, 0);
        if (turno == 0)
            return ErrorRechazo("Para rechazar cheques tenés que tener permiso en una caja abierta. Abrí un turno en Cajas y volvé a intentar.");

        // The supplier account comes from the payment that issued the cheque; 0 means none was
        // found.
        var ctacte = await _tesoreriaService.ConsultarCtaCteChequesPropiosAsync(db, dto.Cheque, dto.Numero);
        if (ctacte == 0)
            return ErrorRechazo("No se encontró la cuenta del proveedor al que se le dio el cheque (no tiene el pago con el que se emitió).");

        // 5. Reverso del pago (antes de tocar el estado)
        var (reverso, errReverso) = await ChequesPropiosGrabacionService.PrepararReversoRechazoAsync(db, cheque);
        if (errReverso != null)
            return ErrorRechazo(errReverso);

        // The bank account is found from the cheque's entry and line (Asient, Reglon). It is used
        // both in the debit note and in the final recording.
        var cuentaBanco = await _tesoreriaService.ConsultarCtaBancoChequesPropiosAsync(db, cheque.Asient, cheque.Reglon);

        // 7. Nota de débito a la cuenta corriente del proveedor
        var concepto = $"Cheq.Rechazado Nro: {cheque.Numero}-{cheque.Nomban}-{cheque.Titula}";
        // Gasto de cobranza, solo si se indicó.
        var gasto = dto.ConGastoCom ? dto.GastoCom : null;
        // The note amount is the cheque's Monto, with null read as 0. A null note means it could
        // not be built; its error text, or a generic one, is returned.
        var (grabar, errArmar) = await RechazoChequeNotaDebitoHelper.ArmarAsync(db, config, codigo, ctacte,
            cheque.Monto.GetValueOrDefault(), concepto, codArt, cuentaBanco, gasto, turno, dto.NroComCom, GetUserId());
        if (grabar == null)
            return ErrorRechazo(errArmar ?? "No se pudo armar la nota de débito.");

        // 8. Reverso + nota de débito + cambio de estado, todo en una transacción
        var resultado = await _grabacionService.RechazarAsync(db, cheque, reverso, cuentaBanco, grabar, turno);

        // The recording result's AsientoVta and NroComVta are copied into AsientoCom and
        // NroComCom. Error is set only on failure.
        return new RechazarChequePropioResponseDTO
        {
            Success = resultado.Ok,
            AsientoCom = resultado.AsientoVta,
            NroComCom = resultado.NroComVta,
            Error = !resultado.Ok ? new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = resultado.Error ?? "No se pudo rechazar el cheque." } : null
        };
    }

    /// <summary>
    /// Catálogos para los dropdowns del SmartPanel:
    /// Estados de cheques y Cuentas Bancarias.
    /// </summary>
    public async Task<ChequesPropiosCatalogosDTO> ObtenerCatalogosAsync()
    {
        // The alias is not checked here; an empty alias goes straight to the factory.
        var alias = GetAlias();
        using var db = _factory.CreateDbContext(alias);

        // Estados de cheques (orden por Numero ASC, tomar Nombre)
        var estados = await db.Estadoscheques
            .AsNoTracking()
            .OrderBy(e => e.Numero)
            .Select(e => new EstadoChequeItemDTO { Numero = e.Numero, Nombre = e.Nombre ?? "" })
            .ToListAsync();

        // Cuentas bancarias de la empresa
        var chequeras = await _tesoreriaService.ObtenerChequerasCatalogoAsync(db, true);

        return new ChequesPropiosCatalogosDTO { Estados = estados, Chequeras = chequeras };
    }

    public async Task<ChequesPropiosPermisosDTO> ObtenerPermisosAsync()
    {
        var alias = GetAlias();
        // The three flags are resolved one after another. Modificar and Recuperar use the same
        // permission codes that ModificarAsync and RecuperarAsync check.
        var phConta = await ObtenerContaPresuEfectivoAsync(alias);
        return new ChequesPropiosPermisosDTO
        {
            ContaPresu = phConta,
            Modificar = await _sistemaConfig.TienePermisoAsync(alias, "MODICHEQUE"),
            Recuperar = await _sistemaConfig.TienePermisoAsync(alias, "RECUP_CHEQ"),
        };
    }

    public async Task<byte[]> ImprimirChequesAsync(ImprimirChequesPropiosRequestDTO dto)
    {
        var alias = GetAlias();
        // A missing alias or an empty line list returns zero bytes instead of an error, so the
        // caller sees both cases as an empty document.
        if (string.IsNullOrEmpty(alias) || dto.Lineas.Count == 0)
            return [];
        return await _impresionService.ImprimirChequesPropiosAsync(alias, dto);
    }

    /// <summary>
    /// The flag is true only when the CONTAPRESU parameter's Boole1 is true and the user also holds
    /// the CONTAPRESU permission. A missing parameter or a null Boole1 counts as false and skips
    /// the permission lookup.
    /// </summary>
    private async Task<bool> ObtenerContaPresuEfectivoAsync(string alias)
    {
        var phConta = false;
        var parametros = await _sistemaConfig.GetParametrosAsync(alias);
        if (parametros.TryGetValue("CONTAPRESU", out var p))
            phConta = p.Boole1 ?? false;
        if (!phConta)
            return false;
        return await _sistemaConfig.TienePermisoAsync(alias, "CONTAPRESU");
    }

    /// <summary>
    /// Builds the failed rejection response used by every early exit of RechazarAsync, with the
    /// message as the error detail.
    /// </summary>
    private static RechazarChequePropioResponseDTO ErrorRechazo(string msg) => new()
    {
        Success = false,
        Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = msg }
    };

    private static ChequesPropiosResponseDTO ErrorConsulta(string msg) => new()
    {
        Success = false,
        Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = msg }
    };
}
