using System.Data;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace SabioAPI.SabioIA.Services;

/// <summary>
/// Converts uploaded files, received as base64 plus a file name, into text for the model. Failures
/// become bracketed error strings rather than exceptions, so callers always receive a string.
/// </summary>
public class FileProcessorService
{
    private const double MaxCompressionRatio = 200;
    private const int DefaultMaxZipBytes = 30 * 1024 * 1024;

    private readonly ISabioIAAppSettingsService _settings;

    public FileProcessorService(ISabioIAAppSettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Dispatch is by the file name's extension only, lowercased, so ".PDF" and ".pdf" behave
    /// alike. Invalid base64 or an unsupported extension is caught below and returned as "[Error al
    /// procesar archivo ...]" text.
    /// </summary>
    public string ExtractText(string base64Content, string fileName)
    {
        try
        {
            var fileBytes = Convert.FromBase64String(base64Content);
            var extension = Path.GetExtension(fileName).ToLowerInvariant();

            return extension switch
            {
                ".pdf" => ExtractTextFromPdf(fileBytes),
                ".txt" => ExtractTextFromTxt(fileBytes),
                ".md" => ExtractTextFromMarkdown(fileBytes),
                ".csv" => ExtractTextFromCsv(fileBytes),
                ".xlsx" => ExtractTextFromExcel(fileBytes),
                ".xls" => ExtractTextFromExcel(fileBytes),
                ".docx" => ExtractTextFromWord(fileBytes),
                ".doc" => ExtractTextFromWordLegacy(fileBytes),
                ".json" => ExtractTextFromJson(fileBytes),
                ".xml" => ExtractTextFromXml(fileBytes),
                ".html" => ExtractTextFromHtml(fileBytes),
                ".htm" => ExtractTextFromHtml(fileBytes),
                ".zip" => ExtractTextFromZip(fileBytes),
                _ => throw new NotSupportedException($"Tipo de archivo no soportado: {extension}")
            };
        }
        catch (Exception ex)
        {
            return $"[Error al procesar archivo {fileName}: {ex.Message}]";
        }
    }

    private string ExtractTextFromPdf(byte[] fileBytes)
    {
        var textBuilder = new StringBuilder();

        try
        {
            using var stream = new MemoryStream(fileBytes);

            using var document = UglyToad.PdfPig.PdfDocument.Open(stream);

            textBuilder.AppendLine("Documento PDF detectado");
            textBuilder.AppendLine($"Total de páginas: {document.NumberOfPages}");

            foreach (var page in document.GetPages())
            {
                textBuilder.AppendLine($"\n### Página {page.Number}");

                var contentOrderText =
                    UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page, true);

                textBuilder.AppendLine(contentOrderText);
            }
        }
        catch (Exception ex)
        {
            textBuilder.AppendLine($"Error procesando PDF: {ex.Message}");
        }

        return textBuilder.ToString();
    }

    private string ExtractTextFromTxt(byte[] fileBytes)
    {
        var text = Encoding.UTF8.GetString(fileBytes);
        // U+FFFD in the decoded text means some bytes were not valid UTF-8. Latin1 maps every byte
        // to a character, so the re-decode never loses data, only possibly misreads it.
        if (text.Contains('�'))
        {
            // Fallback para Latin1 si UTF8 falla.
            try
            {
                text = Encoding.Latin1.GetString(fileBytes);
            }
            catch
            {
                text = Encoding.ASCII.GetString(fileBytes);
            }
        }

        return text;
    }

