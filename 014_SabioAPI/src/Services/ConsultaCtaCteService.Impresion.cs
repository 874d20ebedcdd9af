/*
 * Helpers and the print path of the current-account query: parsing excluded branches and balance
 * filters, loading account contact data and historical exchange rates, and flattening pending rows
 * into a DataTable for the report renderer. ImprimirAsync validates the filters and opens a
 * context for the caller's alias. It then either passes the balances query to ListadoSaldosAsync
 * or computes pending items, turns them into a table with TablaPendientesAsync and renders them.
 * Column names of that table come from reflection over FilaPendiente and DatosCuenta, made unique
 * by AgregarColumna. An exception inside the report step is logged and returned as a failed
 * ReporteArchivoDTO whose file name and content type still match the requested format.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Reportes;

namespace SabioAPI.Services;

/// <summary>
/// Consulta de Cuenta Corriente (VB6 frmListaCtaCte). Saldos y pendientes de un cliente, o
/// del total de varios clientes (filtro por rango de saldo y sucursales excluidas). Sale por
/// grilla o por Excel y PDF (<see cref="IConsultaCtaCteService.ImprimirAsync"/>).
/// </summary>
public partial class ConsultaCtaCteService : ServiceErrorBase, IConsultaCtaCteService
{
    /// <summary>
    /// Parses a semicolon list of branch numbers, with null treated as empty. Entries beyond
    /// MaxSucursalesExcluidas are cut before parsing, so invalid entries still count toward the
    /// limit. Unparsable, zero and negative values are dropped. Example: "3; 5;x;0" gives [3, 5].
    /// </summary>
    private static List<short> SucursalesExcluidas(string? excluSucu) =>
        (excluSucu ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(MaxSucursalesExcluidas)
            .Select(s => short.TryParse(s, out var n) ? n : (short)0)
            .Where(n => n > 0)
            .ToList();

    /// <summary>
    /// A null SaldoDesde or SaldoHasta counts as 0, meaning "no bound".
    /// </summary>
    private static bool HayFiltrosDeSaldo(ConsultaCtaCteFiltrosDTO f) =>
        f.SaldoDesde.GetValueOrDefault() != 0 || f.SaldoHasta.GetValueOrDefault() != 0 || f.SaldoDistintoCero;

    /// <summary>
    /// A row passes unless it breaks an active bound. A null or zero bound is inactive, because
    /// null also satisfies "is not 0" but then compares false. Example: Desde 100, saldo 50 is
    /// rejected; Desde null, saldo 50 passes.
    /// </summary>
    private static bool CumpleFiltrosDeSaldo(ConsultaCtaCteFiltrosDTO f, decimal saldo) =>
        (f.SaldoDesde is not 0 && saldo < f.SaldoDesde)
        || (f.SaldoHasta is not 0 && saldo > f.SaldoHasta)
        || (f.SaldoDistintoCero && saldo == 0)
            ? false : true;

    /// <summary>
    /// Any value of zero or below falls back to currency 2.
    /// </summary>
    private static short MonedaOpcional(ConsultaCtaCteFiltrosDTO f) =>
        f.MonedaOpcional <= 0 ? (short)2 : f.MonedaOpcional;

    /// <summary>
    /// "Teléfono móvil" del SP (VB6, mismos campos): el teléfono primero y el móvil detrás,
    /// con " - " como separador.
    /// </summary>
    private static string Telefono(string? telefono, string? movil) =>
        string.Join(" - ", new[] { telefono?.Trim(), movil?.Trim() }.Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>
    /// Total de no canje del subtotal de cada cuenta, para el filtro de "saldo" de la grilla
    /// de saldos (el VB6 lo tomaba del TOTAL del subtotal al imprimir).
    /// </summary>
    private static async Task<Dictionary<int, decimal>> SaldoTotalDeCuentasAsync(SabioDbContext.SabioDbContext db, List<int> cuentas)
    {
        // Only subtotal rows that are not exchanged (Canjeado 0) for the requested accounts are
        // read, without change tracking.
        var filas = await db.Ctacte.AsNoTracking()
            .Where(c => c.Subtot == true && c.Canjeado == 0 && cuentas.Contains(c.Tercero))
            .Select(c => new { c.Tercero, c.Total })
            .ToListAsync();
        // Several subtotal rows of one account are summed. Accounts with no matching row are
        // absent from the result, so callers must use TryGetValue or a default.
        return filas.GroupBy(f => f.Tercero).ToDictionary(g => g.Key, g => g.Sum(x => x.Total));
    }

    /// <summary>
    /// Datos de contacto y clasificación de las cuentas del listado, para los reportes.
    /// </summary>
    private static async Task<Dictionary<int, DatosCuenta>> DatosDeCuentasAsync(SabioDbContext.SabioDbContext db, List<int> cuentas)
    {
        // Locality, category and account-type names come from correlated subqueries inside the
        // same query. A missing lookup yields "", and a null Respon becomes "".
        var cuentasATraerDatos = await (from c in db.Cuentas.AsNoTracking()
                                        where cuentas.Contains(c.Numint)
                                        select new DatosCuenta
                                        {
                                            Numint = c.Numint,
                                            Nombre = c.Nombre,
                                            Cuit = c.Cuit,
                                            Telefo = c.Telefo,
                                            Movil = c.Movil,
                                            Representante = c.Respon == null ? "" : c.Respon,
                                            Localidad = db.Localidades.Where(l => l.Numero == c.Locali).Select(l => l.Nombre).FirstOrDefault() ?? "",
                                            Categoria = db.Categorias.Where(k => k.Numero == c.Catego).Select(k => k.Nombre).FirstOrDefault() ?? "",
                                            TipoCuenta = db.Tipocuenta.Where(t => t.Numero == c.Tipo).Select(t => t.Nombre).FirstOrDefault() ?? ""
                                        }).ToListAsync();

        // Keyed by Numint; a repeated Numint among the returned rows would make ToDictionary
        // throw.
        return cuentasATraerDatos.ToDictionary(c => c.Numint);
    }

    /// <summary>
    /// Tabla del reporte legacy de pendientes: una columna por dato escalar del renglón y de su
    /// cuenta (nombres repetidos con sufijo, ver <see cref="AgregarColumna"/>); con marca, una
    /// columna MARCA vacía al final.
    /// </summary>
    private static async Task<DataTable> TablaPendientesAsync(SabioDbContext.SabioDbContext db, List<FilaPendiente> pendientes, bool conMarca)
    {
        var dt = new DataTable("dt");
        // Row columns are added first, so on a name clash the account column gets the numeric
        // suffix: both classes have Nombre, giving NOMBRE and NOMBRE1.
        var columnasFila = ColumnasDe<FilaPendiente>().Select(c => (Nombre: AgregarColumna(dt, c.Caption, c.Prop.PropertyType), c.Prop)).ToList();
        var columnasCuenta = ColumnasDe<DatosCuenta>().Select(c => (Nombre: AgregarColumna(dt, c.Caption, c.Prop.PropertyType), c.Prop)).ToList();
        // The MARCA column is added last and never filled, so it stays DBNull in every row.
        if (conMarca)
            AgregarColumna(dt, "MARCA", typeof(string));

        // Account data is fetched once for the distinct accounts instead of once per pending row.
        var datos = await DatosDeCuentasAsync(db, pendientes.Select(p => p.Ctacte).Distinct().ToList());
        foreach (var p in pendientes)
        {
            var row = dt.NewRow();
            foreach (var (nombre, prop) in columnasFila)
                row[nombre] = prop.GetValue(p) ?? DBNull.Value;
            // A pending row whose account was not found keeps DBNull in all account columns
            // instead of failing.
            if (datos.TryGetValue(p.Ctacte, out var dc))
                foreach (var (nombre, prop) in columnasCuenta)
                    row[nombre] = prop.GetValue(dc) ?? DBNull.Value;
            dt.Rows.Add(row);
        }
        return dt;
    }

    /// <summary>
    /// Builds a failed grid response that still reports which view (balances or pending) was
    /// requested.
    /// </summary>
    private static ConsultaCtaCteResponseDTO Fallo(string error, bool verSaldos) =>
        new ConsultaCtaCteResponseDTO { Success = false, Error = error, VerSaldos = verSaldos };

    public async Task<ReporteArchivoDTO> ImprimirAsync(ConsultaCtaCteFiltrosDTO filtros, string? formato)
    {
        // A null filter object is replaced by defaults so Preparar and the rest always see an
        // instance.
        filtros ??= new ConsultaCtaCteFiltrosDTO();

        // Preparar returns a message when the filters are unusable; the report is then never built
        // and the failure uses the requested format.
        var error = Preparar(filtros);
        if (error != null)
            return FalloImpresion(error, formato);

        try
        {
            // The context is created for the caller's alias and disposed when the try block ends,
            // after rendering has completed.
            using var db = _sabioDbContextFactory.CreateDbContext(GetAlias());

            // The balances view has its own listing; the remaining branch builds the pending-items
            // report from a flat table.
            if (filtros.VerSaldos)
            {
                var consulta = await ConsultarSaldosAsync(db, filtros);
                return await ListadoSaldosAsync(consulta, filtros, formato);
            }

            var pendientes = await CalcularPendientesAsync(db, filtros);
            var tabla = await TablaPendientesAsync(db, pendientes, filtros.ConMarca);
            return await _reportes.RenderizarAsync(FuncionesComunes.EReportesSistema.CtaCtePendientes, tabla,
                filtros.FiltrosAplicados, formato, "cuentas-corrientes", null);
        }
        catch (Exception ex)
        {
            // Details go only to the log; the caller gets a fixed message.
            MyLogger.logger.Error(ex, "ConsultaCtaCteService.ImprimirAsync");
            return FalloImpresion("No se pudo generar el reporte.", formato);
        }
    }

    private async Task<string> TituloTipoAsync(short tipCta)
    {
        // Fixed codes, including the negative "all" codes, return literal titles without touching
        // the database.
        switch (tipCta)
        {
            case 1:
                return "Deudores";
            case 2:
                return "Acreedores";
            case -2:
                return "* Todos los deudores *";
            case -3:
                return "* Todos los acreedores *";
        }

        var alias = GetAlias();
        // Without an alias no context can be created, so the title is empty.
        if (string.IsNullOrEmpty(alias))
            return "";

        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var nombre = await db.Tipocuenta.AsNoTracking()
            .Where(t => t.Numero == tipCta)
            .Select(t => t.Nombre)
            .FirstOrDefaultAsync();
        // An unknown type number yields an empty title.
        return nombre ?? "";
    }

    /// <summary>
    /// Caption comes from a Column attribute name if present, else the upper-cased property name.
    /// Nullable types are unwrapped before the scalar check, so DateTime? is kept. Enums and nested
    /// objects are skipped because they are not primitive.
    /// </summary>
    private static List<(string Caption, PropertyInfo Prop)> ColumnasDe<T>() =>
        typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => EsEscalar(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType))
            .Select(p => (Caption: p.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.ColumnAttribute>()?.Name ?? p.Name.ToUpperInvariant(), Prop: p))
            .ToList();

    /// <summary>
    /// byte[] counts as scalar even though it is an array.
    /// </summary>
    private static bool EsEscalar(Type t) =>
        t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
        || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(byte[]);

    /// <summary>Nombre disponible en la tabla (tolerante a duplicados estructurales del SP).</summary>
    private static string AgregarColumna(DataTable dt, string nombre, Type tipo)
    {
        var final = nombre;
        var i = 1;
        // Appends 1, 2, … until the name is free. Example: with NOMBRE and NOMBRE1 present, NOMBRE
        // becomes NOMBRE2.
        while (dt.Columns.Contains(final))
            final = nombre + i++.ToString(CultureInfo.InvariantCulture);
        // DataColumn does not accept Nullable<T>, so the underlying type is used and nulls are
        // stored as DBNull.
        dt.Columns.Add(final, Nullable.GetUnderlyingType(tipo) ?? tipo);
        return final;
    }

    /// <summary>
    /// Returns the first largo characters; null and shorter strings pass through unchanged.
    /// Example: ("ABCDEF", 3) gives "ABC".
    /// </summary>
    private static string? Recortar(string? texto, int largo) =>
        texto is null || texto.Length <= largo ? texto : texto[..largo];

    private static ReporteArchivoDTO FalloImpresion(string detalle, string? formato)
    {
        // Only "excel", ignoring case, selects Excel; null or any other value yields PDF metadata.
        var excel = string.Equals(formato, "excel", StringComparison.OrdinalIgnoreCase);
        return new ReporteArchivoDTO
        {
            Success = false,
            Error = CreateGenericError(detalle),
            NombreArchivo = excel ? "cuentas-corrientes.xlsx" : "cuentas-corrientes.pdf",
            ContentType = excel ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/pdf"
        };
    }

    /// <summary>
    /// Carries a movement's date, due date, amount, currency, rate, voucher fields and the
    /// account's name and phones in one flat row.
    /// </summary>
    private sealed class FilaCtaCte
    {
        public int Asient { get; set; }
        public int Ctacte { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime? Fecven { get; set; }
        public decimal? Total { get; set; }
        public short Tipo { get; set; }
        public short Tipcom { get; set; }
        public short Moneda { get; set; }
        public decimal? Tasa { get; set; }
        public string? Compro { get; set; }
        public string? Nrocom { get; set; }
        public string? Observ { get; set; }
        public short? Oculta { get; set; }
        public string? Nombre { get; set; }
        public string? Telefo { get; set; }
        public string? Movil { get; set; }
    }

    /// <summary>
    /// Each public scalar property becomes a leading column of the pending report table, with its
    /// upper-cased name as caption.
    /// </summary>
    private sealed class FilaPendiente
    {
        public int Ctacte { get; init; }
        public int Asient { get; init; }
        public DateTime Fecha { get; init; }
        public DateTime? Fecven { get; init; }
        public short Tipcom { get; init; }
        public short Tipo { get; init; }
        public string NombreSp { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Telefono { get; init; } = "";
        public decimal Monto { get; init; }
        public decimal Total { get; init; }
        public decimal Saltot { get; init; }
        public decimal Debe { get; init; }
        public decimal Haber { get; init; }
        public decimal Saldo { get; init; }
        public string Concep { get; init; } = "";
        public string Compro { get; init; } = "";
        public string? Observ { get; init; }
        public short? Oculta { get; init; }
        public int Dias { get; init; }
    }

    /// <summary>
    /// Account contact and classification data; its properties become the report columns that
    /// follow the pending-row columns.
    /// </summary>
    private sealed class DatosCuenta
    {
        public int Numint { get; set; }
        public string? Nombre { get; set; }
        public string? Cuit { get; set; }
        public string? Telefo { get; set; }
        public string? Movil { get; set; }
        public string? Representante { get; set; }
        public string? Localidad { get; set; }
        public string? Categoria { get; set; }
        public string? TipoCuenta { get; set; }
    }

    /// <summary>
    /// Tasas históricas del VB6 (cCotizaciones.ptasa / p_convertir_mov_ctacte): cotización
    /// de la última fecha &lt;= a la del movimiento para el par de monedas.
    /// <see cref="PTasa"/> toma la directa, si no la del par inverso y si no 1.
    /// </summary>
    private sealed class TablaCotizaciones
    {
        /// <summary>
        /// Rates per (Respec, Moneda) pair, each list sorted newest first so the first entry dated
        /// on or before a movement is the one in force.
        /// </summary>
        private readonly Dictionary<(short Respec, short Moneda), List<(DateTime Fecha, decimal Tasa)>> _porPar;

        private TablaCotizaciones(Dictionary<(short, short), List<(DateTime, decimal)>> porPar)
        {
            _porPar = porPar;
        }

        public static async Task<TablaCotizaciones> CargarAsync(SabioDbContext.SabioDbContext db, short moneda)
        {
            // Loads every rate where the given currency is on either side; pairs not involving it
            // are absent, and lookups for them fall back.
            var filas = await (from c in db.Cotizaciones.AsNoTracking()
                               where c.Respec == moneda || c.Moneda == moneda
                               select new { c.Respec, c.Moneda, c.Fecha, c.Tasa }).ToListAsync();
            return new TablaCotizaciones(filas.GroupBy(c => (c.Respec, c.Moneda))
                .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.Fecha).Select(c => (c.Fecha, c.Tasa)).ToList()));
        }

        private decimal? Ultima(short respec, short moneda, DateTime fecha)
        {
            // An unknown pair yields null, which lets callers try the inverse pair.
            if (!_porPar.TryGetValue((respec, moneda), out var filas)) return null;
            // Because the list is newest first, the first date <= fecha wins. Example: rates on
            // days 1 and 10, movement on day 5, gives the day-1 rate; a movement before day 1
            // gives null.
            foreach (var (f, t) in filas)
                if (f <= fecha) return t;
            return null;
        }

        /// <summary>Tasa del par (resp, mone) vigente a la fecha; si no hay, la del par
        /// (mone, resp) y si tampoco, 1.</summary>
        public decimal PTasa(short resp, short mone, DateTime fecha)
            => Ultima(resp, mone, fecha) ?? Ultima(mone, resp, fecha) ?? 1m;

        /// <summary>Convierte el monto del movimiento a la moneda destino: por su propia tasa si
        /// ya está en esa moneda, si no multiplicando por la cotización directa o dividiendo por
        /// la del par inverso.</summary>
        public decimal ConvertirComoMovCtaCte(
            decimal monto,
            short monedaMov, decimal tasaMov,
            short monedaDestino, DateTime fecha)
        {
            // When the movement is already in the target currency, its own rate is used as a
            // divisor: 100 at rate 4 gives 25. A zero rate skips this step and goes on to the
            // lookups.
            if (monedaMov == monedaDestino && tasaMov != 0) return monto / tasaMov;

            // A rate stored as (destino, mov) multiplies: 100 at 1.5 gives 150.
            if (Ultima(monedaDestino, monedaMov, fecha) is { } tasaPorDivision) return monto * tasaPorDivision;

            // Otherwise a (mov, destino) rate divides: 100 at 2 gives 50. With no rate the divisor
            // is 1, and a zero divisor returns the amount unchanged instead of dividing by zero.
            var divisor = Ultima(monedaMov, monedaDestino, fecha) ?? 1m;
            return divisor == 0 ? monto : monto / divisor;
        }
    }
}
