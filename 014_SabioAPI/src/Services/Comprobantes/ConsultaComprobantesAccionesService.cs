/*
 * Carries out the actions a user can trigger on a voucher picked from the voucher query: annul or
 * recover, delete, remove the applications of a receipt or payment, bulk state change of
 * non-accounting movements, and read-only views of its accounting entry, application history and
 * destination rules. Each action first resolves the company alias from the current request, then
 * loads the row's context (voucher code, table, type), checks permissions and business
 * validations, applies the change itself or through the cascade service, and writes a use-case log
 * entry. Failures come back as response DTOs, empty lists or zero instead of exceptions. Each
 * method opens and disposes its own database context, built from the factory for that alias.
 */
using SabioAPI.Services.Domain;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SabioAPI.Interfaces;
using SabioDbContext;
using SabioAPI.Services.Afip;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Comprobantes.Trazabilidad;
using static Comunes.MyLogger;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
    /// <summary>
    /// Table names checked against the request's Tabla and the rows of the views;
    /// ResolverNumeroAsientoAsync upper-cases its input before comparing, and CambiarEstadoAsync
    /// compares ignoring case.
    /// </summary>
    private const string TablaContables = "MOVCONTABLES";
    private const string TablaNoContables = "MOVNOCONTABLES";
    private const string TablaStock = "MOV_ARTICULOS";
    private const string TablaCancelatorios = "CANCELATORIOS";

    /// <summary>
    /// Voucher type codes compared with the context's Tipcom; DesaplicarAsync accepts only
    /// TipCobros and TipPagos.
    /// </summary>
    private const short TipVentas = 1;
    private const short TipCompras = 2;
    private const short TipCobros = 4;
    private const short TipPagos = 5;

    private const string PermisoCargaContable = "COMPRO-";
    private const string PermisoCargaNoContable = "CNOCON-";

    /// <summary>
    /// Only the services are kept for the life of this object; every database context is created
    /// per call from _sabioDbContextFactory for the resolved alias and disposed when that call
    /// ends.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly IComprobantesBorradoCascadaService _borradoCascadaService;
    private readonly IUseCaseEventLogService _useCaseEventLogService;
    private readonly IReportesConDbContextService _reportesService;
    private readonly IArchivoTemporalService _archivosTemporales;
    private readonly ICaeWslspAjusteService _caeWslspAjusteService;
    private readonly ITrazabilidadComprobantesService _trazabilidadComprobantesService;

    private const string CodForNotaLiquidoRalmevan = "LP";
    private const string CodRxRemitoRalmevan = "RX0014";
    private const string ParametroImpuestosRalmevan = "APITUTTOIM";
    private const string CodCptTotalRalmevan = "DVT001";

    public ConsultaComprobantesAccionesService(
        ISabioDbContextFactory sabioDbContextFactory,
        IHttpContextAccessor httpContextAccessor,
        ISistemaConfigService sistemaConfigService,
        IComprobantesBorradoCascadaService borradoCascadaService,
        IUseCaseEventLogService useCaseEventLogService,
        IReportesConDbContextService reportesService,
        ICaeWslspAjusteService caeWslspAjusteService,
        ITrazabilidadComprobantesService trazabilidadComprobantesService,
        IArchivoTemporalService archivosTemporales)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _contextAccessor = httpContextAccessor;
        _sistemaConfigService = sistemaConfigService;
        _borradoCascadaService = borradoCascadaService;
        _useCaseEventLogService = useCaseEventLogService;
        _reportesService = reportesService;
        _archivosTemporales = archivosTemporales;
        _caeWslspAjusteService = caeWslspAjusteService;
        _trazabilidadComprobantesService = trazabilidadComprobantesService;
    }

    /// <summary>
    /// Annuls the voucher when request.Anular is true and recovers it otherwise. Steps run in a
    /// fixed order (alias, row context, parameters, permission, business validation, cascade
    /// change, log), and the first step that fails returns its message. No log is written unless
    /// the cascade service reports success.
    /// </summary>
    public async Task<ConsultaComprobanteAccionResponseDTO> AnularRecuperarAsync(
        ConsultaComprobanteAccionRequestDTO request)
    {
        string? alias = ObtenerAlias();
        if (alias == null)
        {
            return ErrorAccion("No se pudo identificar la empresa.");
        }

        var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
        if (ctx == null)
        {
            return ErrorAccion("Comprobante no encontrado.");
        }
        if (ctx.Error != null)
        {
            return ErrorAccion(ctx.Error);
        }

        // The company parameters are loaded up front because ValidarAnularAsync needs them to
        // decide whether the action is allowed.
        var parametros = await _sistemaConfigService.GetParametrosAsync(alias);

        // The fourth argument is false here and true in EliminarAsync, while the last carries
        // request.Anular, so one helper checks the permission for annul, recover and delete.
        string? errorPermiso = await ComprobantesAccionesValidacionHelper.ValidarPermisoAsync(
            _sistemaConfigService,
            alias,
            ctx.Compro,
            false,
            request.Anular);
        if (errorPermiso != null)
        {
            return ErrorAccion(errorPermiso);
        }

        // This context is used only to validate; the cascade service gets the alias rather than
        // this context, so it does its own database work.
        await using var dbVal = _sabioDbContextFactory.CreateDbContext(alias);
        string? errorAnular = await ComprobantesAccionesValidacionHelper.ValidarAnularAsync(
            dbVal,
            request.Asient,
            ctx.Tabla,
            ctx.Compro,
            ctx.Tipcom,
            parametros,
            request.Anular);
        if (errorAnular != null)
        {
            return ErrorAccion(errorAnular);
        }

        var error = await _borradoCascadaService.AnularRecuperarAsync(
            alias,
            request.Asient,
            ctx.Tabla,
            ctx.Compro,
            ctx.Tipcom,
            request.Anular);
        if (error != null)
        {
            return ErrorAccion(error);
        }

        // The log code depends on which action ran, and no extra observation text is stored.
        await RegistrarLogAsync(
            alias,
            request.Anular ? "ANULARCOMP" : "RECUPECOMP",
            request.Asient,
            ctx,
            null);

        return OkAccion(request.Anular ? "Comprobante anulado." : "Comprobante recuperado.");
    }

    /// <summary>
    /// Deletes the voucher and its dependent rows through the cascade service after the same alias,
    /// context, permission and validation checks as annulment, with the delete flag set in the
    /// permission check.
    /// </summary>
    public async Task<ConsultaComprobanteAccionResponseDTO> EliminarAsync(
        ConsultaComprobanteAccionRequestDTO request)
    {
        string? alias = ObtenerAlias();
        if (alias == null)
        {
            return ErrorAccion("No se pudo identificar la empresa.");
        }

        var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
        if (ctx == null)
        {
            return ErrorAccion("Comprobante no encontrado.");
        }
        if (ctx.Error != null)
        {
            return ErrorAccion(ctx.Error);
        }

        var parametros = await _sistemaConfigService.GetParametrosAsync(alias);

        string? errorPermiso = await ComprobantesAccionesValidacionHelper.ValidarPermisoAsync(
            _sistemaConfigService,
            alias,
            ctx.Compro,
            true,
            false);
        if (errorPermiso != null)
        {
            return ErrorAccion(errorPermiso);
        }

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        string? errorEliminar = await ComprobantesAccionesValidacionHelper.ValidarEliminarAsync(
            db,
            request.Asient,
            ctx.Tabla,
            ctx.Compro,
            ctx.Tipcom,
            parametros);
        if (errorEliminar != null)
        {
            return ErrorAccion(errorEliminar);
        }

        // The log text has to be built before the cascade delete, because the header data it reads
        // is gone afterwards; if the delete then fails, the text is discarded.
        var obsLog = await ArmarObsolmedornEliminarAsync(alias, request.Asient, ctx);

        var error = await _borradoCascadaService.EliminarAsync(
            alias,
            request.Asient,
            ctx.Tabla,
            ctx.Compro,
            ctx.Tipcom);
        if (error != null)
        {
            return ErrorAccion(error);
        }

        await RegistrarLogAsync(alias, "ELIMCOMPRO", request.Asient, ctx, obsLog);

        return OkAccion("Comprobante eliminado.");
    }

    /// <summary>
    /// Removes every application whose origin is this voucher. The company-wide DESAPLICAR
    /// permission is checked before the row is even loaded, so users without it never reach the
    /// database lookup.
    /// </summary>
    public async Task<ConsultaComprobanteAccionResponseDTO> DesaplicarAsync(
        ConsultaComprobanteAccionRequestDTO request)
    {
        string? alias = ObtenerAlias();
        if (alias == null)
        {
            return ErrorAccion("No se pudo identificar la empresa.");
        }

        var tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, "DESAPLICAR");
        if (!tienePermiso)
        {
            return ErrorAccion("No tenés permiso para desaplicar cobros o pagos.");
        }

        var ctx = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
        if (ctx == null)
        {
            return ErrorAccion("No encontramos el comprobante.");
        }
        if (ctx.Error != null)
        {
            return ErrorAccion(ctx.Error);
        }
        // Any other type, such as sales or purchases, is refused here.
        if (ctx.Tipcom != TipCobros && ctx.Tipcom != TipPagos)
        {
            return ErrorAccion("Solo se pueden desaplicar comprobantes de cobro o pago.");
        }

        // This check runs after the row context is loaded, so a non-positive asiento that yields
        // no context gets "No encontramos el comprobante." rather than this message.
        if (request.Asient <= 0)
        {
            return ErrorAccion("No se pudo determinar el asiento del comprobante.");
        }

        try
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // Only rows where this asiento is the Origen are removed; rows that point at it from
            // the other side stay in place.
            var apps = await db.Detaplicaciones
                .Where(d => d.Origen == request.Asient)
                .ToListAsync();

            if (apps.Count == 0)
            {
                return ErrorAccion("Este comprobante no tiene aplicaciones para borrar.");
            }

            // All matching rows go in one SaveChanges. Any exception is logged and turned into a
            // generic retry message, and no use-case log is written in that case.
            db.Detaplicaciones.RemoveRange(apps);
            await db.SaveChangesAsync();

            await RegistrarLogAsync(
                alias,
                "DESAPLICAR",
                request.Asient,
                ctx,
                $"Se borraron {apps.Count} aplicación(es) del comprobante {ctx.Compro} - Asiento origen: {request.Asient}");

            // Cantidad returns how many rows were removed; with three applications the log reads
            // "Se borraron 3 aplicación(es)…".
            return new ConsultaComprobanteAccionResponseDTO
            {
                Success = true,
                Mensaje = "Aplicaciones borradas correctamente.",
                Cantidad = apps.Count
            };
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ConsultaComprobantesAccionesService.DesaplicarAsync");
            return ErrorAccion("No se pudieron borrar las aplicaciones. Intentá de nuevo.");
        }
    }

    /// <summary>
    /// Changes Estado on a batch of non-accounting movements picked by Numint. Every voucher code
    /// involved is permission-checked before any row changes, rows that are applied (unless
    /// SinControl) or already at the target state are skipped, and a log entry is written for each
    /// row that changed.
    /// </summary>
    public async Task<ConsultaComprobanteAccionResponseDTO> CambiarEstadoAsync(
        ConsultaComprobanteCambiarEstadoRequestDTO request)
    {
        string? alias = ObtenerAlias();
        if (alias == null)
        {
            return ErrorAccion("No se pudo identificar la empresa.");
        }

        // Case-insensitive, so "movnocontables" is accepted as well.
        if (!request.Tabla.Equals(TablaNoContables, StringComparison.OrdinalIgnoreCase))
        {
            return ErrorAccion("El cambio de estado solo aplica a comprobantes no contables.");
        }

        if (request.Asientos == null || request.Asientos.Count == 0)
        {
            return ErrorAccion("Seleccioná al menos un comprobante.");
        }

        try
        {
            using (var db = _sabioDbContextFactory.CreateDbContext(alias))
            {
                // Requested numbers with no matching row are silently left out; they are not
                // reported as errors.
                var movs = await db.Movnocontables
                    .Where(m => request.Asientos.Contains(m.Numint))
                    .ToListAsync();

                // One check per distinct voucher code, compared without case. The first code
                // lacking both the general CAMBESTADO permission and its CAMEST- specific one
                // aborts the whole batch before anything is modified. A null code is checked as an
                // empty string.
                foreach (var compro in movs.Select(m => m.Compro).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var permiso = await TienePermisoOEspecificoAsync(
                        alias,
                        "CAMBESTADO",
                        "CAMEST-",
                        compro ?? string.Empty);
                    if (!permiso)
                    {
                        return ErrorAccion($"No tenés permiso para cambiar el estado de {compro ?? "este comprobante"}.");
                    }
                }

                // When SinControl is true this set stays empty, so applied vouchers are updated
                // too.
                HashSet<int> aplicados = new HashSet<int>();
                if (!request.SinControl)
                {
                    var ids = movs.Select(m => m.Numint).ToList();
                    // A view row is counted as applied when Aplica equals 1; a null Asient is
                    // mapped to 0, which no Numint in the list is expected to match.
                    var aplicadosList = await db.V_Comprobantes_Base
                        .AsNoTracking()
                        .Where(v => v.Tabla == TablaNoContables && ids.Contains(v.Asient ?? 0) && v.Aplica == 1)
                        .Select(v => v.Asient ?? 0)
                        .ToListAsync();
                    aplicados = aplicadosList.ToHashSet();
                }

                // The previous state is captured here because the loop overwrites mov.Estado, and
                // the log needs both values.
                var logs = new List<(int Numint, string Compro, string Nrocom, short EstadoAnterior)>();
                foreach (var mov in movs)
                {
                    if (aplicados.Contains(mov.Numint))
                    {
                        continue;
                    }

                    if (mov.Estado == request.NuevoEstado)
                    {
                        continue;
                    }

                    logs.Add((mov.Numint, mov.Compro ?? string.Empty, mov.Nrocom, mov.Estado));
                    mov.Estado = request.NuevoEstado;
                }

                // All changed rows are saved in one call; logs are written only after that save
                // succeeds, each with a context whose Tipcom is 0.
                await db.SaveChangesAsync();

                foreach (var item in logs)
                {
                    await RegistrarLogAsync(
                        alias,
                        "CAMBESTADO",
                        item.Numint,
                        new FilaContexto(item.Compro, TablaNoContables, 0, item.Nrocom),
                        $"Cambio de estado del comprobante {item.Compro} Nº {item.Nrocom}" +
                        $"{Environment.NewLine}" +
                        $"Estado anterior: {item.EstadoAnterior}{Environment.NewLine}" +
                        $"Estado nuevo: {request.NuevoEstado}");
                }

                // Example: five numbers selected, two applied and one already at the target state
                // gives "Estado actualizado en 2 comprobante(s)."
                if (logs.Count == 0)
                {
                    return OkAccion("Ningún comprobante se actualizó: ya tenían ese estado o están aplicados.");
                }

                return OkAccion($"Estado actualizado en {logs.Count} comprobante(s).");
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ConsultaComprobantesAccionesService.CambiarEstadoAsync");
            return ErrorAccion("No se pudo cambiar el estado. Intentá de nuevo.");
        }
    }

    /// <summary>
    /// Maps a row number to the accounting entry number used in Detasientos, returning 0 when it
    /// cannot be resolved. A null table is treated as MOVCONTABLES. For MOVCONTABLES the number is
    /// returned as is (120 gives 120); any table other than the two handled, such as
    /// MOVNOCONTABLES, gives 0.
    /// </summary>
    public async Task<int> ResolverNumeroAsientoAsync(int asient, string tabla)
    {
        var alias = ObtenerAlias();
        if (alias == null)
        {
            return 0;
        }

        // Trimming and upper-casing let " cancelatorios" match the constant.
        tabla = tabla?.Trim().ToUpperInvariant() ?? TablaContables;
        if (tabla != TablaContables && tabla != TablaCancelatorios)
        {
            return 0;
        }

        if (tabla == TablaContables)
        {
            return asient;
        }

        // CANCELATORIOS: Numcan → Numasi (asiento contable en detasientos)
        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // When no link row matches, the default value fails the greater-than-zero test below
            // and 0 is returned.
            var numAsi = await db.Asixcancelatorios
                .AsNoTracking()
                .Where(a => a.Numcan == asient)
                .Select(a => a.Numasi)
                .FirstOrDefaultAsync();

            return numAsi > 0 ? numAsi : 0;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ConsultaComprobantesAccionesService.ResolverNumeroAsientoAsync");
            return 0;
        }
    }

    /// <summary>
    /// Builds the entry's lines in Reglon order, each with its account name and amount split into
    /// Debe and Haber. It returns an empty list when the alias or the entry number can't be
    /// resolved or a query fails.
    /// </summary>
    public async Task<List<ComprobanteAsientoLineaDTO>> ObtenerAsientoAsync(int asient, string tabla)
    {
        var alias = ObtenerAlias();
        if (alias == null)
        {
            return new List<ComprobanteAsientoLineaDTO>();
        }

        int numAsi = await ResolverNumeroAsientoAsync(asient, tabla);
        if (numAsi <= 0)
        {
            return new List<ComprobanteAsientoLineaDTO>();
        }

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var lineas = await db.Detasientos
                .AsNoTracking()
                .Where(d => d.Numero == numAsi)
                .OrderBy(d => d.Reglon)
                .ToListAsync();

            // Names are fetched in one query for the distinct accounts instead of one lookup per
            // line; an account missing from Plancuentas gets an empty name.
            var cuentas = lineas.Select(l => l.Cuenta).Distinct().ToList();
            var nombres = await db.Plancuentas
                .AsNoTracking()
                .Where(p => cuentas.Contains(p.Cuenta))
                .ToDictionaryAsync(p => p.Cuenta, p => p.Descri ?? string.Empty);

            // Tipo "D" fills Debe and "H" fills Haber; a line with Tipo "H" and Monto 500 gives
            // Debe 0 and Haber 500, and any other Tipo leaves both at 0.
            return lineas.Select(l => new ComprobanteAsientoLineaDTO
            {
                Cuenta = l.Cuenta,
                Nombre = nombres.GetValueOrDefault(l.Cuenta, string.Empty),
                Debe = l.Tipo == "D" ? l.Monto : 0,
                Haber = l.Tipo == "H" ? l.Monto : 0
            }).ToList();
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ConsultaComprobantesAccionesService.ObtenerAsientoAsync");
            return new List<ComprobanteAsientoLineaDTO>();
        }
    }

    /// <summary>
    /// Builds the application history of a voucher. A non-blank aliasEmpresa, lower-cased, takes
    /// precedence over the request's alias. Stock movements follow their own path; accounting and
    /// non-accounting rows start from the traceability chain and then have older application
    /// records merged in.
    /// </summary>
    public async Task<ComprobanteHistorialDTO> ObtenerAplicacionesAsync(
        int asient,
        string tabla,
        string? aliasEmpresa = null)
    {
        var alias = !string.IsNullOrWhiteSpace(aliasEmpresa) ? aliasEmpresa.ToLower() : ObtenerAlias();
        if (alias == null)
        {
            return HistorialVacio(asient, tabla, "No se pudo identificar la empresa.");
        }

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // The table is resolved again before branching, so the branch taken depends on the
            // resolved value rather than only on the caller's text.
            tabla = await ResolverTablaAplicacionesAsync(db, asient, tabla);

            if (tabla == TablaStock)
            {
                var aplicacionesStock = await ObtenerAplicacionesStockAsync(db, asient);
                return ArmarHistorial(aplicacionesStock, null, true, asient, tabla);
            }

            // Any table other than the three handled gets an empty history rather than an error.
            if (tabla != TablaContables && tabla != TablaNoContables)
            {
                return ArmarHistorial(new List<ComprobanteAplicacionLineaDTO>(), null, false, asient, tabla ?? string.Empty);
            }

            TrazabilidadComprobanteDTO cadena = await _trazabilidadComprobantesService
                .ObtenerCadenaAsync(asient, tabla, alias)
                .ConfigureAwait(false);

            // A chain that reports an error starts the list empty, but the older records are still
            // merged and the chain is still passed on to ArmarHistorial.
            List<ComprobanteAplicacionLineaDTO> lineas = string.IsNullOrEmpty(cadena.Error)
                ? MapearHistorialDesdeCadena(cadena, asient, tabla)
                : new List<ComprobanteAplicacionLineaDTO>();

            // Accounting vouchers also merge the origins they invoiced; non-accounting ones merge
            // only their older application records.
            if (tabla == TablaContables)
            {
                var legacyContables = await ObtenerAplicacionesContablesAsync(db, asient);
                FusionarAplicaciones(lineas, legacyContables);

                var origenes = await ObtenerOrigenesFacturadosAsync(db, asient);
                FusionarAplicaciones(lineas, origenes);
            }
            else
            {
                var legacyNoContables = await ObtenerAplicacionesNoContablesAsync(db, asient);
                FusionarAplicaciones(lineas, legacyNoContables);
            }

            // The type lookup runs only when there are lines to complete.
            if (lineas.Count > 0)
            {
                await CompletarTipcomAplicacionesAsync(db, lineas).ConfigureAwait(false);
            }

            return ArmarHistorial(lineas, cadena, false, asient, tabla);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "ConsultaComprobantesAccionesService.ObtenerAplicacionesAsync");
            return HistorialVacio(asient, tabla, "Error al consultar el historial.");
        }
    }

    /// <summary>
    /// Returns the contra code and the destination rules for a voucher code, or null when no alias
    /// is found or the code is blank. The code is trimmed and upper-cased before both the catalogue
    /// lookup and the rule evaluation.
    /// </summary>
    public async Task<ConsultaComprobanteReglasDestinoDTO?> ObtenerReglasDestinoAsync(
        string compro,
        string? aliasEmpresa = null)
    {
        var alias = !string.IsNullOrWhiteSpace(aliasEmpresa)
            ? aliasEmpresa.ToLower()
            : ObtenerAlias();
        if (alias == null || string.IsNullOrWhiteSpace(compro))
        {
            return null;
        }

        compro = compro.Trim().ToUpperInvariant();

        var catalogo = await _sistemaConfigService.GetComprobantesAsync(alias);
        catalogo.TryGetValue(compro, out var def);

        var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
        // A missing REGLACOMPR parameter or a null Texto1 leaves the rule text empty instead of
        // failing.
        parametros.TryGetValue("REGLACOMPR", out var paramRegla);
        var reglaTexto = paramRegla?.Texto1?.Trim() ?? string.Empty;

        // A code that is not in the catalogue, or has a blank Contra, gives a null CodigoContra
        // while the rules are still computed.
        return new ConsultaComprobanteReglasDestinoDTO
        {
            ComproOrigen = compro,
            CodigoContra = string.IsNullOrWhiteSpace(def?.Contra) ? null : def.Contra!.Trim(),
            ReglasDestino = ComprobantesReglasConsultaHelper.ObtenerReglasDestino(reglaTexto, compro)
        };
    }

    /// <summary>
    /// Texto del log de eliminación, armado antes del borrado en cascada con los datos que después
    /// ya no se pueden leer: comprobante, fecha, cuenta y total.
    /// </summary>
    private async Task<string> ArmarObsolmedornEliminarAsync(string alias, int asient, FilaContexto ctx)
    {
        // When Nrocom is null the asiento stands in for the number: asient 77 shows "Nº 77 -
        // Asiento: 77".
        var texto = $"Eliminación del comprobante {ctx.Compro} Nº {ctx.Nrocom ?? asient.ToString()} - Asiento: {asient} - Tabla: {ctx.Tabla}";
        try
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // The same number can belong to several origins, so the row is matched on the voucher
            // code, as ObtenerContextoFilaAsync does.
            var cab = (await db.V_Comprobantes_Base.AsNoTracking()
                    .Where(v => v.Asient == asient)
                    .ToListAsync())
                .FirstOrDefault(v => v.Compro == ctx.Compro);
            // Without a header row the base text is logged as it is.
            if (cab == null)
            {
                return texto;
            }

            // The date is written as dd/MM/yyyy and the total with two decimals in the current
            // culture's number format.
            return texto +
                   $"{Environment.NewLine}Fecha: {cab.Fecha:dd/MM/yyyy}" +
                   $"{Environment.NewLine}Cuenta: {cab.Ctacte} {cab.Nomcta?.Trim()}" +
                   $"{Environment.NewLine}Total: {cab.Total:N2}";
        }
        catch (Exception ex)
        {
            // A read failure only trims the log text; EliminarAsync still goes on with the delete
            // using the base text.
            logger.Error(ex, "ConsultaComprobantesAccionesService.ArmarObsolmedornEliminarAsync");
            return texto;
        }
    }
}
