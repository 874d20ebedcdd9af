/*
 * Computes purchase statistics for the logged-in user's scope: a summary with periods, monthly
 * series, brand and channel breakdown and delivery cut-offs, a client panorama, and cut-off times
 * alone. Each public method reads the Alias claim, resolves the scope (own account, chosen client,
 * seller portfolio or everything) through ResolverAlcanceAsync, and builds a cache key from the
 * alias, scope key and inputs. On a cache hit it returns the stored result; otherwise it opens a
 * per-alias context, loads sale codes with their sign, queries vouchers through Cabeceras and
 * caches the result for five minutes. Return codes carry a negative sign, so their totals
 * subtract. Exceptions are logged and returned as a failed response, not rethrown.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Comunes;
using SabioAPI.Services.Domain;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Estadisticas;
using SabioDbContext;
using SabioAPI.Interfaces;

namespace SabioAPI.Services;

/// <summary>
/// Estadísticas de Compras — alcance cliente, vendedor o interno.
///
/// El signo manda: cada base guarda el código de venta y el de su
/// devolución. Las queries traen Compro y cruzan por codigos.Signo(compro).
/// </summary>
public partial class EstadisticasComprasService : ServiceErrorBase, IEstadisticasComprasService
{
    /// <summary>
    /// Contexts are created per call from the alias and disposed by each method's using
    /// declaration; none is kept on the instance.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ICacheService _cacheService;
    /// <summary>
    /// Source of the Alias claim and of the "Interno" role check that grants unrestricted scope.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IAlcanceCuentaService _alcanceCuentaService;
    /// <summary>
    /// Only the client panorama reads it, to learn which account type is blocked.
    /// </summary>
    private readonly ISistemaConfigService _sistemaConfig;

    public EstadisticasComprasService(
        ISabioDbContextFactory sabioDbContextFactory,
        ICacheService cacheService,
        IHttpContextAccessor contextAccessor,
        IAlcanceCuentaService alcanceCuentaService,
        ISistemaConfigService sistemaConfig)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _cacheService = cacheService;
        _contextAccessor = contextAccessor;
        _alcanceCuentaService = alcanceCuentaService;
        _sistemaConfig = sistemaConfig;
    }

    /// <summary>
    /// These labels are both the grouping keys of the channel breakdown and, in this order, the
    /// order of its output.
    /// </summary>
    private const string CanalTransferLaboratorio = "Transfer Laboratorio";
    private const string CanalTransferDrogueria = "Transfer Droguería";
    private const string CanalTransferAdicional = "Transfer Adicional";
    private const string CanalResto = "Resto";

    /// <summary>
    /// Shared by all three cached results; the summary key also carries today's date, so a new day
    /// never reuses yesterday's periods.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Indexed by Month - 1, so March (3) reads index 2, "Mar".
    /// </summary>
    private static readonly string[] NombresMes =
    {
        "Ene", "Feb", "Mar", "Abr", "May", "Jun",
        "Jul", "Ago", "Sep", "Oct", "Nov", "Dic"
    };

    // Resumen del alcance: períodos, meses, desglose por canal y marca, y cortes de reparto.
    public async Task<EstadisticasResponseDTO<ResumenComprasDTO>> ObtenerResumenAsync(
        ResumenComprasFiltrosDTO filtros)
    {
        // Started before the cache lookup, so cached and computed answers both report elapsed
        // time; Ok stops it.
        var stopwatch = Stopwatch.StartNew();
        // A null filter object is replaced so the property reads below do not throw.
        filtros ??= new ResumenComprasFiltrosDTO();

        try
        {
            // Without an alias there is no context to open and no cache key, so the call is
            // rejected before any lookup.
            var authToken = Alias();
            if (string.IsNullOrEmpty(authToken))
            {
                return new EstadisticasResponseDTO<ResumenComprasDTO>
                {
                    Success = false,
                    Error = CreateUnauthorizedError()
                };
            }

            // The requested client is honoured only for non-client logins; a client login always
            // gets its own account.
            var (alcance, errorAlcance) = await ResolverAlcanceAsync(filtros.ClienteId);
            if (alcance == null)
            {
                return new EstadisticasResponseDTO<ResumenComprasDTO>
                {
                    Success = false,
                    Error = errorAlcance!
                };
            }

            var hoy = DateTime.Today;
            // Raw filter strings go into the key as typed, so the same brands listed in another
            // order or casing make a separate entry.
            var cacheKey = $"estadisticas:compras:resumen:{authToken}:{alcance.Clave}:{hoy:yyyyMMdd}:" +
                           $"{filtros.CompTransferLaboratorio}:{filtros.DtoTransferDrogueria}:" +
                           $"{filtros.DtoTransferAdicional}:{filtros.MarcasExcluidas}:{filtros.CompExcluidos}";

            var cached = await _cacheService.GetAsync<ResumenComprasDTO>(cacheKey);
            if (cached != null)
            {
                return Ok(cached, stopwatch, authToken, desdeCache: true);
            }

            // All queries below share this context; it is disposed when the method returns.
            using var db = _sabioDbContextFactory.CreateDbContext(authToken);
            var codigos = await ObtenerCodigosVentaAsync(db, filtros.CompExcluidos);
            var marcasFuera = await ResolverMarcasAsync(db, filtros.MarcasExcluidas);
            var tipoDrogueria = await ResolverTipoDescuentoAsync(db, filtros.DtoTransferDrogueria);
            var tipoAdicional = await ResolverTipoDescuentoAsync(db, filtros.DtoTransferAdicional);
            // Voucher codes that mark a whole voucher as laboratory transfer; an empty list
            // disables that channel.
            var compLaboratorio = Lista(filtros.CompTransferLaboratorio);

            // Desde el mismo mes del año anterior: lo piden "Este mes" contra el año pasado y los
            // doce meses del gráfico.
            var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
            // One year back from the current month's start, e.g. mid-March loads from March 1 of
            // last year, which covers both the year-ago comparison and the chart.
            var desde = inicioMes.AddYears(-1);
            // Eleven months before the current month, so together with it the chart spans twelve
            // months.
            var inicioDoceMeses = inicioMes.AddMonths(-11);

            // Vouchers dated after today are left out; only the columns needed for totals and
            // channel rules are projected.
            var cabeceras = await Cabeceras(db, codigos.Todos, alcance, desde)
                .Where(m => m.Fecha < hoy.AddDays(1))
                .Select(m => new { m.Asient, m.Fecha, m.Compro, m.Ctacte, m.Total })
                .ToListAsync();
            // Left joins keep lines whose article or model is missing, with null Subrub and Marca;
            // this query has no upper date bound, so lines of future vouchers come back but find
            // no header in porAsiento and are skipped by every use that looks one up.
            var lineas = await (from m in Cabeceras(db, codigos.Todos, alcance, desde)
                                join d in db.Detmovcontables.AsNoTracking() on m.Asient equals d.Asient
                                join a in db.Articulos.AsNoTracking() on d.Codart equals a.Codigo into arts
                                from a in arts.DefaultIfEmpty()
                                join mo in db.Modelo.AsNoTracking() on a.Modelo equals mo.Numero into mods
                                from mo in mods.DefaultIfEmpty()
                                select new
                                {
                                    // Lines with a null brand are kept by the exclusion below,
                                    // since only a known brand number can match an excluded one.
                                    d.Asient,
                                    d.Codart,
                                    d.Cantid,
                                    d.Preuni,
                                    d.Descue,
                                    Subrub = (short?)a.Subrub,
                                    Marca = mo.Marca
                                })
                .ToListAsync();
            // Las marcas excluidas quedan fuera de las unidades y de los desgloses; el facturado
            // sigue siendo el total del comprobante, como en el panorama de clientes.
            lineas = lineas.Where(l => l.Marca == null || !marcasFuera.Contains(l.Marca.Value)).ToList();
            // Asient must be unique among headers; a duplicate makes ToDictionary throw and the
            // call ends in the generic error.
            var porAsiento = cabeceras.ToDictionary(c => c.Asient);

            // Units per voucher are unsigned here and count only lines left after brand exclusion;
            // the voucher's sign is applied per day below.
            var unidadesPorAsiento = lineas.GroupBy(l => l.Asient)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Cantid));
            // Per calendar day: signed totals, a count of positive vouchers only, and signed
            // units. E.g. an invoice of 1000 with 10 units and a return of 200 with 2 units on one
            // day give Facturado 800, Comprobantes 1, Unidades 8.
            var dias = cabeceras
                .GroupBy(c => c.Fecha.Date)
                .Select(g => new Dia(g.Key,
                    g.Sum(c => codigos.Signo(c.Compro) * c.Total),
                    g.Count(c => codigos.Signo(c.Compro) > 0),
                    g.Sum(c => codigos.Signo(c.Compro) * unidadesPorAsiento.GetValueOrDefault(c.Asient))))
                .ToList();

            var resumen = new ResumenComprasDTO();
            // Periodo treats both bounds as inclusive dates, so the previous month ends the day
            // before the current month starts.
            var inicioMesAnterior = inicioMes.AddMonths(-1);
            // Order matters to consumers: this month, previous month, last twelve months.
            resumen.Periodos.Add(EsteMes(inicioMes, hoy, dias));
            resumen.Periodos.Add(Periodo("Mes anterior", inicioMesAnterior, inicioMes.AddDays(-1), dias));
            // Runs from the first chart month to today, so the current month counts only up to
            // today.
            resumen.Periodos.Add(Periodo("Últimos 12 meses", inicioDoceMeses, hoy, dias));

            // Iterates from inicioDoceMeses through inicioMes inclusive, twelve months, the last
            // one partial.
            for (var mes = inicioDoceMeses; mes <= inicioMes; mes = mes.AddMonths(1))
            {
                // The month's last day is the next month's first minus one day, so February ends
                // on the 28th or 29th as the calendar dictates.
                var delMes = Periodo(NombresMes[mes.Month - 1], mes, mes.AddMonths(1).AddDays(-1), dias);
                resumen.Mensuales.Add(new MesComprasDTO
                {
                    Anio = mes.Year,
                    Mes = mes.Month,
                    NombreMes = delMes.Periodo,
                    Facturado = delMes.Facturado,
                    Unidades = delMes.Unidades,
                    Comprobantes = delMes.Comprobantes
                });
            }

            // El desglose mira los doce meses del gráfico.
            var lineasDesglose = lineas
                .Where(l => porAsiento.TryGetValue(l.Asient, out var c) && c.Fecha >= inicioDoceMeses)
                .Select(l => new
                {
                    Linea = l,
                    Cabecera = porAsiento[l.Asient],
                    Importe = codigos.Signo(porAsiento[l.Asient].Compro) * l.Cantid * (l.Preuni ?? 0)
                              * (1 - ((l.Descue ?? 0) / 100m))
                })
                .ToList();
            // Credit notes are the unsigned sum of negative-sign totals within the chart months,
            // so this is positive; each breakdown amount above is signed: quantity × unit price ×
            // (1 − discount/100), e.g. 3 × 100 at 10% gives 270, or −270 on a return, with a
            // missing price or discount read as zero.
            resumen.Desglose.NotasCredito = cabeceras
                .Where(c => c.Fecha >= inicioDoceMeses && codigos.Signo(c.Compro) < 0)
                .Sum(c => c.Total);

            // All brand names are loaded once and looked up in memory to label the breakdown.
            var nombresMarca = await db.Marca.AsNoTracking()
                .Select(m => new { m.Numero, m.Nombre })
                .ToDictionaryAsync(m => m.Numero, m => m.Nombre);
            // Only lines with a brand enter this breakdown; a null or blank name falls back to
            // "Marca n", and brands are ordered by signed amount, largest first.
            var porMarca = lineasDesglose.Where(l => l.Linea.Marca != null)
                .GroupBy(l => l.Linea.Marca!.Value)
                .Select(g => new
                {
                    Numero = g.Key,
                    Nombre = nombresMarca.GetValueOrDefault(g.Key)?.Trim() is { Length: > 0 } n ? n : $"Marca {g.Key}",
                    Importe = g.Sum(l => l.Importe)
                })
                .OrderByDescending(m => m.Importe)
                .ToList();
            // The selectable brand list holds only brands with lines in the chart months, sorted
            // by name rather than by amount.
            resumen.Marcas = porMarca.OrderBy(m => m.Nombre)
                .Select(m => new OpcionEstadisticaDTO { Numero = m.Numero, Nombre = m.Nombre }).ToList();
            resumen.Desglose.Marcas = porMarca
                .Select(m => new ImporteEtiquetaDTO { Etiqueta = m.Nombre, Importe = m.Importe }).ToList();

            // Canales: un comprobante de transfer de laboratorio, o un renglón cubierto por una
            // regla de descuento del tipo de la droguería o del adicional; el resto, Resto.
            resumen.Desglose.TieneCanales = compLaboratorio.Count > 0 || tipoDrogueria != null || tipoAdicional != null;
            // Channels are computed only when at least one channel setting resolved; an unknown
            // discount type name resolves to null and silently drops that channel.
            if (resumen.Desglose.TieneCanales)
            {
                // Only types that resolved are queried, so one unknown type still lets the other
                // work.
                var tipos = new[] { tipoDrogueria, tipoAdicional }.Where(t => t != null).Select(t => t!.Value).ToList();
                // All rules of the chosen types are loaded once and evaluated in memory per line
                // by Cubre.
                var reglas = await db.V_Descuentos_X_Vta.AsNoTracking()
                    .Where(r => tipos.Contains(r.Tipo))
                    .Select(r => new { r.Tipo, r.Client, r.Codart, r.Marca, r.Subrub, r.Fecvig, r.Feccad })
                    .ToListAsync();
                // A null rule field acts as a wildcard; article codes compare trimmed and
                // case-insensitively, and validity dates are inclusive, so a rule expiring on the
                // voucher date still covers it. A null type never covers.
                bool Cubre(short? tipo, int ctacte, DateTime fecha, string? codart, int? marca, short? subrub) =>
                    tipo != null && reglas.Any(r => r.Tipo == tipo
                        && (r.Client == null || r.Client == ctacte)
                        && (string.IsNullOrWhiteSpace(r.Codart) || string.Equals(r.Codart.Trim(), codart?.Trim(), StringComparison.OrdinalIgnoreCase))
                        && (r.Marca == null || r.Marca == marca)
                        && (r.Subrub == null || r.Subrub == subrub)
                        && (r.Fecvig == null || r.Fecvig <= fecha)
                        && (r.Feccad == null || r.Feccad >= fecha));

                // Precedence: a laboratory voucher code wins over any rule, droguería over
                // adicional, and everything else is Resto, so each line lands in exactly one
                // channel.
                var canales = lineasDesglose.GroupBy(l =>
                        compLaboratorio.Contains(l.Cabecera.Compro.Trim(), StringComparer.OrdinalIgnoreCase)
                            ? CanalTransferLaboratorio
                            : Cubre(tipoDrogueria, l.Cabecera.Ctacte, l.Cabecera.Fecha, l.Linea.Codart, l.Linea.Marca, l.Linea.Subrub)
                                ? CanalTransferDrogueria
                                : Cubre(tipoAdicional, l.Cabecera.Ctacte, l.Cabecera.Fecha, l.Linea.Codart, l.Linea.Marca, l.Linea.Subrub)
                                    ? CanalTransferAdicional
                                    : CanalResto)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Importe));
                // Output keeps the fixed channel order and omits channels that received no lines.
                resumen.Desglose.Canales = new[] { CanalTransferLaboratorio, CanalTransferDrogueria, CanalTransferAdicional, CanalResto }
                    .Where(c => canales.ContainsKey(c))
                    .Select(c => new ImporteEtiquetaDTO { Etiqueta = c, Importe = canales[c] })
                    .ToList();
            }

            // Cut-off times belong to one account, so seller and internal scopes get none here.
            if (alcance.ClienteId != null)
            {
                resumen.Cortes = await ObtenerCortesAsync(db, alcance.ClienteId.Value);
            }

            // Stored only after the whole summary is built; a failure above caches nothing.
            await _cacheService.SetAsync(cacheKey, resumen, CacheDuration);
            return Ok(resumen, stopwatch, authToken, desdeCache: false);
        }
        catch (Exception ex)
        {
            // The client id logged is the requested one, which may differ from the resolved scope.
            MyLogger.logger.Error(ex, "EstadisticasComprasService.ObtenerResumenAsync cliente {ClienteId}", filtros.ClienteId);
            return new EstadisticasResponseDTO<ResumenComprasDTO>
            {
                Success = false,
                Error = CreateGenericError("Error al obtener el resumen de compras", ex, 500)
            };
        }
    }

    // Clientes con su facturación en el período y su última compra.
    public async Task<EstadisticasResponseDTO<List<ClienteComprasDTO>>> ObtenerClientesAsync(
        DateTime? desde, DateTime? hasta, string? compExcluidos)
    {
        // Times the whole call, including the cache lookup, and is stopped inside Ok.
        var stopwatch = Stopwatch.StartNew();
        string? authToken = null;

        try
        {
            authToken = Alias();
            if (string.IsNullOrEmpty(authToken))
            {
                return new EstadisticasResponseDTO<List<ClienteComprasDTO>>
                {
                    Success = false,
                    Error = CreateUnauthorizedError()
                };
            }

            // El panorama de clientes no es para el cliente: sólo vendedor e
            // interno. El vendedor queda fijado por el login.
            if (_alcanceCuentaService.CuentaPropia() != null)
            {
                return new EstadisticasResponseDTO<List<ClienteComprasDTO>>
                {
                    Success = false,
                    Error = CreateParameterError(
                        "El panorama de clientes es para vendedores e internos.")
                };
            }

            // Forced to null so the scope resolves to the logged seller's portfolio or, for
            // internal users, to every account.
            int? clienteId = null;
            var (alcance, errorAlcance) = await ResolverAlcanceAsync(clienteId);
            if (alcance == null)
            {
                return new EstadisticasResponseDTO<List<ClienteComprasDTO>>
                {
                    Success = false,
                    Error = errorAlcance!
                };
            }

            // Defaults: los últimos 30 días hasta hoy.
            var desdeFecha = (desde ?? DateTime.Today.AddDays(-30)).Date;
            // Both bounds are truncated to dates; the default range is the last 30 days through
            // today.
            var hastaFecha = (hasta ?? DateTime.Today).Date;
            // Equal dates are allowed and cover a single day.
            if (hastaFecha < desdeFecha)
            {
                return new EstadisticasResponseDTO<List<ClienteComprasDTO>>
                {
                    Success = false,
                    Error = CreateParameterError("La fecha hasta es anterior a la fecha desde.")
                };
            }

            // The key holds the truncated dates and the raw exclusion text, so differing clock
            // times on the same days share an entry.
            var cacheKey = $"estadisticas:compras:clientes:{authToken}:{alcance.Clave}:" +
                           $"{desdeFecha:yyyyMMdd}:{hastaFecha:yyyyMMdd}:{compExcluidos}";

            var cached = await _cacheService
                .GetAsync<List<ClienteComprasDTO>>(cacheKey);
            if (cached != null)
            {
                return Ok(cached, stopwatch, authToken, desdeCache: true);
            }

            using var db = _sabioDbContextFactory.CreateDbContext(authToken);
            var codigos = await ObtenerCodigosVentaAsync(db, compExcluidos);
            // The next midnight, so vouchers at any time on the hasta day are included.
            var hastaExclusivo = hastaFecha.AddDays(1);

            // Totals are summed per account and code in the database; the sign is applied
            // afterwards in memory with codigos.Signo.
            var cabeceras = await Cabeceras(db, codigos.Todos, alcance, desde: desdeFecha)
                .Where(m => m.Fecha < hastaExclusivo)
                .GroupBy(m => new { m.Ctacte, m.Compro })
                .Select(g => new
                {
                    g.Key.Ctacte,
                    g.Key.Compro,
                    Total = g.Sum(m => m.Total)
                })
                .ToListAsync();

            // Signed per account, e.g. invoices of 500 and a return of 100 give 400; an account
            // with only returns ends negative.
            var facturadoPorCliente = cabeceras
                .GroupBy(f => f.Ctacte)
                .ToDictionary(
                    g => g.Key,
                    g => g.Sum(f => codigos.Signo(f.Compro) * f.Total));

            // A blocked type of zero or less means no account type is excluded below.
            var parametros = await _sistemaConfig.GetParametrosAsync(authToken);
            var tipoBloqueado = CuentasPedidosBloqueoHelper.ObtenerTipoBloqueado(parametros);
            // Only positive-sign, non-excluded codes count as a last purchase, so a return alone
            // never sets one.
            var suman = codigos.Suman;

            // Candidates are accounts of debtor types that are not flagged Habili, not of the
            // blocked type, and within the seller's portfolio when a seller is logged.
            var clientes = await (from c in db.Cuentas.AsNoTracking()
                                  join t in db.Tipocuenta.AsNoTracking()
                                      on c.Tipo equals t.Numero
                                  where t.Esdeud == true && c.Habili != true
                                     && (tipoBloqueado <= 0 || c.Tipo != tipoBloqueado)
                                  select c)
                .Where(c => alcance.VendedorId == null
                            || c.Vended == alcance.VendedorId)
                .Select(c => new
                {
                    // The last purchase has no lower date bound, so it may fall before desde; it
                    // is capped at the end of the hasta day.
                    c.Numint,
                    c.Nombre,
                    UltimaCompra = db.Movcontables
                        .Where(m => m.Ctacte == c.Numint
                                    && m.Fecanu == null
                                    && m.Fecha < hastaExclusivo
                                    && suman.Contains(m.Compro))
                        .Max(m => (DateTime?)m.Fecha)
                })
                .ToListAsync();

            // Totals for accounts outside the candidate list are dropped; listed accounts with a
            // purchase at any time but none in range show zero. Sorted by total, largest first.
            var resultado = clientes
                .Where(c => c.UltimaCompra != null || facturadoPorCliente.ContainsKey(c.Numint))
                .Select(c => new ClienteComprasDTO
                {
                    IdCliente = c.Numint,
                    NombreCliente = string.IsNullOrWhiteSpace(c.Nombre)
                        ? $"Cuenta {c.Numint}"
                        : c.Nombre.Trim(),
                    Facturado = facturadoPorCliente.GetValueOrDefault(c.Numint),
                    UltimaCompra = c.UltimaCompra
                })
                .OrderByDescending(c => c.Facturado)
                .ToList();

            // Cached even when empty, so an empty portfolio is not requeried for five minutes.
            await _cacheService.SetAsync(cacheKey, resultado, CacheDuration);
            return Ok(resultado, stopwatch, authToken, desdeCache: false);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "EstadisticasComprasService.ObtenerClientesAsync");
            return new EstadisticasResponseDTO<List<ClienteComprasDTO>>
            {
                Success = false,
                Error = CreateGenericError("Error al obtener el panorama de clientes", ex, 500)
            };
        }
    }

    /// <summary>
    /// Checks the alias and scope, then requires a single account: a seller or internal user must
    /// pass clienteId. Results are cached per alias and account.
    /// </summary>
    public async Task<EstadisticasResponseDTO<List<CorteRepartoDTO>>> ObtenerCortesAsync(
        int? clienteId)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var authToken = Alias();
            if (string.IsNullOrEmpty(authToken))
            {
                return new EstadisticasResponseDTO<List<CorteRepartoDTO>>
                {
                    Success = false,
                    Error = CreateUnauthorizedError()
                };
            }

            // Los horarios de corte son del cliente: van por el alcance.
            var (alcance, errorAlcance) = await ResolverAlcanceAsync(clienteId);
            // Covers an account the user may not see and a logged client whose own account id is
            // not positive.
            if (alcance == null)
            {
                return new EstadisticasResponseDTO<List<CorteRepartoDTO>>
                {
                    Success = false,
                    Error = errorAlcance!
                };
            }
            // Seller and internal scopes without a chosen client reach this point.
            if (alcance.ClienteId == null)
            {
                return new EstadisticasResponseDTO<List<CorteRepartoDTO>>
                {
                    Success = false,
                    Error = CreateParameterError("Elegí un cliente.")
                };
            }
            var cliente = alcance.ClienteId.Value;

            // Unlike the summary key, this key has no date, since cut-offs do not depend on the
            // day.
            var cacheKey = $"estadisticas:compras:cortes:{authToken}:{cliente}";

            var cached = await _cacheService.GetAsync<List<CorteRepartoDTO>>(cacheKey);
            if (cached != null)
            {
                return Ok(cached, stopwatch, authToken, desdeCache: true);
            }

            using var db = _sabioDbContextFactory.CreateDbContext(authToken);

            // Shares the private overload with the summary, so both report cut-offs identically.
            var cortes = await ObtenerCortesAsync(db, cliente);

            await _cacheService.SetAsync(cacheKey, cortes, CacheDuration);
            return Ok(cortes, stopwatch, authToken, desdeCache: false);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "EstadisticasComprasService.ObtenerCortesAsync cliente {ClienteId}", clienteId);
            return new EstadisticasResponseDTO<List<CorteRepartoDTO>>
            {
                Success = false,
                Error = CreateGenericError(
                    "Error al obtener los horarios de corte", ex, 500)
            };
        }
    }

    /// <summary>
    /// Cortes de la zona de la cuenta, del más temprano al más tarde; una cuenta sin zona no
    /// tiene cortes.
    /// </summary>
    private static async Task<List<CorteRepartoDTO>> ObtenerCortesAsync(SabioDbContext.SabioDbContext db,
        int cliente)
    {
        // Yields null both when the account is missing and when it has no zone, and either case
        // returns an empty list.
        var zona = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == cliente)
            .Select(c => c.Zona)
            .FirstOrDefaultAsync();
        if (zona == null) return new List<CorteRepartoDTO>();

        // An inner join with Zonas, so cut-offs whose zone row is missing are dropped.
        var filas = await (from c in db.Cortes_Reparto.AsNoTracking()
                           join z in db.Zonas.AsNoTracking() on c.Zona equals z.Numero
                           where c.Zona == zona.Value
                           select new { z.Nombre, c.Turno, c.Hora })
            .ToListAsync();
        // Texts are trimmed and nulls become empty; rows whose time cannot be parsed sort last via
        // int.MaxValue.
        return filas
            .Select(f => new CorteRepartoDTO
            {
                Zona = f.Nombre?.Trim() ?? string.Empty,
                Turno = f.Turno?.Trim() ?? string.Empty,
                HoraCorte = f.Hora?.Trim() ?? string.Empty,
                Dias = LeerDias(f.Turno?.Trim() ?? string.Empty),
                MinutoCorte = LeerHora(f.Hora?.Trim() ?? string.Empty)
            })
            .OrderBy(c => c.MinutoCorte ?? int.MaxValue)
            .ToList();
    }

    // Días del turno: 1 = lunes ... 6 = sábado, 0 = domingo.
    private static List<int> LeerDias(string turno)
    {
        // Matches at the start of the uppercased turn an L-V, L-S, S or D token, spaces allowed
        // around the hyphen and no letter right after, e.g. "l - v mañana" gives "L - V", while
        // "SAB" fails because A follows S.
        var match = Regex.Match(turno.ToUpperInvariant(),
            @"^(L\s*-\s*V|L\s*-\s*S|S|D)(?![A-Z])");
        if (!match.Success)
        {
            return new List<int>();
        }

        // Spaces are removed before matching the arms; only "D" reaches the default arm, giving
        // Sunday as 0.
        return match.Groups[1].Value.Replace(" ", "") switch
        {
            "L-V" => new List<int> { 1, 2, 3, 4, 5 },
            "L-S" => new List<int> { 1, 2, 3, 4, 5, 6 },
            "S" => new List<int> { 6 },
            _ => new List<int> { 0 }
        };
    }

    private static int? LeerHora(string hora)
    {
        // Accepts a one- or two-digit hour, a colon or dot, and exactly two minute digits, e.g.
        // "9.30" or "09:30"; "9:5" fails.
        var match = Regex.Match(hora, @"^(\d{1,2})[:.](\d{2})$");
        if (!match.Success)
        {
            return null;
        }
        // The pattern admits at most two digits per part, so parsing cannot overflow.
        int h = int.Parse(match.Groups[1].Value);
        int m = int.Parse(match.Groups[2].Value);
        // Minutes since midnight, e.g. "13:45" gives 825; out-of-range values like "24:00" or
        // "9:75" give null.
        return h >= 24 || m >= 60 ? null : (h * 60) + m;
    }

    private static PeriodoComprasDTO EsteMes(DateTime inicioMes, DateTime hoy,
        List<Dia> dias)
    {
        // From the month's first day through today, inclusive.
        var periodo = Periodo("Este mes", inicioMes, hoy, dias);
        var inicioAnterior = inicioMes.AddYears(-1);
        // The same count of days a year earlier, e.g. on the 15th it sums the 1st through the 15th
        // of the same month last year; that range begins exactly at the loaded data's start date.
        var hastaAnterior = inicioAnterior.AddDays(hoy.Day - 1);
        periodo.FacturadoAnioAnterior = dias
            .Where(d => d.Fecha >= inicioAnterior && d.Fecha <= hastaAnterior)
            .Sum(d => d.Facturado);
        return periodo;
    }

    /// <summary>
    /// Bounds are inclusive; Dia dates are midnight values, so a date-only hasta includes that
    /// whole day.
    /// </summary>
    private static PeriodoComprasDTO Periodo(string nombre, DateTime desde,
        DateTime hasta, List<Dia> dias)
    {
        var del = dias.Where(d => d.Fecha >= desde && d.Fecha <= hasta).ToList();
        return new PeriodoComprasDTO
        {
            Periodo = nombre,
            FechaDesde = desde,
            FechaHasta = hasta,
            Facturado = del.Sum(d => d.Facturado),
            Unidades = del.Sum(d => d.Unidades),
            Comprobantes = del.Sum(d => d.Comprobantes)
        };
    }

    // --- Movcontables de compra en el alcance ---------------------------

    /// <summary>
    /// Cabeceras de compra del alcance desde una fecha — codigos son todos los
    /// de venta; el llamador cruza el signo con CodigosVenta.Signo.
    ///
    /// El cliente se filtra por Ctacte y el vendedor atraviesa por su cartera
    /// (Cuentas.Vended) con un subquery.
    /// </summary>
    private static IQueryable<MovcontablesModel> Cabeceras(SabioDbContext.SabioDbContext db,
        List<string> codigos, Alcance alcance, DateTime desde)
    {
        // Annulled vouchers are excluded; codes of both signs are included and the caller applies
        // the sign.
        var query = db.Movcontables.AsNoTracking()
            .Where(m => m.Fecanu == null && m.Fecha >= desde
                        && codigos.Contains(m.Compro));
        // A client scope takes precedence over a seller; with neither, every account is included.
        if (alcance.ClienteId != null)
        {
            var cliente = alcance.ClienteId.Value;
            query = query.Where(m => m.Ctacte == cliente);
        }
        else if (alcance.VendedorId != null)
        {
            var vendedor = alcance.VendedorId.Value;
            // The seller filter goes through the account's assigned seller, so vouchers move with
            // an account when it changes seller.
            query = query.Where(m => db.Cuentas.AsNoTracking()
                .Any(c => c.Numint == m.Ctacte && c.Vended == vendedor));
        }

        return query;
    }

    /// <summary>Códigos de venta y su signo.</summary>
    private static async Task<CodigosVenta> ObtenerCodigosVentaAsync(SabioDbContext.SabioDbContext db,
        string? excluidos)
    {
        // Codes to drop from both sums and subtractions, compared trimmed and case-insensitively
        // below.
        var fuera = Lista(excluidos);
        // Only voucher kinds flagged Afesal with Tipo 1 count as sales or their returns.
        var todos = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Afesal && c.Tipo == 1)
            .Select(c => new { c.Codigo, c.Signo })
            .ToListAsync();
        // Codes are kept as stored, untrimmed, so the later Contains against Movcontables.Compro
        // compares raw values.
        var suman = todos.Where(c => !fuera.Contains(c.Codigo.Trim(),
                StringComparer.OrdinalIgnoreCase))
            .ToList();

        // A sign of "-" marks a return; any other value, including null, counts as a sale.
        return new CodigosVenta(
            suman.Where(c => c.Signo != "-").Select(c => c.Codigo).ToList(),
            suman.Where(c => c.Signo == "-").Select(c => c.Codigo).ToList());
    }

    // Exclusiones de marca: nombres en csv.
    private static async Task<List<int>> ResolverMarcasAsync(SabioDbContext.SabioDbContext db,
        string? nombres)
    {
        // Blank input skips the query entirely.
        var lista = Lista(nombres);
        if (lista.Count == 0) return new List<int>();

        var marcas = await db.Marca.AsNoTracking()
            .Select(m => new { m.Numero, m.Nombre })
            .ToListAsync();
        // Names compare trimmed and case-insensitively; unknown names are ignored, and duplicate
        // names return every matching number.
        return marcas.Where(m => m.Nombre != null && lista.Contains(m.Nombre.Trim(),
                StringComparer.OrdinalIgnoreCase))
            .Select(m => m.Numero)
            .ToList();
    }

    /// <summary>Número o nombre de Tipos_Descuentos.</summary>
    private static async Task<short?> ResolverTipoDescuentoAsync(SabioDbContext.SabioDbContext db,
        string? valor)
    {
        // Blank input means no channel for this setting.
        if (string.IsNullOrWhiteSpace(valor)) return null;

        var tipos = await db.Tipos_Descuentos.AsNoTracking()
            .Select(t => new { t.Numero, t.Nombre })
            .ToListAsync();
        var buscado = valor.Trim();
        // Numeric text is taken only as a number and must exist, so a type whose name is all
        // digits cannot be found by name.
        if (short.TryParse(buscado, out short numero))
        {
            return tipos.FirstOrDefault(t => t.Numero == numero)?.Numero;
        }
        // On duplicate names the first row returned wins.
        return tipos.FirstOrDefault(t =>
                string.Equals(t.Nombre?.Trim(), buscado,
                    StringComparison.OrdinalIgnoreCase))
            ?.Numero;
    }

    /// <summary>
    /// Splits on semicolons or commas, trims entries and drops empty ones; null gives an empty
    /// list.
    /// </summary>
    private static List<string> Lista(string? valores) =>
        (valores ?? "")
        .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries
                                 | StringSplitOptions.TrimEntries)
        .ToList();

    // --- Resolución de alcance -------------------------------
    //
    // El alcance manda: vendedor ve su cartera, cliente su propia cuenta,
    // interno todo.
    private async Task<(Alcance? Alcance, ErrorModelDTO? Error)> ResolverAlcanceAsync(int? clienteId)
    {
        // The checks run in a fixed order: own account first, so a client login ignores any
        // requested client.
        var cuentaPropia = _alcanceCuentaService.CuentaPropia();
        if (cuentaPropia != null)
        {
            // A client login with a non-positive account id is refused.
            if (cuentaPropia.Value > 0)
            {
                return (new Alcance(cuentaPropia.Value, null), null);
            }
            return (null, CreateUnauthorizedError());
        }

        if (clienteId != null)
        {
            // Any other user asking for a specific account must be allowed to see it.
            var puedeVer = await _alcanceCuentaService.PuedeVerCuentaAsync(clienteId.Value);
            if (puedeVer)
            {
                return (new Alcance(clienteId.Value, null), null);
            }
            return (null, CreateParameterError("No tenés acceso a esa cuenta."));
        }

        // With no client requested, a logged seller is limited to their portfolio; a non-positive
        // seller id is refused.
        var vendedor = _alcanceCuentaService.VendedorLogueado();
        if (vendedor != null)
        {
            if (vendedor.Value > 0)
            {
                return (new Alcance(null, vendedor.Value), null);
            }
            return (null, CreateUnauthorizedError());
        }

        // Only the Interno role gets unrestricted scope; everyone else falls through to
        // unauthorized.
        if (_contextAccessor.HttpContext?.User?.IsInRole("Interno") ?? false)
        {
            return (new Alcance(null, null), null);
        }
        return (null, CreateUnauthorizedError());
    }

    /// <summary>
    /// First Alias claim, lowercased so cache keys and contexts do not depend on its casing; null
    /// without a context or claim.
    /// </summary>
    private string? Alias() =>
        _contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

    /// <summary>
    /// Reports the elapsed time, whether the data came from cache, and a record count: a
    /// collection's Count, or 1 for a single object such as the summary.
    /// </summary>
    private static EstadisticasResponseDTO<T> Ok<T>(T data, Stopwatch stopwatch,
        string alias, bool desdeCache)
    {
        stopwatch.Stop();
        return new EstadisticasResponseDTO<T>
        {
            Success = true,
            Data = data,
            Metadata = new MetadataEstadisticasDTO
            {
                TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                DesdeCahe = desdeCache,
                CantidadRegistros = data is System.Collections.ICollection coleccion
                    ? coleccion.Count
                    : 1,
                UsuarioSolicita = alias
            }
        };
    }

    private sealed record Alcance(int? ClienteId, short? VendedorId)
    {
        public string Clave => ClienteId != null
            ? $"c{ClienteId}"
            : VendedorId != null
                ? $"v{VendedorId}"
                : "todo";
    }

    private sealed record CodigosVenta(List<string> Suman, List<string> Restan)
    {
        public List<string> Todos => Suman.Concat(Restan).ToList();

        /// <summary>
        /// Exact, case-sensitive match on return codes gives -1; every other code, including ones
        /// in neither list, gives 1.
        /// </summary>
        public int Signo(string compro) => Restan.Contains(compro) ? -1 : 1;
    }

    /// <summary>
    /// One calendar day's signed total, positive voucher count and signed units; Periodo and
    /// EsteMes sum these by date range.
    /// </summary>
    private sealed record Dia(DateTime Fecha, decimal Facturado, int Comprobantes, decimal Unidades);
}
