using Comunes.Models.Cuentas;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Reads customer account movements and cached account balances.
/// </summary>
public class CuentasCorrientesService : ICuentasCorrientesService
{
    private readonly ICacheService _cacheService;

    public CuentasCorrientesService(ICacheService cacheService)
    {
        _cacheService = cacheService;
    }

    public async Task<List<MovimientoCtaCte>> ObtenerMovimientosAsync(
        SabioDbContext.SabioDbContext db,
        FiltroCtaCtesModel filtros,
        int numCta)
    {
        // Parameter {1} (asuc) is passed but not referenced by the base SQL. This keeps later
        // placeholder indexes equal to parametros.Count.
        int ccte = numCta;
        short asuc = (short)2;
        short ccos = filtros.NroCtr;

        var sql = @"
            SELECT c.ctacte,
                   c.asient,
                   c.fecha,
                   c.total,
                   c.saltot,
                   c.oculta,
                   c.tipo,
                   c.forpag,
                   c.monto,
                   c.fecven,
                   c.moneda,
                   c.tasa,
                   c.retdgr,
                   c.nombre,
                   c.concepto,
                   c.observ
            FROM ctacte c
            WHERE c.ctacte = {0} ";

        var parametros = new List<object> { ccte, asuc };

        // Filtro por fecha
        if (filtros.FEstado == true && filtros.FECDSD != default)
        {
            // The placeholder index is taken from the list size before Add, so index and value
            // stay aligned.
            sql += " AND fecha >= {" + parametros.Count + "}";
            parametros.Add(filtros.FECDSD);
        }
        if (filtros.FEstado == true && filtros.FECHST != default)
        {
            sql += " AND fecha <= {" + parametros.Count + "}";
            parametros.Add(filtros.FECHST);
        }

        // 🔑 Filtro por facturas vencidas
        if (filtros.FVencidos == true)
        {
            // Overdue means a due date before today and an outstanding balance greater than zero.
            sql += " AND fecven IS NOT NULL AND fecven < CURRENT_DATE AND saltot > 0";
        }

        // Los orders se tienen que ir adentro de la consulta Sql
        sql += " ORDER BY ctacte, c.fecha ASC";

        // 🔹 Ejecutar SQL directamente
        var movimientos = await db.Database
            .SqlQueryRaw<MovimientoDto>(sql, parametros.ToArray())
            .ToListAsync();

        // The casts to int, DateTime and decimal assume these columns are never null in ctacte.
        // Saldo corre sumando el saldo pendiente de cada movimiento, como la consulta de cuentas corrientes.
        decimal saldoCorrido = 0m;
        return movimientos.Select(m => new MovimientoCtaCte
        {
            Cuenta = m.Ctacte,
            Asiento = m.Asient,
            Fecha = m.Fecha,
            Vencimiento = m.Fecven,
            // Tipo 1: importe positivo va al DEBE; en los demás, el negativo.
            Debe = (m.Tipo == 1 ? m.Total > 0 : m.Total < 0) ? Math.Abs(m.Total) : 0m,
            Haber = (m.Tipo == 1 ? m.Total > 0 : m.Total < 0) ? 0m : Math.Abs(m.Total),
            Saldo = saldoCorrido += m.Saltot,
            TotalConsolidado = m.Saltot,
            TipoMov = m.Tipo,
            Obsolmedorn = m.Observ,
            Recibo = m.Asient,
            CentroCostro = m.Retdgr.ToString(),
            Cancelado = m.Oculta == 1,
            Nombre = m.Nombre,
            Concepto = m.Concepto,
            TipoPago = m.Forpag,
            MontoPago = m.Monto,
            Moneda = m.Moneda,
            Tasa = m.Tasa,
            // Inicialización vacía para las listas
            Items = new List<ItemCtaCte>(),
            Recibos = new List<ReciboCtaCte>(),
            Reasignaciones = new List<ContaReasig>(),  // inicializar vacío
            Adjuntos = new List<AdjuntoDto>(),
            Vouchers = new List<Voucher>(),          // inicializar vacío
            Cheques = new List<Cheque>()             // inicializar vacío
        }).ToList();
    }

    /// <summary>
    /// The balance is cached for 5 minutes per database, account, date and nPre. Writes are not
    /// reflected until the entry expires.
    /// </summary>
    public async Task<decimal> ObtenerSaldoAsync(
        SabioDbContext.SabioDbContext db,
        int numCta,
        DateTime fecha = default,
        int nPre = -2)
    {
        // The default date uses the "all" key segment and applies no date filter.
        string ffmt = fecha == default
            ? "all"
            : fecha.ToString("yyyyMMdd");

        string cacheKey = $"{CachePorBase.Prefijo(db)}saldo_ctacte_{numCta}_{ffmt}_{nPre}";

        return await _cacheService.GetOrCreateAsync(
            cacheKey,
            async () =>
            {
                // Query de suma de vista materializada con filtro en cuenta, fecha y nPre
                IQueryable<SabioDbContext.V_Movcontables_1Model> sumQuery = db.V_Movcontables_1
                    .AsNoTracking()
                    .Where(v => v.Ctacte == numCta);

                if (fecha != default)
                    sumQuery = sumQuery.Where(v => v.Fecha <= fecha);

                // nPre -2 means "any presup"; other values filter by exact match.
                if (nPre != -2)
                    sumQuery = sumQuery.Where(v => v.Presup == nPre);

                // The nullable projection makes an empty set sum to 0 instead of throwing.
                decimal result = await sumQuery.SumAsync(v => (decimal?)v.Total ?? 0);
                return result;
            },
            absoluteExpiration: TimeSpan.FromMinutes(5)
        );
    }

    /// <summary>
    /// Obtiene la última tasa de cotización del parámetro <paramref name="moneda"/>
    /// respecto a la base (<paramref name="respec"/>), a diferencia de Monedas,
    /// las tasas de cotización respecto a la base son variables.
    /// </summary>
    /// <param name="db"></param>
    /// <param name="respec">Moneda base</param>
    /// <param name="moneda">Moneda de la cual se buscará su cotización</param>
    /// <param name="fecha">Fecha de referencia</param>
    /// <returns>Tasa de conversión a mostrar</returns>
    private async Task<decimal?> ObtenerTasaCotizacionAsync(
        SabioDbContext.SabioDbContext db,
        short respec,
        short moneda,
        DateTime fecha)
    {
        // Returns the most recent rate on or before the date, or null if there is none.
        return await db.Cotizaciones
            .AsNoTracking()
            .Where(c => c.Respec == respec && c.Moneda == moneda && c.Fecha <= fecha)
            .OrderByDescending(c => c.Fecha)
            .Select(c => c.Tasa)
            .FirstOrDefaultAsync();
    }

    // DTO intermedio para mapear la consulta SQL
    private class MovimientoDto
    {
        public int Ctacte { get; set; }
        public int Asient { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Total { get; set; }
        public decimal Saltot { get; set; }
        public short Oculta { get; set; }
        public short Tipo { get; set; }
        public short Forpag { get; set; }
        public decimal Monto { get; set; }
        public DateTime? Fecven { get; set; }
        public short Moneda { get; set; }
        public decimal Tasa { get; set; }
        public decimal Retdgr { get; set; }
        public string Nombre { get; set; } = "";
        public string Concepto { get; set; } = "";
        public string Observ { get; set; } = "";
    }
}
