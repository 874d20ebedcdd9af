/*
 * Builds a stock detail for one article in the calling user's company database: physical,
 * committed and incoming totals, a per-warehouse breakdown, pending outgoing and incoming document
 * lines, and recent movement history. ConsultarAsync takes the company from the "Alias" claim,
 * opens one context through the factory and passes it to each private helper in turn. Physical
 * stock, the warehouse breakdown and the history are read from V_Mov_Art. The committed and
 * incoming totals come from IStockReglasService, and the pending document lines come from the two
 * pending-movement views. A deposito of zero or less means all warehouses.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    public class NoConStockDetalleService : INoConStockDetalleService
    {
        /// <summary>
        /// Opens a separate context for each company alias; the context created in ConsultarAsync
        /// is disposed when that method returns.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IStockReglasService _stockReglasService;
        /// <summary>
        /// Caps the history rows; it is applied after sorting newest first, so the history holds
        /// the 100 most recent movements.
        /// </summary>
        private const int MaxHistorial = 100;

        public NoConStockDetalleService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            IStockReglasService stockReglasService)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _contextAccessor = httpContextAccessor;
            _stockReglasService = stockReglasService;
        }

        /// <summary>
        /// Returns null when the article code is blank or the user has no Alias claim. The cuenta
        /// and tipoComprobante arguments only filter the history; because tipoComprobante defaults
        /// to 1, callers must pass 0 or less to get the history of every type.
        /// </summary>
        public async Task<NoConStockDetalleDTO?> ConsultarAsync(
            string codart,
            short deposito = 0,
            int cuenta = 0,
            short tipoComprobante = 1)
        {
            if (string.IsNullOrWhiteSpace(codart))
            {
                return null;
            }

            // The trimmed code is used by every query, so " A1 " and "A1" give the same result.
            string codigo = codart.Trim();
            // The alias is lowercased before it selects the database, so the claim's casing does
            // not change which company is opened.
            string? empresa = _contextAccessor.HttpContext?.User?
                .Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(empresa))
            {
                return null;
            }

            // Every query below is awaited before the next one starts, because a single EF Core
            // context does not allow concurrent operations.
            using var db = _sabioDbContextFactory.CreateDbContext(empresa);

            decimal fisico = await ObtenerStockFisicoAsync(db, codigo, deposito);
            decimal comprometido = await ObtenerStockComprometidoAsync(db, codigo, deposito);
            decimal aIngresar = await ObtenerStockAIngresarAsync(db, codigo, deposito);
            List<StockDepositoLineaDTO> porDeposito = await ObtenerPorDepositoAsync(db, codigo, deposito);
            List<StockDocumentoLineaDTO> comprometidoDet = await ConsultarDocumentosAsync(db, codigo, deposito, esSaliente: true);
            List<StockDocumentoLineaDTO> entranteDet = await ConsultarDocumentosAsync(db, codigo, deposito, esSaliente: false);
            List<StockHistorialLineaDTO> historial = await ObtenerHistorialAsync(db, codigo, cuenta, tipoComprobante);

            string? obsolmedornes = await db.Articulos
                .AsNoTracking()
                .Where(a => a.Codigo == codigo)
                .Select(a => a.Observ)
                .FirstOrDefaultAsync();

            // Available stock subtracts only committed stock and ignores incoming stock; for
            // example, 50 physical and 12 committed gives 38. The result goes negative when more
            // is committed than is on hand.
            return new NoConStockDetalleDTO
            {
                StockFisico = fisico,
                StockComprometido = comprometido,
                StockDisponible = fisico - comprometido,
                StockAIngresar = aIngresar,
                PorDeposito = porDeposito,
                Comprometido = comprometidoDet,
                Entrante = entranteDet,
                Historial = historial,
                Obsolmedornes = obsolmedornes
            };
        }

        /// <summary>
        /// Sums every movement quantity for the article, optionally for one warehouse, so the
        /// physical stock is the net of all signed movements.
        /// </summary>
        private static async Task<decimal> ObtenerStockFisicoAsync(SabioDbContext.SabioDbContext db, string codart, short deposito)
        {
            // Stkfis real para mostrar por depósito: COALESCE(Cantid, 0).
            var query = db.V_Mov_Art
                .AsNoTracking()
                .Where(m => m.Codart == codart);

            if (deposito > 0)
            {
                query = query.Where(m => m.Deposi == deposito);
            }

            // Each quantity is cast to decimal? and then coalesced, so a row with a null Cantid
            // adds zero instead of failing the sum.
            return await query.SumAsync(m => (decimal?)m.Cantid ?? 0);
        }

        private async Task<decimal> ObtenerStockComprometidoAsync(SabioDbContext.SabioDbContext db, string codart, short deposito)
        {
            // The service builds a query for a list of codes; here the list holds one code and
            // only the first row is read. When there is no row, the article has nothing committed
            // and 0 is returned.
            var row = await _stockReglasService
                .QueryStockComprometidoPorArticulo(db, deposito, new List<string> { codart })
                .FirstOrDefaultAsync();
            return row?.Cantidad ?? 0m;
        }

        private async Task<decimal> ObtenerStockAIngresarAsync(SabioDbContext.SabioDbContext db, string codart, short deposito)
        {
            // Works like the committed total; when there is no row, nothing is pending to come in.
            var row = await _stockReglasService
                .QueryStockAIngresarPorArticulo(db, deposito, new List<string> { codart })
                .FirstOrDefaultAsync();
            return row?.Cantidad ?? 0m;
        }

        private static async Task<List<StockDepositoLineaDTO>> ObtenerPorDepositoAsync(
            SabioDbContext.SabioDbContext db,
            string codart,
            short deposito)
        {
            var agrupado = db.V_Mov_Art
                .AsNoTracking()
                .Where(m => m.Codart == codart);

            if (deposito > 0)
            {
                agrupado = agrupado.Where(m => m.Deposi == deposito);
            }

            // Produces one line per warehouse that has movements, in warehouse-number order, with
            // the same null-as-zero sum as the physical total.
            var lineas = await agrupado
                .GroupBy(m => m.Deposi)
                .Select(g => new
                {
                    Deposi = g.Key,
                    Stkfis = g.Sum(m => (decimal?)m.Cantid ?? 0)
                })
                .OrderBy(x => x.Deposi)
                .ToListAsync();

            // Returning early skips the warehouse-name lookup when the article has no movements.
            if (lineas.Count == 0)
            {
                return new List<StockDepositoLineaDTO>();
            }

            var numeros = lineas.Select(x => x.Deposi).ToList();
            // Loads only the names of the warehouses that appear in the grouped lines; a warehouse
            // with no matching row gets an empty name below.
            var nombres = await db.Depositos
                .AsNoTracking()
                .Where(d => numeros.Contains(d.Numero))
                .ToDictionaryAsync(d => d.Numero, d => d.Nombre ?? "");

            return lineas
                .Select(g => new StockDepositoLineaDTO
                {
                    NumeroDeposito = g.Deposi,
                    NombreDeposito = nombres.GetValueOrDefault(g.Deposi, ""),
                    StockFisico = g.Stkfis
                })
                .ToList();
        }

        private async Task<List<StockDocumentoLineaDTO>> ConsultarDocumentosAsync(
            SabioDbContext.SabioDbContext db,
            string codart,
            short deposito,
            bool esSaliente)
        {
            // The document helpers take a list of codes, so the single code is wrapped in a list.
            var codigos = new List<string> { codart };

            var nc = esSaliente
                ? await DocNcEgresarAsync(db, codigos, deposito)
                : await DocNcIngresarAsync(db, codigos, deposito);

            var co = esSaliente
                ? await DocCoEgresarAsync(db, codigos, deposito)
                : await DocCoIngresarAsync(db, codigos, deposito);

            // The lines from both helpers are merged and sorted by date, oldest first; lines with
            // no date carry DateTime.MinValue and sort to the top.
            return nc.Concat(co).OrderBy(x => x.Fecha).ToList();
        }

        /// <summary>
        /// Egreso (saliente): pendiente de entregar del cliente de nota de venta.
        /// SQL réplica: MVP_EGRESOS.Artic = codigo del artículo,
        /// Depnro = deposito seleccionado (deposito>0), Tiprec='P', Entrega puede ser null.
        /// V_MovEgresar_a_entregarAs retorna Saldo como int; se castea a decimal.
        /// </summary>
        private async Task<List<StockDocumentoLineaDTO>> DocNcEgresarAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigos,
            short deposito)
        {
            // When deposito is zero or less, the condition is true for every row, so no warehouse
            // filter applies. A null Artic becomes an empty string, which never equals the
            // trimmed, non-blank code.
            var raw = await db.V_MovEgresar_a_entregarAs
                .AsNoTracking()
                .Where(m => codigos.Contains(m.Artic ?? "")
                         && (deposito <= 0 || m.Depnro == deposito)
                         && m.Tiprec == "P")
                .Select(m => new { m.Compro, m.Nrocom, m.Fecha, m.Nombre, Saldo = (decimal)m.Saldo })
                .ToListAsync();

            // The conversion runs in memory after ToListAsync, so FormatearNroCom does not need to
            // be translatable to SQL.
            return raw.Select(f => new StockDocumentoLineaDTO
            {
                Comprobante = FormatearNroCom(f.Compro, f.Nrocom),
                Fecha = f.Fecha ?? DateTime.MinValue,
                Nombre = f.Nombre ?? "",
                Saldo = f.Saldo
            }).ToList();
        }

        /// <summary>
        /// Ingreso (entrante): pendiente de recibir del proveedor de nota de compra.
        /// SQL réplica: MVI_INGRESOS.Artic = codigo del artículo,
        /// Depnro = deposito (deposito>0), Tiprest='P', Entrega puede ser null.
        /// V_MovIngresar_a_entregarAs retorna Saldo como int; se castea a decimal.
        /// </summary>
        private async Task<List<StockDocumentoLineaDTO>> DocNcIngresarAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigos,
            short deposito)
        {
            // Uses the same filter shape as the outgoing query, but the pending flag is Tiprest on
            // the incoming view.
            var raw = await db.V_MovIngresar_a_entregarAs
                .AsNoTracking()
                .Where(m => codigos.Contains(m.Artic ?? "")
                         && (deposito <= 0 || m.Depnro == deposito)
                         && m.Tiprest == "P")
                .Select(m => new { m.Compro, m.Nrocom, m.Fecha, m.Nombre, Saldo = (decimal)m.Saldo })
                .ToListAsync();

            return raw.Select(f => new StockDocumentoLineaDTO
            {
                Comprobante = FormatearNroCom(f.Compro, f.Nrocom),
                Fecha = f.Fecha ?? DateTime.MinValue,
                Nombre = f.Nombre ?? "",
                Saldo = f.Saldo
            }).ToList();
        }

        /// <summary>
        /// Egreso (saliente) desde CO: pendiente de entregar cliente.
        /// SQL réplica: MVC_EGRESOS.Artic = codigo del artículo,
        /// Depnro = deposito (deposito>0), Tiprec='P'.
        /// </summary>
        private async Task<List<StockDocumentoLineaDTO>> DocCoEgresarAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigos,
            short deposito)
        {
            // Reads the same outgoing view with the same filter as DocNcEgresarAsync.
            var raw = await db.V_MovEgresar_a_entregarAs
                .AsNoTracking()
                .Where(m => codigos.Contains(m.Artic ?? "")
                         && (deposito <= 0 || m.Depnro == deposito)
                         && m.Tiprec == "P")
                .Select(m => new { m.Compro, m.Nrocom, m.Fecha, m.Nombre, Saldo = (decimal)m.Saldo })
                .ToListAsync();

            return raw.Select(f => new StockDocumentoLineaDTO
            {
                Comprobante = FormatearNroCom(f.Compro, f.Nrocom),
                Fecha = f.Fecha ?? DateTime.MinValue,
                Nombre = f.Nombre ?? "",
                Saldo = f.Saldo
            }).ToList();
        }

        /// <summary>
        /// Ingreso (entrante) desde CO: pendiente del proveedor.
        /// SQL réplica: MVC_INGRESOS.Artic = codigo del artículo,
        /// Depnro = deposito (deposito>0), Tiprest='P'.
        /// </summary>
        private async Task<List<StockDocumentoLineaDTO>> DocCoIngresarAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigos,
            short deposito)
        {
            // Reads the same incoming view with the same filter as DocNcIngresarAsync.
            var raw = await db.V_MovIngresar_a_entregarAs
                .AsNoTracking()
                .Where(m => codigos.Contains(m.Artic ?? "")
                         && (deposito <= 0 || m.Depnro == deposito)
                         && m.Tiprest == "P")
                .Select(m => new { m.Compro, m.Nrocom, m.Fecha, m.Nombre, Saldo = (decimal)m.Saldo })
                .ToListAsync();

            return raw.Select(f => new StockDocumentoLineaDTO
            {
                Comprobante = FormatearNroCom(f.Compro, f.Nrocom),
                Fecha = f.Fecha ?? DateTime.MinValue,
                Nombre = f.Nombre ?? "",
                Saldo = f.Saldo
            }).ToList();
        }

        private static async Task<List<StockHistorialLineaDTO>> ObtenerHistorialAsync(
            SabioDbContext.SabioDbContext db,
            string codart,
            int cuenta,
            short tipoComprobante)
        {
            // The history is not filtered by warehouse; only cuenta and tipoComprobante narrow it,
            // and each filter is skipped when its value is zero or less.
            var query = db.V_Mov_Art
                .AsNoTracking()
                .Where(v => v.Codart == codart);

            if (cuenta > 0)
            {
                query = query.Where(v => v.Cuenta == cuenta);
            }

            if (tipoComprobante > 0)
            {
                query = query.Where(v => v.Tipo == tipoComprobante);
            }

            // Sorting comes before Take, so the cap keeps the newest rows. The projection reads
            // only the columns the history line needs.
            var rows = await query
                .OrderByDescending(v => v.Fecha)
                .Take(MaxHistorial)
                .Select(v => new
                {
                    v.Compro,
                    v.Nrocom,
                    v.Fecha,
                    v.Titula,
                    Cantid = v.Cantid ?? 0m,
                    v.Preuni,
                    v.Tasa,
                    v.Moneda,
                    v.Descue
                })
                .ToListAsync();

            // Price conversion and rounding run in memory on the at most 100 rows that were
            // loaded.
            return rows.Select(v =>
            {
                decimal precio = v.Preuni ?? 0m;
                decimal tasa = v.Tasa ?? 0m;
                // Prices in a currency other than 1 are divided by the row's rate; for example,
                // 250 with a rate of 125 gives 2.00. A zero or missing rate falls back to the raw
                // price. Math.Round with two decimals uses banker's rounding, so 2.345 becomes
                // 2.34.
                decimal netoUnitario = v.Moneda != 1 && tasa != 0m
                    ? Math.Round(precio / tasa, 2)
                    : Math.Round(precio, 2);

                return new StockHistorialLineaDTO
                {
                    Comprobante = v.Compro,
                    Nrocom = v.Nrocom ?? "",
                    Fecha = v.Fecha,
                    Titular = v.Titula ?? "",
                    Cantidad = v.Cantid,
                    NetoUnitario = netoUnitario,
                    Descuento = v.Descue ?? 0
                };
            }).ToList();
        }

        /// <summary>
        /// When nrocom is blank, compro is returned alone and may be null. Otherwise, the first
        /// seven characters of nrocom are dropped when it has at least eight characters: compro
        /// "FA" with "000100000042" gives "FA-00042", while "123" is kept whole and gives "FA-123".
        /// </summary>
        private static string? FormatearNroCom(string? compro, string? nrocom)
        {
            if (string.IsNullOrWhiteSpace(nrocom))
            {
                return compro;
            }

            string suffix = nrocom.Length >= 8 ? nrocom[7..] : nrocom;
            return $"{compro}-{suffix}";
        }
    }
}
