/*
 * Builds printable treasury reports for the bank ledger, bank reconciliation and third-party
 * cheques. Each public method replaces null filters with a default DTO, runs the matching domain
 * service query, and on failure returns a failed file descriptor from Fallo. On success it copies
 * the rows into a DataTable, declares the visible columns and calls the system reports service
 * with a legend from the matching Filtros helper. Only the bank ledger path also resolves names
 * through lookups and sends named print parameters. Two row classes at the end describe joined and
 * flattened ledger data.
 */
using static Comunes.FuncionesComunes;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Reportes;
using QuataTia.DTOs.Tesoreria;
using System.Data;
using System.Globalization;

namespace SabioAPI.Services.Domain;

public class ImpresionTesoreriaService : ServiceErrorBase, IImpresionTesoreriaService
{
    /// <summary>
    /// Indexed by the filter's OperadorMovimiento code, always through Math.Clamp(…, 0, 3), so
    /// codes outside 0–3 map to the nearest end: 7 gives "&lt;" and -1 gives "=".
    /// </summary>
    private static readonly string[] OperadoresMovimiento = ["=", "<>", ">", "<"];
    private readonly ILibroBancoService libroBancoService;
    private readonly IConciliacionBancariaService conciliacionService;
    private readonly IChequesTercerosService chequesTercerosService;
    private readonly IReportesSistemaService reportesSistemaService;

    /// <summary>
    /// Every DataTable built here gets this same name, whichever report it feeds.
    /// </summary>
    private const string NombreTabla = "dt";

    /// <summary>
    /// Stores the injected services as given; no null checks are made, so a missing dependency
    /// fails only when a report method uses it.
    /// </summary>
    public ImpresionTesoreriaService(ILibroBancoService libroBancoService,
        IConciliacionBancariaService conciliacionService,
        IChequesTercerosService chequesTercerosService,
        IReportesSistemaService reportesSistemaService)
    {
        this.libroBancoService = libroBancoService;
        this.conciliacionService = conciliacionService;
        this.chequesTercerosService = chequesTercerosService;
        this.reportesSistemaService = reportesSistemaService;
    }

