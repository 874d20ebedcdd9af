/*
 * Turns report definitions stored in the database into finished PDF or xlsx files. For a numbered
 * report it loads a FastReport layout string and its detail SQL queries. It fills their parameters
 * from the caller's filters, stored defaults and session values, and loads each result into a
 * named table of a DataSet that the layout binds to. A second path prints one voucher: the
 * comprobantes service resolves its code, entry number and print settings, then GetReportDataAsync
 * builds company, image and layout tables keyed by that number. The two xlsx paths and
 * ImprimirReporteCandidato dispose the DataSet once the output bytes are produced.
 */
using FastReport;
using FastReport.Export.Html;
using FastReport.Export.Image;
using FastReport.Export.OoXML;
using FastReport.Export.Pdf;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Tools;
using SabioDbContext;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Holds only the two injected services, and each call opens its own DbContext for the given alias,
/// so no query data is kept between calls.
/// </summary>
public class ReportesService : IReportesConDbContextService
{
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IComprobantesService _comprobantesService;
    /// <summary>
    /// Filter keys that carry a session identity; FijarEntradasDeSesion copies their int value into
    /// matching report inputs, and EsParametroSesionNoUsado keeps them off commands whose SQL lacks
    /// them.
    /// </summary>
    public const string ParametroCuentaSesion = "CUENTA_SESION";
    public const string ParametroVendedorSesion = "VENDEDOR_SESION";
    /// <summary>
    /// Input names that receive the VENDEDOR_SESION value; matching ignores case, so an input
    /// called "vend" also qualifies.
    /// </summary>
    private static readonly HashSet<string> EntradasDeVendedor = new(StringComparer.OrdinalIgnoreCase)
        { "VEND", "VENDE", "VENDED", "VENDEDOR", "NUMVEND" };
    /// <summary>
    /// Input names that receive the CUENTA_SESION value; this set shares no name with the seller
    /// set, so the order in which the two are applied does not matter.
    /// </summary>
    private static readonly HashSet<string> EntradasDeCuenta = new(StringComparer.OrdinalIgnoreCase)
        { "CTACTE", "CTA", "CLI", "CLIENTE", "CUENTA" };
    /// <summary>
    /// Kept as a string because it is compared with the raw Tipo text of each input;
    /// ConvertirValorEntrada handles the same code after parsing it to 60.
    /// </summary>
    private const string TipoEntradaCheckbox = "60";

