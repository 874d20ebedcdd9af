/*
 * Builds listing-style notices for scheduled automations. Subclasses supply the query, the detail
 * text and the catalogue metadata; the shared code turns the resulting AvisoListado into a mail
 * subject, an HTML body and an optional Excel attachment. CatalogoAsync and DescribirAsync report
 * whether the template applies and whether the user may see it: the company check comes first,
 * then permissions, and root users skip the permission check. ArmarAsync runs the subclass query
 * for the shift's date and hands the result to Armar, which feeds both Cuerpo and Excel from the
 * same columns and rows. The mail formats values with the es-AR culture, while Excel cells store
 * invariant values and rely on cell styles for display.
 */
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using System.Globalization;
using System.IO;
using System.Text;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Una automatizacion que solo AVISA un listado: arma el resumen, un Excel con el detalle y un
/// mail. Lo que cambia entre un aviso y otro es la consulta y el detalle que describe el aviso.
/// </summary>
public abstract partial class AccionAvisoListado : IAutomatizacionAccion
{
    /// <summary>
    /// Shared culture for everything shown in the mail, so dates read dd/MM/yyyy and amounts use
    /// '.' for thousands and ',' for decimals.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    private readonly ISabioDbContextFactory _dbFactory;
    /// <summary>
    /// Keys are compared ordinally and ignoring case.
    /// </summary>
    private readonly Dictionary<string, List<string>> _casos;

    protected AccionAvisoListado(ISabioDbContextFactory dbFactory)
    {
        _dbFactory = dbFactory;
        _casos = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Goes out as the catalogue item's Codigo, identifying the template.
    /// </summary>
    public abstract string Plantilla { get; }
    protected abstract string Nombre { get; }
    protected abstract string Descripcion { get; }
    protected abstract string Icono { get; }
    protected abstract string[] Formularios { get; }
    /// <summary>
    /// Inserted into the permission message after "permiso para ver", so it should read as the
    /// screens the user lacks access to.
    /// </summary>
    protected abstract string NombrePantallas { get; }

    /// la etiqueta del horizonte del aviso; null si no lleva.
    protected virtual string? EtiquetaHorizonte => null;
    /// la etiqueta del porcentaje del aviso; null si no lleva.
    protected virtual string? EtiquetaPorcentaje => null;

    public async Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario)
    {
        // EsAviso is fixed to true for every listing notice; the rest comes from the subclass's
        // abstract and virtual members.
        AutomatizacionPlantillaDTO item = new()
        {
            Codigo = Plantilla,
            Nombre = Nombre,
            Descripcion = Descripcion,
            Icono = Icono,
            EtiquetaHorizonte = EtiquetaHorizonte,
            EtiquetaPorcentaje = EtiquetaPorcentaje,
            EsAviso = true
        };
        // The ?? only awaits the permission check when the company check returned null, so a
        // company-level reason always wins over a missing permission.
        item.NoAplica = await NoAplicaEnEmpresaAsync(alias) ?? await SinPermisoAsync(alias, usuario, "No tenés");
        // Aplica is true only when neither check produced a reason.
        item.Aplica = item.NoAplica == null;
        return item;
    }

