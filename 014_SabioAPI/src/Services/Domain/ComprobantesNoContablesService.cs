/*
 * Serves non-accounting vouchers for the company named by the caller's "Alias" claim, opening a
 * fresh database context per call through the factory keyed by that alias. It offers a filtered,
 * paged listing read from a view, a cost-centre lookup, and a credit-limit check that adds current
 * balance, pending cheques, orders pending invoicing and the new voucher total. It also recomputes
 * a cart's header totals from its lines and lists VAT rates from system parameters. Where the
 * alias claim is missing, the methods that read it return an empty or default result instead of
 * touching the database. Saving goes through GrabarConBloqueoAsync, with a flag that separates the
 * silent counter-voucher path from the normal one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Comunes;
using Comunes.Models.Cuentas;
using Comunes.Models.Stock;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using SabioAPI.Interfaces;
namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Gestión de comprobantes NO contables.
    ///
    /// No contables: pedidos (PED), remitos (RTO, RES),
    /// devoluciones (DEV, DRE), guías de vendedor (GVC, GVS).
    /// No afectan cuentas corrientes, solo gestión de mercadería.
    /// </summary>
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        private IAvisosPreviosGrabacionService _avisosPreviosGrabacionService;
        private IObrasNoConService _obrasNoConService;
        private CarritoEnVivo _carritoEnVivo;
        /// <summary>
        /// Source of the "Alias" claim; the methods here that read it lowercase it and use it to
        /// pick the company database.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IUseCaseEventLogService _useCaseEventLog;
        /// <summary>
        /// Each call gets its own context from this factory and disposes it through a using
        /// declaration, so no context is shared between calls.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly ISistemaConfigService _sistemaConfigService;
        private readonly IPreciosService _preciosService;
        private readonly IStockService _stockService;
        private readonly IStockReglasService _stockReglasService;
        private readonly ICacheService _cacheService;
        private readonly ICuentasCorrientesService _cuentasCorrientesService;
        private readonly ITesoreriaService _tesoreriaService;
        private readonly IPkSequenceService _pkSequenceService;
        private readonly IStockDisponibleSnapshotService _stockDisponibleSnapshotService;
        public ComprobantesNoContablesService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            ISistemaConfigService sistemaConfigService,
            IPreciosService preciosService,
            IStockService stockService,
            IStockReglasService stockReglasService,
            ICacheService cacheService,
            ICuentasCorrientesService cuentasCorrientesService,
            ITesoreriaService tesoreriaService,
            IPkSequenceService pkSequenceService,
            IStockDisponibleSnapshotService stockDisponibleSnapshotService,
            IAvisosPreviosGrabacionService avisosPreviosGrabacionService,
            IObrasNoConService obrasNoConService,
            CarritoEnVivo carritoEnVivo,
            IUseCaseEventLogService useCaseEventLogService)
        {
            _contextAccessor = httpContextAccessor;
            _useCaseEventLog = useCaseEventLogService;
            _sabioDbContextFactory = sabioDbContextFactory;
            _sistemaConfigService = sistemaConfigService;
            _preciosService = preciosService;
            _stockService = stockService;
            _stockReglasService = stockReglasService;
            _cacheService = cacheService;
            _cuentasCorrientesService = cuentasCorrientesService;
            _tesoreriaService = tesoreriaService;
            _pkSequenceService = pkSequenceService;
            _stockDisponibleSnapshotService = stockDisponibleSnapshotService;
            _avisosPreviosGrabacionService = avisosPreviosGrabacionService;
            _obrasNoConService = obrasNoConService;
            _carritoEnVivo = carritoEnVivo;
        }

        /// <summary>
        /// Builds the query step by step, adding a filter only when its value is set, then pages
        /// and maps the rows to Pedido. Page 0 and page 1 both start at the first row; page 3 with
        /// 100 records skips 200.
        /// </summary>
        public async Task<List<Pedido>> ConsultaComprobantesNoConAsync(ComprobantesFilter filtros, string filtroCom, int nroPagina = 0, int nRegistros = 100)
        {
            try
            {
                // If there is no authenticated user or no "Alias" claim, an empty list is returned
                // and the error is logged, so the caller sees the same result as for no matches.
                var empresaAlias = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(empresaAlias))
                {
                    Comunes.MyLogger.logger.Error("No se pudo obtener el alias del usuario.");
                    return new List<Pedido>();
                }
                using var db = _sabioDbContextFactory.CreateDbContext(empresaAlias);
                // The view is only read, so rows are not tracked by the context.
                var query = db.V_Movnocontables.AsNoTracking();

                // Filtros opcionales
                if (filtros.Cliente != 0)
                    query = query.Where(x => x.Ctacte == filtros.Cliente);

                // Zero stands for "no filter" on the numeric fields, so a value of 0 cannot itself
                // be searched for.
                if (filtros.Estado != 0)
                    query = query.Where(x => x.Nroestado == filtros.Estado);

                if (!string.IsNullOrEmpty(filtros.Comprobante))
                    query = query.Where(x => x.Compro == filtros.Comprobante);

                if (filtros.Vendedor != 0)
                    query = query.Where(x => x.Nroven == filtros.Vendedor);

                if (filtros.VendedorPertenencia != 0)
                    query = query.Where(x => x.Nroven_Pertenencia == filtros.VendedorPertenencia);

                // Rango de fechas
                var fechaDesde = filtros.Desde.Date;
                // Stretches the end date to the last tick of that day, so vouchers at any hour of
                // the final day still fall inside the range.
                var fechaHasta = filtros.Hasta.Date.AddDays(1).AddTicks(-1);
                query = query.Where(x => x.Fecha >= fechaDesde && x.Fecha <= fechaHasta);

                // Filtro por múltiples comprobantes
                if (!string.IsNullOrEmpty(filtroCom))
                {
                    // Splits a semicolon list and trims each code; for example "PED; RTO;;" gives
                    // PED and RTO.
                    var comprobantesFiltro = filtroCom
                        .Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(c => c.Trim())
                        .Where(c => !string.IsNullOrEmpty(c))
                        .ToList();

                    // A string made only of separators or spaces leaves the query unfiltered by
                    // code instead of matching nothing.
                    if (comprobantesFiltro.Any())
                    {
                        // EF Core turns this list Contains into a set-membership test in the SQL.
                        query = query.Where(x => comprobantesFiltro.Contains(x.Compro));
                    }
                }

                // Filtro por número
                if (!string.IsNullOrEmpty(filtros.Numero))
                {
                    // Matches any part of the number, not the whole value, and rows with no number
                    // are excluded.
                    query = query.Where(x => x.Nrocom != null && x.Nrocom.Contains(filtros.Numero));
                }

                // Filtro por moneda
                if (filtros.Moneda != 0)
                {
                    query = query.Where(x => x.Moneda == filtros.Moneda);
                }

                // Filtro por observación
                if (!string.IsNullOrEmpty(filtros.Obsolmedorn))
                {
                    // A substring match on the observation text; rows with a null observation
                    // never match.
                    query = query.Where(x => x.Observ != null && x.Observ.Contains(filtros.Obsolmedorn));
                }

                // Skip is computed before ordering is applied, but paging only stays consistent
                // because the ordering below is fixed.
                var skip = nroPagina > 0 ? (nroPagina - 1) * nRegistros : 0;

                // Sorts newest first, then by code and number, so rows on the same date keep a
                // stable order from one page to the next.
                var comprobantes = await query
                    .OrderByDescending(x => x.Fecha)
                    .ThenBy(x => x.Compro)
                    .ThenBy(x => x.Nrocom)
                    .Skip(skip)
                    .Take(nRegistros)
                    .ToListAsync();

                // Null fields become empty strings, zero or DateTime.MinValue. Asient and Contra
                // carry the internal number and the account as text.
                var pedidos = comprobantes.Select(x => new Pedido
                {
                    FecVen      = x.Fecven ?? DateTime.MinValue,
                    Fecha       = x.Fecha,
                    Compro      = x.Compro,
                    NroCom      = x.Nrocom ?? string.Empty,
                    Asient      = x.Numint.ToString(),
                    Nombre      = x.Nombre ?? string.Empty,
                    Contra      = x.Ctacte.ToString(),
                    NomEst      = x.Estado ?? string.Empty,
                    Signo       = x.Signo ?? string.Empty,
                    NomDep      = x.Deposito_Origen ?? string.Empty, // Obtenido de la vista
                    Monto       = x.Total ?? 0m,
                    Saldo       = 0m, // No contables no tienen saldo, siempre es 0
                    Observ      = x.Observ ?? string.Empty
                }).ToList();

                return pedidos;
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into an empty list, so callers cannot tell an
                // error from a search with no results.
                Comunes.MyLogger.logger.Error($"Error en ConsultaComprobantesNoConAsync: {ex.Message}", ex);
                return new List<Pedido>();
            }
        }

        /// <summary>
        /// Returns the cost centre and its name for an article line. The centre comes either from
        /// the voucher's automatic-entry rows or from the movement type, depending on
        /// config.CenCosDelAuto.
        /// </summary>
        private static async Task<(short Cencos, string Nombre)> ResolverCentroCostoArticuloAsync(
            SabioDbContext.SabioDbContext db,
            short tipmov,
            bool esCompras,
            string codigoComprobante,
            ComprobanteConfigDTO config)
        {
            // The automatic-entry rows are told apart by this code: 1 for purchases and 4 for any
            // other voucher.
            short codimp = (short)(esCompras ? 1 : 4);

            short cencos;
            if (config.CenCosDelAuto)
            {
                // Among the entries for this voucher code, the user's business unit and the chosen
                // code, takes the one with the lowest Orden.
                cencos = await db.Autoasiento
                    .AsNoTracking()
                    .Where(a => a.Compro == codigoComprobante
                          && a.Unineg == config.UnidadNegocioUsuario
                          && a.Codimp == codimp)
                    .OrderBy(a => a.Orden)
                    .Select(a => a.Cencos)
                    .FirstOrDefaultAsync();
            }
            else
            {
                cencos = await db.Tipomov
                    .AsNoTracking()
                    .Where(t => t.Numero == tipmov)
                    .Select(t => t.Cencos)
                    .FirstOrDefaultAsync();
            }

            // Zero means no cost centre, whether the row had 0 or no row was found, and the name
            // lookup is skipped.
            if (cencos == 0)
            {
                return (0, string.Empty);
            }

            var nombre = await db.Centros_Costo
                .AsNoTracking()
                .Where(c => c.Numero == cencos)
                .Select(c => c.Nombre)
                .FirstOrDefaultAsync();

            // A centre number with no matching row in Centros_Costo still comes back, paired with
            // an empty name.
            return (cencos, nombre ?? string.Empty);
        }

        /// <summary>
        /// Una cuenta contable es "imputable" cuando tiene exactamente 12 dígitos y
        /// sus últimos 4 dígitos NO son "0000".
        /// </summary>
        private static bool EsCuentaImputablePlanLocal(string? cuenta)
        {
            // Trims first, so padded input is accepted. "110101010001" is imputable,
            // "110101010000" is not, and any length other than 12 is rejected.
            var c = cuenta?.Trim();
            if (string.IsNullOrEmpty(c) || c.Length != 12) return false;
            return !c.EndsWith("0000", StringComparison.Ordinal);
        }

        /// <summary>
        /// Determina si el límite de crédito del cliente sería superado al emitir
        /// un comprobante con un total determinado.
        ///
        /// Condiciones para retornar true (rechazar):
        ///  - LímiteCta distinto de cero
        ///  - El tipo de comprobante debe ser 1 o 2
        ///    El saldo debe incluir el total del comprobante actual.
        /// </summary>
        public async Task<bool> LimiteCuentaSuperadoAsync(int ctacte, decimal limiteCta, short tipoComprobante, decimal totalComprobante)
        {
            try
            {
                // A zero limit means the account has no credit limit and is never rejected.
                if (limiteCta == 0) return false;
                // Only voucher types 1 and 2 are checked; every other type passes.
                if (tipoComprobante != 1 && tipoComprobante != 2) return false;

                var empresaAlias = _contextAccessor.HttpContext?.User?.Claims
                    ?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(empresaAlias))
                {
                    Comunes.MyLogger.logger.Error("No se pudo obtener el alias del usuario en LimiteCuentaSuperadoAsync");
                    // Without an alias the check lets the voucher through, unlike the exception
                    // path below.
                    return false;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(empresaAlias);

                // Saldo a la fecha actual.
                decimal saldoActual = await _cuentasCorrientesService.ObtenerSaldoAsync(db, ctacte, DateTime.Now, -2);

                // Cheques pendientes.
                decimal chequesPendientes = await _tesoreriaService.ObtenerMontoChequesPendientesAsync(db, ctacte, 2, 0, -2, -2);

                // Adds current balance, pending cheques, orders pending invoicing and this
                // voucher. For example 1000 + 200 + 300 + 600 = 2100 exceeds a limit of 2000 and
                // returns true.
                decimal saldoTotal = saldoActual + chequesPendientes + (await ObtenerPedidosPendientesDeFacturarAsync(ctacte)) + totalComprobante;

                // Reaching the limit exactly is still allowed; only a strictly greater total is
                // rejected.
                return saldoTotal > limiteCta;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en LimiteCuentaSuperadoAsync");
                // Any exception counts as exceeded, so a failing lookup blocks the voucher instead
                // of letting it pass.
                return true;
            }

        }

        /// <summary>
        /// Sobreescribe los totales (NETO1, NETO2, NOGRAB, IVA1, IVA2, TOTAL) de la
        /// cabecera del carrito no contable a partir de la sumatoria de sus líneas.
        /// Los totales parciales se redondean a 4 decimales y el total a 2.
        /// </summary>
        private static void TotalizarCarrito(
            CabeceraComprobanteNoContableDTO cabecera,
            List<LineaCarritoConArticuloDTO> lineas)
        {
            // descuHeader starts at zero and is not changed in this method, so every (1 -
            // descuHeader / 100) factor is 1 and Pordes is written as 0.
            decimal totalNeto1 = 0, totalNeto2 = 0, totalIva1 = 0, totalIva2 = 0,
                totalDescue = 0, totalNoGrav = 0, totalImpInt = 0, alic1 = 0, alic2 = 0,
                descuHeader = 0;
            // Counts taxed lines. The first taxed line fixes rate 1, later lines with that same
            // rate join bucket 1, and any other rate goes to bucket 2, whose rate becomes the last
            // one seen.
            int indiceGrabado = 1;

            foreach (var linea in lineas)
            {
                var art = linea.Articulo;
                var cantidad = linea.Cantidad;
                // Lines with zero quantity or no article code add nothing to any total.
                if (cantidad == 0 || string.IsNullOrEmpty(art.CodigoArticulo)) continue;

                var preUnit = art.PrecioUnitario;
                if (!art.DiscriminaIVA && art.PorcentajeIVA != 0m)
                {
                    // A price that includes VAT is reduced to its net amount first; 121 at 21%
                    // becomes 100.
                    preUnit = Math.Round(preUnit / (1m + art.PorcentajeIVA / 100m), 6);
                }

                // Net and VAT are per unit after the line discount: 100 with 10% off gives a net
                // of 90 and, at 21%, VAT of 18.9.
                var neto = preUnit * (1m - art.Descuento / 100m);
                var iva  = neto * (art.PorcentajeIVA / 100m);
                // Unlike neto and iva, the discount is already multiplied by quantity; 100 at 10%
                // for 2 units gives 20.
                var desc = preUnit * (art.Descuento / 100m) * cantidad;
                var imp  = art.MontoImpInt;

                // Zero-rate lines go to the non-taxed total and do not advance the taxed-line
                // counter.
                if (art.PorcentajeIVA == 0m)
                {
                    totalNoGrav += neto * cantidad * (1m - descuHeader / 100m);
                }
                else
                {
                    if (indiceGrabado == 1 || alic1 == art.PorcentajeIVA)
                    {
                        alic1 = art.PorcentajeIVA;
                        totalIva1  += iva * cantidad * (1m - descuHeader / 100m);
                        totalNeto1 += neto * cantidad * (1m - descuHeader / 100m);
                    }
                    else
                    {
                        alic2 = art.PorcentajeIVA;
                        totalIva2  += iva * cantidad * (1m - descuHeader / 100m);
                        totalNeto2 += neto * cantidad * (1m - descuHeader / 100m);
                    }
                    indiceGrabado++;
                }

                totalDescue += desc + (neto / 100m) * descuHeader * cantidad;
                totalImpInt += cantidad * imp;
            }

            cabecera.Neto1   = Math.Round(totalNeto1, 4);
            cabecera.Neto2   = Math.Round(totalNeto2, 4);
            cabecera.Impint  = Math.Round(totalImpInt, 4);
            // The non-taxed total includes the rounded internal taxes, so Impint is counted inside
            // Nograb rather than added again to Total.
            cabecera.Nograb  = Math.Round(totalNoGrav + cabecera.Impint, 4);
            cabecera.Iva1    = Math.Round(totalIva1, 4);
            cabecera.Iva2    = Math.Round(totalIva2, 4);
            cabecera.Descue  = Math.Round(totalDescue, 4);
            cabecera.Alicu1  = alic1;
            cabecera.Alicu2  = alic2;
            cabecera.Pordes  = descuHeader;
            // Total adds the already rounded parts and leaves out Descue, since the discount is
            // already inside each net. Nets of 180 with VAT of 37.8 give 217.80.
            cabecera.Total   = Math.Round(
                cabecera.Neto1 + cabecera.Neto2 + cabecera.Nograb + cabecera.Iva1 + cabecera.Iva2, 2);
        }

        /// <summary>
        /// Obtiene las alícuotas de IVA configuradas en los parámetros del sistema.
        /// Filtra por el prefijo "PORIVA" y devuelve código (nro. variable) y porcentaje,
        /// ordenadas por porcentaje y sin porcentajes repetidos.
        /// </summary>
        public async Task<List<AlicuotaIvaDTO>> ObtenerAlicuotasIvaAsync()
        {
            // Without an alias an empty list is returned. Parameters with no Numer1 count as 0%,
            // and when two codes share a percentage, only the first one after sorting is kept.
            var empresaAlias = _contextAccessor.HttpContext?.User?.Claims
                ?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

            if (string.IsNullOrEmpty(empresaAlias))
            {
                return new List<AlicuotaIvaDTO>();
            }

            // 1. Obtener todos los parámetros de la empresa
            var paramsDict = await _sistemaConfigService.GetParametrosAsync(empresaAlias);

            // 2. Filtrar los que comienzan con PORIVA
            return paramsDict
                .Where(p => p.Key.StartsWith("PORIVA", StringComparison.OrdinalIgnoreCase))
                .Select(p => new AlicuotaIvaDTO
                {
                    Codigo     = p.Key,
                    Porcentaje = p.Value.Numer1 ?? 0m
                })
                .OrderBy(a => a.Porcentaje)
                .DistinctBy(a => a.Porcentaje)
                .ToList();
        }

        /// <summary>
        /// Graba un comprobante no contable.
        /// </summary>
        /// <param name="request">Datos del comprobante a grabar.</param>
        /// <returns>Respuesta de la grabación, incluyendo número y correlativo generados.</returns>
        public Task<GrabarNoConResponse> GrabarComprobanteNoContableAsync(GrabarNoConRequest request)
            => GrabarConBloqueoAsync(request, false);

        /// <summary>
        /// Uses the same save path as GrabarComprobanteNoContableAsync and differs only in passing
        /// true to GrabarConBloqueoAsync.
        /// </summary>
        public Task<GrabarNoConResponse> GrabarContraComprobanteSilenciosoAsync(GrabarNoConRequest request)
            => GrabarConBloqueoAsync(request, true);
    }
}