    // Topes anti zip-bomba: se controla el descomprimido REAL leído del stream (no el Length declarado en
    // el encabezado del .zip, que un atacante podría falsear). El tope total sale de la configuración
    // (MaxBytesZipDescomprimido); la proporción compresa→claro es la guarda clásica contra bombas
    // pequeñísimas en disco que se inflan enorme.
    private string ExtractTextFromZip(byte[] fileBytes)
    {
        // Tope del volumen total descomprimido configurado en appsettings.
        int maxTotalBytes = TopeZipDescomprimido();

        try
        {
            using var outerMs = new MemoryStream(fileBytes);
            using var archive = new ZipArchive(outerMs, ZipArchiveMode.Read);

            // 1) Chequeo barato sobre los datos declarados: descarta entradas malformadas y zip bombs
            // obvias antes de leer un solo byte. OJO: esto solo mira Length/CompressedLength, que es lo
            // que DICE el encabezado; por eso abajo se re-chequea con el volumen REAL leído del stream.
            long declaredTotal = 0;
            // A negative Length is rejected first so that it cannot reduce declaredTotal and slip
            // past the total check below.
            foreach (var entry in archive.Entries)
            {
                if (entry.Length < 0)
                {
                    // Rechazo defensivo: no debería pasar, pero se corta igual por las dudas.
                    return "[Error al procesar archivo zip: entrada con tamaño inválido.]";
                }

                // The ratio test only applies to entries declaring more than 1 MiB, so small,
                // highly compressible text files are not rejected. For example, 2 MiB declared
                // from 5 KB compressed is about 419x, which exceeds 200 and is refused.
                if (entry.CompressedLength > 0 && entry.Length > 1_048_576 &&
                    (double)entry.Length / entry.CompressedLength > MaxCompressionRatio)
                {
                    return
                        $"[Error al procesar archivo zip: una entrada se expande más de {MaxCompressionRatio:0} veces " +
                        "(protección contra zip bomba).]";
                }

                // This sum of declared sizes is checked against the same cap as the real bytes
                // read later, so an honest oversized archive fails before any decompression.
                declaredTotal += entry.Length;
                if (declaredTotal > maxTotalBytes)
                {
                    return
                        $"[Error al procesar archivo zip: al descomprimir supera los {FormatoMb(maxTotalBytes)} " +
                        "(protección contra zip bomba).]";
                }
            }

            // Directory entries (empty Name), macOS resource-fork folders and dot-files are
            // dropped. The listing count and the processing loop both use this filtered list.
            var entries = archive.Entries
                .Where(e => !string.IsNullOrEmpty(e.Name) &&
                            !e.FullName.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase) &&
                            !e.Name.StartsWith('.'))
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine("Archivo ZIP");
            sb.AppendLine($"Entradas: {entries.Count}");

            // Only the first 80 names are listed, with a count of the rest, to keep the header
            // bounded for archives with many files.
            const int maxListado = 80;
            foreach (var e in entries.Take(maxListado))
            {
                sb.Append("- ").Append(e.FullName).Append(" (").Append(FormatoPeso(e.Length)).AppendLine(")");
            }

            if (entries.Count > maxListado)
                sb.AppendLine($"- … y {entries.Count - maxListado} más");

            sb.AppendLine();

            int procesados = 0;
            // Volumen REAL descomprimido leído del stream (bytes extraídos). Es la guarda real, ya que el
            // Length declarado se puede falsear.
            long sumaReal = 0;
            foreach (var entry in entries)
            {
                // Stops after 30 extracted entries or once the output reaches 200,000 characters.
                // The size check runs before each entry, so the last entry appended can push it
                // past that length.
                if (procesados >= 30 || sb.Length >= 200_000)
                    break;

                // Entries declaring zero length are skipped without being opened. Their real
                // stream is therefore never read.
                if (entry.Length <= 0)
                    continue;

                // restanteReal is what is left of the shared cap. With a 30 MiB cap and 28 MiB
                // already read, the next entry may inflate to at most 2 MiB.
                long restanteReal = maxTotalBytes - sumaReal;
                if (restanteReal <= 0)
                    break;

                string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                // Nested zips are never opened, so the bomb checks only ever need to cover one
                // level.
                if (ext == ".zip")
                    continue;

                // El tope REAL depende del stream leído, no del header: el copiado se corta al superar
                // lo que resta del tope compartido.
                using var entryStream = entry.Open();
                using var contentMs = new MemoryStream();

                // A false result aborts the whole archive rather than skipping the entry. This
                // means partially read output is never returned once the cap is crossed.
                if (!CopiarConTope(entryStream, contentMs, restanteReal, out long copiado))
                {
                    return
                        $"[Error al procesar archivo zip: al descomprimir supera los {FormatoMb(maxTotalBytes)} " +
                        "(protección contra zip bomba).]";
                }

                // Bytes count toward the cap even if the entry later yields no usable text,
                // because decompression has already happened.
                sumaReal += copiado;

                string contenido;
                try
                {
                    contenido = ExtraerPiezaZip(contentMs.ToArray(), entry.Name, ext);
                }
                catch (Exception)
                {
                    continue;
                }
                // Empty or failed extractions are left out of the output and do not count toward
                // the 30-entry limit.
                if (string.IsNullOrWhiteSpace(contenido) ||
                    contenido.StartsWith("[Error al procesar archivo", StringComparison.OrdinalIgnoreCase) ||
                    contenido.StartsWith("Error procesando", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                sb.Append("--- ").Append(entry.FullName).AppendLine(" ---");
                sb.AppendLine(contenido);
                procesados++;
            }

            // Zip sin ninguna entrada utilizable: se informa como vacío.
            if (procesados == 0 && entries.Count == 0)
                return "[Error al procesar archivo zip: el archivo está vacío.]";

            return sb.ToString();
        }
        catch (InvalidDataException)
        {
            return "[Error al procesar archivo zip: el archivo está dañado o no es un zip.]";
        }
    }

    // Lee el tope de descomprimido del ZIP desde la configuración, con un default defensivo si falta
    // o no es positivo.
    private int TopeZipDescomprimido()
    {
        int configurado = _settings.GetSabioIASettings().Agents.Multimodal.MaxBytesZipDescomprimido;
        // Zero, negative or unset configuration falls back to 30 MiB (31,457,280 bytes).
        return configurado > 0 ? configurado : DefaultMaxZipBytes;
    }

    // Copia del stream de entrada al de salida respetando un tope de bytes leidos. Devuelve en copiados
    // la cantidad leída y false si se superaba el tope -- mantiene acotado el consumo real aunque el
    // header del zip mienta sobre Length.
    private static bool CopiarConTope(Stream origen, Stream destino, long maxBytes, out long copiados)
    {
        var buffer = new byte[81920];
        copiados = 0;
        int leidos;
        // The count is updated before writing, so a chunk that crosses the limit is never written.
        // destino holds at most maxBytes bytes.
        while ((leidos = origen.Read(buffer, 0, buffer.Length)) > 0)
        {
            // On failure, copiados already includes the rejected chunk and so exceeds maxBytes.
            // The caller discards it in that case.
            copiados += leidos;
            if (copiados > maxBytes)
                return false;
            destino.Write(buffer, 0, leidos);
        }

        return true;
    }

    private static string FormatoPeso(long bytes)
    {
        // es-AR fijo para que el separador decimal sea siempre la coma.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("es-AR");
        // Units are binary: 1536 bytes becomes "1,5 KB" and 1,048,576 becomes "1 MB".
        if (bytes < 1024)
            return $"{bytes} B";
        if (bytes < 1024 * 1024)
            return (bytes / 1024.0).ToString("0.#", culture) + " KB";
        return (bytes / (1024.0 * 1024)).ToString("0.#", culture) + " MB";
    }

    // Tope formateado en MB (redondeado) para mensajes de error, en es-AR.
    // Math.Max(1,...) evita que un tope chico se muestre como "0 MB".
    private static string FormatoMb(long bytes)
    {
        // For example, a 30 MiB cap shows as "30 MB", and a 300 KB cap shows as "1 MB" instead of
        // "0 MB".
        int mb = Math.Max(1, (int)Math.Round(bytes / (1024.0 * 1024.0)));
        return mb.ToString(System.Globalization.CultureInfo.GetCultureInfo("es-AR")) + " MB";
    }

    private string ExtraerPiezaZip(byte[] bytes, string nombre, string ext)
    {
        // Archivos de codigo/configuracion -> texto plano tal cual.
        if (EsCodigoOTextoPlano(ext))
            return ExtractTextFromTxt(bytes);

        return ext switch
        {
            ".pdf" => ExtractTextFromPdf(bytes),
            ".csv" => ExtractTextFromCsv(bytes),
            ".xls" or ".xlsx" => ExtractTextFromExcel(bytes),
            ".docx" => ExtractTextFromWord(bytes),
            ".doc" => ExtractTextFromWordLegacy(bytes),
            ".json" => ExtractTextFromJson(bytes),
            ".xml" => ExtractTextFromXml(bytes),
            ".htm" or ".html" => ExtractTextFromHtml(bytes),
            ".txt" or ".md" => ExtractTextFromTxt(bytes),
            _ => string.Empty
        };
    }

    private static bool EsCodigoOTextoPlano(string ext) => ext switch
    {
        ".cs" or ".vb" or ".js" or ".ts" or ".razor" or ".cshtml" or ".css" or ".scss" or ".json"
            or ".xml" or ".yml" or ".yaml" or ".csproj" or ".vbproj" or ".sln" or ".sql" or ".md" or ".txt"
            or ".config" or ".props" or ".targets" or ".editorconfig" or ".gitignore" or ".http" => true,
        _ => false
    };

    private string ExtractTextFromMarkdown(byte[] fileBytes)
    {
        return ExtractTextFromTxt(fileBytes);
    }

    private string ExtractTextFromCsv(byte[] fileBytes)
    {
        var sb = new StringBuilder();
        using var ms = new MemoryStream(fileBytes);
        using var reader = new StreamReader(ms, Encoding.UTF8);
        using var csv = new CsvReader(reader, new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            Delimiter = ",",
            BadDataFound = null
        });

        // The first row is taken as the header. Each data row is then rebuilt by header name, so
        // columns without a header are not emitted.
        csv.Read();
        csv.ReadHeader();
        var headers = csv.HeaderRecord;
        if (headers is not null)
        {
            sb.AppendLine("### Estructura del CSV:");
            sb.AppendLine(string.Join(" | ", headers));
            // The separator length is the sum of header lengths plus 3 per column, matching the "
            // | " joins approximately.
            sb.AppendLine(new string('-', headers.Sum(h => h?.Length ?? 0) + (headers.Length * 3)));
        }

        while (csv.Read())
        {
            // GetField by name returns the first column with that name. Duplicate header names
            // therefore repeat the first column's value.
            var fields = headers?.Select(h => csv.GetField(h) ?? "").ToArray() ?? [];
            sb.AppendLine(string.Join(" | ", fields));
        }

        return sb.ToString();
    }