    /// <summary>
    /// A null filter becomes a default DTO, so its zero values such as Movimiento 0 and CentroCosto
    /// 0 mean "no filter" in the lookups and legend below.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirLibroBancoAsync(LibroBancoFiltrosDTO? filtros, string formato)
    {
        var f = filtros ?? new LibroBancoFiltrosDTO();
        var consulta = await this.libroBancoService.ConsultarAsync(f);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "libro-banco");
        }
        var lookups = await this.libroBancoService.ObtenerLookupsAsync();
        // The account can be absent from the lookups, so every later use goes through cuenta?.
        var cuenta = lookups.CuentasBancarias.FirstOrDefault(c => c.Numero == f.CuentaBancaria);
        // Title preference is the trimmed bank name, then the account description, then the
        // account number as invariant text. For example, a blank Banco, a null Descripcion and
        // CuentaBancaria 12 give "12".
        string tituloBanco = string.IsNullOrWhiteSpace(cuenta?.Banco)
            ? cuenta?.Descripcion ?? f.CuentaBancaria.ToString(CultureInfo.InvariantCulture)
            : cuenta.Banco.Trim();
        // Zero means no movement filter and yields null. A code with no matching lookup also
        // yields null, and the legend then falls back to the raw number.
        string? movimiento = f.Movimiento == 0 ? null
            : lookups.TiposMovimiento.FirstOrDefault(t => t.Numero == f.Movimiento)?.Nombre?.Trim();
        string? centro = f.CentroCosto == 0 ? null
            : lookups.CentrosCosto.FirstOrDefault(c => c.Numero == f.CentroCosto)?.Nombre?.Trim();
        // Column order and types must match the positional values in Rows.Add below. Reordering
        // one side alone would put values in the wrong columns or fail type conversion.
        var tabla = new DataTable(NombreTabla);
        tabla.Columns.Add("FECHA", typeof(DateTime));
        tabla.Columns.Add("FECVEN", typeof(DateTime));
        tabla.Columns.Add("MOVIMI", typeof(string));
        tabla.Columns.Add("DEBE", typeof(decimal));
        tabla.Columns.Add("HABER", typeof(decimal));
        tabla.Columns.Add("SALACU", typeof(decimal));
        tabla.Columns.Add("SALDO", typeof(decimal));
        tabla.Columns.Add("OBSERV", typeof(string));
        tabla.Columns.Add("NROCOM", typeof(string));
        tabla.Columns.Add("NUMCHE", typeof(string));
        tabla.Columns.Add("ASIENT", typeof(int));
        tabla.Columns.Add("FECASI", typeof(DateTime));
        tabla.Columns.Add("FECCON", typeof(DateTime));
        tabla.Columns.Add("EXTCON", typeof(string));
        tabla.Columns.Add("CONCIL", typeof(bool));
        foreach (var fila in consulta.Filas)
        {
            // A missing due date falls back to the movement date. A missing reconciliation date is
            // stored as DBNull so the DateTime cell stays empty. Null strings become empty
            // strings.
            tabla.Rows.Add(fila.Fecha, fila.FecVen ?? fila.Fecha, fila.Movimi ?? string.Empty,
                fila.Debe, fila.Haber, fila.SalAcu, fila.Saldo, fila.Observ ?? string.Empty,
                fila.Nrocom ?? string.Empty, fila.NumChe ?? string.Empty, fila.Asient,
                fila.FecAsi, fila.FecCon ?? (object)DBNull.Value, fila.ExtCon ?? string.Empty, fila.Concil);
        }
        // The legend is built once and reused for the print parameters, the subtitle and the
        // Filtros option, so all three show the same text.
        var filtrosLeyenda = FiltrosLibroBanco(f, movimiento, centro);
        // Operator parameters are sent as null when no movement filter is set. Conciliado 1 sets
        // only CONCIL, 0 sets only NOCONC, and any other value sets neither. TipoFecha 0, 1 or 2
        // picks exactly one date mark. SALINI is rounded to two decimals.
        var parametros = new ParametrosImpresion()
            .Codigo("CUENTA", f.CuentaBancaria, cuenta?.Descripcion)
            .Valor("OPEMOV", f.Movimiento == 0 ? null : f.OperadorMovimiento)
            .Valor("OPEMOV_TEXTO", f.Movimiento == 0 ? null : OperadoresMovimiento[Math.Clamp(f.OperadorMovimiento, 0, 3)])
            .Codigo("MOVIMI", f.Movimiento, movimiento)
            .Valor("NROCOM", string.IsNullOrWhiteSpace(f.NrocomLike) ? null : f.NrocomLike.Trim())
            .Codigo("CENCOS", f.CentroCosto, centro)
            .Marca("CONCIL", f.Conciliado == 1)
            .Marca("NOCONC", f.Conciliado == 0)
            .Marca("SALACU", true)
            .Valor("SALINI", Math.Round(consulta.SaldoInicial, 2))
            .Marca("FECHA", f.TipoFecha == 0)
            .Marca("FECVEN", f.TipoFecha == 1)
            .Marca("FECCON", f.TipoFecha == 2)
            .Fecha("FECDSD", f.Desde)
            .Fecha("FECHST", f.Hasta)
            .Filtros(filtrosLeyenda)
            .Valor("BANCO", tituloBanco);
        // Only six of the fifteen table columns are declared as visible columns; the rest travel
        // in the DataTable only. Dates and the running balance carry NoSumar, because a total of a
        // running balance or of dates has no meaning.
        var reporte = await this.reportesSistemaService.RenderizarTabularAsync(tabla, new List<ColumnaReporteTabular>
        {
            new() { Nombre = "FECHA", Etiqueta = "Fecha", Ancho = 9, Formato = "dd/MM/yyyy", NoSumar = true },
            new() { Nombre = "FECVEN", Etiqueta = "Fec. Ven.", Ancho = 9, Formato = "dd/MM/yyyy", NoSumar = true },
            new() { Nombre = "MOVIMI", Etiqueta = "Movimiento", Ancho = 52 },
            new() { Nombre = "DEBE", Etiqueta = "Débitos", Ancho = 10, Formato = "c" },
            new() { Nombre = "HABER", Etiqueta = "Créditos", Ancho = 10, Formato = "c" },
            new() { Nombre = "SALACU", Etiqueta = "Saldo", Ancho = 10, Formato = "c", NoSumar = true }
        }, new OpcionesReporteTabular
        {
            Titulo = "Movimientos Bancarios: " + tituloBanco,
            Subtitulo = SubtituloLibroBanco(consulta.SaldoInicial, filtrosLeyenda),
            Filtros = filtrosLeyenda,
            FontSize = 8f,
            DisenoGuardado = EReportesSistema.TESORER_LibroBanco,
            Parametros = parametros.Valores
        }, formato, "libro-banco");
        return reporte;
    }

    /// <summary>
    /// Formats the opening balance with es-AR currency rules, which use "." for thousands and ","
    /// for decimals. The filter text from ReporteTabularBuilder.TextoFiltros is appended after a
    /// bold separator only when it is non-empty. With no filters the subtitle is just the balance
    /// part.
    /// </summary>
    private static string SubtituloLibroBanco(decimal saldoInicial, List<KeyValuePair<string, string>> filtros)
    {
        var saldo = "<b>Saldo Inicial:</b> " + saldoInicial.ToString("C", CultureInfo.GetCultureInfo("es-AR"));
        var extra = ReporteTabularBuilder.TextoFiltros(filtros);
        return string.IsNullOrEmpty(extra) ? saldo : saldo + " <b>|</b> " + extra;
    }

    /// <summary>
    /// Follows the same query, fail and table steps as the ledger, but does no lookups and passes
    /// no print parameters or saved design, only a title and the legend.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirConciliacionAsync(ConciliacionFiltrosDTO? filtros, string formato)
    {
        var f = filtros ?? new ConciliacionFiltrosDTO();
        var consulta = await this.conciliacionService.ConsultarAsync(f);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "conciliacion");
        }
        var tabla = new DataTable(NombreTabla);
        tabla.Columns.Add("FECASI", typeof(DateTime));
        tabla.Columns.Add("FECVEN", typeof(DateTime));
        tabla.Columns.Add("MOVIMI", typeof(string));
        tabla.Columns.Add("DEBE", typeof(decimal));
        tabla.Columns.Add("HABER", typeof(decimal));
        tabla.Columns.Add("CONCIL", typeof(string));
        tabla.Columns.Add("FECEXT", typeof(DateTime));
        tabla.Columns.Add("EXTRAC", typeof(string));
        foreach (var fila in consulta.Filas)
        {
            // The boolean Concil becomes "Sí" or an empty string, so the report shows a word
            // instead of True/False. A missing due date falls back to the entry date.
            tabla.Rows.Add(fila.FecAsi, fila.FecVen ?? fila.FecAsi, fila.Movimi ?? string.Empty,
                fila.Debe, fila.Haber, fila.Concil ? "Sí" : string.Empty,
                fila.FecCon ?? (object)DBNull.Value, fila.ExtCon ?? string.Empty);
        }
        var reporte = await this.reportesSistemaService.RenderizarTabularAsync(tabla, new List<ColumnaReporteTabular>
        {
            new() { Nombre = "FECASI", Etiqueta = "Contable", Ancho = 10, Formato = "dd/MM/yyyy", NoSumar = true },
            new() { Nombre = "FECVEN", Etiqueta = "Venc.", Ancho = 10, Formato = "dd/MM/yyyy", NoSumar = true },
            new() { Nombre = "MOVIMI", Etiqueta = "Movimiento", Ancho = 30 },
            new() { Nombre = "DEBE", Etiqueta = "Débito", Ancho = 10, Formato = "c" },
            new() { Nombre = "HABER", Etiqueta = "Crédito", Ancho = 10, Formato = "c" },
            new() { Nombre = "CONCIL", Etiqueta = "Con", Ancho = 10 },
            new() { Nombre = "FECEXT", Etiqueta = "Fec.Ext.", Ancho = 10, Formato = "dd/MM/yyyy", NoSumar = true },
            new() { Nombre = "EXTRAC", Etiqueta = "Extracto", Ancho = 10 }
        }, new OpcionesReporteTabular
        {
            Titulo = "Conciliacion bancaria",
            Filtros = FiltrosConciliacion(f)
        }, formato, "conciliacion");
        return reporte;
    }

    /// <summary>
    /// The paging fields are overwritten before the query. A non-null filter object from the caller
    /// is changed in place, so the caller sees PageSize 500 and Pagina 1 afterwards.
    /// </summary>
    public async Task<ReporteArchivoDTO> ImprimirChequesTercerosAsync(ChequesTercerosFiltrosDTO? filtros, string formato)
    {
        var f = filtros ?? new ChequesTercerosFiltrosDTO();
        // Pins the query to the first page of up to 500 items, whatever paging the caller asked
        // for.
        f.PageSize = 500;
        f.Pagina = 1;
        var consulta = await this.chequesTercerosService.ConsultarAsync(f);
        if (!consulta.Success)
        {
            return Fallo(consulta.Error, formato, "cheques-terceros");
        }
        var tabla = new DataTable(NombreTabla);
        tabla.Columns.Add("NOMBAN", typeof(string));
        tabla.Columns.Add("NUMERO", typeof(int));
        tabla.Columns.Add("FECHA", typeof(DateTime));
        tabla.Columns.Add("FECVEN", typeof(DateTime));
        tabla.Columns.Add("MONTO", typeof(decimal));
        tabla.Columns.Add("TITULA", typeof(string));
        tabla.Columns.Add("ESTADO", typeof(string));
        tabla.Columns.Add("FECEST", typeof(DateTime));
        tabla.Columns.Add("NOMCAJ", typeof(string));
        foreach (var c in consulta.Items)
        {
            // Missing due and status-change dates become DBNull and missing text becomes empty.
            // Numero and Monto are copied as they are.
            tabla.Rows.Add(c.Nomban ?? string.Empty, c.Numero, c.Fecha, c.Fecven ?? (object)DBNull.Value,
                c.Monto, c.Titula ?? string.Empty, c.Estado ?? string.Empty,
                c.Fecest ?? (object)DBNull.Value, c.Nomcaj ?? string.Empty);
        }
        var reporte = await this.reportesSistemaService.RenderizarTabularAsync(tabla, new List<ColumnaReporteTabular>
        {
            new() { Nombre = "NOMBAN", Etiqueta = "Banco", Ancho = 12 },
            new() { Nombre = "NUMERO", Etiqueta = "Número", Ancho = 9, NoSumar = true },
            new() { Nombre = "FECHA", Etiqueta = "Fecha", Ancho = 9, Formato = "dd/MM/yyyy", NoSumar = true },
            new() { Nombre = "FECVEN", Etiqueta = "Venc.", Ancho = 9, Formato = "dd/MM/yyyy", NoSumar = true },
            new() { Nombre = "MONTO", Etiqueta = "Monto", Ancho = 10, Formato = "c" },
            new() { Nombre = "TITULA", Etiqueta = "Titular", Ancho = 18 },
            new() { Nombre = "ESTADO", Etiqueta = "Estado", Ancho = 12 },
            new() { Nombre = "FECEST", Etiqueta = "Cambio", Ancho = 9, Formato = "dd/MM/yyyy", NoSumar = true },
            new() { Nombre = "NOMCAJ", Etiqueta = "Caja", Ancho = 12 }
        }, new OpcionesReporteTabular
        {
            Titulo = "Cheques de terceros",
            Filtros = FiltrosCheques(f)
        }, formato, "cheques-terceros");
        return reporte;
    }

    /// <summary>
    /// Builds the ledger legend in a fixed order. Entries with an empty value work as plain flags
    /// such as "Conciliados". For example, Movimiento 5 with operator 1 and no resolved name gives
    /// ("Movimiento", "&lt;&gt; 5"). Conciliado values other than 0 and 1 add nothing. TipoFecha 0
    /// adds nothing, since only 1 and 2 get a label.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosLibroBanco(LibroBancoFiltrosDTO f, string? movimiento, string? centro)
    {
        var lista = new List<KeyValuePair<string, string>>();
        if (f.Movimiento != 0)
        {
            lista.Add(new KeyValuePair<string, string>("Movimiento", OperadoresMovimiento[Math.Clamp(f.OperadorMovimiento, 0, 3)] + " " + (movimiento ?? f.Movimiento.ToString(CultureInfo.InvariantCulture))));
        }
        if (!string.IsNullOrWhiteSpace(f.NrocomLike))
        {
            lista.Add(new KeyValuePair<string, string>("N° Comprobante", f.NrocomLike.Trim()));
        }
        // Only positive cost-center codes get a legend entry, unlike the movement check, which
        // tests only for non-zero.
        if (f.CentroCosto > 0)
        {
            lista.Add(new KeyValuePair<string, string>("Centro Costo", centro ?? f.CentroCosto.ToString(CultureInfo.InvariantCulture)));
        }
        if (f.Conciliado == 1)
        {
            lista.Add(new KeyValuePair<string, string>("Conciliados", string.Empty));
        }
        if (f.Conciliado == 0)
        {
            lista.Add(new KeyValuePair<string, string>("No Conciliados", string.Empty));
        }
        if (f.TipoFecha == 1)
        {
            lista.Add(new KeyValuePair<string, string>("Fecha de Vencimiento", string.Empty));
        }
        if (f.TipoFecha == 2)
        {
            lista.Add(new KeyValuePair<string, string>("Fecha de Conciliacion", string.Empty));
        }
        // Dates use a fixed dd/MM/yyyy pattern with the invariant culture, so the legend does not
        // depend on the server culture.
        if (f.Desde.HasValue)
        {
            lista.Add(new KeyValuePair<string, string>("Fecha Desde", f.Desde.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
        }
        if (f.Hasta.HasValue)
        {
            lista.Add(new KeyValuePair<string, string>("Fecha Hasta", f.Hasta.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
        }
        return lista;
    }

    /// <summary>
    /// Adds an entry only for set dates and non-blank text. Text values are trimmed, and an
    /// all-empty filter gives an empty list.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosConciliacion(ConciliacionFiltrosDTO f)
    {
        var lista = new List<KeyValuePair<string, string>>();
        if (f.FecContableDesde.HasValue)
        {
            lista.Add(new KeyValuePair<string, string>("F.Contable desde", f.FecContableDesde.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
        }
        if (f.FecContableHasta.HasValue)
        {
            lista.Add(new KeyValuePair<string, string>("F.Contable hasta", f.FecContableHasta.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
        }
        if (!string.IsNullOrWhiteSpace(f.Contiene))
        {
            lista.Add(new KeyValuePair<string, string>("Contiene", f.Contiene.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(f.Extracto))
        {
            lista.Add(new KeyValuePair<string, string>("Extracto", f.Extracto.Trim()));
        }
        return lista;
    }

    /// <summary>
    /// Same scheme for cheques. The paging fields forced earlier never appear in the legend.
    /// </summary>
    private static List<KeyValuePair<string, string>> FiltrosCheques(ChequesTercerosFiltrosDTO f)
    {
        var lista = new List<KeyValuePair<string, string>>();
        if (f.FechaDesde.HasValue)
        {
            lista.Add(new KeyValuePair<string, string>("Desde", f.FechaDesde.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
        }
        if (f.FechaHasta.HasValue)
        {
            lista.Add(new KeyValuePair<string, string>("Hasta", f.FechaHasta.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
        }
        if (!string.IsNullOrWhiteSpace(f.Titular))
        {
            lista.Add(new KeyValuePair<string, string>("Titular", f.Titular.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(f.NroCheque))
        {
            lista.Add(new KeyValuePair<string, string>("N° cheque", f.NroCheque.Trim()));
        }
        return lista;
    }

    /// <summary>
    /// Builds the failed result that all three report methods return when their query fails. It
    /// carries the query error and a file name and content type that match the requested format.
    /// </summary>
    private static ReporteArchivoDTO Fallo(ErrorModelDTO? error, string formato, string nombre)
    {
        // Only "excel", in any letter case, selects the spreadsheet type; any other value,
        // including null or "csv", falls back to PDF. For example, "EXCEL" with "libro-banco"
        // gives "libro-banco.xlsx".
        var excel = string.Equals(formato, "excel", StringComparison.OrdinalIgnoreCase);
        return new ReporteArchivoDTO
        {
            Success = false,
            Error = error,
            NombreArchivo = excel ? nombre + ".xlsx" : nombre + ".pdf",
            ContentType = excel
                ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                : "application/pdf"
        };
    }
}

/// <summary>
/// One joined ledger record. The movement M is declared non-null through the null-forgiving
/// initializer, while the code row T and the journal-entry row A may be absent.
/// </summary>
internal sealed class LibroBancoJoinRow
{
    public SabioDbContext.MovbancosModel M { get; set; } = null!;
    public SabioDbContext.CodbancosModel? T { get; set; }
    public SabioDbContext.AsientosModel? A { get; set; }
}

/// <summary>
/// Flattened ledger record combining movement, movement-type and accounting fields. Nullable
/// members are the ones a source row may lack, such as reconciliation data, cheque numbers and cost
/// center.
/// </summary>
internal sealed class LibroBancoFilaInterna
{
    public int Asient { get; set; }
    public short Reglon { get; set; }
    public short NumeroCuenta { get; set; }
    public DateTime Fecha { get; set; }
    public DateTime FecAsi { get; set; }
    public DateTime? FecVen { get; set; }
    public short NumMov { get; set; }
    public string NombreMov { get; set; } = string.Empty;
    /// <summary>
    /// Holds the movement's sign as text; it defaults to an empty string, not null.
    /// </summary>
    public string Signo { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string? Observ { get; set; }
    public string? Nrocom { get; set; }
    public DateTime? Feccon { get; set; }
    public short? Mescon { get; set; }
    public short? Anicon { get; set; }
    public string? Extcon { get; set; }
    public decimal? Alicuo { get; set; }
    public decimal? Tasa { get; set; }
    public short? Centro { get; set; }
    public bool? Presup { get; set; }
    public bool? Oculta { get; set; }
    /// <summary>
    /// Own and third-party cheque numbers are kept in separate nullable fields.
    /// </summary>
    public int? NumeroChequePropio { get; set; }
    public int? NumeroChequeTercero { get; set; }
    public string CuentaContable { get; set; } = string.Empty;
    public string? NrocomContable { get; set; }
    public bool TieneComprobante { get; set; }
    public string? CodCom { get; set; }
    public short TipoComprobante { get; set; }
}
