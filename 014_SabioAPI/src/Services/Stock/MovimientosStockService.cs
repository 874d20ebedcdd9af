/*
 * Records and reads stock movements in a company database picked by an alias resolved for the
 * current request. GrabarAsync checks the request and the voucher's configuration, resolves the
 * responsible user and deposit from the caller's claims, then runs GrabarEnTransaccionAsync inside
 * the context's execution strategy. Detail lines are built by ArmarDetalleAsync, which takes line
 * numbers from the sequence service and, for serial-tracked articles, checks the serial's total
 * stock after saving. InvalidarStockAsync clears cached stock for each touched article and marks
 * availability snapshots stale. ObtenerPorNrointAsync reads a saved movement back with its lines
 * and serials.
 */
using SabioAPI.Services.Domain;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Stock.MovimientosStock;
using System.Security.Claims;

namespace SabioAPI.Services.Stock;

using SabioDbContext;

/// <summary>
/// Consulta de movimientos con filtrado por columnas (JSON + amarres + QueryableJsonFilter).
/// </summary>
public partial class MovimientosStockService : IMovimientosStockService
{
    private const int PageSizeMax = 200;

    /// <summary>
    /// Contexts are not injected; each call creates one through the factory using the company
    /// alias.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly IPkSequenceService _pkSequenceService;
    private readonly IStockService _stockService;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ICacheService _cacheService;
    private readonly IStockDisponibleSnapshotService _stockDisponibleSnapshotService;
    private readonly IUseCaseEventLogService _useCaseEventLogService;