    public async Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario)
    {
        // A blank configured name falls back to the template name; ArmarAsync applies the same
        // fallback, so the description and the mail title match.
        string titulo = string.IsNullOrWhiteSpace(config.Nombre) ? Nombre : config.Nombre.Trim();
        string detalle = Detalle(config);
        // Here the message names the user ("<Nombre> no tiene permiso…"), while the catalogue uses
        // "No tenés" to address the viewer.
        string? sinPermiso = await SinPermisoAsync(alias, usuario, usuario.Nombre + " no tiene");
        return new AutomatizacionDescripcion(titulo, detalle, null, sinPermiso);
    }

    public async Task<AutomatizacionArmado> ArmarAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
    {
        // Only the date part of the shift is passed as "hoy", so queries do not depend on the time
        // the shift fires.
        AvisoListado listado = await ConsultarAsync(alias, config, turno.Date, ct);
        return Armar(string.IsNullOrWhiteSpace(config.Nombre) ? Nombre : config.Nombre.Trim(),
                     Detalle(config), listado, config, turno, prueba);
    }

    protected abstract string Detalle(AutomatizacionConfigDTO config);
    protected abstract Task<AvisoListado> ConsultarAsync(string alias, AutomatizacionConfigDTO config, DateTime hoy, CancellationToken ct);

    /// por que en esta empresa de la cuenta no corresponde esta automatizacion --
    /// es un estado normal: el catalogo la muestra apagada en vez de fallar.
    protected virtual Task<string?> NoAplicaEnEmpresaAsync(string alias) => Task.FromResult<string?>(null);

    /// <summary>
    /// Each call asks the factory for a context bound to the account alias given.
    /// </summary>
    protected SabioDbContext.SabioDbContext Db(string alias) => _dbFactory.CreateDbContext(alias);

    /// <summary>
    /// A null text is encoded as an empty string instead of throwing.
    /// </summary>
    internal static string HtmlEncode(string t) => System.Net.WebUtility.HtmlEncode(t ?? string.Empty);

    private async Task<string?> SinPermisoAsync(string alias, AutomatizacionUsuario usuario, string sujeto)
    {
        // Root users skip the lookup and are always allowed.
        if (usuario.EsRoot) return null;
        List<string> casos = await CasosAsync(alias);
        // One permitted case out of the list is enough. An empty list leaves no case to match, so
        // the message is returned.
        return casos.Any(usuario.Puede) ? null :
            sujeto + " permiso para ver " + NombrePantallas + ": pedile al administrador el acceso.";
    }

    // ============================================================
    //  Armado del aviso: el cuerpo del mail y el adjunto Excel.
    // ============================================================

    private const int MaxFilasMail = 40;

    internal static AutomatizacionArmado Armar(string titulo, string detalle, AvisoListado listado, AutomatizacionConfigDTO config, DateTime turno, bool prueba)
    {
        // With no rows there is no attachment name. Otherwise it is the cleaned title plus the
        // shift date in yyyy-MM-dd form and the .xlsx extension.
        string? adjunto = listado.Filas.Count == 0 ? null : $"{NombreArchivo(titulo)} {turno:yyyy-MM-dd}.xlsx";
        // A custom subject replaces the generated one entirely. For example, a title "Cobros" with
        // zero rows and no custom subject gives "Cobros: nada para hoy", and in test mode
        // "[Prueba] Cobros: nada para hoy".
        AutomatizacionArmado arm = new()
        {
            Asunto = (prueba ? "[Prueba] " : string.Empty) +
                (string.IsNullOrWhiteSpace(config.Asunto) ? titulo + ": " + (listado.Filas.Count == 0 ? "nada para hoy" : listado.Resumen) : config.Asunto.Trim()),
            Html = Cuerpo(titulo, detalle, listado, config.Mensaje, prueba),
            Adjuntos = listado.Filas.Count == 0 ? Array.Empty<AgendaAdjunto>() : new[] { new AgendaAdjunto(adjunto!, Excel(listado), null) },
            SinNovedades = listado.Filas.Count == 0
        };
        return arm;
    }

    /// las filas del listado como TABLA en el cuerpo (hasta MaxFilasMail): el detalle completo
    /// va en el Excel adjunto. Cada dato pasa por HtmlEncode.
    private static string Cuerpo(string titulo, string detalle, AvisoListado l, string? mensaje, bool prueba)
    {
        StringBuilder html = new("<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;max-width:760px;'>");
        if (prueba) html.Append("<p style='padding:8px 10px;background:#fff7e0;border:1px solid #f0d58a;border-radius:6px;'>Esto es una <strong>prueba</strong> del aviso.</p>");
        // The message is encoded before "\n" becomes "<br/>", so the inserted tags are not escaped
        // while any markup the user typed is.
        if (!string.IsNullOrWhiteSpace(mensaje)) html.Append("<p>").Append(HtmlEncode(mensaje).Replace("\n", "<br/>")).Append("</p>");
        html.Append("<h2 style='font-size:17px;margin:12px 0 2px;'>").Append(HtmlEncode(titulo)).Append("</h2>");
        html.Append("<p style='margin:0 0 12px;color:#666;'>").Append(HtmlEncode(detalle)).Append(".</p>");
        // The empty case returns early with a closed div and no table.
        if (l.Filas.Count == 0) return html.Append("<p style='padding:10px 12px;background:#f3f4f6;border-radius:8px;'>No hay nada para hoy.</p></div>").ToString();
        html.Append("<p style='margin:0 0 10px;font-size:15px;'><strong>").Append(HtmlEncode(l.Resumen)).Append("</strong></p>");
        html.Append("<table style='border-collapse:collapse;width:100%;font-size:13px;'><tr>");
        // Amount and number headers are right-aligned to sit over their values.
        foreach (AvisoColumna c in l.Columnas)
            html.Append("<th style='text-align:").Append(Derecha(c) ? "right" : "left").Append(";padding:6px 8px;border-bottom:2px solid #ddd;color:#555;font-weight:600;'>").Append(HtmlEncode(c.Nombre)).Append("</th>");
        html.Append("</tr>");
        // Only the first MaxFilasMail rows reach the mail body; the Excel attachment carries all
        // of them.
        foreach (object?[] fila in l.Filas.Take(MaxFilasMail))
        {
            html.Append("<tr>");
            // The loop runs over the columns, not the row: a short row gets empty cells, and
            // values beyond the column count are dropped.
            for (int i = 0; i < l.Columnas.Count; i++)
                html.Append("<td style='padding:5px 8px;border-bottom:1px solid #eee;text-align:").Append(Derecha(l.Columnas[i]) ? "right" : "left").Append(";white-space:nowrap;'>").Append(HtmlEncode(Formatear(i < fila.Length ? fila[i] : null, l.Columnas[i].Tipo))).Append("</td>");
            html.Append("</tr>");
        }
        html.Append("</table>");
        // With 55 rows this reads "Se muestran 40 de 55. El detalle completo…"; with 40 or fewer
        // only the second sentence appears.
        html.Append("<p style='margin:10px 0 0;color:#666;font-size:12px;'>").Append(l.Filas.Count > MaxFilasMail ? $"Se muestran {MaxFilasMail} de {l.Filas.Count}. " : string.Empty).Append("El detalle completo va en el Excel adjunto.</p></div>");
        return html.ToString();
    }

    private static bool Derecha(AvisoColumna c) => c.Tipo is AvisoTipoColumna.Importe or AvisoTipoColumna.Numero;

    /// <summary>
    /// The DateTime arm must stay above IFormattable, which DateTime also implements. Importe
    /// values get N2, so 1234.5 shows as "1.234,50". Other numbers, including decimals in Numero
    /// columns, use general formatting in es-AR.
    /// </summary>
    private static string Formatear(object? v, AvisoTipoColumna tipo) => v switch
    {
        null => string.Empty,
        DateTime fecha => fecha.ToString("dd/MM/yyyy", Ar),
        decimal dec when tipo == AvisoTipoColumna.Importe => dec.ToString("N2", Ar),
        double dbl when tipo == AvisoTipoColumna.Importe => dbl.ToString("N2", Ar),
        IFormattable num => num.ToString(null, Ar),
        _ => v.ToString() ?? string.Empty
    };

    /// El Excel con el detalle completo del listado, con OpenXML.
    private static byte[] Excel(AvisoListado l)
    {
        using MemoryStream ms = new();
        // The document is disposed at the end of this block, before ms.ToArray, so the package is
        // fully written to the stream before its bytes are read.
        using (DocumentFormat.OpenXml.Packaging.SpreadsheetDocument wb = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(ms, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            DocumentFormat.OpenXml.Packaging.WorkbookPart wbp = wb.AddWorkbookPart();
            wbp.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
            DocumentFormat.OpenXml.Packaging.WorkbookStylesPart stp = wbp.AddNewPart<DocumentFormat.OpenXml.Packaging.WorkbookStylesPart>();
            // Cell formats are referenced by position: 0 is the default, 1 is the bold header
            // font, 2 is the custom date format 164 and 3 uses number format 4. Each Count matches
            // the number of children given.
            stp.Stylesheet = new DocumentFormat.OpenXml.Spreadsheet.Stylesheet(
                new DocumentFormat.OpenXml.Spreadsheet.NumberingFormats(new DocumentFormat.OpenXml.Spreadsheet.NumberingFormat { NumberFormatId = 164, FormatCode = "dd/mm/yyyy" }) { Count = 1 },
                new DocumentFormat.OpenXml.Spreadsheet.Fonts(new DocumentFormat.OpenXml.Spreadsheet.Font(), new DocumentFormat.OpenXml.Spreadsheet.Font(new DocumentFormat.OpenXml.Spreadsheet.Bold())) { Count = 2 },
                new DocumentFormat.OpenXml.Spreadsheet.Fills(new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.None }), new DocumentFormat.OpenXml.Spreadsheet.Fill(new DocumentFormat.OpenXml.Spreadsheet.PatternFill { PatternType = DocumentFormat.OpenXml.Spreadsheet.PatternValues.Gray125 })) { Count = 2 },
                new DocumentFormat.OpenXml.Spreadsheet.Borders(new DocumentFormat.OpenXml.Spreadsheet.Border()) { Count = 1 },
                // el 0 del cellXfs es el formato por defecto, sin nada aplicado
                new DocumentFormat.OpenXml.Spreadsheet.CellFormats(new DocumentFormat.OpenXml.Spreadsheet.CellFormat(), new DocumentFormat.OpenXml.Spreadsheet.CellFormat { FontId = 1, ApplyFont = true }, new DocumentFormat.OpenXml.Spreadsheet.CellFormat { NumberFormatId = 164, ApplyNumberFormat = true }, new DocumentFormat.OpenXml.Spreadsheet.CellFormat { NumberFormatId = 4, ApplyNumberFormat = true }) { Count = 4 }
            );
            DocumentFormat.OpenXml.Packaging.WorksheetPart wsp = wbp.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
            DocumentFormat.OpenXml.Spreadsheet.SheetData sd = new();
            wsp.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sd);
            // The single sheet, "Datos", is linked to its worksheet part through the relationship
            // id of that part.
            wbp.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets()).Append(
                new DocumentFormat.OpenXml.Spreadsheet.Sheet { Id = wbp.GetIdOfPart(wsp), SheetId = 1, Name = "Datos" });
            DocumentFormat.OpenXml.Spreadsheet.Row cabecera = new();
            foreach (AvisoColumna c in l.Columnas)
                cabecera.Append(new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(c.Nombre), StyleIndex = 1 });
            sd.Append(cabecera);
            foreach (object?[] fila in l.Filas)
            {
                DocumentFormat.OpenXml.Spreadsheet.Row r = new();
                // Every row is padded or cut to the column count, just as in the mail table, so
                // the filter range stays rectangular.
                for (int col = 0; col < l.Columnas.Count; col++)
                    r.Append(Celda(col < fila.Length ? fila[col] : null));
                sd.Append(r);
            }
            DocumentFormat.OpenXml.Spreadsheet.Worksheet ws = wsp.Worksheet!;
            // The filter covers the header plus all rows. For example, 3 columns and 5 rows give
            // "A1:C6".
            ws.Append(new DocumentFormat.OpenXml.Spreadsheet.AutoFilter { Reference = "A1:" + Columna(l.Columnas.Count) + (l.Filas.Count + 1) });
        }
        return ms.ToArray();
    }

    private static DocumentFormat.OpenXml.Spreadsheet.Cell Celda(object? v)
    {
        switch (v)
        {
            case DateTime fecha:
                // Dates are stored as OLE Automation serial numbers with style 2, so Excel shows
                // them as dd/mm/yyyy and can still sort them as dates.
                return new DocumentFormat.OpenXml.Spreadsheet.Cell { CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(fecha.ToOADate().ToString(CultureInfo.InvariantCulture)), StyleIndex = 2 };
            case decimal dec:
                // Invariant culture keeps '.' as the decimal separator that the cell value needs;
                // style 3 applies the number format.
                return new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(dec.ToString(CultureInfo.InvariantCulture)), StyleIndex = 3 };
            case double dbl:
                return new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(dbl.ToString(CultureInfo.InvariantCulture)), StyleIndex = 3 };
            case int or long or short:
                // Integers get a numeric cell with no style.
                return new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(Convert.ToString(v, CultureInfo.InvariantCulture)!) };
            case null:
                // A null still yields an empty cell, so later values stay in their columns.
                return new DocumentFormat.OpenXml.Spreadsheet.Cell();
            default:
                // Anything else, including strings, is written as text.
                return new DocumentFormat.OpenXml.Spreadsheet.Cell { DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String, CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(v.ToString() ?? string.Empty) };
        }
    }

    /// 1 -> A, 27 -> AA
    private static string Columna(int n)
    {
        string letras = string.Empty;
        // This is bijective base 26: decrementing first maps 1..26 to A..Z. For 28, n becomes 27,
        // giving 'B', then n = 1, decrements to 0, giving 'A', so the result is "AB". Zero or
        // negative input returns an empty string.
        while (n > 0) { n--; letras = (char)('A' + n % 26) + letras; n /= 26; }
        return letras;
    }

    /// el nombre del archivo sin los caracteres que no admite el sistema, hasta 60 caracteres
    private static string NombreArchivo(string nombre)
    {
        // Each character the platform rejects in file names becomes a space, and the result is
        // then trimmed.
        string limpio = new string([.. nombre.Select(c => Path.GetInvalidFileNameChars().AsSpan().Contains(c) ? ' ' : c)]).Trim();
        // Cut to the first 60 characters so long titles still produce a usable attachment name.
        return limpio.Length <= 60 ? limpio : limpio[..60];
    }

    /// <summary>
    /// Formats an amount as money text in es-AR, e.g. 1234.5 becomes "$ 1.234,50".
    /// </summary>
    protected static string Plata(decimal importe) => "$ " + importe.ToString("N2", Ar);
}