    private string ExtractTextFromExcel(byte[] fileBytes)
    {
        // Un archivo con extensión de Excel no tiene por qué ser un Excel binario: muchos home banking
        // exportan un HTML o un texto plano con extensión .xls. Si el contenido no empieza con los magic
        // bytes de un Excel/XLSX, se trata como texto en lugar de dejar que NPOI falle.
        if (!EsBinarioOfficeValido(fileBytes))
            return ExtractTextFromExcelFalso(fileBytes);

        var sb = new StringBuilder();
        using var fileStream = new MemoryStream(fileBytes);

        using IWorkbook workbook = WorkbookFactory.Create(fileStream);
        int numberOfSheets = workbook.NumberOfSheets;

        for (int sheetIndex = 0; sheetIndex < numberOfSheets; sheetIndex++)
        {
            var sheet = workbook.GetSheetAt(sheetIndex);
            sb.AppendLine($"\n### Hoja: {sheet.SheetName}");
            sb.AppendLine(new string('=', 50));

            // Hoja sin filas: se indica explícitamente.
            if (sheet.LastRowNum < 0)
            {
                sb.AppendLine("(Hoja vacía)");
                continue;
            }

            for (int rowIndex = 0; rowIndex <= sheet.LastRowNum; rowIndex++)
            {
                var row = sheet.GetRow(rowIndex);
                // Missing rows still emit a blank line, so line positions keep matching row
                // numbers.
                if (row == null)
                {
                    sb.AppendLine(string.Empty);
                    continue;
                }

                var rowValues = new System.Collections.Generic.List<string>();

                // LastCellNum is one past the last cell, or -1 when the row has none, so the loop
                // then runs zero times. Null cells become empty strings, which keeps columns
                // aligned.
                for (int cellIndex = 0; cellIndex < row.LastCellNum; cellIndex++)
                {
                    var cell = row.GetCell(cellIndex);
                    rowValues.Add(FormatearCeldaExcel(cell));
                }

                sb.AppendLine(string.Join(" | ", rowValues));
            }
        }

        return sb.ToString();
    }