    public MovimientosStockService(
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        IPkSequenceService pkSequenceService,
        IStockService stockService,
        IHttpContextAccessor httpContextAccessor,
        ICacheService cacheService,
        IStockDisponibleSnapshotService stockDisponibleSnapshotService,
        IUseCaseEventLogService useCaseEventLogService)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _pkSequenceService = pkSequenceService;
        _stockService = stockService;
        _contextAccessor = httpContextAccessor;
        _cacheService = cacheService;
        _stockDisponibleSnapshotService = stockDisponibleSnapshotService;
        _useCaseEventLogService = useCaseEventLogService;
    }

    /// <summary>
    /// Audits a cancelled save through a freshly created context, so the entry does not depend on
    /// the state of the caller's context. Any exception is logged as a warning and swallowed, so a
    /// failed audit never replaces the original error.
    /// </summary>
    private async Task RegistrarLogCanceladoAsync(string alias, short respon, string codigoComprobante, string observ, int nroint, string mensaje)
    {
        try
        {
            using SabioDbContext dbLog = _sabioDbContextFactory.CreateDbContext(alias);
            string detalle = "Grabacion cancelada: " + mensaje + "\r\n" + codigoComprobante + "\r\n" + observ;
            // A non-positive nroint is sent as null, so the entry is not linked to a movement
            // number that was never assigned.
            await _useCaseEventLogService.AppendLogForCurrentRequestAsync(dbLog, respon, detalle, nroint <= 0 ? null : nroint, null);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "MovimientosStockService: no se pudo auditar la grabación cancelada.");
        }
    }

    /// <summary>
    /// Arma una línea de detalle del movimiento, resolviendo el serial
    /// cuando el artículo se controla por número de serie.
    /// Devuelve (número de detalle, ubicación, nroser, error).
    /// </summary>
    private async Task<(int Nroint, int Ubic, int Nroser, string? Error)> ArmarDetalleAsync(SabioDbContext db, MovStockLineaDTO linea, ComprobanteStockConfigDTO config, short deposito, int nroint, bool hayContra, int ctrcom = 0, string? signo = null)
    {
        // An explicit sign overrides the voucher's configured one, so the same helper can build
        // lines of either direction.
        string sig = signo ?? config.SignoStock;
        string codart = linea.Codart.Trim();
        ArticulosModel? articulo = await db.Articulos
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Codigo == codart);
        if (articulo == null)
            return (0, 0, 0, "No encontré el artículo " + codart + ".");

        // Position fallback chain: the line's own value, then the article's default, then 1. For
        // example, Ubicar 0 and Ubicac 0 give position 1.
        int ubicar = linea.Ubicar;
        if (ubicar <= 0)
            ubicar = articulo.Ubicac > 0 ? articulo.Ubicac : 1;
        // Only when the voucher requires a per-line position is it checked against the
        // Ubicaciones_Art rows of this deposit.
        if (config.VerUbicacionXLinea)
        {
            bool ubicacionDelDeposito = await db.Ubicaciones_Art
                .AsNoTracking()
                .AnyAsync(u => u.Numero == ubicar && u.Deposi == deposito);
            if (!ubicacionDelDeposito)
                return (0, 0, 0, "La posición de " + codart + " no es de este depósito.");
        }

        // Serial: se resuelve el serial de la línea en el depósito.
        int nroser = 0;
        // A serial is needed only when the voucher demands serials and the article is flagged
        // Conser. A voucher that does not affect stock may continue with nroser 0.
        if (config.ExigeNrosSeries && articulo.Conser == true)
        {
            (int resuelto, string? error) = await ResolverNrosSerAsync(db, codart, linea, sig, deposito);
            if (error != null)
                return (0, 0, 0, error);
            nroser = resuelto;

            if (nroser <= 0 && config.AfectaStock)
                return (0, 0, 0, "El artículo " + codart + " se carga por número de serie.");
        }
        // A physical stock value sent with the line is kept as is. Otherwise the current stock for
        // this deposit is read, giving 0 when the article has no row.
        decimal stkfis = linea.Stkfis is decimal preservado
            ? preservado
            : await _stockService.QueryStockFisicoPorArticulo(db, deposito)
                .Where(s => s.Codart == codart)
                .Select(s => s.Cantidad)
                .FirstOrDefaultAsync();

        int numDet = await _pkSequenceService.GetNextAsync<Det_Mov_ArticulosModel>(db);
        // Ctrcom defaults to this line's own number when no counterpart detail number is given.
        db.Det_Mov_Articulos.Add(new()
        {
            Numero = numDet,
            Nroint = nroint,
            Articu = codart,
            Cantid = linea.Cantidad,
            Ctrcom = ctrcom > 0 ? ctrcom : numDet,
            Ubicar = ubicar,
            Stkfis = stkfis,
            Tranid = 0,
            Prepar = 0.0M
        });

        if (nroser > 0)
        {
            db.Movserialesart.Add(new()
            {
                Movart = numDet,
                Nroser = nroser
            });
            // Saved before the check below, so the serial stock query runs after the new detail
            // and serial rows reach the database.
            await db.SaveChangesAsync();

            // Después del movimiento, el serial tiene que haber movido su existencia a 0 ó 1 según el signo.
            decimal stkSerial = await StockSerialGlobalAsync(db, nroser);
            // On the "-" leg of a movement with a counterpart, a total above 1 is tolerated. On
            // the "+" leg, a total below 0 is tolerated. Otherwise the total must stay between 0
            // and 1. For example, a total of 2 on a "+" line without a counterpart is rejected.
            bool esOrigen = hayContra && sig == "-";
            bool esDestino = hayContra && sig == "+";
            if ((stkSerial < 0 && !esDestino) || (stkSerial > 1 && !esOrigen))
                return (0, 0, 0, $"El serial de {codart} quedaría con stock {stkSerial}. Tiene que quedar en 0 o 1.");
        }

        return (numDet, ubicar, nroser, null);
    }

    /// <summary>
    /// Stock of a serial in one deposit, returning 0 when no row exists.
    /// </summary>
    private static async Task<decimal> StockSerialEnDepositoAsync(SabioDbContext db, int nroser, short deposito)
    {
        decimal? stock = await db.Act_Stock_Serial
            .AsNoTracking()
            .Where(a => a.Nroser == nroser && a.Deposi == deposito)
            .Select(a => (decimal?)a.Stock)
            .FirstOrDefaultAsync();
        return stock ?? 0;
    }

    // Existencia del serial sumando todos los depósitos.
    private static async Task<decimal> StockSerialGlobalAsync(SabioDbContext db, int nroser) =>
        await db.Act_Stock_Serial.AsNoTracking().Where(a => a.Nroser == nroser).SumAsync(a => (decimal?)a.Stock) ?? 0;

    /// <summary>Mueve un despacho parcial/total del depósito de origen al de entrada (traslados).</summary>
    private async Task<string?> MoverDespachoAsync(SabioDbContext db, string codart, int cantidad, short origen, short destino)
    {
        // A zero or negative quantity moves nothing.
        if (cantidad <= 0)
            return null;

        // Origin rows with positive quantity are consumed oldest Numint first. They are tracked,
        // so the reduced quantities are written on the context's next save.
        List<NrosdespachosModel> filas = await db.Nrosdespachos
            .Where(n => n.Codart == codart && n.Deposi == origen && (n.Cantid ?? 0) > 0)
            .OrderBy(n => n.Numint)
            .ToListAsync();

        int saldo = cantidad;
        // New Numint values come from the current maximum over all rows, plus one per inserted
        // row.
        int maxNumint = (await db.Nrosdespachos.MaxAsync(n => (int?)n.Numint)) ?? 0;
        foreach (NrosdespachosModel fila in filas)
        {
            int disponible = fila.Cantid ?? 0;
            int mover;
            // For example, with cantidad 5 and rows of 3 and 4, the first row drops to 0 and moves
            // 3, and the second drops to 2 and moves 2. This adds two destination rows, of 3 and
            // 2, each keeping its Nrodes.
            if (disponible >= saldo)
            {
                mover = saldo;
                fila.Cantid = disponible - saldo;
                saldo = 0;
            }
            else
            {
                mover = disponible;
                fila.Cantid = 0;
                saldo -= disponible;
            }

            maxNumint++;
            db.Nrosdespachos.Add(new()
            {
                Numint = maxNumint,
                Codart = fila.Codart,
                Nrodes = fila.Nrodes,
                Cantid = mover,
                Deposi = destino
            });

            if (saldo == 0)
                break;
        }

        return null;
    }

    // ---------- Helpers ----------

    private async Task InvalidarStockAsync(SabioDbContext db, string alias, List<MovStockLineaDTO> lineas, short deposito, short depositoDestino)
    {
        // Cache keys are prefixed per database, so invalidation only touches this company's
        // entries.
        string prefijoBase = CachePorBase.Prefijo(db);
        foreach (MovStockLineaDTO linea in lineas)
        {
            string cod = linea.Codart.Trim();
            // The origin deposit's physical stock key is always removed. The destination's key is
            // removed only when a destination deposit is given.
            await _cacheService.RemoveAsync(StockService.ClaveFisico(prefijoBase, cod, deposito.ToString()));
            if (depositoDestino > 0)
                await _cacheService.RemoveAsync(StockService.ClaveFisico(prefijoBase, cod, depositoDestino.ToString()));

            // The committed-stock key is removed with 0 as its last argument, and the snapshot for
            // this alias and article is marked outdated.
            await _cacheService.RemoveAsync(StockReglasService.ClaveComprometido(prefijoBase, cod, 0));
            _stockDisponibleSnapshotService.MarcarArticuloDesactualizado(alias, cod);
        }
    }

    public async Task<ComprobanteStockConfigDTO> ObtenerConfigAsync(string codigoComprobante)
    {
        // Unlike GrabarAsync, a missing company here throws instead of returning an error.
        string? alias = ObtenerAlias();
        if (alias == null)
            throw new InvalidOperationException("No se pudo identificar la empresa.");

        ComprobanteStockConfigDTO dto = await _sistemaConfigService.GetConfigComprobanteStockAsync(alias, codigoComprobante.Trim());
        // The configuration read from system settings is further filled in before it is returned.
        await CompletarConfigAsync(alias, dto);
        return dto;
    }

    public Task<List<MovStockTalonarioDTO>> ObtenerTalonariosAsync(string codigoComprobante, string? letra = null) =>
        ListarTalonariosPorComprobanteAsync(codigoComprobante, letra);

    public Task<MovStockProximoNroDTO> ObtenerProximoNroAsync(string codigoComprobante, short talonario) =>
        ResolverProximoNroAsync(codigoComprobante, talonario);

    // Movimiento grabado: cabecera de MOV_ARTICULOS, sus líneas de DET_MOV_ARTICULOS y los seriales (LeerSeriales).
    public async Task<MovStockGrabadoDTO?> ObtenerPorNrointAsync(int nroint)
    {
        // Returns null both when the company cannot be identified and when no movement has this
        // nroint.
        string? alias = ObtenerAlias();
        if (alias == null)
            return null;

        using SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        Mov_ArticulosModel? mov = await db.Mov_Articulos.AsNoTracking().FirstOrDefaultAsync(m => m.Nroint == nroint);
        if (mov == null)
            return null;

        // GroupJoin works as a left join, so a line whose article code has no match still appears,
        // with a null description.
        List<MovStockLineaGrabadaDTO> lineas = await db.Det_Mov_Articulos.AsNoTracking()
            .Where(d => d.Nroint == nroint)
            .GroupJoin(db.Articulos.AsNoTracking(), d => d.Articu, a => a.Codigo, (d, a) => new { d, Descri = a.Select(x => x.Descri).FirstOrDefault() })
            .OrderBy(x => x.d.Numero)
            .Select(x => new MovStockLineaGrabadaDTO
            {
                Numero = x.d.Numero,
                Codart = x.d.Articu.Trim(),
                Descri = x.Descri,
                Cantidad = x.d.Cantid ?? 0,
                Stkfis = x.d.Stkfis,
                Ubicar = x.d.Ubicar,
                Ctrcom = x.d.Ctrcom,
                Nroser = x.d.Nroser ?? 0
            })
            .ToListAsync();
        // Serial details for the lines are filled in after the query.
        await LeerSeriales(lineas, db);

        return new MovStockGrabadoDTO
        {
            Success = true,
            Nroint = mov.Nroint,
            Nrocom = mov.Nrocom,
            Compro = mov.Compro?.Trim() ?? "",
            Fecha = mov.Fecha,
            Deposi = mov.Deposi,
            Observ = mov.Observ?.Trim(),
            Respon = mov.Respon ?? 0,
            Nrodep = mov.Nrodep ?? 0,
            Lineas = lineas
        };
    }

    public async Task<GrabarMovStockResponse> GrabarAsync(GrabarMovStockRequest request)
    {
        GrabarMovStockResponse response = new();

        // A null request or a blank voucher code is rejected before any database work.
        if (request == null || string.IsNullOrWhiteSpace(request.Compro))
        {
            response.Error = "Comprobante inválido.";
            return response;
        }

        string? alias = ObtenerAlias();
        if (alias == null)
        {
            response.Error = "No se pudo identificar la empresa.";
            return response;
        }

        string codigoComprobante = request.Compro.Trim();
        // Lines with a blank article code or a zero quantity are dropped before validation.
        // Negative quantities are kept.
        List<MovStockLineaDTO> lineasReq = (request.Lineas ?? new())
            .Where(l => !string.IsNullOrWhiteSpace(l.Codart) && l.Cantidad != 0).ToList();
        ComprobanteStockConfigDTO config;
        try
        {
            // Only InvalidOperationException from the configuration lookup becomes a response
            // error; other exceptions propagate.
            config = await _sistemaConfigService.GetConfigComprobanteStockAsync(alias, codigoComprobante);
        }
        catch (InvalidOperationException ex)
        {
            response.Error = ex.Message;
            return response;
        }

        // Accepted when the voucher's table is MOV_ARTICULOS (case-insensitive) or its Tipo is 3.
        if (!string.Equals(config.Tabla, "MOV_ARTICULOS", StringComparison.OrdinalIgnoreCase)
            && config.Tipo != 3)
        {
            response.Error = "El comprobante no es de stock puro.";
            return response;
        }

        (List<string> errores, List<GrabarMovStockErrorCampoDTO> erroresCampos) = ValidarGrabar(request, config, lineasReq);
        if (errores.Count > 0)
        {
            response.ErroresValidacion = errores;
            response.ErroresCampos = erroresCampos;
            // The full lists are returned, and the first message also fills Error.
            response.Error = errores[0];
            return response;
        }

        // An HTTP context is assumed to exist. A claim that is missing or not numeric leaves the
        // parsed id as 0.
        IEnumerable<Claim> claims = _contextAccessor.HttpContext!.User.Claims;
        int.TryParse(claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out int userId);
        int.TryParse(claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value, out int tipoUsuario);

        using SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

        // A result of 0 means no responsible user was found, and the save is refused.
        short respon = await ResolverResponAsync(db, userId, tipoUsuario);
        if (respon == 0)
        {
            response.Error = "No se pudo determinar el usuario responsable.";
            return response;
        }

        short nrodep = await ResolverDepositoUsuarioAsync(db, userId, tipoUsuario);
        string observ = ConstruirObserv(request);
        // An unset date falls back to today; any time part is dropped.
        DateTime fecha = request.Fecha.Date == default ? DateTime.Today : request.Fecha.Date;
        short deposito = request.Deposito;

        // The whole transactional save runs as one delegate of the execution strategy. This lets a
        // retrying strategy replay the complete unit, which EF Core requires for user-started
        // transactions.
        Microsoft.EntityFrameworkCore.Storage.IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
        ResultadoGrabado resultado = await estrategia.ExecuteAsync(
            () => GrabarEnTransaccionAsync(
                db, request, config, codigoComprobante, fecha, deposito, observ, respon, nrodep, lineasReq, alias));

        // A non-positive Nroint signals failure, using the delegate's message when it has one.
        if (resultado.Nroint <= 0)
        {
            response.Error = resultado.Error ?? "No se pudo grabar el movimiento.";
            return response;
        }

        response.Success = true;
        response.Nroint = resultado.Nroint;
        response.Nrocom = resultado.Nrocom;
        response.NrointContra = resultado.NrointContra;
        response.NrocomContra = resultado.NrocomContra;
        // Tells the client whether to offer printing for the main movement and for its
        // counterpart.
        response.PreguntarImpresion = resultado.Imprimir;
        response.PreguntarImpresionContra = resultado.ImprimirContra;
        return response;
    }

    /// <summary>
    /// Joins prefix and observation with one space after trimming both. For example, "TR" and "x"
    /// give "TR x"; a blank prefix returns the observation alone, and a blank observation returns
    /// the prefix.
    /// </summary>
    private static string ConstruirObserv(GrabarMovStockRequest request)
    {
        string observ = (request.Observ ?? string.Empty).Trim();
        string prefix = (request.PreFixObserv ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(prefix))
            return observ;
        if (!string.IsNullOrEmpty(observ))
            return prefix + " " + observ;
        return prefix;
    }
}
