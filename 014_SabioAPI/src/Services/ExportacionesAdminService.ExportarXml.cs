/*
 * Builds export metadata and diagnostics for the export administration service. It compares a
 * SELECT's columns with the configured outputs to produce warnings, and it summarises index use
 * and plan reads per table. It serialises one export definition with its entries, files and
 * outputs into schema-bearing XML. It also hands out next record numbers, loads combo options from
 * a validated table name and reads the action configuration. The methods that query the database
 * each open their own context from _dbFactory using GetAlias().
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using System.Threading.Channels;
using System.Text.RegularExpressions;

namespace SabioAPI.Services;
/// <summary>Implementación del servicio de Exportaciones administrativas con acceso a base de datos.</summary>
public partial class ExportacionesAdminService : IExportacionesAdminService
    {
    /// <summary>
    /// Both sides are compared case-insensitively as sets, so duplicates collapse, and outputs with
    /// a blank Campo are ignored. Outputs missing from the columns are reported first, then columns
    /// without an output, each group sorted. COLOR_FONDO never needs an output. Example: columns
    /// {ID, NOMBRE, COLOR_FONDO} and outputs {id, PRECIO} give a warning for output 'PRECIO' and
    /// then one for column 'NOMBRE'.
    /// </summary>
    private static IEnumerable<string> CalcularWarningsColumnas(List<VistaPreviaColumnaDTO> columnas, List<SalidaExportacionDTO> salidas)
    {
        List<string> resultado = new List<string>();
        HashSet<string> columnasSet = columnas.Select(c => c.Nombre).ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> salidasSet = salidas.Select(s => s.Campo).Where(s => !string.IsNullOrWhiteSpace(s)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (string salida in salidasSet.Where(s => !columnasSet.Contains(s)).OrderBy(s => s))
            resultado.Add($"La salida '{salida}' no existe en las columnas devueltas por el SELECT.");

        foreach (string columna in columnasSet.Where(c => !salidasSet.Contains(c) && !c.Equals("COLOR_FONDO", StringComparison.OrdinalIgnoreCase)).OrderBy(c => c))
            resultado.Add($"La columna '{columna}' no tiene una salida configurada.");

        return resultado;
    }

    private static List<SqlTablaDiagnosticoDTO> CalcularDiagnosticoTablas(List<string> tablas, List<SqlIndiceTablaDTO> indices, string? plan)
    {
        // A null plan becomes empty text, so the regex calls below never receive null and simply
        // find no match.
        string planText = plan ?? string.Empty;
        return tablas
            .Select(tabla =>
            {
                // Only active indices count, and table names are matched ignoring case.
                int totalIndices = indices.Count(i => string.Equals(i.Tabla, tabla, StringComparison.OrdinalIgnoreCase) && i.Activo);
                // Any one of three checks marks a NATURAL read: the table name followed by
                // NATURAL, the table name earlier on the same plan line as NATURAL (without
                // Singleline, '.' does not cross line breaks), or the Postgres full-scan helper.
                // Regex.Escape keeps characters in the table name from acting as pattern syntax.
                bool lecturaNatural = Regex.IsMatch(planText, $@"\b{Regex.Escape(tabla)}\s+NATURAL\b", RegexOptions.IgnoreCase) ||
                                      Regex.IsMatch(planText, $@"\b{Regex.Escape(tabla)}\b.*\bNATURAL\b", RegexOptions.IgnoreCase) ||
                                      // Plan Postgres: recorrida entera sin índice usable sobre la tabla.
                                      SqlConsultaHelper.RecorridaEnteraPostgres(planText, tabla);
                // Example: two active indices plus a NATURAL read give "2 índice(s) activo(s) ·
                // lectura NATURAL". The result is sorted by table name, and an empty table list
                // yields an empty list.
                string resumen = totalIndices > 0 ? $"{totalIndices} índice(s) activo(s)" : "Sin índices activos detectados";
                if (lecturaNatural)
                    resumen += " · lectura NATURAL";

                return new SqlTablaDiagnosticoDTO
                {
                    Tabla = tabla,
                    TieneIndiceActivo = totalIndices > 0,
                    IndicesActivos = totalIndices,
                    LecturaNatural = lecturaNatural,
                    Resumen = resumen
                };
            })
            .OrderBy(t => t.Tabla)
            .ToList();
    }

public async Task<byte[]> ExportarXmlAsync(int numero)
{
    // An unknown number throws instead of producing an empty document.
    var detalle = await ObtenerDetalleAsync(numero);
    if (detalle is null)
        throw new InvalidOperationException($"No existe la exportación {numero}.");

    // Leemos el fuente del informe FastReport solo si la exportación lo tiene.
    string? fastre = detalle.TieneFastre
        ? await ObtenerFastreAsync(numero)
        : null;

    // The DataSet name becomes the XML root element. Its four tables are written in the order they
    // are added: Exportaciones, Entradas, Archivos, Salidas.
    var ds = new DataSet("ExportacionSabio");

    // ── Tabla EXPORTACIONES ───────────────────────────────────────────────
    var dtExp = new DataTable("Exportaciones");
    dtExp.Columns.Add("NUMERO",   typeof(int));
    dtExp.Columns.Add("NOMBRE",   typeof(string));
    dtExp.Columns.Add("DESCRI",   typeof(string));
    dtExp.Columns.Add("FASTRE",   typeof(string));
    dtExp.Columns.Add("SISTEMA",  typeof(bool));
    dtExp.Columns.Add("TIPREP",   typeof(int));
    dtExp.Columns.Add("PARNOC",   typeof(string));
    dtExp.Columns.Add("PARCON",   typeof(string));
    dtExp.Columns.Add("CONCHK",   typeof(bool));
    dtExp.Columns.Add("ISMODI",   typeof(bool));
    dtExp.Columns.Add("EDICAM",   typeof(string));
    dtExp.Columns.Add("COMBEXP",  typeof(bool));
    dtExp.Columns.Add("CODIFI",   typeof(string));

    // Every null in the detail is replaced by an empty string, false or 0, so each column of the
    // row holds a value.
    var rowExp = dtExp.NewRow();
    rowExp["NUMERO"]  = detalle.Numero;
    rowExp["NOMBRE"]  = detalle.Nombre ?? string.Empty;
    rowExp["DESCRI"]  = detalle.Descri ?? string.Empty;
    rowExp["FASTRE"]  = fastre ?? string.Empty;
    rowExp["SISTEMA"] = detalle.Sistema ?? false;
    rowExp["TIPREP"]  = detalle.Tiprep ?? 0;
    rowExp["PARNOC"]  = detalle.Parnoc ?? string.Empty;
    rowExp["PARCON"]  = detalle.Parcon ?? string.Empty;
    rowExp["CONCHK"]  = detalle.Conchk ?? false;
    rowExp["ISMODI"]  = detalle.Ismodi ?? false;
    rowExp["EDICAM"]  = detalle.Edicam ?? string.Empty;
    rowExp["COMBEXP"] = detalle.Combexp ?? false;
    rowExp["CODIFI"]  = detalle.Codificacion ?? string.Empty;
    // ObtenerAccionesAsync opens a separate context. A null result is replaced by an empty DTO, so
    // AgregarAccionesAlXml always receives an object.
    var accionesXml = await ObtenerAccionesAsync(numero);
    // It gets both the table and the pending row before Rows.Add, so anything it does to either is
    // already in place when the row is added.
    AgregarAccionesAlXml(dtExp, rowExp, accionesXml ?? new AccionesEsquemaDTO(), detalle.Web);

    dtExp.Rows.Add(rowExp);
    ds.Tables.Add(dtExp);

    // ── Tabla ENTRADAS ────────────────────────────────────────────────────
    var dtEnt = new DataTable("Entradas");
    dtEnt.Columns.Add("NUMERO",   typeof(int));
    dtEnt.Columns.Add("NUMEXP",   typeof(int));
    dtEnt.Columns.Add("NOMBRE",   typeof(string));
    dtEnt.Columns.Add("KEY",      typeof(string));
    dtEnt.Columns.Add("TIPO",     typeof(string));
    dtEnt.Columns.Add("TABLAFO",  typeof(string));
    dtEnt.Columns.Add("CAMPFO",   typeof(string));
    dtEnt.Columns.Add("OPCION",   typeof(bool));
    dtEnt.Columns.Add("VALDEF",   typeof(string));
    dtEnt.Columns.Add("CONFIGWEB",typeof(string));

    foreach (var entrada in detalle.Entradas)
    {
        var row = dtEnt.NewRow();
        row["NUMERO"]   = entrada.Numero;
        row["NUMEXP"]   = entrada.Numexp;
        row["NOMBRE"]   = entrada.Nombre  ?? string.Empty;
        row["KEY"]      = entrada.Key     ?? string.Empty;
        row["TIPO"]     = entrada.Tipo    ?? string.Empty;
        row["TABLAFO"]  = entrada.Tablafo ?? string.Empty;
        row["CAMPFO"]   = entrada.Campfo  ?? string.Empty;
        row["OPCION"]   = entrada.Opcion  ?? false;
        row["VALDEF"]   = entrada.Valdef ?? string.Empty;
        // A null result from ConfigWebJson.Escribir is stored as an empty string.
        row["CONFIGWEB"] = ConfigWebJson.Escribir(entrada.Web) ?? string.Empty;
        dtEnt.Rows.Add(row);
    }

    ds.Tables.Add(dtEnt);

    // ── Tabla ARCHIVOS ────────────────────────────────────────────────────
    var dtArc = new DataTable("Archivos");
    dtArc.Columns.Add("NUMERO", typeof(int));
    dtArc.Columns.Add("NUMEXP", typeof(int));
    dtArc.Columns.Add("NOMBRE", typeof(string));
    dtArc.Columns.Add("ARCHIV", typeof(string));
    dtArc.Columns.Add("TIPO",   typeof(int));
    dtArc.Columns.Add("SQL",    typeof(string));
    dtArc.Columns.Add("SEPARA", typeof(string));
    dtArc.Columns.Add("SINCAB", typeof(bool));

    // ── Tabla SALIDAS ─────────────────────────────────────────────────────
    var dtSal = new DataTable("Salidas");
    dtSal.Columns.Add("NUMERO", typeof(int));
    dtSal.Columns.Add("NUMDET", typeof(int));
    dtSal.Columns.Add("CAMPO",   typeof(string));
    dtSal.Columns.Add("ORDEN",  typeof(int));
    dtSal.Columns.Add("NOMBRE", typeof(string));
    dtSal.Columns.Add("TIPO",    typeof(string));
    dtSal.Columns.Add("DESDE",  typeof(int));
    dtSal.Columns.Add("HASTA",   typeof(int));
    dtSal.Columns.Add("FORMAT",  typeof(string));
    dtSal.Columns.Add("CONFIGWEB",typeof(string));

    foreach (var archivo in detalle.Archivos)
    {
        var row = dtArc.NewRow();
        row["NUMERO"] = archivo.Numero;
        row["NUMEXP"] = archivo.Numexp;
        row["NOMBRE"] = archivo.Nombre  ?? string.Empty;
        row["ARCHIV"] = archivo.Archiv  ?? string.Empty;
        // Tipo is copied without a fallback, unlike the other columns.
        row["TIPO"]   = archivo.Tipo;
        row["SQL"]    = archivo.Sql     ?? string.Empty;
        row["SEPARA"] = archivo.Separa  ?? string.Empty;
        row["SINCAB"] = archivo.Sincab  ?? false;
        dtArc.Rows.Add(row);

        foreach (var salida in archivo.Salidas)
        {
            var rowS = dtSal.NewRow();
            rowS["NUMERO"] = salida.Numero;
            // No DataRelation is defined, so outputs are linked to their file only through this
            // NUMDET value.
            rowS["NUMDET"]  = salida.Numdet;       // FK hacia DETEXPORTACIONES
            rowS["CAMPO"]   = salida.Campo ?? string.Empty;
            rowS["ORDEN"]  = salida.Orden ?? 0;
            rowS["NOMBRE"] = salida.Nombre ?? string.Empty;
            rowS["TIPO"]    = salida.Tipo ?? string.Empty;
            rowS["DESDE"]  = salida.Desde ?? 0;
            rowS["HASTA"]   = salida.Hasta ?? 0;
            rowS["FORMAT"]  = salida.Format  ?? string.Empty;
            rowS["CONFIGWEB"] = ConfigWebJson.Escribir(salida.Web) ?? string.Empty;
            dtSal.Rows.Add(rowS);
        }
    }

    // These tables are added only after the loop, which places them after Exportaciones and
    // Entradas in the output.
    ds.Tables.Add(dtArc);
    ds.Tables.Add(dtSal);

    using var stream = new MemoryStream();
    // WriteSchema embeds an inline XSD, so a reader can restore the column types as well as the
    // values.
    ds.WriteXml(stream, XmlWriteMode.WriteSchema);
    // ToArray returns a copy of the buffer that stays valid after the stream is disposed.
    return stream.ToArray();
}

    private static async Task<int> ObtenerSiguienteNumero(SabioDbContext.SabioDbContext db)
    {
        // The database maximum is combined with entities already tracked in this context but not
        // yet saved, so several new rows added in one unit of work get distinct numbers. Example:
        // database max 40 and a local 41 give 42. An empty table and an empty Local set both fall
        // back to 0, giving 1.
        int max = await db.Exportaciones.AsNoTracking().MaxAsync(e => (int?)e.Numero) ?? 0;
        int maxLocal = db.Exportaciones.Local.Max(e => (int?)e.Numero) ?? 0;
        return Math.Max(max, maxLocal) + 1;
    }

    private static async Task<int> ObtenerSiguienteNumeroEntrada(SabioDbContext.SabioDbContext db)
    {
        // Same rule as ObtenerSiguienteNumero, applied to the entries table.
        int max = await db.Entradaexportaciones.AsNoTracking().MaxAsync(e => (int?)e.Numero) ?? 0;
        int maxLocal = db.Entradaexportaciones.Local.Max(e => (int?)e.Numero) ?? 0;
        return Math.Max(max, maxLocal) + 1;
    }

    private static async Task<int> ObtenerSiguienteNumeroArchivo(SabioDbContext.SabioDbContext db)
    {
        // Same rule, applied to the file detail table.
        int max = await db.Detexportaciones.AsNoTracking().MaxAsync(d => (int?)d.Numero) ?? 0;
        int maxLocal = db.Detexportaciones.Local.Max(d => (int?)d.Numero) ?? 0;
        return Math.Max(max, maxLocal) + 1;
    }

    private static async Task<int> ObtenerSiguienteNumeroSalida(SabioDbContext.SabioDbContext db)
    {
        // Same rule, applied to the outputs table.
        int max = await db.Salidaexportaciones.AsNoTracking().MaxAsync(s => (int?)s.Numero) ?? 0;
        int maxLocal = db.Salidaexportaciones.Local.Max(s => (int?)s.Numero) ?? 0;
        return Math.Max(max, maxLocal) + 1;
    }

    public async Task<List<SelectOption>> GetOpcionesComboAsync(string tablafo, string campfo, int limitarA = 0)
    {
        // A blank table name, a name with characters outside letters, digits and underscore, or a
        // table the caller may not read all yield an empty list rather than an error.
        if (string.IsNullOrWhiteSpace(tablafo)) return new List<SelectOption>();
        
        // Both names are interpolated into the SQL text, so only this character set is accepted.
        // The field may be blank.
        if (!System.Text.RegularExpressions.Regex.IsMatch(tablafo, "^[A-Za-z0-9_]+$") ||
            (!string.IsNullOrWhiteSpace(campfo) && !System.Text.RegularExpressions.Regex.IsMatch(campfo, "^[A-Za-z0-9_]+$")))
        {
            return new List<SelectOption>(); 
        }

        string alias = GetAlias();
        await using var db = _dbFactory.CreateDbContext(alias);

        // The permission check runs on the same context whose connection is reused below.
        var canReadTable = await PuedeLeerTablaDeFiltroAsync(db, tablafo!, campfo);
        if (!canReadTable)
            return new List<SelectOption>();

        var connection = db.Database.GetDbConnection();
        // The connection is opened only if it is not already open.
        if (connection.State != ConnectionState.Open) await connection.OpenAsync();

        // With a field the query selects NUMERO and that field. Without one it selects every
        // column, and ORDER BY 2 then sorts by the table's second column.
        string selectFields = string.IsNullOrWhiteSpace(campfo) ? "*" : $"NUMERO, {campfo}";

        bool postgres = LecturaComoFirebird.EsPostgres(connection);
        // Firebird limits rows with FIRST after SELECT and Postgres with LIMIT at the end. Zero or
        // a negative value means no limit. Example with 10 on Firebird: "SELECT FIRST 10 NUMERO, X
        // FROM T ORDER BY 2". On Postgres the same query ends in "LIMIT 10" instead.
        string firstClause = limitarA > 0 && !postgres ? $"FIRST {limitarA} " : string.Empty;

        var result = new List<SelectOption>();
        try
        {
            // The table name is upper-cased before it goes into the SQL.
            string sql = $"SELECT {firstClause}{selectFields} FROM {tablafo.ToUpper()} ORDER BY 2";
            
            if (limitarA > 0 && postgres) sql += $" LIMIT {limitarA}";

            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            using var reader = await cmd.ExecuteReaderAsync();
            int colCount = reader.FieldCount;
            while (await reader.ReadAsync())
            {
                // With two or more columns, the first is the key and the second the label, and any
                // further columns are ignored. A null label falls back to the key.
                if (colCount >= 2)
                {
                    string clave = reader.IsDBNull(0) ? "" : LecturaComoFirebird.Valor(reader.GetValue(0), postgres).ToString() ?? "";
                    string espanol = reader.IsDBNull(1) ? clave : LecturaComoFirebird.Valor(reader.GetValue(1), postgres).ToString() ?? "";
                    result.Add(new SelectOption(clave, espanol));
                }
                else
                {
                    // A single-column result uses the same value as both key and label.
                    string valor = reader.IsDBNull(0) ? "" : LecturaComoFirebird.Valor(reader.GetValue(0), postgres).ToString() ?? "";
                    result.Add(new SelectOption(valor, valor));
                }
            }
        }
        catch (Exception ex) { MyLogger.logger.Warning(ex, "GetOpcionesComboAsync tablafo={Tablafo} campfo={Campfo}", tablafo, campfo); }
        
        // When an exception was logged, this still returns the options read before the failure.
        return result;
    }

    /// <summary>Obtiene las acciones HTTP y SQL configuradas en EXPORTACIONES.</summary>
    public async Task<AccionesEsquemaDTO?> ObtenerAccionesAsync(int numero)
    {
        // A separate context is used for each call. The result is null when no export has that
        // number.
        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(GetAlias());
        return await db.Exportaciones
            .AsNoTracking()
            .Where(e => e.Numero == numero)
            .Select(e => new AccionesEsquemaDTO
            {
                Parbt1 = e.Parbt1,
                Sqlbt1 = e.Sqlbt1,
                Presql1 = e.Presql1,
                Possql1 = e.Possql1,
                Parbt2 = e.Parbt2,
                Sqlbt2 = e.Sqlbt2,
                Presql2 = e.Presql2,
                Possql2 = e.Possql2,
                Parbt3 = e.Parbt3,
                Sqlbt3 = e.Sqlbt3,
                Presql3 = e.Presql3,
                Possql3 = e.Possql3,
                UrlPostLogin = e.Url_Post_Login,
                JsonPostLogin = e.Json_Post_Login,
                JsonModelPost = e.Json_Model_Post,
                UrlPostTable = e.Url_Post_Table,
                RowsPerPage = e.Rows_Per_Page,
                KeyHeaderToken = e.Key_Header_Token,
                Cron = e.Cron,
            })
            .FirstOrDefaultAsync();
    }
}