    public ReportesService(ISabioDbContextFactory sabioDbContextFactory, IComprobantesService comprobantesService)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _comprobantesService = comprobantesService;
    }

    /// <summary>
    /// Acts only when the session key holds a positive boxed int, so a long, a string "7" or zero
    /// leaves filtros untouched. It then overwrites every listed input whose name is in the set,
    /// replacing any caller value. Example: {VENDEDOR_SESION: 7} with inputs [VEND, FECHA] sets
    /// VEND to 7 and leaves FECHA as it was.
    /// </summary>
    private static void FijarEntradasDeSesion(Dictionary<string, object> filtros, List<string> entradas, string parametroSesion, HashSet<string> nombres)
    {
        if (!filtros.TryGetValue(parametroSesion, out var valor) || valor is not int usuario || usuario <= 0) return;

        foreach (var entrada in entradas.Where(nombres.Contains))
            filtros[entrada] = usuario;
    }

    private static bool EsParametroSesionNoUsado(string clave, string sql) =>
        (clave.Equals(ParametroCuentaSesion, StringComparison.OrdinalIgnoreCase)
         || clave.Equals(ParametroVendedorSesion, StringComparison.OrdinalIgnoreCase))
        && !sql.Contains("@" + clave, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Passes null overrides, which ArmarDatosAsync replaces with the definition and detail queries
    /// stored for nroReporte.
    /// </summary>
    public async Task<byte[]> ImprimirReporte(string alias, int nroReporte, string formato, Dictionary<string, object>? filtros)
    {
        return await ImprimirReporteCandidato(alias, nroReporte, formato, filtros, null!, null!);
    }

    /// <summary>
    /// Any format other than "excel" (ignoring case) produces a PDF. An empty array is returned
    /// when ArmarDatosAsync finds no usable definition or no tables. The overrides let a caller try
    /// a layout string or query list that is not stored in the database. The finally block disposes
    /// the DataSet after either export.
    /// </summary>
    public async Task<byte[]> ImprimirReporteCandidato(string alias, int nroReporte, string formato, Dictionary<string, object>? filtros, string fastreOverride, List<(string Nombre, string Sql)> detalleOverride)
    {
        var (fastre, ds) = await ArmarDatosAsync(alias, nroReporte, filtros, fastreOverride, detalleOverride);
        if (fastre == null || ds == null) return [];
        try
        {
            if (!formato.Equals("excel", StringComparison.OrdinalIgnoreCase))
            {
                // ExportarPdf receives a factory and not a ready report, so the layout is built
                // from the shared DataSet inside that call.
                return FastReportRuntime.ExportarPdf(() =>
                {
                    var reportLocal = new FastReport.Report();
                    reportLocal.RegisterData(ds);
                    // Each DataSet table is enabled by its TableName before the layout loads; a
                    // table with no matching data source is skipped without error.
                    foreach (System.Data.DataTable table in ds.Tables)
                    {
                        var src = reportLocal.GetDataSource(table.TableName);
                        if (src != null) src.Enabled = true;
                    }
                    reportLocal.LoadFromString(fastre);
                    return reportLocal;
                });
            }
            // The Excel path prepares the report itself, so the runtime is readied here, before
            // the first Report is created.
            FastReportRuntime.EnsureReady();
            using var report = new FastReport.Report();
            report.RegisterData(ds);
            foreach (System.Data.DataTable table in ds.Tables)
            {
                var src = report.GetDataSource(table.TableName);
                if (src != null) src.Enabled = true;
            }
            report.LoadFromString(fastre);
            FastReportRuntime.AjustarRecorteTexto(report);
            report.Prepare();
            using var ms = new MemoryStream();
            // The same three settings are used by every xlsx export in this class, so spreadsheets
            // from reports and from vouchers are laid out alike.
            using var xlsx = new Excel2007Export { Seamless = true, Wysiwyg = false, DataOnly = false };
            xlsx.Export(report, ms);
            return ms.ToArray();
        }
        finally { ds.Dispose(); }
    }

    /// <summary>
    /// Exposes the raw layout and data for callers that render them themselves; the caller then
    /// owns the DataSet and must dispose it.
    /// </summary>
    public Task<(string Fastre, DataSet Datos)> ArmarDatosReporteAsync(string alias, int nroReporte,
        Dictionary<string, object>? filtros) => ArmarDatosAsync(alias, nroReporte, filtros);

    /// <summary>
    /// Works like ImprimirReporteCandidato but always reads the stored definition. It also injects
    /// the logo into the layout, writes the applied filters onto the report and returns a page
    /// count. An unusable definition yields ([], 0).
    /// </summary>
    public async Task<(byte[] Archivo, int Paginas)> ImprimirExportacionAsync(string alias, int nroReporte, string formato, Dictionary<string, object>? filtros, IReadOnlyList<KeyValuePair<string, string>> filtrosAplicados, byte[]? logo)
    {
        var (fastre, ds) = await ArmarDatosAsync(alias, nroReporte, filtros);
        if (fastre == null || ds == null) return ([], 0);
        try
        {
            // The logo is injected into the XML string once, so the PDF and Excel branches load
            // the same modified layout.
            var xml = ReportesSistemaService.InyectarLogo(fastre, logo);

            if (!formato.Equals("excel", StringComparison.OrdinalIgnoreCase))
            {
                var pdf = FastReportRuntime.ExportarPdf(() =>
                {
                    var reportLocal = new FastReport.Report();
                    reportLocal.RegisterData(ds);
                    foreach (System.Data.DataTable table in ds.Tables)
                    {
                        var src = reportLocal.GetDataSource(table.TableName);
                        if (src != null) src.Enabled = true;
                    }
                    reportLocal.LoadFromString(xml);
                    SabioAPI.Tools.FastReportRuntime.AjustarRecorteTexto(reportLocal);
                    ReportesSistemaService.EscribirFiltros(reportLocal, filtrosAplicados);
                    return reportLocal;
                }, out var paginas);
                return (pdf, paginas);
            }

            // Excel (.xlsx): usa la misma preparación del reporte.
            FastReportRuntime.EnsureReady();
            using var report = new FastReport.Report();
            report.RegisterData(ds);
            foreach (System.Data.DataTable table in ds.Tables)
            {
                var src = report.GetDataSource(table.TableName);
                if (src != null) src.Enabled = true;
            }
            report.LoadFromString(xml);
            FastReportRuntime.AjustarRecorteTexto(report);
            ReportesSistemaService.EscribirFiltros(report, filtrosAplicados);
            report.Prepare();
            using var ms = new MemoryStream();
            using var xlsx = new Excel2007Export { Seamless = true, Wysiwyg = false, DataOnly = false };
            xlsx.Export(report, ms);
            // PreparedPages can be null, in which case the page count is reported as 0.
            return (ms.ToArray(), report.PreparedPages?.Count ?? 0);
        }
        finally { ds.Dispose(); }
    }

    /// <summary>
    /// Filters are first copied into a new case-insensitive dictionary, so the caller's dictionary
    /// is never changed and "Fecha" matches "FECHA". Missing inputs then get their stored defaults,
    /// and each non-blank detail query runs against the alias's connection into its own table.
    /// Returns (null, null) when the definition is missing or too short, or when no query produced
    /// a table.
    /// </summary>
    private async Task<(string? Fastre, DataSet? Datos)> ArmarDatosAsync(string alias, int nroReporte,
        Dictionary<string, object>? filtros, string? fastreOverride = null, List<(string Nombre, string Sql)>? detalleOverride = null)
    {
        // El context genérico resuelve su cadena por alias mediante el factory.
        filtros = new Dictionary<string, object>(filtros ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        using var db = _sabioDbContextFactory.CreateDbContext(alias);
        // The raw connection is opened explicitly because the detail queries run as plain commands
        // on it and not through EF.
        using var conn = db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();

        var fastreInfo = fastreOverride ?? await db.Exportaciones.AsNoTracking()
            .Where(e => e.Numero == nroReporte).Select(e => e.Fastre).FirstOrDefaultAsync();
        // Definitions of 100 characters or fewer are treated as absent, and this also applies to
        // fastreOverride; for example, an 80-character string yields (null, null).
        if (string.IsNullOrEmpty(fastreInfo) || fastreInfo.Length <= 100) return (null, null);

        var entradas = await db.Entradaexportaciones.AsNoTracking()
            .Where(e => e.Numexp == nroReporte).Select(e => new { e.Key, e.Valdef, e.Tipo }).ToListAsync();
        // First pass: only keys the caller did not send get the converted stored default. A null
        // conversion becomes DBNull, and inputs with a null Key all share the key "".
        foreach (var entrada in entradas)
        {
            var key = entrada.Key ?? "";
            if (!filtros.ContainsKey(key))
                filtros[key] = ConvertirValorEntrada(entrada.Valdef, entrada.Tipo) ?? DBNull.Value;
        }
        // Second pass: any empty-string value, whether it came from the caller or from a default,
        // is converted again from null. A checkbox input then becomes 0 and any other input
        // becomes DBNull. For example, FECHA="" on a type-40 input ends as DBNull.
        foreach (var entrada in entradas)
        {
            var key = entrada.Key ?? "";
            if (filtros.TryGetValue(key, out var v) && v.UnwrapForDb() is string s && string.IsNullOrEmpty(s))
                filtros[key] = ConvertirValorEntrada(null, entrada.Tipo) ?? DBNull.Value;
        }

        // Checkbox inputs are left out, so a checkbox named like a seller or account input keeps
        // its 1/0 value.
        var entradasDeReporte = entradas
            .Where(e => e.Tipo != TipoEntradaCheckbox)
            .Select(e => e.Key ?? "")
            .ToList();
        FijarEntradasDeSesion(filtros, entradasDeReporte, ParametroVendedorSesion, EntradasDeVendedor);
        FijarEntradasDeSesion(filtros, entradasDeReporte, ParametroCuentaSesion, EntradasDeCuenta);

        // An override replaces the stored query list completely; stored null names or SQL become
        // "", and blank SQL is skipped later.
        var detalles = detalleOverride
            ?? (await db.Detexportaciones.AsNoTracking()
                .Where(d => d.Numexp == nroReporte)
                .Select(d => new { d.Nombre, d.Sql })
                .ToListAsync())
                .Select(d => (Nombre: d.Nombre ?? "", Sql: d.Sql ?? ""))
                .ToList();

        var ds = new DataSet();
        foreach (var (nombreTabla, sqlBase) in detalles)
        {
            var nombre = (nombreTabla ?? "").Trim();
            var sql = sqlBase?.Trim();
            // A query that is blank after trimming adds no table, so a report whose queries are
            // all blank ends as (null, null).
            if (string.IsNullOrEmpty(sql)) continue;

            var dt = new DataTable { TableName = nombre };
            // FiltrosVarios.Aplicar supplies both the final SQL and the parameter set; the
            // parameters bound below come from its result and not from filtros directly.
            var (sqlFinal, paramsDict) = FiltrosVarios.Aplicar(sql, filtros);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = LecturaComoFirebird.Sql(sqlFinal, conn);
            foreach (var kvp in paramsDict)
            {
                if (EsParametroSesionNoUsado(kvp.Key, sqlFinal)) continue;
                var p = cmd.CreateParameter();
                p.ParameterName = kvp.Key;
                var valor = kvp.Value.UnwrapForDb();
                // Empty strings are sent as DBNull. TipoComoFirebird runs after the value is set,
                // so it works on the final value.
                if (valor is string sText && string.IsNullOrEmpty(sText))
                    valor = null;
                p.Value = valor ?? DBNull.Value;
                LecturaComoFirebird.TipoComoFirebird(p);
                cmd.Parameters.Add(p);
            }
            await using (var reader = await cmd.ExecuteReaderAsync()) dt.Load(reader);
            // Ajustar receives the trimmed original SQL, not sqlFinal; evaluated columns are added
            // after that adjustment.
            LecturaComoFirebird.Ajustar(dt, LecturaComoFirebird.EsPostgres(conn), sql);
            AplicarColumnasEvaluadas(dt);
            // DataSet table names must be unique, so two detail queries with the same name make
            // Tables.Add throw, and that exception leaves this method.
            ds.Tables.Add(dt);
        }

        // The empty DataSet is disposed here because callers only dispose a DataSet that is
        // returned.
        if (ds.Tables.Count == 0) { ds.Dispose(); return (null, null); }
        return (fastreInfo, ds);
    }

    /// <summary>
    /// Renders the voucher as a PDF. An unprintable voucher, missing data or any exception yields
    /// an empty array, and exceptions are logged.
    /// </summary>
    public async Task<byte[]> ImprimirComprobante(string alias, int idComprobante, bool esContable, short idtal = 0)
    {
        try
        {
            var (reporteXml, ds) = await ArmarDatosComprobanteAsync(alias, idComprobante, esContable, idtal);
            if (string.IsNullOrEmpty(reporteXml) || ds == null || ds.Tables.Count == 0)
                return [];

            return FastReportRuntime.ExportarPdf(() => CrearReporteComprobante(ds, reporteXml));
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error("Error en ImprimirComprobante2: " + ex.Message, ex);
            return [];
        }
    }

    /// <summary>
    /// Mismo informe/data que el PDF del comprobante, renderizado a Excel (xlsx).
    /// </summary>
    public async Task<byte[]> ImprimirComprobanteExcelAsync(string alias, int idComprobante, bool esContable, short idtal = 0)
    {
        try
        {
            var (reporteXml, ds) = await ArmarDatosComprobanteAsync(alias, idComprobante, esContable, idtal);
            if (string.IsNullOrEmpty(reporteXml) || ds == null || ds.Tables.Count == 0)
                return [];

            // The using block disposes the DataSet after the xlsx is written; the report is
            // prepared here because CrearReporteComprobante returns it unprepared.
            using (ds)
            {
                FastReportRuntime.EnsureReady();
                using var report = CrearReporteComprobante(ds, reporteXml);
                report.Prepare();
                using var ms = new MemoryStream();
                using var xlsx = new Excel2007Export { Seamless = true, Wysiwyg = false, DataOnly = false };
                xlsx.Export(report, ms);
                return ms.ToArray();
            }
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "ReportesService.ImprimirComprobanteExcelAsync {Id}", idComprobante);
            return [];
        }
    }

    /// <summary>
    /// Reads the voucher's code, number, entry number and type code from either the accounting or
    /// the non-accounting movement, depending on esContable. It then asks for print settings and
    /// builds the data keyed by the entry number (asi). Compro, not CodigoCom, is passed on as the
    /// code that filters layouts.
    /// </summary>
    public async Task<(string? Reporte, DataSet? Data)> ArmarDatosComprobanteAsync(string alias, int idComprobante, bool esContable, short idtal = 0)
    {
        string compro;
        int asi;
        string codigoCom;
        short numcom;
        if (esContable)
        {
            var info = await _comprobantesService.ObtenerMovContableAsync(alias, idComprobante);
            if (info == null) return (null, null);
            compro = info.Value.Compro;
            codigoCom = info.Value.CodigoCom;
            numcom = info.Value.Numcom;
            asi = info.Value.Asi;
        }
        else
        {
            var info = await _comprobantesService.ObtenerMovNoContableAsync(alias, idComprobante);
            if (info == null) return (null, null);
            compro = info.Value.Compro;
            codigoCom = info.Value.CodigoCom;
            numcom = info.Value.Numcom;
            asi = info.Value.Asi;
        }

        var printInfo = await _comprobantesService.ObtenerDatosImpresionAsync(alias, compro, codigoCom, numcom, idtal, asi);
        // Vouchers flagged as not printed, fiscal vouchers and vouchers without a layout string
        // all stop here with (null, null).
        if (printInfo == null || !printInfo.SeImprime || printInfo.EsFiscal || string.IsNullOrEmpty(printInfo.Reporte))
            return (null, null);

        // Passing the style, table and type code from printInfo means GetReportDataAsync only
        // looks the style up when one of the last two is missing.
        var ds = await GetReportDataAsync(alias, asi, printInfo.Estilo, printInfo.Tabla, printInfo.Tipo, compro);
        if (ds == null || ds.Tables.Count == 0) return (null, null);

        return (printInfo.Reporte, ds);
    }

    /// <summary>
    /// Enables each table's data source before loading the layout. A table without a source, or one
    /// that throws, is only logged, so one bad table does not stop the voucher. The returned report
    /// is not prepared.
    /// </summary>
    private static FastReport.Report CrearReporteComprobante(DataSet ds, string reporteXml)
    {
        var report = new FastReport.Report();
        report.RegisterData(ds);

        foreach (System.Data.DataTable table in ds.Tables)
        {
            try
            {
                var dataSource = report.GetDataSource(table.TableName);
                if (dataSource != null)
                {
                    dataSource.Enabled = true;
                    continue;
                }
                Comunes.MyLogger.logger.Warning(
                    "ImprimirComprobante2: No se encontró DataSource para tabla '" + table.TableName + "' después de RegisterData");
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Warning("No se pudo habilitar tabla '" + table.TableName + "' en FastReport: " + ex.Message);
            }
        }

        report.LoadFromString(reporteXml);
        return report;
    }

    /// <summary>
    /// The image name comes from Texto1 of the parameter row whose code matches. It is uppercased
    /// and trimmed, and every ".JPG" is removed. Each type-3 image whose name starts with the
    /// result becomes a row. Example: "logo.jpg" becomes "LOGO" and matches both "LOGO" and
    /// "LOGO2". A blank parameter leaves the table empty. The destination needs the nine columns
    /// set below.
    /// </summary>
    private static async Task CargarImagenParametroAsync(SabioDbContext.SabioDbContext db, DataTable destino, string parametro)
    {
        var nombreImagen = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == parametro)
            .Select(p => p.Texto1)
            .FirstOrDefaultAsync();

        if (string.IsNullOrWhiteSpace(nombreImagen))
            return;

        var nombre = nombreImagen.ToUpper().Trim().Replace(".JPG", "");
        var imagenes = await db.Imagenes.AsNoTracking()
            .Where(i => i.Nombre != null && i.Nombre.StartsWith(nombre) && i.Tipo == 3)
            .ToListAsync();

        foreach (var img in imagenes)
        {
            var row = destino.NewRow();
            row["NUMERO"] = img.Numero;
            row["TIPO"] = img.Tipo;
            row["NOMBRE"] = img.Nombre ?? (object)DBNull.Value;
            row["PATORI"] = img.Patori ?? (object)DBNull.Value;
            row["IMAGEN"] = img.Imagen ?? (object)DBNull.Value;
            row["WOOID"] = img.Wooid ?? (object)DBNull.Value;
            row["ALT"] = img.Alt ?? (object)DBNull.Value;
            row["URL"] = img.Url ?? (object)DBNull.Value;
            row["ORDEN"] = img.Orden ?? (object)DBNull.Value;
            destino.Rows.Add(row);
        }
    }

    /// <summary>
    /// Returns null for id ≤ 0 or on any exception, which is logged. Otherwise builds EMPRESA from
    /// the first company row, then LOGO and LOGUITO, then one table per layout that applies to the
    /// voucher, with id bound as the single query parameter.
    /// </summary>
    public async Task<DataSet?> GetReportDataAsync(string alias, int id, short numEstilo = 0, string tabla = "", short tipoCom = 0, string? codigoCom = null)
    {
        if (id <= 0)
            return null;

        try
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            using var conn = db.Database.GetDbConnection();
            if (conn.State != ConnectionState.Open) await conn.OpenAsync();
            var ds = new DataSet { DataSetName = "Data" };

            // Datos de empresa
            var verEmpresaModel = await db.Empresas.AsNoTracking().FirstOrDefaultAsync();
            if (verEmpresaModel != null)
            {
                var tablaEmpresa = new DataTable("EMPRESA");
                // One column is made per property of the company object, named in upper case.
                // UnderlyingType types each column, so nullable properties become their base type
                // and booleans become short.
                var properties = verEmpresaModel.GetType().GetProperties();
                foreach (PropertyInfo property in properties)
                    tablaEmpresa.Columns.Add(property.Name.ToUpper(), ReportesService.UnderlyingType(property.PropertyType));

                var row = tablaEmpresa.NewRow();
                foreach (PropertyInfo property in properties)
                {
                    var value = property.GetValue(verEmpresaModel);
                    // Booleans are stored as 0/1 shorts to match their short columns; null
                    // properties become DBNull.
                    row[property.Name.ToUpper()] = value switch
                    {
                        bool b => (short)(b ? 1 : 0),
                        null => DBNull.Value,
                        _ => value
                    };
                }
                tablaEmpresa.Rows.Add(row);
                ds.Tables.Add(tablaEmpresa);
            }

            // Logo y Logito
            var logoTable = new DataTable("LOGO");
            logoTable.Columns.Add("NUMERO", typeof(int));
            logoTable.Columns.Add("TIPO", typeof(short));
            logoTable.Columns.Add("NOMBRE", typeof(string));
            logoTable.Columns.Add("PATORI", typeof(string));
            logoTable.Columns.Add("IMAGEN", typeof(byte[]));
            logoTable.Columns.Add("WOOID", typeof(int));
            logoTable.Columns.Add("ALT", typeof(string));
            logoTable.Columns.Add("URL", typeof(string));
            logoTable.Columns.Add("ORDEN", typeof(short));

            var logoTableLogito = new DataTable("LOGUITO");
            logoTableLogito.Columns.Add("NUMERO", typeof(int));
            logoTableLogito.Columns.Add("TIPO", typeof(short));
            logoTableLogito.Columns.Add("NOMBRE", typeof(string));
            logoTableLogito.Columns.Add("PATORI", typeof(string));
            logoTableLogito.Columns.Add("IMAGEN", typeof(byte[]));
            logoTableLogito.Columns.Add("WOOID", typeof(int));
            logoTableLogito.Columns.Add("ALT", typeof(string));
            logoTableLogito.Columns.Add("URL", typeof(string));
            logoTableLogito.Columns.Add("ORDEN", typeof(short));

            await CargarImagenParametroAsync(db, logoTableLogito, "IMG_LOGITO");
            await CargarImagenParametroAsync(db, logoTable, "IMG_LOGO");

            ds.Tables.Add(logoTable);
            ds.Tables.Add(logoTableLogito);

            // Obtener layouts para este estilo y tipo de comprobante
            if (numEstilo > 0 && (string.IsNullOrEmpty(tabla) || tipoCom == 0))
            {
                var estilo = await db.Estiloimpresion.AsNoTracking()
                    .FirstOrDefaultAsync(e => e.Numero == numEstilo);
                if (estilo != null)
                {
                    tabla = estilo.Tabla ?? "";
                    tipoCom = estilo.Tipcom;
                }
            }

            // With no table from the caller or the style, layouts are taken from MOVCONTABLES.
            if (string.IsNullOrEmpty(tabla))
                tabla = "MOVCONTABLES";

            // The voucher code is read from the row of that table matching id. An unknown table
            // yields "", and TiposLayoutAplicaAlComprobante then accepts every layout.
            if (string.IsNullOrWhiteSpace(codigoCom))
                codigoCom = await ObtenerCodigoComprobanteParaReporteAsync(db, tabla, id);

            // Layouts are ordered by Numero, so when two produce the same table name the
            // lower-numbered one is kept.
            var layouts = await db.Tiposlayout.AsNoTracking()
                .Where(t => t.Tabla == tabla)
                .OrderBy(t => t.Numero)
                .Select(t => new
                {
                    t.Numero,
                    t.Sensql,
                    t.Nombre,
                    t.Princi,
                    t.Comprobantes
                })
                .ToListAsync();

            // Ejecutar SQLs dinámicos, filtrando por comprobante si corresponde
            foreach (var layout in layouts)
            {
                if (!TiposLayoutAplicaAlComprobante(layout.Comprobantes, codigoCom))
                    continue;

                var sql = layout.Sensql;
                // Spaces in the name become underscores, and an unnamed layout gets TABLA plus its
                // number; for example, " Detalle items " becomes "Detalle_items".
                var nombreTablaLayout = layout.Nombre != null
                    ? layout.Nombre.Trim().Replace(" ", "_")
                    : $"TABLA{layout.Numero}";
                DataTable? dt = null;

                if (!string.IsNullOrEmpty(sql))
                {
                    try
                    {
                        // "?1" in the layout SQL is rewritten to "@1", the only parameter bound,
                        // which always carries the voucher id.
                        sql = sql.Replace("?1", "@1");
                        var postgres = LecturaComoFirebird.EsPostgres(conn);
                        dt = new DataTable { TableName = nombreTablaLayout };
                        await using var cmd = conn.CreateCommand();
                        cmd.CommandText = LecturaComoFirebird.Sql(sql, conn);
                        var p1 = cmd.CreateParameter();
                        p1.ParameterName = "@1";
                        p1.Value = id;
                        cmd.Parameters.Add(p1);
                        await using (var reader = await cmd.ExecuteReaderAsync())
                            dt.Load(reader);
                        LecturaComoFirebird.Ajustar(dt, postgres, sql);

                        // Si el SQL contiene TOTAL, agregar IMPLETRAS
                        if (dt.Columns.Contains("TOTAL") && !dt.Columns.Contains("IMPLETRAS"))
                        {
                            dt.Columns.Add("IMPLETRAS", typeof(string));
                            if (dt.Rows.Count > 0)
                            {
                                dt.Rows[0]["IMPLETRAS"] = Comunes.FuncionesComunes.ImporteEnLetras(
                                    Comunes.FuncionesComunes.NNDouble(Comunes.FuncionesComunes.NNDecimal(dt.Rows[0]["TOTAL"])));
                            }
                        }
                    }
                    catch (Exception exLayout)
                    {
                        // A failed query still adds an empty table under the same name, so the
                        // layout keeps finding its data source. The log shows at most the first
                        // 200 characters of the SQL.
                        Comunes.MyLogger.logger.Error(
                            $"GetReportDataAsync: Error ejecutando layout '{layout.Nombre}': {exLayout.Message}. SQL: {sql.Substring(0, Math.Min(200, sql.Length))}");
                        dt = new DataTable { TableName = nombreTablaLayout };
                    }
                }
                else
                {
                    Comunes.MyLogger.logger.Warning($"GetReportDataAsync: Layout '{layout.Nombre}' no tiene SQL definido, creando tabla vacía sin estructura.");
                    dt = new DataTable { TableName = nombreTablaLayout };
                }

                if (dt != null && !ds.Tables.Contains(nombreTablaLayout))
                    ds.Tables.Add(dt);
            }

            // LOGO and LOGUITO are always added above, so once execution reaches here the DataSet
            // has tables and is returned.
            return ds.Tables.Count > 0 ? ds : null;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error($"Error en GetReportDataAsync: {ex.Message}", ex);
            return null;
        }
    }

    /// <summary>
    /// Example: bool? and bool map to short, int? maps to int, and string stays string.
    /// </summary>
    internal static Type UnderlyingType(Type t)
    {
        var tipo = Nullable.GetUnderlyingType(t) ?? t;
        return tipo == typeof(bool) ? typeof(short) : tipo;
    }

    /// <summary>
    /// A layout applies when it lists no codes or when the voucher code is blank. Otherwise the
    /// list is split on commas and compared after trimming, ignoring case. Example: " FA, NC " with
    /// "nc" applies, but with "ND" it does not.
    /// </summary>
    private static bool TiposLayoutAplicaAlComprobante(string? comprobantesLayout, string? codigoCom)
    {
        if (string.IsNullOrWhiteSpace(comprobantesLayout))
            return true;
        if (string.IsNullOrWhiteSpace(codigoCom))
            return true;

        var comprobante = codigoCom.Trim();
        foreach (var codigo in comprobantesLayout.Split(','))
        {
            if (string.Equals(codigo.Trim(), comprobante, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The table name must match a case exactly, including case; each table is searched by its own
    /// key column, and no matching row or an unknown table gives "".
    /// </summary>
    private static async Task<string> ObtenerCodigoComprobanteParaReporteAsync(SabioDbContext.SabioDbContext db, string tabla, int id)
    {
        switch (tabla)
        {
            case "MOVCONTABLES":
            {
                var compro = await db.Movcontables.AsNoTracking()
                    .Where(m => m.Asient == id)
                    .Select(m => m.Compro)
                    .FirstOrDefaultAsync();
                return compro ?? "";
            }
            case "MOVNOCONTABLES":
            {
                var compro = await db.Movnocontables.AsNoTracking()
                    .Where(m => m.Numint == id)
                    .Select(m => m.Compro)
                    .FirstOrDefaultAsync();
                return compro ?? "";
            }
            case "MOV_ARTICULOS":
            case "MOVARTICULOS":
            {
                var compro = await db.Mov_Articulos.AsNoTracking()
                    .Where(m => m.Nroint == id)
                    .Select(m => m.Compro)
                    .FirstOrDefaultAsync();
                return compro ?? "";
            }
            case "CANCELATORIOS":
            {
                var compro = await db.Cancelatorios.AsNoTracking()
                    .Where(m => m.Numint == id)
                    .Select(m => m.Compro)
                    .FirstOrDefaultAsync();
                return compro ?? "";
            }
            default:
                return "";
        }
    }

    /// <summary>
    /// A type that is not numeric parses as 0 and takes the plain-string branch. Example: type "60"
    /// with "TRUE" gives 1. Type "20" with "12.5" fails the long parse and yields 12.5 as a double.
    /// Type "20" with "abc" yields null, which callers turn into DBNull. Type-40 dates parse with
    /// the current culture; decimals and doubles use the invariant culture.
    /// </summary>
    private static object? ConvertirValorEntrada(string? valdef, string? tipoEntrada)
    {
        var tipo = int.TryParse(tipoEntrada, out var parsedTipo) ? parsedTipo : 0;
        return tipo switch
        {
            // Checkbox (Campo.Tipo = 60): 1 / 0 para los parametros del SP del reporte ficha.
            60 => (valdef?.ToLower() == "true" || valdef == "1") ? 1 : 0,
            20 or 80 or 90 or 150 or 180 => string.IsNullOrEmpty(valdef) ? null :
                long.TryParse(valdef, out var vLong) ? (object)vLong :
                double.TryParse(valdef, NumberStyles.Any, CultureInfo.InvariantCulture, out var vDbl) ? (object)vDbl : null,
            240 => string.IsNullOrEmpty(valdef) ? null :
                decimal.TryParse(valdef, NumberStyles.Any, CultureInfo.InvariantCulture, out var vDec) ? vDec : null,
            40 => string.IsNullOrEmpty(valdef) ? null :
                DateTime.TryParse(valdef, out var vDate) ? vDate : null,
            _ => string.IsNullOrEmpty(valdef) ? null : valdef
        };
    }

    /// <summary>
    /// Each column whose name starts with "EV_" holds a formula per row. A decimal column with
    /// "VALOR_" in place of "EV_" is added and receives each row's result rounded to four places,
    /// or 0 when evaluation throws. If that column already exists, Columns.Add throws. The loop
    /// reads Columns.Count on each pass, so added columns are also visited, but they never start
    /// with "EV_".
    /// </summary>
    private static void AplicarColumnasEvaluadas(DataTable dt)
    {
        var evaluator = new Comunes.Evaluator();
        DataRow? currentRow = null;
        // The handler reads currentRow, which the loop sets before each evaluation, so variables
        // resolve against the row being computed. A column that is missing, null or DBNull counts
        // as 0.
        evaluator.GetVariable += delegate (string name, ref object? value)
        {
            if (currentRow != null && currentRow.Table.Columns.Contains(name) && currentRow[name] != DBNull.Value && currentRow[name] != null)
            {
                value = Comunes.FuncionesComunes.NNDecimal(currentRow[name]);
            }
            else
            {
                value = 0d;
            }
        };

        for (int i = 0; i < dt.Columns.Count; i++)
        {
            if (dt.Columns[i].ColumnName.StartsWith("EV_", StringComparison.Ordinal))
            {
                var originalColName = dt.Columns[i].ColumnName;
                var formulaColName = originalColName.Replace("EV_", "VALOR_");
                var newCol = new DataColumn(formulaColName, typeof(decimal));
                dt.Columns.Add(newCol);

                foreach (DataRow row in dt.Rows)
                {
                    currentRow = row;
                    var formula = Comunes.FuncionesComunes.NNString(row[originalColName]);
                    try
                    {
                        row[formulaColName] = Math.Round(evaluator.EvalDouble(ref formula), 4);
                    }
                    catch
                    {
                        row[formulaColName] = 0m;
                    }
                }
            }
        }
    }
}