    // Valida los "magic bytes" del contenedor binario antes de entregárselo a NPOI: OLE2/CFB (.xls
    // clásico) mide 8 bytes; XLSX es un ZIP, que mide 2 bytes (50 4B). Cualquier otra cosa —texto plano,
    // HTML exportado por home banking— no es un binario reconocible y corresponde tratarlo como texto.
    private static bool EsBinarioOfficeValido(byte[] bytes)
    {
        if (bytes.Length >= 8 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0
            && bytes[4] == 0xA1 && bytes[5] == 0xB1 && bytes[6] == 0x1A && bytes[7] == 0xE1)
        {
            return true; // OLE2/CFB: .xls en formato binario clásico
        }

        // Any ZIP signature passes, not only valid XLSX. Other zips still reach NPOI and fail
        // there, and that error comes back through ExtractText's catch.
        if (bytes.Length >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4B)
            return true;  // ZIP: .xlsx

        return false;
    }

    // El archivo lleva extensión de Excel pero su contenido no lo es. Si detecta HTML/tabla lo extrae como
    // tal (reutiliza el flujo HTML existente); si no, devuelve el texto tal cual con un aviso, para que el
    // modelo responda con los datos en lugar de un error opaco de NPOI.
    private string ExtractTextFromExcelFalso(byte[] fileBytes)
    {
        var texto = ExtractTextFromTxt(fileBytes);
        var inicio = texto.TrimStart();
        // Only the trimmed start of the content is tested, so markup after leading text is treated
        // as plain text.
        if (inicio.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
            || inicio.StartsWith("<table", StringComparison.OrdinalIgnoreCase)
            || inicio.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
        {
            return ExtractTextFromHtml(fileBytes);
        }

        return "Nota: el archivo tiene extensión de Excel pero su contenido real es texto plano "
               + "(exportación de home banking, no un Excel binario). Se muestra el contenido tal cual:\n\n"
               + texto;
    }

    private static string FormatearCeldaExcel(ICell cell)
    {
        if (cell == null) return "";
        return cell.CellType switch
        {
            CellType.Numeric => DateUtil.IsCellDateFormatted(cell)
                ? cell.DateCellValue?.ToString("dd/MM/yyyy") ?? ""
                : cell.NumericCellValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CellType.Boolean => cell.BooleanCellValue.ToString(),
            CellType.Formula => FormatearFormula(cell),
            CellType.Blank => "",
            _ => cell.ToString() ?? ""
        };
    }

    private static string FormatearFormula(ICell cell)
    {
        try
        {
            // The cached result is used, so formulas are never recalculated. Any read failure
            // falls back to the cell's own ToString.
            return cell.CachedFormulaResultType switch
            {
                CellType.Numeric when DateUtil.IsCellDateFormatted(cell) => cell.DateCellValue?.ToString("dd/MM/yyyy") ?? "",
                CellType.Numeric => cell.NumericCellValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CellType.String => cell.StringCellValue,
                CellType.Boolean => cell.BooleanCellValue.ToString(),
                _ => cell.ToString() ?? ""
            };
        }
        catch
        {
            return cell.ToString() ?? "";
        }
    }

    private string ExtractTextFromWord(byte[] fileBytes)
    {
        var sb = new StringBuilder();

        try
        {
            using var fileStream = new MemoryStream(fileBytes);
            using var doc = WordprocessingDocument.Open(fileStream, false);

            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null)
                return "[Documento Word vacío o corrupto]";

            // Extraer texto de párrafos
            foreach (var paragraph in body.Descendants<Paragraph>())
            {
                var text = paragraph.InnerText;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    sb.AppendLine(text);
                }
            }

            // Extraer texto de tablas
            foreach (var table in body.Descendants<Table>())
            {
                sb.AppendLine("\n[Tabla]");
                foreach (var row in table.Descendants<TableRow>())
                {
                    // Descendants also picks up cells of nested tables, so those get flattened
                    // into the outer row.
                    var cellTexts = row.Descendants<TableCell>().Select(c => c.InnerText).ToArray();
                    sb.AppendLine(string.Join(" | ", cellTexts));
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"Error procesando Word: {ex.Message}");
        }

        return sb.ToString();
    }

