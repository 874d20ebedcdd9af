/*
 * Runs monthly plan billing for a set of accounts. It reads each account's stored plan lines,
 * checks them against the voucher type's rules and passes each resulting sale to the shared
 * voucher service, optionally mailing the printed PDF. ObtenerConfigAsync and
 * ConsultarClientesAsync only read data, and they resolve defaults through NormalizarParametros
 * and the period key through ArmarNrodes, the same way GenerarAsync does later. GenerarAsync
 * registers a ProgresoLote in a static dictionary keyed by alias, voucher code and period, updates
 * it after each account and removes it when it returns; ObtenerProgreso reads that entry from a
 * separate request. GrabarArticulosAsync replaces an account's whole plan inside a transaction,
 * and ReenviarMailAsync resends an issued voucher through the same PDF mail path.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using SabioAPI.Interfaces;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Mail;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.PlanFac;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Facturación masiva de un plan mensual. El caso de uso no vende ni cobra: genera los
/// comprobantes de cada cuenta con líneas activas (PARADO en cero) en DETPLANESFAC.
/// </summary>
public partial class PlanFacService : ServiceErrorBase, IPlanFacService
{
    // Lotes en curso por organización, comprobante y período. Es un bloqueo en memoria, no de base de datos.
    private static readonly ConcurrentDictionary<string, ProgresoLote> LotesEnCurso = new();

    /// <summary>
    /// Indexed directly by month number, so the empty entry at index 0 puts January at 1 and March
    /// at 3. CompletarFechasPanel reads it only after checking that the month is between 1 and 12,
    /// so the empty slot is never shown.
    /// </summary>
    private static readonly string[] NombresMes =
    [
        "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio",
        "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
    ];

    /// <summary>
    /// Compared with the Libiva column of the voucher type. When they are equal, GenerarAsync loads
    /// lines at net price (discriminaIva) and ValidarRenglonesAsync rejects any line whose VAT rate
    /// is not zero.
    /// </summary>
    private const short LibIvaNinguno = 3;
    /// <summary>
    /// Print-type value of a book (talonario). ListarTalonariosAsync turns a match into EsFiscal,
    /// and fiscal books are refused both when the setup page is built and for each account during
    /// generation.
    /// </summary>
    private const short TipimpControladorFiscal = 1;
    /// <summary>
    /// Payment method written into the header of every voucher GrabarUnComprobanteAsync builds; no
    /// other Forpag value is used there.
    /// </summary>
    private const short ForpagCtaCte = 2;

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly ICobrosPagosService _cobrosPagosService;
    private readonly IComprobantesContablesService _comprobantesContablesService;
    private readonly IPkSequenceService _pkSequenceService;
    private readonly IUseCaseEventLogService _useCaseEventLogService;
    private readonly IReportesConDbContextService _reportesService;

    public PlanFacService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        ICobrosPagosService cobrosPagosService,
        IComprobantesContablesService comprobantesContablesService,
        IPkSequenceService pkSequenceService,
        IUseCaseEventLogService useCaseEventLogService,
        IReportesConDbContextService reportesService)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _cobrosPagosService = cobrosPagosService;
        _comprobantesContablesService = comprobantesContablesService;
        _pkSequenceService = pkSequenceService;
        _useCaseEventLogService = useCaseEventLogService;
        _reportesService = reportesService;
    }

    /// <summary>
    /// Read from the Alias claim of the current user and lowercased. With no HTTP context or no
    /// claim it is empty, and each public method treats that as an unauthorized call before doing
    /// any work. The value selects the tenant database through the context factory and is the first
    /// part of the batch key.
    /// </summary>
    private string Alias => _httpContextAccessor.HttpContext?
        .User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant()
        ?? string.Empty;

    /// <summary>
    /// User number from the UserId claim, narrowed to short. CargarContextoAsync uses it only when
    /// it is positive, to look up the user's default warehouse, and GenerarAsync passes it to the
    /// use-case event log.
    /// </summary>
    private short UserId => (short)FuncionesComunes.NNInt32(_httpContextAccessor.HttpContext?
        .User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value);

    // ---------------------------------------------------------------------
    // Configuración de la página
    // ---------------------------------------------------------------------

    public async Task<PlanFacConfigResponse> ObtenerConfigAsync(PlanFacParametrosDTO? parametros)
    {
        // The setup is built in this order: normalized parameters, the voucher type configuration,
        // and then the shared context (warehouse, cash turn, books) from CargarContextoAsync. Most
        // fields are copied from the configuration. EsFiscal is true when at least one book of the
        // point of sale is fiscal. The method then decides whether generation is allowed, and
        // returns Success false only when there is no usable book.
        var response = new PlanFacConfigResponse();
        var alias = Alias;
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }

        var p = NormalizarParametros(parametros);
        response.Parametros = p;
        if (string.IsNullOrWhiteSpace(p.Compro))
        {
            response.Success = false;
            response.Error = CreateParameterError("Falta el código de comprobante (parámetro Compro del caso de uso).");
            return response;
        }

        try
        {
            // An empty Codigo in the returned configuration is how a missing voucher type shows
            // up. It is reported as not found before any database context is opened.
            var config = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, p.Compro);
            if (string.IsNullOrWhiteSpace(config.Codigo))
            {
                response.Success = false;
                response.Error = CreateNotFoundError($"No existe el comprobante '{p.Compro}'.");
                return response;
            }

            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var ctx = await CargarContextoAsync(db, p, config);

            response.DescripcionComprobante = config.Descripcion;
            response.EsPresupuesto = config.EsPresupuesto;
            response.EsFiscal = ctx.Talonarios.Any(t => t.EsFiscal);
            response.EsElectronica = config.EsElectronica;
            response.SeImprime = config.SeImprime;
            response.CenCosGral = config.CenCosGral;
            response.LimiteLineas = config.LimiteLineas;
            response.TurnoCaja = ctx.TurnoCaja;
            response.NroCaja = ctx.NroCaja;
            response.NombreCaja = ctx.NombreCaja;
            response.Deposito = ctx.Deposito;
            response.Talonarios = ctx.Talonarios;
            response.Comprobante = config;

            // Envío por mail: usa el diseño de impresión del comprobante.
            response.SeEnviaMail = config.SeEnviaMail;
            // This block only tells the page whether mail can be sent. MailConfigurado needs a
            // reply-to address in the SMTPSERVER parameter, and the sender is shown as a name
            // followed by the address in angle brackets. In the testing environment
            // MailRedirigidoA holds the test mailbox, so the user sees where mails will actually
            // go.
            var smtp = await this.ObtenerSmtpAsync(alias);
            var replyTo = FenriTecRemitenteHelper.ResolverReplyTo(smtp);
            response.MailConfigurado = !string.IsNullOrWhiteSpace(replyTo);
            response.MailRemitente = response.MailConfigurado
                ? FenriTecRemitenteHelper.ResolverFromName(smtp) + " <" + replyTo + ">"
                : string.Empty;
            response.MailRedirigidoA = AfipAmbienteHelper.EsTesting(db)
                ? FenriTecPruebasHelper.CasillaPruebas
                : string.Empty;

            // Catálogos para que las consultas muestren el nombre.
            response.Categorias = await db.Categorias.AsNoTracking()
                .OrderBy(x => x.Nombre!)
                .Select(x => new FiltroOpcionDTO { Numero = x.Numero, Nombre = x.Nombre ?? string.Empty })
                .ToListAsync();
            response.Actividades = await db.Actividades.AsNoTracking()
                .OrderBy(x => x.Nombre!)
                .Select(x => new FiltroOpcionDTO { Numero = x.Numero, Nombre = x.Nombre ?? string.Empty })
                .ToListAsync();
            response.Zonas = await db.Zonas.AsNoTracking()
                .OrderBy(x => x.Nombre!)
                .Select(x => new FiltroOpcionDTO { Numero = x.Numero, Nombre = x.Nombre ?? string.Empty })
                .ToListAsync();

            // tieneTalonario asks for a non-fiscal book, not just any book. A point of sale whose
            // books are all fiscal has books but still cannot generate from here.
            var tieneTalonario = ctx.Talonarios.Any(t => !t.EsFiscal);
            // Solo los comprobantes de punto de venta exigen un turno de caja abierto.
            var cajaOk = !(config.EsPtoVta && ctx.TurnoCaja == 0);
            // The checks run in priority order and only the first failing one sets MensajeBloqueo.
            // A point of sale with no books therefore reports that problem and never mentions a
            // closed cash turn.
            if (p.Boca == 0) response.MensajeBloqueo = "No se ingresó el parámetro de la boca (punto de venta).";
            else if (ctx.Talonarios.Count == 0) response.MensajeBloqueo = "No hay talonarios definidos para el comprobante y punto de venta indicados.";
            else if (!tieneTalonario) response.MensajeBloqueo =
                $"Los talonarios de {p.Compro} en el punto de venta {p.Boca} imprimen por controlador fiscal y el portal no tiene la " +
                "impresora fiscal. Emití el plan desde el escritorio.";
            // Caja no abierta: solo bloquea los comprobantes de punto de venta.
            else if (!cajaOk) response.MensajeBloqueo = MensajeSinCajaPtoVta(p.Compro);

            // Only the two book-related messages become Success false. A message that comes only
            // from the cash check falls through this condition, so the catalogs and book list
            // still reach the page.
            if (!string.IsNullOrEmpty(response.MensajeBloqueo) && (ctx.Talonarios.Count == 0 || !tieneTalonario))
            {
                // Sin talonarios utilizables la configuración se informa como error.
                response.Success = false;
                response.Error = CreateParameterError(response.MensajeBloqueo);
            }

            // Sin caja solo se avisa en el mensaje; la página carga igual pero no permite generar.
            response.PuedeGenerar = p.Boca != 0 && tieneTalonario && cajaOk;
            // PuedeGenerar combines the same three conditions as the message chain. Any blocked
            // state is therefore logged once, with the book count, the fiscal flag and the reason.
            if (!response.PuedeGenerar)
            {
                MyLogger.logger.Warning("PlanFac bloqueado: {Compro} boca {Boca} alias {Alias}. Talonarios {Tal}, fiscal {Fiscal}. {Motivo}",
                    p.Compro, p.Boca, alias, ctx.Talonarios.Count, response.EsFiscal, response.MensajeBloqueo);
            }
            return response;
        }
        catch (Exception ex)
        {
            // An exception while reading configuration, context or catalogs is logged with the
            // voucher code and returned as a generic error. Fields already copied into the
            // response before the failure stay set.
            MyLogger.logger.Error(ex, "Error en PlanFac.ObtenerConfigAsync: {Compro}", p.Compro);
            response.Success = false;
            response.Error = CreateGenericError("No se pudo cargar la configuración del plan de facturación.", ex);
            return response;
        }
    }

    // ---------------------------------------------------------------------
    // Clientes candidatos del período
    // ---------------------------------------------------------------------

    /// <summary>
    /// Los clientes con plan (DETPLANESFAC) para el período, con los filtros de cuenta, categoría,
    /// actividad y zona (0 = todos). Sin <c>Todos</c> quedan solo los que todavía no tienen
    /// facturado el período (la misma regla que <c>SoloPendientes</c> al generar). Mensual es el
    /// total del plan sin las líneas paradas; Saldo, el de la cuenta corriente.
    /// </summary>
    public async Task<PlanFacConsultarResponse> ConsultarClientesAsync(PlanFacConsultarRequest request)
    {
        var response = new PlanFacConsultarResponse();
        var alias = Alias;
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }

        try
        {
            var p = NormalizarParametros(request.Parametros);
            // Year and month fall back to today's when missing or out of range; for example,
            // MesFac 0 in April 2025 gives 2025-04. The same resolved pair feeds the panel dates
            // and the period key, so the list and the dates describe one period.
            var hoy = DateTime.Today;
            var ano = request.AnoFac > 0 ? request.AnoFac : hoy.Year;
            var mes = request.MesFac is >= 1 and <= 12 ? request.MesFac : hoy.Month;
            CompletarFechasPanel(response, p, ano, mes);
            var nrodes = ArmarNrodes(ano, mes);

            var config = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, p.Compro);
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Only accounts with at least one plan row qualify. Each filter is added only when its
            // value is positive, so 0 keeps every value of that field.
            var consulta = db.Cuentas.AsNoTracking()
                .Where(c => db.Detplanesfac.Any(d => d.Ctacte == c.Numint));
            if (request.Cuenta > 0) consulta = consulta.Where(c => c.Numint == request.Cuenta);
            if (request.Catego > 0) consulta = consulta.Where(c => c.Catego == request.Catego);
            if (request.Activi > 0) consulta = consulta.Where(c => c.Activi == request.Activi);
            if (request.Zona > 0) consulta = consulta.Where(c => c.Zona == request.Zona);
            var cuentas = await consulta
                .OrderBy(c => c.Nombre)
                .Select(c => new { c.Numint, c.Nombre, c.Cuit, c.Regiva, c.Catego, c.Activi, c.Zona })
                .ToListAsync();
            // With no matching accounts the response returns here with an empty list, TotalMensual
            // at zero and the panel dates already filled, skipping the remaining queries.
            if (cuentas.Count == 0) return response;

            var ids = cuentas.Select(c => c.Numint).ToList();
            var lineas = await CargarLineasPorCuentasAsync(db, ids, config.EsPresupuesto);
            // Already billed amount per account for this voucher code and period, ignoring
            // cancelled movements (Fecanu set). Below, the sum is only compared with zero, so an
            // account whose movements add up to exactly zero counts as not billed.
            var facturado = await db.Movcontables.AsNoTracking()
                .Where(m => m.Compro == p.Compro && m.Nrodes == nrodes && m.Fecanu == null && ids.Contains(m.Ctacte))
                .GroupBy(m => m.Ctacte)
                .Select(g => new { g.Key, Total = g.Sum(x => x.Total) })
                .ToDictionaryAsync(x => x.Key, x => x.Total);
            // The account balance joins movements to their voucher type, keeps only types flagged
            // Afesal and subtracts those whose sign is '-'. Example: an invoice of 1000 with sign
            // '+' and a receipt of 400 with sign '-' give a balance of 600.
            var saldos = await (from m in db.Movcontables.AsNoTracking()
                                join c in db.Comprobantes.AsNoTracking() on m.Compro equals c.Codigo
                                where ids.Contains(m.Ctacte) && c.Afesal && m.Fecanu == null
                                group new { m.Total, c.Signo } by m.Ctacte into g
                                select new { g.Key, Saldo = g.Sum(x => x.Signo == "-" ? -x.Total : x.Total) })
                .ToDictionaryAsync(x => x.Key, x => x.Saldo);
            // The letter per account comes from the same helper call, with the voucher's Tipo,
            // that GenerarAsync uses to choose the book. The letter shown therefore matches the
            // book that would be used.
            var letras = await ComprobanteLetraTalonarioHelper.ResolverLetrasPorCuentasAsync(db, p.Compro, config.Tipo, ids);
            // Whole catalog tables are loaded once per call, so the loop below resolves names
            // without further queries. A missing key, or a null category, activity or zone on the
            // account, gives an empty name.
            var regimenes = await db.Regiva.AsNoTracking().ToDictionaryAsync(r => r.Numero, r => r.Nombre);
            var categorias = await db.Categorias.AsNoTracking().ToDictionaryAsync(x => x.Numero, x => x.Nombre);
            var actividades = await db.Actividades.AsNoTracking().ToDictionaryAsync(x => x.Numero, x => x.Nombre);
            var zonas = await db.Zonas.AsNoTracking().ToDictionaryAsync(x => x.Numero, x => x.Nombre);

            foreach (var c in cuentas)
            {
                var yaFacturado = facturado.GetValueOrDefault(c.Numint);
                if (!request.Todos && yaFacturado != 0) continue;
                var plan = lineas.GetValueOrDefault(c.Numint) ?? new List<PlanFacLineaDTO>();
                response.Clientes.Add(new PlanFacClienteDTO
                {
                    Numint = c.Numint,
                    Nombre = (c.Nombre ?? string.Empty).Trim(),
                    Cuit = FormatearCuit(c.Cuit),
                    Regiva = (regimenes.GetValueOrDefault(c.Regiva) ?? string.Empty).Trim(),
                    Catego = c.Catego is short ca ? (categorias.GetValueOrDefault(ca) ?? string.Empty).Trim() : string.Empty,
                    Activi = c.Activi is short ac ? (actividades.GetValueOrDefault(ac) ?? string.Empty).Trim() : string.Empty,
                    Zona = c.Zona is short zo ? (zonas.GetValueOrDefault(zo) ?? string.Empty).Trim() : string.Empty,
                    Letra = letras.GetValueOrDefault(c.Numint) ?? string.Empty,
                    Saldo = Math.Round(saldos.GetValueOrDefault(c.Numint), 2),
                    YaFacturado = Math.Round(yaFacturado, 2),
                    Mensual = plan.Where(l => !l.Parado).Sum(l => l.Subtot)
                });
            }
            // TotalMensual adds only the accounts kept after the pending filter, not every account
            // that matched the query.
            response.TotalMensual = response.Clientes.Sum(c => c.Mensual);
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en PlanFac.ConsultarClientesAsync");
            response.Success = false;
            response.Error = CreateGenericError("No se pudieron consultar los clientes del plan.", ex);
            return response;
        }
    }

    /// <summary>CUIT de 11 dígitos como 20-12345678-9; otro texto queda como viene.</summary>
    private static string FormatearCuit(string? cuit)
    {
        // Digits are extracted first so punctuation does not matter: '20.12345678.9' has 11 digits
        // and is returned formatted. A value with any other digit count, such as 10, is returned
        // trimmed as given.
        var d = new string((cuit ?? string.Empty).Where(char.IsDigit).ToArray());
        return d.Length == 11 ? $"{d[..2]}-{d[2..10]}-{d[10..]}" : (cuit ?? string.Empty).Trim();
    }

    /// <summary>Las líneas del plan de una cuenta.</summary>
    private static async Task<List<PlanFacLineaDTO>> CargarLineasAsync(SabioDbContext.SabioDbContext db, int cuenta, bool esPresupuesto)
        => (await CargarLineasPorCuentasAsync(db, new List<int> { cuenta }, esPresupuesto)).GetValueOrDefault(cuenta) ?? new List<PlanFacLineaDTO>();

    /// <summary>
    /// Las líneas del plan (DETPLANESFAC) de varias cuentas, por cuenta, en el orden en que se
    /// grabaron. El IVA es la alícuota del artículo (cero en presupuestos, que no llevan IVA) y el
    /// subtotal, cantidad por monto.
    /// </summary>
    private static async Task<Dictionary<int, List<PlanFacLineaDTO>>> CargarLineasPorCuentasAsync(
        SabioDbContext.SabioDbContext db, List<int> cuentas, bool esPresupuesto)
    {
        // The article join is a left join, so a plan row whose code has no article still loads,
        // with VAT rate 0. Rows are ordered by account and then by Numint, which
        // ReemplazarPlanAsync assigns in input order, so each plan keeps the order in which it was
        // saved.
        var filas = await (from d in db.Detplanesfac.AsNoTracking()
                           where cuentas.Contains(d.Ctacte)
                           join a in db.Articulos.AsNoTracking() on d.Codart equals a.Codigo into arts
                           from a in arts.DefaultIfEmpty()
                           orderby d.Ctacte, d.Numint
                           select new { d.Ctacte, d.Codart, d.Concep, d.Cantid, d.Monto, d.Parado, Iva = a != null ? a.Iva : null })
            .ToListAsync();

        // Null quantities and amounts become 0, and the subtotal is rounded to two decimals; for
        // example, 3 × 33.333 = 99.999 becomes 100.00. Parado is true only when the stored value
        // is 1. An account with no rows is absent from the dictionary, and callers replace that
        // with an empty list.
        return filas.GroupBy(f => f.Ctacte).ToDictionary(g => g.Key, g => g.Select(f => new PlanFacLineaDTO
        {
            Codart = (f.Codart ?? string.Empty).Trim(),
            Descri = (f.Concep ?? string.Empty).Trim(),
            Cantid = f.Cantid ?? 0,
            Monto = f.Monto ?? 0,
            Iva = esPresupuesto ? 0 : f.Iva ?? 0,
            Subtot = Math.Round((f.Cantid ?? 0) * (f.Monto ?? 0), 2),
            Parado = f.Parado == 1
        }).ToList());
    }

    // ---------------------------------------------------------------------
    // Plantilla de artículos del cliente
    // ---------------------------------------------------------------------

    public async Task<PlanFacArticulosResponse> ConsultarArticulosAsync(int cuenta, PlanFacParametrosDTO? parametros)
    {
        // Returns the stored plan of one account. The voucher configuration is read only to know
        // whether it is a budget (presupuesto), which sets every VAT rate in the result to zero.
        var response = new PlanFacArticulosResponse { Cuenta = cuenta };
        var alias = Alias;
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }
        if (cuenta <= 0)
        {
            response.Success = false;
            response.Error = CreateParameterError("Falta la cuenta.");
            return response;
        }

        try
        {
            var p = NormalizarParametros(parametros);
            var config = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, p.Compro);
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            response.Lineas = await CargarLineasAsync(db, cuenta, config.EsPresupuesto);
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en PlanFac.ConsultarArticulosAsync: {Cuenta}", cuenta);
            response.Success = false;
            response.Error = CreateGenericError("No se pudieron consultar los artículos del plan.", ex);
            return response;
        }
    }

    /// <summary>
    /// Replaces an account's whole plan with the lines sent, then rereads it through
    /// CargarLineasAsync. The response therefore shows stored values (trimmed, truncated,
    /// renumbered) rather than an echo of the request. A null or empty list clears the plan.
    /// </summary>
    public async Task<PlanFacArticulosResponse> GrabarArticulosAsync(PlanFacGrabarArticulosRequest request)
    {
        var response = new PlanFacArticulosResponse { Cuenta = request.Cuenta };
        var alias = Alias;
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }
        if (request.Cuenta <= 0)
        {
            response.Success = false;
            response.Error = CreateParameterError("Falta la cuenta.");
            return response;
        }

        try
        {
            var p = NormalizarParametros(request.Parametros);
            var config = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, p.Compro);

            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            string? error = null;

            // La transacción corre adentro de la estrategia de ejecución, que la repite entera si reintenta.
            var strategy = db.Database.CreateExecutionStrategy();
            // The closure clears the change tracker first, so a retried attempt does not carry
            // entities added or removed by the failed one. error is captured outside the closure
            // because the strategy returns nothing. A validation message triggers a rollback
            // before SaveChanges, so the stored plan stays as it was.
            await strategy.ExecuteAsync(async () =>
            {
                db.ChangeTracker.Clear();
                await using var tx = await db.Database.BeginTransactionAsync();
                // Reemplazo completo del plan.
                error = await ReemplazarPlanAsync(db, request.Cuenta, request.Lineas ?? new List<PlanFacLineaDTO>());
                if (error != null)
                {
                    await tx.RollbackAsync();
                    return;
                }

                await db.SaveChangesAsync();
                await tx.CommitAsync();
            });

            if (error != null)
            {
                response.Success = false;
                response.Error = CreateParameterError(error);
                return response;
            }

            // Reread after commit on the same context. The query uses AsNoTracking, so it reads
            // the committed rows from the database.
            response.Lineas = await CargarLineasAsync(db, request.Cuenta, config.EsPresupuesto);
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en PlanFac.GrabarArticulosAsync: {Cuenta}", request.Cuenta);
            response.Success = false;
            response.Error = CreateGenericError("No se pudo grabar el plan del cliente.", ex);
            return response;
        }
    }

    // ---------------------------------------------------------------------
    // Generación masiva
    // ---------------------------------------------------------------------

    public async Task<PlanFacGenerarResponse> GenerarAsync(PlanFacGenerarRequest request)
    {
        // Validation runs before the batch lock: a voucher code, a nonzero point of sale and at
        // least one positive account number are required. Account ids are deduplicated keeping
        // first-appearance order; for example, [5, 0, 3, 5] becomes [5, 3], which is also the
        // processing order.
        var resp = new PlanFacGenerarResponse();
        var alias = Alias;
        if (string.IsNullOrEmpty(alias))
        {
            resp.Success = false;
            resp.Error = CreateUnauthorizedError();
            return resp;
        }

        var p = NormalizarParametros(request.Parametros);
        var cuentasIds = request.Cuentas?.Distinct().Where(c => c > 0).ToList() ?? new List<int>();
        if (string.IsNullOrWhiteSpace(p.Compro))
        {
            resp.Success = false;
            resp.Error = CreateParameterError("Falta el código de comprobante.");
            return resp;
        }
        if (p.Boca == 0)
        {
            resp.Success = false;
            resp.Error = CreateParameterError("No se ingresó el parámetro de la boca (punto de venta).");
            return resp;
        }
        if (cuentasIds.Count == 0)
        {
            resp.Success = false;
            resp.Error = CreateParameterError("No hay clientes para generar.");
            return resp;
        }

        // Un solo lote por organización, comprobante y período a la vez.
        var fechaEmi = (request.FechaEmision != default ? request.FechaEmision.Date : DateTime.Today);
        // When AnoFac or MesFac is missing, the period follows the emission date's year and month
        // rather than today's. The emission date itself defaults to today.
        var ano = request.AnoFac > 0 ? request.AnoFac : fechaEmi.Year;
        var mes = request.MesFac is >= 1 and <= 12 ? request.MesFac : fechaEmi.Month;
        var nrodes = ArmarNrodes(ano, mes);
        var claveLote = $"{alias}|{p.Compro}|{nrodes}";
        // The key uses the resolved year and month, while ObtenerProgreso builds it the same way;
        // both must keep the same format or the progress query never finds the batch. Example:
        // alias "demo", FAC, 2025 and 3 give "demo|FAC|2025-03".
        var progreso = new ProgresoLote { Total = cuentasIds.Count };
        // TryAdd on the concurrent dictionary is atomic, so when two requests race for the same
        // key only one proceeds and the other gets a parameter error without reading anything. The
        // dictionary is static, so this covers requests handled by this process. Every exit after
        // this point, including early returns and exceptions, passes through the finally block
        // that removes the key.
        if (!LotesEnCurso.TryAdd(claveLote, progreso))
        {
            MyLogger.logger.Warning("PlanFac: se rechazó un lote duplicado en curso. Alias {Alias}, compro {Compro}, período {Nrodes}.",
                alias, p.Compro, nrodes);
            resp.Success = false;
            resp.Error = CreateParameterError("Ya hay una generación en curso para este comprobante y período. Esperá a que termine.");
            return resp;
        }

        try
        {
            // The context is loaded once and shared by every voucher in the batch: the warehouse,
            // the default cash turn and the list of books with their letters.
            var config = await _sistemaConfigService.GetConfigComprobanteContableAsync(alias, p.Compro);
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var ctx = await CargarContextoAsync(db, p, config);

            // A positive TurnoCaja in the request overrides the turn found on the first enabled
            // cash register. When both are zero, a point-of-sale voucher stops here before any
            // plan amount is changed.
            var turnoCaja = request.TurnoCaja > 0 ? request.TurnoCaja : ctx.TurnoCaja;
            // Comprobante de punto de venta sin caja abierta: no se puede generar ni uno solo.
            if (config.EsPtoVta && turnoCaja == 0)
            {
                resp.Success = false;
                resp.Error = CreateParameterError(MensajeSinCajaPtoVta(p.Compro));
                return resp;
            }
            // The due date defaults to the emission date when the request does not send one.
            var fechaVen = (request.FechaVencimiento != default ? request.FechaVencimiento.Date : fechaEmi);

            var resumen = request.Resumen?.Trim() ?? string.Empty;
            if (string.Equals(resumen, "SIN RESUMEN", StringComparison.OrdinalIgnoreCase))
            {
                // El marcador "SIN RESUMEN" no debe llegar al comprobante.
                resumen = string.Empty;
            }

            // Aumento de precios: se aplica sobre los planes de las cuentas del lote y queda grabado en DETPLANESFAC.
            if (request.PorcentajeAumento != 0)
            {
                // The increase multiplies every stored plan amount of the batch accounts, stopped
                // lines included, and commits before any voucher is issued. It stays even if every
                // voucher later fails. Example: 10% on 1500.50 gives 1650.55, and -5% on 200 gives
                // 190. CargarLineasPorCuentasAsync runs after this block, so the vouchers use the
                // increased amounts.
                var strategyAumento = db.Database.CreateExecutionStrategy();
                await strategyAumento.ExecuteAsync(async () =>
                {
                    db.ChangeTracker.Clear();
                    await using var tx = await db.Database.BeginTransactionAsync();
                    var por = request.PorcentajeAumento;
                    var detalles = await db.Detplanesfac
                        .Where(d => cuentasIds.Contains(d.Ctacte)).ToListAsync();
                    // El monto aumentado se redondea a 4 decimales.
                    foreach (var d in detalles)
                        d.Monto = Math.Round((d.Monto ?? 0) * (1m + por / 100m), 4);

                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                });
            }

            // Ya facturado en el período, por cuenta.
            var saldos = await db.Movcontables
                .AsNoTracking()
                .Where(m => m.Compro == p.Compro
                    && m.Nrodes == nrodes
                    && m.Fecanu == null
                    && cuentasIds.Contains(m.Ctacte))
                .GroupBy(m => m.Ctacte)
                .Select(g => new { g.Key, Total = g.Sum(x => x.Total) })
                .ToDictionaryAsync(x => x.Key, x => x.Total);
            // Client data comes from one query. An id with no account row is missing from
            // cuentasPorNumero and is reported inside the loop as a nonexistent client, instead of
            // failing the whole batch.
            var cuentasDatos = await db.Cuentas
                .AsNoTracking()
                .Where(c => cuentasIds.Contains(c.Numint))
                .Select(c => new { c.Numint, c.Nombre, c.Vended, c.Regiva, c.Mail }).ToListAsync();
            var cuentasPorNumero = cuentasDatos.ToDictionary(c => c.Numint);

            // Letra del talonario por cuenta: depende del régimen de IVA de la cuenta.
            var letras = await ComprobanteLetraTalonarioHelper.ResolverLetrasPorCuentasAsync(db, p.Compro, config.Tipo, cuentasIds);

            // Only the VAT regimes used by the batch accounts are loaded; the loop looks them up
            // to read Disiva.
            var regivaIds = cuentasDatos.Select(c => c.Regiva).Distinct().ToList();
            var regimenes = await db.Regiva
                .AsNoTracking()
                .Where(r => regivaIds.Contains(r.Numero))
                .ToDictionaryAsync(r => r.Numero);

            // El libro de IVA del comprobante.
            var libiva = await db.Comprobantes.AsNoTracking()
                .Where(c => c.Codigo == p.Compro).Select(c => c.Libiva).FirstOrDefaultAsync();

            // Read once per batch and passed to every mail send, so all mails of one run go either
            // to real addresses or to the test mailbox.
            var esPruebas = AfipAmbienteHelper.EsTesting(db);
            // En pruebas los mails van a la casilla de pruebas.
            if (esPruebas && request.EnviarMails)
                resp.MailRedirigidoA = FenriTecPruebasHelper.CasillaPruebas;

            // Helper de envío: se arma una sola vez para todo el lote.
            FenriTecParametrosHelper? mailHelper = null;
            // Without a reply-to address mailHelper stays null. Vouchers are still issued, and
            // EnviarComprobantePorMailAsync records a mail error on each saved voucher.
            if (request.EnviarMails)
            {
                var smtp = await this.ObtenerSmtpAsync(alias);
                var replyTo = FenriTecRemitenteHelper.ResolverReplyTo(smtp);
                if (string.IsNullOrWhiteSpace(replyTo))
                {
                    MyLogger.logger.Warning("PlanFac: se pidió enviar mails pero SMTPSERVER no tiene dirección de respuesta. Alias {Alias}, compro {Compro}.", alias, p.Compro);
                }
                else
                {
                    mailHelper = new FenriTecParametrosHelper(replyTo, FenriTecRemitenteHelper.ResolverFromName(smtp));
                }
            }

            // Plantillas de todas las cuentas del lote en una sola consulta.
            var detPorCta = await CargarLineasPorCuentasAsync(db, cuentasIds, config.EsPresupuesto);

            // Filtro de artículos: qué códigos puede llevar este comprobante.
            var filtroArt = await ObtenerFiltroArticulosAsync(alias, p.Compro);
            // Holds the allowed article codes when the filter query does not depend on the
            // account. It stays null until the first read and also after a failed read, so a
            // failure is retried on the next account instead of blocking the rest of the batch.
            HashSet<string>? codigosFiltroLote = null;

            // Each account goes through checks in a fixed order: it exists, it is not already
            // billed (when SoloPendientes is set), it has active lines, there is a book for its
            // letter, that book is not fiscal, and its lines pass validation. Skipped accounts
            // count as Omitidos. Failures count as errors, add a failure entry and, with
            // DetenerAnteError, end the loop. Progress is updated on every path.
            foreach (var cuenta in cuentasIds)
            {
                if (!cuentasPorNumero.TryGetValue(cuenta, out var cli))
                {
                    resp.ComprobantesError++;
                    resp.Comprobantes.Add(Fallo(cuenta, "Cliente", "", 0, "Cliente inexistente."));
                    ActualizarProgreso(progreso, resp, string.Empty);
                    if (request.DetenerAnteError) break;
                    continue;
                }
                progreso.ClienteActual = cli.Nombre ?? string.Empty;

                if (request.SoloPendientes && saldos.GetValueOrDefault(cuenta) != 0)
                {
                    resp.Omitidos++;
                    ActualizarProgreso(progreso, resp, cli.Nombre ?? string.Empty);
                    continue;
                }

                var lineasCuenta = detPorCta.GetValueOrDefault(cuenta) ?? new List<PlanFacLineaDTO>();
                // Lines with quantity zero are dropped together with stopped lines. An account
                // whose lines are all stopped or zero is counted as skipped, not as failed.
                var lineas = lineasCuenta.Where(l => !l.Parado && l.Cantid != 0).ToList();
                if (lineas.Count == 0)
                {
                    // No se genera un comprobante vacío.
                    resp.Omitidos++;
                    ActualizarProgreso(progreso, resp, cli.Nombre ?? string.Empty);
                    continue;
                }

                // Letters are compared ignoring case. When more than one book has the same letter,
                // the first one in the letter order from ListarTalonariosAsync is used.
                var letra = letras.GetValueOrDefault(cuenta, string.Empty);
                var talonario = ctx.Talonarios.FirstOrDefault(t => string.Equals(t.Letra, letra, StringComparison.OrdinalIgnoreCase));
                if (talonario == null)
                {
                    resp.ComprobantesError++;
                    resp.Comprobantes.Add(Fallo(cuenta, cli.Nombre ?? string.Empty, letra, lineas.Count,
                        $"No hay talonario letra {letra} para {p.Compro} en la boca {p.Boca}."));
                    ActualizarProgreso(progreso, resp, cli.Nombre ?? string.Empty);
                    if (request.DetenerAnteError) break;
                    continue;
                }

                // Fiscal rechazado: el servidor no sabe imprimir en la impresora fiscal.
                if (talonario.EsFiscal)
                {
                    resp.ComprobantesError++;
                    resp.Comprobantes.Add(Fallo(cuenta, cli.Nombre ?? string.Empty, letra, lineas.Count,
                        $"El talonario {talonario.Nombre} (letra {letra}) imprime por controlador fiscal y el portal no tiene la " +
                        "impresora fiscal. Emití el comprobante de este cliente desde el escritorio."));
                    ActualizarProgreso(progreso, resp, cli.Nombre ?? string.Empty);
                    if (request.DetenerAnteError) break;
                    continue;
                }

                // Si la consulta del filtro no depende de la cuenta, se lee una sola vez por lote.
                if (filtroArt != null && !filtroArt.Memo1.Contains("@ctacte", StringComparison.OrdinalIgnoreCase) && codigosFiltroLote is null)
                {
                    // Runs only when the query has no @ctacte placeholder. The account passed here
                    // appears only in the log if the read fails, because
                    // LeerCodigosFiltroArticulosAsync adds @ctacte only when the query names it.
                    codigosFiltroLote = await CodigosFiltroArticulosAsync(db, filtroArt.Memo1, p.Compro, cuenta);
                }

                var falla = await ValidarRenglonesAsync(db, config, libiva, filtroArt, codigosFiltroLote, p.Compro, cuenta, lineas);
                if (falla != null)
                {
                    resp.ComprobantesError++;
                    resp.Comprobantes.Add(Fallo(cuenta, cli.Nombre ?? string.Empty, letra, lineas.Count,
                        $"No se generó el comprobante a {cli.Nombre}. {falla}"));
                    ActualizarProgreso(progreso, resp, cli.Nombre ?? string.Empty);
                    if (request.DetenerAnteError) break;
                    continue;
                }

                // En un régimen que discrimina IVA el renglón se carga por neto y el IVA se calcula encima.
                var discriminaIva = cli.Regiva == 1
                    || (regimenes.TryGetValue(cli.Regiva, out var regimen) && regimen.Disiva == true)
                    || libiva == LibIvaNinguno;

                // Each part becomes its own voucher with the same header data; with LimiteLineas 3
                // and 7 lines, the account gets three vouchers of 3, 3 and 1 lines. When a part
                // fails with DetenerAnteError set, the remaining parts are skipped and the check
                // after this loop stops the batch.
                foreach (var parte in PartirPorLimite(lineas, config.LimiteLineas))
                {
                    var generado = await GrabarUnComprobanteAsync(config, p, ctx, cli.Numint, cli.Nombre ?? string.Empty, cli.Vended,
                        letra, talonario, discriminaIva, parte, fechaEmi, fechaVen, turnoCaja, resumen, nrodes, request.Obsolmedorn);

                    // Every part result is added, success or failure, so the response lists each
                    // voucher attempt separately, including several entries for one split account.
                    resp.Comprobantes.Add(generado);
                    if (generado.Success)
                    {
                        resp.ComprobantesOk++;

                        // Mail: el diseño de impresión del comprobante va adjunto.
                        if (request.EnviarMails)
                        {
                            // Mail is sent only for vouchers that were saved. A mail failure
                            // changes the mail counters but not ComprobantesOk.
                            await EnviarComprobantePorMailAsync(alias, p.Compro, esPruebas, mailHelper, generado, cli.Mail, resp);
                        }
                    }
                    else
                    {
                        resp.ComprobantesError++;
                        MyLogger.logger.Warning("PlanFac: falló el comprobante de la cuenta {Cuenta} ({Nombre}) letra {Letra} en {Compro} {Nrodes}. {Motivo}",
                            cli.Numint, cli.Nombre, letra, p.Compro, nrodes, generado.Error);
                        if (request.DetenerAnteError) break;
                    }
                }

                // Procesados counts accounts, not vouchers. When accounts are split into parts, Ok
                // can be larger than Procesados.
                ActualizarProgreso(progreso, resp, cli.Nombre ?? string.Empty);
                if (request.DetenerAnteError && resp.ComprobantesError > 0) break;
            }

            // The run summary shows the increase with at most two decimals in invariant culture
            // and lists at most the first 80 account numbers. The whole text is cut at 10000
            // characters before it goes to the use-case log.
            var extraCorrida = request.PorcentajeAumento != 0 ? $" Aumento {request.PorcentajeAumento.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% sobre {cuentasIds.Count} cuenta(s): {string.Join(",", cuentasIds.Take(80))}." : string.Empty;
            var mailsCorrida = request.EnviarMails ? $" Mails: {resp.MailsEnviados} ok, {resp.MailsConError} con error, {resp.MailsSinDireccion} sin dirección." : string.Empty;
            var detalleCorrida = Truncar($"Plan {p.Compro} {nrodes}. OK: {resp.ComprobantesOk}. Error: {resp.ComprobantesError}. Omitidos: {resp.Omitidos}.{extraCorrida}{mailsCorrida}", 10000);
            await _useCaseEventLogService.AppendLogForCurrentRequestAsync(db, this.UserId, detalleCorrida);

            if (resp.ComprobantesError > 0)
            {
                MyLogger.logger.Warning("PlanFac {Compro} {Nrodes} alias {Alias}: {Ok} ok, {Err} con error, {Omi} omitidos.",
                    p.Compro, nrodes, alias, resp.ComprobantesOk, resp.ComprobantesError, resp.Omitidos);
            }

            // The batch is a failure only when no voucher was saved; a partial success keeps
            // Success true and reports details per voucher. The reason shown is the first failed
            // voucher's error; if there is none, the text depends on whether any account was
            // skipped.
            if (resp.ComprobantesOk == 0)
            {
                resp.Success = false;
                var motivo = resp.Comprobantes.FirstOrDefault(c => !c.Success)?.Error
                    ?? (resp.Omitidos > 0 ? "No quedó ningún cliente pendiente de facturar en el período." : "No se pudo completar la facturación masiva.");
                resp.Error = CreateParameterError(motivo);
            }
            return resp;
        }
        catch (Exception ex)
        {
            // An exception ends the batch. Vouchers already saved and a committed price increase
            // remain, and the response keeps its counts but gets a generic error.
            MyLogger.logger.Error(ex, "Error en PlanFac.GenerarAsync: {Compro}", p.Compro);
            resp.Success = false;
            resp.Error = CreateGenericError("No se pudo completar la facturación del plan mensual.", ex);
            return resp;
        }
        finally
        {
            // Removing the key on every exit path lets a new batch for the same period start, and
            // makes ObtenerProgreso report that no batch is running.
            LotesEnCurso.TryRemove(claveLote, out _);
        }
    }

    /// <summary>
    /// Estado actual del lote en curso para este alias, comprobante y período.
    /// Si el lote ya terminó, <c>EnCurso</c> queda en false y el frontend usa la
    /// respuesta del POST Generar como resultado final.
    /// </summary>
    public PlanFacProgresoResponse ObtenerProgreso(string compro, int ano, int mes)
    {
        // Reads only the in-memory entry and never touches the database. The code is trimmed and
        // uppercased the way NormalizarParametros does, but year and month are used as given, so
        // the caller must send the resolved period GenerarAsync used; for example, mes 0 builds
        // '2025-00', which never matches.
        var response = new PlanFacProgresoResponse();
        var alias = Alias;
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError();
            return response;
        }

        var clave = $"{alias}|{(compro ?? string.Empty).Trim().ToUpperInvariant()}|{ArmarNrodes(ano, mes)}";
        if (!LotesEnCurso.TryGetValue(clave, out var lote))
        {
            // Sin lote activo.
            return response;
        }

        response.EnCurso = true;
        response.Total = lote.Total;
        // Counters are read with Volatile.Read because the generating request writes them from
        // another thread. Each value is current on its own, but together they do not form one
        // consistent snapshot.
        response.Procesados = Volatile.Read(ref lote.Procesados);
        response.Ok = Volatile.Read(ref lote.Ok);
        response.ConError = Volatile.Read(ref lote.Error);
        response.Omitidos = Volatile.Read(ref lote.Omitidos);
        response.MailsEnviados = Volatile.Read(ref lote.MailsEnviados);
        response.ClienteActual = lote.ClienteActual;
        // Both sides are in UTC, matching how Inicio is set, so the elapsed seconds do not depend
        // on the server's time zone.
        response.SegundosTranscurridos = (int)(DateTime.UtcNow - lote.Inicio).TotalSeconds;
        return response;
    }

    private static void ActualizarProgreso(ProgresoLote progreso, PlanFacGenerarResponse resp, string cliente)
    {
        // Procesados is the only counter incremented here; the others are copied from the response
        // totals. GenerarAsync calls this once per account, which keeps Procesados equal to the
        // number of accounts handled.
        Interlocked.Increment(ref progreso.Procesados);
        Volatile.Write(ref progreso.Ok, resp.ComprobantesOk);
        Volatile.Write(ref progreso.Error, resp.ComprobantesError);
        Volatile.Write(ref progreso.Omitidos, resp.Omitidos);
        Volatile.Write(ref progreso.MailsEnviados, resp.MailsEnviados);
        progreso.ClienteActual = cliente;
    }

    /// <summary>
    /// Estado de un lote de facturación masiva. Se consulta desde otro request
    /// mientras el lote sigue corriendo en el suyo.
    /// </summary>
    private sealed class ProgresoLote
    {
        /// <summary>
        /// Public fields rather than properties, so Interlocked and Volatile can take them by
        /// reference. Total is set once, before the entry is published in the dictionary.
        /// </summary>
        public int Total;
        public int Procesados;
        public int Ok;
        public int Error;
        public int Omitidos;
        public int MailsEnviados;
        public string ClienteActual = string.Empty;
        /// <summary>
        /// Set when GenerarAsync creates the object just before TryAdd, so the elapsed time
        /// includes loading the configuration and the context.
        /// </summary>
        public readonly DateTime Inicio = DateTime.UtcNow;
    }

    /// <summary>Reenvía por mail el comprobante ya emitido.</summary>
    public async Task<PlanFacReenviarMailResponse> ReenviarMailAsync(PlanFacReenviarMailRequest request)
    {
        // Steps: resolve the destination, check the mail settings, find the voucher by asiento,
        // then send through EnviarPdfAsync, which returns null on success or a reason.
        var resp = new PlanFacReenviarMailResponse();
        var alias = Alias;
        if (string.IsNullOrEmpty(alias))
        {
            resp.Success = false;
            resp.Error = CreateUnauthorizedError();
            return resp;
        }
        if (request.Asiento <= 0)
        {
            resp.Success = false;
            resp.Error = CreateParameterError("Falta el asiento del comprobante.");
            return resp;
        }

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var destino = (request.Destinatario ?? string.Empty).Trim();

            if (request.Cuenta > 0)
            {
                // The account is loaded with tracking because its Mail may be updated. An explicit
                // destination always wins, and the stored address is used only when none is sent.
                // The update is saved before sending, so it stays even if the send fails.
                var cta = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == request.Cuenta);
                if (cta != null)
                {
                    // Sin destino explícito se usa el de la cuenta. Si se pide, el nuevo queda guardado en la cuenta.
                    if (string.IsNullOrEmpty(destino))
                        destino = (cta.Mail ?? string.Empty).Trim();
                    else if (request.ActualizarMailCuenta && destino.Contains('@'))
                    {
                        cta.Mail = destino;
                        await db.SaveChangesAsync();
                    }
                }
            }

            // The only check is for an '@'. In testing a destination is still required here, even
            // though the mail then goes to the test mailbox.
            if (!destino.Contains('@'))
            {
                resp.Success = false;
                resp.Error = CreateParameterError("La cuenta no tiene un correo válido. Completá el destinatario.");
                return resp;
            }

            var smtp = await this.ObtenerSmtpAsync(alias);
            var replyTo = FenriTecRemitenteHelper.ResolverReplyTo(smtp);
            if (string.IsNullOrWhiteSpace(replyTo))
            {
                resp.Success = false;
                resp.Error = CreateParameterError("Configurá la dirección de respuesta en Sabio Mail (correo de la empresa).");
                return resp;
            }

            // The first movement row with this asiento supplies the voucher code, number and
            // holder name for the subject and body. A null number falls back to the asiento number
            // as text.
            var row = await db.Movcontables.AsNoTracking()
                .Where(m => m.Asient == request.Asiento)
                .Select(m => new { m.Compro, m.Nrocom, m.Titula })
                .FirstOrDefaultAsync();
            if (row == null)
            {
                resp.Success = false;
                resp.Error = CreateNotFoundError("No encontramos el comprobante.");
                return resp;
            }

            // testing decides both where the mail really goes, inside EnviarPdfAsync, and which
            // address the response reports.
            var testing = AfipAmbienteHelper.EsTesting(db);
            var helper = new FenriTecParametrosHelper(replyTo, FenriTecRemitenteHelper.ResolverFromName(smtp));
            var enviado = await this.EnviarPdfAsync(alias, helper, testing, request.Asiento, destino,
                row.Compro ?? string.Empty, row.Nrocom ?? request.Asiento.ToString(), row.Titula ?? string.Empty);
            if (enviado != null)
            {
                MyLogger.logger.Warning("PlanFac: no se pudo reenviar el mail del asiento {Asiento} a {Destino}. {Motivo}", request.Asiento, destino, enviado);
                resp.Success = false;
                resp.Error = CreateParameterError(enviado);
                return resp;
            }

            // En pruebas el mail fue a la casilla de pruebas: la respuesta muestra esa casilla.
            resp.Destinatario = testing ? FenriTecPruebasHelper.CasillaPruebas : destino;
            return resp;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en PlanFac.ReenviarMailAsync: {Asiento}", request.Asiento);
            resp.Success = false;
            resp.Error = CreateGenericError("No se pudo reenviar el comprobante por mail.", ex);
            return resp;
        }
    }

    // ---------------------------------------------------------------------
    // Base de datos: contexto, talonarios y plan
    // ---------------------------------------------------------------------

    private async Task<ContextoPlan> CargarContextoAsync(SabioDbContext.SabioDbContext db, PlanFacParametrosDTO p, ComprobanteConfigDTO config)
    {
        // Warehouse example: a configured default of 4 that exists gives 4; a configured 4 that
        // does not exist, with a user warehouse of 2, gives 2; no default and a user (or no user
        // found) with warehouse 0 gives 1.
        var ctx = new ContextoPlan();

        // Depósito: el definido en el tipo de comprobante si existe; si no, el del usuario; si no, el 1.
        var depo = (short)config.DepositoXDef;
        if (depo != 0)
        {
            var existe = await db.Depositos.AsNoTracking().AnyAsync(d => d.Numero == depo);
            if (!existe) depo = 0;
        }
        if (depo == 0 && UserId > 0)
        {
            depo = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == UserId).Select(u => u.Deposi).FirstOrDefaultAsync();
        }
        if (depo == 0) depo = 1;
        ctx.Deposito = depo;

        // Turno de caja: el de la primera caja habilitada para el comprobante.
        var cajas = await _cobrosPagosService.ObtenerCajasAsync();
        // Only the first enabled register is used. Its NromovTurnoAbierto becomes TurnoCaja, and
        // callers treat 0 as no open turn. With no enabled register, TurnoCaja stays 0 and the
        // caja name stays empty.
        var cajasHabilitadas = ComprobanteCobPagGrabacionValidacion.FiltrarCajasHabilitadas(cajas, c => c.Numero, config.CajasHabiliStr);
        if (cajasHabilitadas.Count > 0)
        {
            var caja = cajasHabilitadas[0];
            ctx.TurnoCaja = caja.NromovTurnoAbierto;
            ctx.NroCaja = caja.Numero;
            ctx.NombreCaja = caja.Nombre ?? string.Empty;
        }

        // Books are listed only for a nonzero point of sale. Otherwise the list stays empty, which
        // ObtenerConfigAsync reports as having no books.
        if (p.Boca != 0)
        {
            ctx.Talonarios = await ListarTalonariosAsync(db, p.Compro, p.Boca);
        }
        return ctx;
    }

    private async Task<List<PlanFacTalonarioDTO>> ListarTalonariosAsync(SabioDbContext.SabioDbContext db, string compro, short boca)
    {
        // Joins books with the voucher-per-book table for this voucher code and point of sale,
        // ordered by letter. GenerarAsync takes the first book per letter in this order.
        var filas = await db.Talonarios.AsNoTracking()
            .Join(db.Comproxtal.AsNoTracking(), t => t.Numero, c => c.Talona, (t, c) => new { t, c })
            .Where(x => x.c.Compro == compro && x.t.Boca == boca)
            .OrderBy(x => x.c.Letra)
            .Select(x => new
            {
                x.t.Nombre, x.t.Numero, x.t.Boca, x.c.Letra, x.t.Concae, x.t.Tipimp
            })
            .ToListAsync();

        var talonarios = new List<PlanFacTalonarioDTO>();
        foreach (var x in filas)
        {
            // One sequence query per book, named GEN_TAL plus the book number (for example
            // GEN_TAL7). The value is shown only as ProximoNumero and is not used to number
            // vouchers here.
            var prox = await _pkSequenceService.PeekByNameAsync(db, $"GEN_TAL{x.Numero}");
            talonarios.Add(new PlanFacTalonarioDTO
            {
                Numero = x.Numero,
                Nombre = x.Nombre ?? string.Empty,
                Letra = (x.Letra ?? string.Empty).Trim(),
                Boca = x.Boca,
                ProximoNumero = prox,
                EsElectronica = x.Concae ?? false,
                EsFiscal = x.Tipimp == TipimpControladorFiscal
            });
        }
        return talonarios;
    }

    /// <summary>
    /// Reemplaza el plan completo del cliente. El plan es único por cuenta.
    /// La transacción la abre el llamador.
    /// </summary>
    private static async Task<string?> ReemplazarPlanAsync(SabioDbContext.SabioDbContext db, int cuenta, List<PlanFacLineaDTO> lineas)
    {
        // Código y concepto no pueden repetirse en el plan.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All lines are validated before anything is deleted, so a bad line leaves the stored plan
        // untouched. The uniqueness key is code plus concept, ignoring case, with an empty concept
        // replaced by the code: 'A1' with no concept and 'a1' with concept 'A1' collide.
        foreach (var l in lineas)
        {
            var cod = (l.Codart ?? string.Empty).Trim();
            var concep = (l.Descri ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(cod)) return "Hay una línea sin código de artículo.";
            if (string.IsNullOrEmpty(concep)) concep = cod;
            var clave = $"{cod}|{concep}";
            if (!vistos.Add(clave))
                return $"El concepto '{concep}' del artículo {cod} está repetido.";
        }

        // The removals are only tracked here. They reach the database at the caller's SaveChanges,
        // inside its transaction.
        var existentes = await db.Detplanesfac.Where(d => d.Ctacte == cuenta).ToListAsync();
        db.Detplanesfac.RemoveRange(existentes);
        // NUMINT: el máximo más uno (Proximo), como numera DETPLANESFAC el escritorio.
        int numint = await db.Detplanesfac.MaxAsync(d => (int?)d.Numint) ?? 0;

        // MaxAsync runs against the database, where the removed rows still exist, so new lines
        // continue after the table-wide maximum; for example, a maximum of 57 gives 58, 59 and 60.
        foreach (var l in lineas)
        {
            // l.Codart is non-empty here because the first loop rejected empty codes. The code is
            // cut to 20 characters, and every new line is written with Facsol 0 and a null Fecven.
            var cod = l.Codart.Trim();
            var concep = string.IsNullOrWhiteSpace(l.Descri) ? cod : l.Descri.Trim();
            // CONCEP admite hasta 250 caracteres.
            if (concep.Length > 250) concep = concep.Substring(0, 250);
            db.Detplanesfac.Add(new DetplanesfacModel
            {
                Numint = ++numint,
                Ctacte = cuenta,
                Codart = Truncar(cod, 20),
                Concep = concep,
                Cantid = l.Cantid,
                Monto = l.Monto,
                Parado = (short)(l.Parado ? 1 : 0),
                Facsol = 0,
                Fecven = null
            });
        }
        return null;
    }

    /// <summary>Graba un comprobante de venta con el motor compartido.</summary>
    private async Task<PlanFacComprobanteGeneradoDTO> GrabarUnComprobanteAsync(
        ComprobanteConfigDTO config, PlanFacParametrosDTO p, ContextoPlan ctx, int cuenta,
        string nombre, short vendedor, string letra, PlanFacTalonarioDTO tal,
        bool discriminaIva, List<PlanFacLineaDTO> lineas,
        DateTime fechaEmi, DateTime fechaVen, int turnoCaja, string texto1, string nrodes,
        string obsolmedorn)
    {
        // The header cost center comes from the last line's Cencos when the voucher uses a general
        // cost center; otherwise it is 1.
        var cencos = config.CenCosGral && lineas.Count > 0 ? lineas[lineas.Count - 1].Cencos : (short)1;

        // Apart from the account, dates, seller, warehouse, book, cash turn and texts, the header
        // uses fixed values: currency 1 at rate 1, price list 1 and ForpagCtaCte. Canti1 is 1 only
        // when there is summary text. Line price example: with Monto 100 and VAT 21, a net-priced
        // line sends 100 and a gross-priced line sends 121.0000.
        var req = new GrabarVenComRequest
        {
            CodigoComprobante = p.Compro,
            Cabecera = new GrabarVenComCabeceraDTO
            {
                Cuenta = cuenta,
                Fecha = fechaEmi,
                Fecven = fechaVen,
                Moneda = 1,
                Tasa = 1m,
                Lispre = 1,
                Vendedor = vendedor,
                Deposito = ctx.Deposito,
                Cencos = cencos,
                Forpag = ForpagCtaCte,
                Obsolmedorn = Truncar(obsolmedorn, 5000),
                Talonario = tal?.Numero ?? 0,
                TalonarioLetra = letra,
                TurnoCaja = turnoCaja,
                Texto1 = texto1,
                Nrodes = nrodes,
                Canti1 = string.IsNullOrEmpty(texto1) ? null : 1m
            },
            Lineas = lineas.Select((l, i) => new GrabarVenComLineaDTO
            {
                Orden = (short)(i + 1),
                Codart = l.Codart,
                Descri = l.Descri,
                Cantid = l.Cantid,
                // Si se discrimina IVA, la línea se carga por neto y el backend calcula el IVA sobre eso.
                Preuni = discriminaIva || l.Iva == 0 ? l.Monto : Math.Round(l.Monto * (1m + l.Iva / 100m), 4),
                Iva = l.Iva,
                Cencos = l.Cencos == 0 ? (short)1 : l.Cencos,
                DiscriminaIva = discriminaIva
            }).ToList()
        };

        // One call per voucher. Each part of a split account is saved on its own, so an earlier
        // part stays saved when a later part fails.
        var res = await _comprobantesContablesService.GrabarComprobanteVentaAsync(req);
        if (!res.Success)
        {
            // The reason uses the error detail first, then the validation errors joined with
            // spaces, then a generic text.
            var motivo = res.Error?.Detail ?? (res.ErroresValidacion.Count > 0 ? string.Join(" ", res.ErroresValidacion) : "No se pudo generar el comprobante.");
            // Los eventos de AFIP van al final del mensaje, uno por línea.
            var eventos = res.EventosAfip.Count > 0
                ? Environment.NewLine + string.Join(Environment.NewLine, res.EventosAfip.Select(e => $"{e.Tipo} {e.Codigo}: {e.Mensaje}"))
                : string.Empty;
            // The failure entry keeps the service's AFIP events and the CaeAutorizadoSinGrabar and
            // ResultadoIncierto flags, so the caller can tell an uncertain outcome from a plain
            // rejection.
            return new PlanFacComprobanteGeneradoDTO
            {
                Cuenta = cuenta,
                NombreCliente = nombre,
                Letra = letra,
                CantidadLineas = lineas.Count,
                Success = false,
                Error = $"No se pudo generar el comprobante a {nombre}. {motivo}{eventos}",
                EventosAfip = res.EventosAfip,
                CaeAutorizadoSinGrabar = res.CaeAutorizadoSinGrabar,
                ResultadoIncierto = res.ResultadoIncierto
            };
        }

        return new PlanFacComprobanteGeneradoDTO
        {
            Cuenta = cuenta,
            NombreCliente = nombre,
            Letra = letra,
            CantidadLineas = lineas.Count,
            Success = true,
            NumeroAsiento = res.NumeroAsiento,
            Nrocom = res.Nrocom,
            Total = res.Total,
            Cae = res.Cae,
            CaeVencimiento = res.CaeVencimiento,
            EventosAfip = res.EventosAfip
        };
    }

    // ---------------------------------------------------------------------
    // Validaciones que el caso de uso exige antes de facturar
    // ---------------------------------------------------------------------

    /// <summary>Filtro de artículos del comprobante, si está definido y activo.</summary>
    private async Task<ParametrosModel?> ObtenerFiltroArticulosAsync(string alias, string compro)
    {
        // Returns the FILTROART parameter only when its Texto1 contains the voucher code and Memo1
        // holds a query. The test is a case-insensitive substring match, so a Texto1 of 'FAC NCR'
        // enables the filter for both FAC and NCR.
        var pars = await _sistemaConfigService.GetParametrosAsync(alias);
        if (!pars.TryGetValue("FILTROART", out var param)) return null;
        // El filtro es la consulta de MEMO1 y solo aplica si TEXTO1 nombra el comprobante.
        if (string.IsNullOrWhiteSpace(param.Texto1) || !param.Texto1.Contains(compro, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(param.Memo1))
            return null;
        return param;
    }

    /// <summary>
    /// Códigos que pueden llevar las líneas de este comprobante. Null si no se pudo leer: en
    /// ese caso el cliente no se factura, porque no hay forma de validar.
    /// </summary>
    private static async Task<HashSet<string>?> CodigosFiltroArticulosAsync(
        SabioDbContext.SabioDbContext db, string consulta, string compro, int ctacte)
    {
        // A failure reading the query, such as a missing CODIGO column or a database error, is
        // logged and turned into null. ValidarRenglonesAsync reports that null as a rejection for
        // the account.
        try
        {
            return await LeerCodigosFiltroArticulosAsync(db, consulta, compro, ctacte);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "PlanFac: falló la consulta del parámetro FILTROART para {Compro} cuenta {Cuenta}", compro, ctacte);
            return null;
        }
    }

    // La columna CODIGO se busca por nombre: la consulta es configurable y puede traer otras columnas.
    private static async Task<HashSet<string>> LeerCodigosFiltroArticulosAsync(
        SabioDbContext.SabioDbContext db, string consulta, string compro, int ctacte)
    {
        var codigos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Uses the context's own connection and opens it when needed; it is not closed here, so
        // the context keeps using it.
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = consulta;

        // Each parameter is added only when the query text names it, so a query without
        // placeholders runs with no parameters.
        if (consulta.Contains("@compro", StringComparison.OrdinalIgnoreCase))
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@compro";
            p.Value = compro;
            LecturaComoFirebird.TipoComoFirebird(p);
            cmd.Parameters.Add(p);
        }
        if (consulta.Contains("@ctacte", StringComparison.OrdinalIgnoreCase))
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@ctacte";
            p.Value = ctacte;
            cmd.Parameters.Add(p);
        }

        await using var reader = await cmd.ExecuteReaderAsync();
        // The first column named codigo, in any case, is used and all other columns are ignored. A
        // query without that column throws, and the caller turns that into null.
        var ordinal = -1;
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), "codigo", StringComparison.OrdinalIgnoreCase))
            {
                ordinal = i;
                break;
            }
        }
        if (ordinal < 0)
            throw new InvalidOperationException("La consulta del parámetro FILTROART no devuelve la columna CODIGO.");

        while (await reader.ReadAsync())
        {
            // Null codes are skipped and the others trimmed. The set ignores case, matching how
            // ValidarRenglonesAsync checks trimmed line codes.
            if (!reader.IsDBNull(ordinal))
                codigos.Add(Convert.ToString(reader.GetValue(ordinal))?.Trim() ?? string.Empty);
        }

        return codigos;
    }

    /// <summary>
    /// Reglas de carga del comprobante aplicadas a las líneas del plan.
    /// Devuelve el mensaje de rechazo, o null si el comprobante puede grabarse.
    /// </summary>
    private static async Task<string?> ValidarRenglonesAsync(
        SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, short libiva, ParametrosModel? filtroArt,
        HashSet<string>? codigosFiltroLote, string compro, int cuenta, List<PlanFacLineaDTO> lineas)
    {
        // Checks run in order and the first rejection is returned: allowed articles, then zero
        // amount and VAT for each line, then duplicated articles.
        if (filtroArt != null)
        {
            // The batch-wide set is used when present. Otherwise the query runs for this account,
            // which is how queries using @ctacte are read once per account.
            var permitidos = codigosFiltroLote
                ?? await CodigosFiltroArticulosAsync(db, filtroArt.Memo1, compro, cuenta);
            if (permitidos == null)
                return "No se pudo leer la consulta del parámetro FILTROART (artículos permitidos por comprobante). Revisala en Parámetros.";
            // The first line whose trimmed code is not allowed decides the result, and a non-empty
            // Texto2 replaces the default message.
            var ajeno = lineas.FirstOrDefault(l => !permitidos.Contains(l.Codart.Trim()));
            if (ajeno != null)
                return string.IsNullOrWhiteSpace(filtroArt.Texto2) ? $"El artículo {ajeno.Codart.Trim()} no puede ser cargado en este tipo de comprobante." : filtroArt.Texto2.Trim();
        }

        foreach (var l in lineas)
        {
            // With BloqueaLineaEnCero, a zero amount is rejected even when the quantity is not
            // zero.
            if (config.BloqueaLineaEnCero && l.Monto == 0)
                return $"No se permiten líneas en cero: revisá el precio del artículo {l.Codart.Trim()} en el plan.";

            // Un comprobante que no va al libro de IVA no admite artículos con IVA.
            if (libiva == LibIvaNinguno && l.Iva != 0)
                return $"El artículo {l.Codart.Trim()} no puede tener IVA porque {compro} ({config.Descripcion.Trim()}) no va al libro de IVA.";
        }

        // Artículo repetido en dos renglones, si el comprobante no lo admite.
        if (config.NoDuplicarArticulos)
        {
            // Codes are grouped trimmed and ignoring case, so 'a1' and 'A1 ' count as the same
            // article.
            var repe = lineas.GroupBy(l => l.Codart.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (repe != null)
                return $"El código ({repe.Key}) está duplicado en el plan y {compro} no admite el mismo artículo en dos renglones: juntalos en uno.";
        }

        return null;
    }

    private static string MensajeSinCajaPtoVta(string compro) =>
        $"{compro} es un comprobante de punto de venta y necesita una caja abierta. Abrí un turno en Cajas y volvé a intentar.";

    /// <summary>
    /// Parte las líneas en comprobantes de como máximo el límite de renglones.
    /// </summary>
    private static List<List<PlanFacLineaDTO>> PartirPorLimite(List<PlanFacLineaDTO> lineas, int limite)
    {
        // A limit of zero or less means no limit. A list that fits is returned as the single part,
        // without being copied.
        if (limite <= 0 || lineas.Count <= limite)
            return new List<List<PlanFacLineaDTO>> { lineas };

        var partes = new List<List<PlanFacLineaDTO>>();
        // With a limit of 4 and 10 lines, the parts hold 4, 4 and 2 lines, in the original order.
        for (var i = 0; i < lineas.Count; i += limite)
            partes.Add(lineas.Skip(i).Take(limite).ToList());
        return partes;
    }

    /// <summary>
    /// Builds failure entries for accounts rejected before any save. eventos defaults to an empty
    /// list, so callers never see a null event list.
    /// </summary>
    private static PlanFacComprobanteGeneradoDTO Fallo(int cuenta, string nombre, string letra, int cant, string error, List<EventoAfipComprobanteDTO>? eventos = null)
    {
        return new PlanFacComprobanteGeneradoDTO { Cuenta = cuenta, NombreCliente = nombre, Letra = letra, CantidadLineas = cant, Success = false, Error = error, EventosAfip = eventos ?? new List<EventoAfipComprobanteDTO>() };
    }

    private static PlanFacParametrosDTO NormalizarParametros(PlanFacParametrosDTO? origen)
    {
        // Changes and returns the same object when one is given. Defaults: voucher code 'FAC',
        // point of sale 1, billing day 20, due day 1, and a fixed summary text when none is set.
        var p = origen ?? new PlanFacParametrosDTO();
        p.Compro = (p.Compro ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(p.Compro)) p.Compro = "FAC";
        if (p.Boca == 0) p.Boca = 1;
        if (p.DiaFac <= 0) p.DiaFac = 20;
        if (p.DiaVen <= 0) p.DiaVen = 1;
        if (string.IsNullOrWhiteSpace(p.TextoResumen)) p.TextoResumen = "PACK MELVAZA";
        return p;
    }

    private static void CompletarFechasPanel(PlanFacConsultarResponse response, PlanFacParametrosDTO p, int ano, int mes)
    {
        // Example: DiaFac 20, DiaVen 1 and March 2025 give an emission date of 2025-03-20 and a
        // due date of 2025-04-01, because a due day earlier than the billing day moves to the next
        // month. Obsolmedorn becomes 'Marzo 2025', and Resumen is the summary text followed by the
        // same month and year.
        response.FechaEmision = FechaEnMes(ano, mes, p.DiaFac);
        var ven = FechaEnMes(ano, mes, p.DiaVen);
        response.FechaVencimiento = p.DiaVen < p.DiaFac ? ven.AddMonths(1) : ven;

        var nombreMes = mes is >= 1 and <= 12 ? NombresMes[mes] : mes.ToString();
        response.Obsolmedorn = $"{nombreMes} {ano}";
        response.Resumen = $"{p.TextoResumen.Trim()} {nombreMes} {ano}";
    }

    private static DateTime FechaEnMes(int ano, int mes, int dia)
    {
        // The month is clamped to 1 through 12 and the day to the month's length, so day 31 in
        // February 2025 gives the 28th.
        mes = Math.Clamp(mes, 1, 12);
        var ultimo = DateTime.DaysInMonth(ano, mes);
        return new DateTime(ano, mes, Math.Clamp(dia, 1, ultimo));
    }

    private static string ArmarNrodes(int ano, int mes) => $"{ano}-{mes:D2}";

    private static string Truncar(string valor, int max)
    {
        var v = valor ?? string.Empty;
        return v.Length <= max ? v : v.Substring(0, max);
    }

    // Copia al remitente: la dirección indicada, salvo que sea la misma del destinatario.
    private static string CopiaAlRemitente(string replyTo, string para)
    {
        // Returns the reply-to address when it contains '@' and differs, ignoring case and
        // surrounding spaces, from the destination. Otherwise it returns empty, so no copy is
        // sent.
        var email = (replyTo ?? string.Empty).Trim();
        if (!email.Contains('@')) return string.Empty;
        return string.Equals(email, (para ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : email;
    }

    private async Task<ParametrosModel?> ObtenerSmtpAsync(string alias)
    {
        // Returns null when the SMTPSERVER parameter is absent; callers pass the result as it is
        // to the sender helpers.
        var pars = await _sistemaConfigService.GetParametrosAsync(alias);
        return pars.TryGetValue("SMTPSERVER", out var smtp) ? smtp : null;
    }

    /// <summary>
    /// Envía el comprobante generado por mail, con su diseño de impresión como PDF adjunto.
    /// No reintenta: ante una falla la anota y sigue.
    /// </summary>
    private async Task EnviarComprobantePorMailAsync(
        string alias, string compro, bool esPruebas, FenriTecParametrosHelper? helper,
        PlanFacComprobanteGeneradoDTO generado, string mailCuenta, PlanFacGenerarResponse response)
    {
        // A null helper means no reply-to address was configured. Each saved voucher records this
        // as a mail error rather than stopping the batch.
        if (helper == null)
        {
            generado.MailError = "Sabio Mail no tiene dirección de respuesta configurada.";
            response.MailsConError++;
            return;
        }

        var destino = (mailCuenta ?? string.Empty).Trim();
        generado.MailDestino = destino;
        // En pruebas se manda a la casilla de pruebas aunque la cuenta no tenga correo.
        if (!destino.Contains('@') && !esPruebas)
        {
            generado.MailError = "La cuenta no tiene correo cargado.";
            response.MailsSinDireccion++;
            return;
        }

        // Que un mail falle no revierte el comprobante, que ya se grabó.
        var enviado = await this.EnviarPdfAsync(alias, helper, esPruebas,
            generado.NumeroAsiento, destino, compro, generado.Nrocom ?? generado.NumeroAsiento.ToString(),
            generado.NombreCliente);
        // Null means the mail was sent. The voucher entry's flags and the response counters are
        // updated together, so the per-voucher detail matches the totals.
        if (enviado == null)
        {
            generado.MailEnviado = true;
            response.MailsEnviados++;
        }
        else
        {
            generado.MailError = enviado;
            response.MailsConError++;
            MyLogger.logger.Warning("PlanFac: comprobante {Asiento} de la cuenta {Cuenta} emitido pero el mail a {Destino} falló. {Motivo}",
                generado.NumeroAsiento, generado.Cuenta, destino, enviado);
        }
    }

    /// <summary>
    /// Imprime el asiento con su diseño de impresión y manda ese PDF por Sabio Mail.
    /// Devuelve null si se envió; si no, el motivo legible.
    /// </summary>
    private async Task<string?> EnviarPdfAsync(
        string alias, FenriTecParametrosHelper helper, bool esPruebas, int asiento, string destino,
        string titulo, string nroMostrar, string nombreCliente)
    {
        try
        {
            // Every early return gives a readable reason instead of throwing, and exceptions are
            // turned into a generic reason, so callers only compare the result with null.
            if (asiento <= 0) return "El comprobante no tiene asiento para imprimir.";

            var pdf = await _reportesService.ImprimirComprobante(alias, asiento, true, 0);

            if (pdf == null || pdf.Length == 0) return "El comprobante no tiene diseño de impresión.";

            // Example: title 'FAC' and number '0001/00000012' give the subject 'FAC 0001/00000012'
            // and the file 'FAC 0001-00000012.pdf'. An empty title uses only the number.
            var smtpAsunto = string.IsNullOrWhiteSpace(titulo) ? nroMostrar : $"{titulo} {nroMostrar}";
            var cuerpo = $"Atención: {nombreCliente} se adjunta comprobante {nroMostrar}{Environment.NewLine}Saludos cordiales.";
            var pdfNombre = smtpAsunto.Replace('/', '-') + ".pdf";

            // En pruebas el destino pasa a ser la casilla de pruebas.
            (destino, smtpAsunto, cuerpo) = FenriTecPruebasHelper.Resolver(
                esPruebas, destino, smtpAsunto, cuerpo, null, false);
            // In testing no copy goes to the sender. Otherwise the helper's MEMO2_ address is
            // copied unless it is the same as the destination.
            var mailCopiaAlRemitente = esPruebas ? "" : CopiaAlRemitente(helper.MEMO2_, destino);

            using var pdfStream = new MemoryStream(pdf);
            // The send call is synchronous and runs on a thread-pool thread. The PDF stream stays
            // open until that call returns.
            var sendRes = await Task.Run(() => FuncionesComunes.SendFenriTec(
                helper, destino, "", mailCopiaAlRemitente, smtpAsunto, cuerpo, "", pdfStream, pdfNombre, false)).ConfigureAwait(false);

            if (string.Equals(sendRes, "OK", StringComparison.OrdinalIgnoreCase))
                return null;
            // SendFenriTec reports success with the text OK; any other text is shown as the
            // reason, with leading dashes removed.
            return string.IsNullOrWhiteSpace(sendRes) ? "No se pudo enviar el mail." : sendRes.TrimStart('-');
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en PlanFac.EnviarPdfAsync: asiento {Asiento}", asiento);
            return "No se pudo enviar el mail del comprobante.";
        }
    }

    /// <summary>Datos del comprobante compartidos por toda la facturación.</summary>
    private sealed class ContextoPlan
    {
        public short Deposito { get; set; }
        /// <summary>
        /// A TurnoCaja of 0 means no open turn was found. Deposito is never 0 after
        /// CargarContextoAsync, which falls back to 1.
        /// </summary>
        public int TurnoCaja { get; set; }
        public short NroCaja { get; set; }
        public string NombreCaja { get; set; } = string.Empty;
        public List<PlanFacTalonarioDTO> Talonarios { get; set; } = new();
    }
}