    private string ExtractTextFromWordLegacy(byte[] fileBytes)
    {
        // El formato .doc antiguo no se procesa: se devuelve un aviso.
        return "Documento Word formato antiguo (.doc) detectado. Convertir a .docx para extraer texto.";
    }

    private string ExtractTextFromJson(byte[] fileBytes)
    {
        try
        {
            var jsonString = Encoding.UTF8.GetString(fileBytes);
            // The document is parsed only to validate and re-indent it. On failure the raw text is
            // returned after the message, so the content is not lost.
            var jsonDoc = System.Text.Json.JsonDocument.Parse(jsonString);

            // Formatear JSON indentado para mejor lectura
            return System.Text.Json.JsonSerializer.Serialize(jsonDoc, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
        }
        catch (Exception ex)
        {
            return $"Error procesando JSON: {ex.Message}\n\nContenido raw:\n{Encoding.UTF8.GetString(fileBytes)}";
        }
    }

    private string ExtractTextFromXml(byte[] fileBytes)
    {
        try
        {
            var xmlString = Encoding.UTF8.GetString(fileBytes);
            var xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(xmlString);

            // Formatear XML indentado
            var sb = new StringBuilder();
            using (var stringWriter = new StringWriter(sb))
            using (var xmlWriter = System.Xml.XmlWriter.Create(stringWriter, new System.Xml.XmlWriterSettings
                   {
                       Indent = true,
                       IndentChars = "  "
                   }))
            {
                xmlDoc.Save(xmlWriter);
            }

            return sb.ToString();
        }
        catch (Exception ex)
        {
            return $"Error procesando XML: {ex.Message}\n\nContenido raw:\n{Encoding.UTF8.GetString(fileBytes)}";
        }
    }

    private string ExtractTextFromHtml(byte[] fileBytes)
    {
        var htmlString = Encoding.UTF8.GetString(fileBytes);

        // Para HTML, devolver como está para que el LLM lo procese
        return $"Documento HTML detectado\n\n```html\n{htmlString}\n```";
    }
}
