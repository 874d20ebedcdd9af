/*
 * Turns a markdown text from the agent into a PDF, a Word file or both, stores each file and
 * replies with one `sabio-view` file block per file. ExecuteAsync checks the arguments, then
 * parses the content into blocks through Leer, possibly twice. It settles the page and orientation
 * and loads the company name with EmpresaAsync. Then it hands the same Documento to DocumentoPdf
 * and DocumentoWord. Hoja, Bloque and Resumen only shape the reply text; they never touch the
 * generated files.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.EntityFrameworkCore;
using RalbeTia.Sdk.Tools;
using SabioAPI.RalbeTia.Documentos;
using SabioAPI.Services;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Arma un documento Word (*.docx, para editar) o PDF (para mandar, imprimir o archivar), o los dos, con texto corrido y los
/// bloques de vista que el chat ya sabe dibujar: tarjetas, tablas con formato, gráficos y diagramas de flujo.
/// </summary>
public sealed class GenerarDocumentoTool : IAgentTool
{
    /// <summary>
    /// Guardar returns the id that goes into each reply block, so the chat can link to the stored
    /// file.
    /// </summary>
    private readonly ArchivosSelrovikStore _archivos;
    /// <summary>
    /// EmpresaAsync opens one context per call from this factory, keyed by the caller's data alias.
    /// </summary>
    private readonly ISabioDbContextFactory _dbFactory;

    public GenerarDocumentoTool(ArchivosSelrovikStore archivos, ISabioDbContextFactory dbFactory)
    {
        _archivos = archivos;
        _dbFactory = dbFactory;
        // Built once per instance. The schema requires only nombre, titulo and contenido; every
        // other argument has a default in ExecuteAsync.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Arma un documento Word (docx, para editar) o PDF (para mandar o imprimir), o los dos: un informe, el resumen de\r\nlo que investigaste, una propuesta, una carta, un procedimiento. Escribí el `contenido` completo en markdown:\r\n`#` secciones, `##` subsecciones, párrafos, listas, **negrita**, tablas con `|`, `>` para un recuadro destacado\r\n(conclusión, advertencia) y `<!-- salto -->` para pasar de hoja. Sumá los bloques que ya usás en el chat, en\r\nvallas ```sabio-view: `stat` (cifras destacadas), `table` (tabla con formato money/number/percent/date y\r\ntotales) y `chart` (gráfico; columns, bars, lines, areas, stacked, percent, pie, heatmap): salen con el mismo\r\nformato argentino, ya dibujados. Y los diagramas en vallas ```mermaid, como en el chat (con tus colores): un\r\nproceso o un circuito se entiende mejor dibujado al lado del texto que lo explica. La hoja es angosta: un flujo\r\nlargo, de arriba abajo (flowchart TD). Los datos son los que averiguaste en la charla: no inventes. La hoja (A4, A5,\r\ncarta, oficio o a medida), los márgenes y la orientación, si el usuario los pide.\r\nDevuelve el bloque `sabio-view` del archivo: copialo tal cual en la respuesta (es el link para bajarlo).",
            Grupo = GruposDeTools.Archivos,
            Category = ToolCategory.ReadOnly,
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(4000, 120),
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre del archivo, sin extensión (informe_deudores_octubre)." },
                    ["formato"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { (JsonNode)"pdf", (JsonNode)"docx", (JsonNode)"ambos" },
                        ["description"] = "pdf (default), docx (Word) o ambos.",
                    },
                    ["titulo"] = new JsonObject { ["type"] = "string", ["description"] = "Título del documento." },
                    ["subtitulo"] = new JsonObject { ["type"] = "string", ["description"] = "Bajada: período, cliente o alcance (opcional)." },
                    ["contenido"] = new JsonObject { ["type"] = "string", ["description"] = "El documento en markdown, con los bloques sabio-view donde van. Sin repetir el título." },
                    ["portada"] = new JsonObject { ["type"] = "boolean", ["description"] = "Título solo en la primera hoja (informes formales). Default: no." },
                    ["orientacion"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray { (JsonNode)"vertical", (JsonNode)"horizontal" },
                        ["description"] = "Default: horizontal si una tabla tiene más de 7 columnas.",
                    },
                    ["hoja"] = new JsonObject { ["type"] = "string", ["description"] = "A4 (default), A5, A3, A6, carta, oficio, o a medida «ancho x alto» en mm (100x150; una medida más ancha que alta sale apaisada)." },
                    ["margenes"] = new JsonObject { ["type"] = "string", ["description"] = "normales (default, en proporción a la hoja), angostos, anchos, o los milímetros (15)." },
                },
                ["required"] = new JsonArray { (JsonNode)"nombre", (JsonNode)"titulo", (JsonNode)"contenido" },
            },
        };
    }

    public const string ToolName = "generar_documento";

    /// <summary>
    /// Checked against the raw, untrimmed length, after the emptiness check.
    /// </summary>
    private const int MaxContenido = 400_000;

    /// <summary>Cuántas columnas puede tener una tabla en vertical, con la letra de Sabio, sin achicarse hasta no leerse.</summary>
    private const int ColumnasParaApaisar = 7;

    /// <summary>El ancho útil de la hoja de referencia (A4 con 20 mm), en milímetros.</summary>
    private const double AnchoUtilA4Mm = 170d;

    /// <summary>
    /// Used in Resumen only for counts above one, so a count of 1000 or more gets the Argentine
    /// thousands separator.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// MIME type passed to the store for the .docx output.
    /// </summary>
    private const string TipoWord = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// When titulo is missing, the status line is just the fixed prefix.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        "Armando el documento " + ToolArguments.GetString(arguments, "titulo");

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The name is cleaned before the emptiness check: a name of only blanks ends empty and is
        // rejected. Invalid characters become underscores, so a name of only such characters
        // passes.
        string nombre = Limpiar(ToolArguments.GetString(arguments, "nombre"));
        string titulo = ToolArguments.GetString(arguments, "titulo")?.Trim() ?? string.Empty;
        string contenido = ToolArguments.GetString(arguments, "contenido") ?? string.Empty;
        if (nombre.Length == 0)
        {
            return ToolResult.Error("Falta el nombre del archivo.");
        }

        if (titulo.Length == 0)
        {
            return ToolResult.Error("Falta el título del documento.");
        }

        // Whitespace-only content is rejected here, but the size limit below counts the whitespace
        // too.
        if (contenido.Trim().Length == 0)
        {
            return ToolResult.Error("Falta el contenido: escribí el documento entero en markdown.");
        }

        if (contenido.Length > MaxContenido)
        {
            return ToolResult.Error($"El contenido pasa los {MaxContenido:N0} caracteres: resumilo o partilo en dos documentos.");
        }

        // Defaults to pdf and ignores case; "word" and "doc" are accepted as aliases of docx.
        string formato = (ToolArguments.GetString(arguments, "formato") ?? "pdf").Trim().ToLowerInvariant();
        if (formato is "word" or "doc")
        {
            formato = "docx";
        }

        if (formato is not ("pdf" or "docx" or "ambos"))
        {
            return ToolResult.Error("El formato es pdf, docx o ambos.");
        }

        (HojaDoc hoja, bool apaisadoPorMarco, string? errorHoja) = HojaDoc.Leer(ToolArguments.GetString(arguments, "hoja"), ToolArguments.GetString(arguments, "margenes"));
        // HojaDoc.Leer reports a bad page size or margin as text, which goes straight back to the
        // agent.
        if (errorHoja is not null)
        {
            return ToolResult.Error(errorHoja);
        }

        // Los bloques se leen primero con el ancho de referencia; si el ancho útil de la hoja elegida se aparta mucho de él
        // y hay gráficos, se vuelven a leer con el ancho que le queda al gráfico en esa hoja.
        List<string> problemas = [];
        // The reference chart width of 900 matches the A4 usable width used below. Any parse
        // problem aborts before anything is rendered.
        List<BloqueDoc> bloques = Leer(contenido, titulo, problemas, 900f);
        if (problemas.Count > 0)
        {
            return ToolResult.Error("No armé el documento: " + string.Join("; ", problemas) + " Corregilo y volvé a llamarla.");
        }

        string? orientacion = ToolArguments.GetString(arguments, "orientacion")?.Trim().ToLowerInvariant();
        // An explicit "horizontal" always wins and an explicit "vertical" always wins. Any other
        // value counts as unset, and then the page flag or a table with more than 7 headers turns
        // the page sideways. For example, an 8-column table with no orientation gives landscape.
        bool horizontal = orientacion == "horizontal" ||
                          (orientacion != "vertical" && (apaisadoPorMarco ||
                           bloques.OfType<TablaDoc>().Any(t => t.Encabezados.Count > ColumnasParaApaisar)));
        string? subtitulo = ToolArguments.GetString(arguments, "subtitulo")?.Trim();
        // An empty subtitle becomes null, and the company name may be null too. DateTime.Now takes
        // the server's local time.
        Documento doc = new(
            titulo, subtitulo is { Length: > 0 } ? subtitulo : null, await EmpresaAsync(context.Principal.AliasDatos, cancellationToken).ConfigureAwait(false), DateTime.Now,
            Horizontal: horizontal,
            Portada: ToolArguments.GetBool(arguments, "portada") ?? false,
            Bloques: bloques,
            Hoja: hoja);

        // Scales 900 by the usable width over 170 mm and clamps it to 520–1300. For example, 255
        // mm gives 1350, clamped to 1300; 128 mm gives about 678. Charts are parsed again only
        // when the result is more than 40 away from 900, roughly outside 162–178 mm, and a chart
        // exists.
        float anchoDoc = (float)Math.Clamp(doc.AnchoUtilMm / AnchoUtilA4Mm * 900d, 520d, 1300d);
        if (Math.Abs(anchoDoc - 900f) > 40f && bloques.Any(b => b is GraficoDoc))
        {
            bloques = Leer(contenido, titulo, problemas, anchoDoc);
            doc = doc with { Bloques = bloques };
        }

        // Kept in step: one JSON file block and one file name for each file produced.
        List<string> bloquesEntregados = [];
        List<string> entregados = [];
        // Computed from the final block list, so it matches what was rendered.
        string resumen = Resumen(bloques);
        try
        {
            if (formato is "pdf" or "ambos")
            {
                (byte[] pdf, int paginas) = DocumentoPdf.Generar(doc);
                // The PDF note is the page count ("1 página" or "N páginas") plus the page suffix
                // from Hoja.
                string archivoPdf = nombre + ".pdf";
                string id = _archivos.Guardar(context.Principal.Alias, context.Principal.Usuario, archivoPdf, "application/pdf", pdf);
                bloquesEntregados.Add(Bloque(archivoPdf, (paginas == 1 ? "1 página" : $"{paginas} páginas") + Hoja(doc), id));
                entregados.Add(archivoPdf);
            }

            if (formato is "docx" or "ambos")
            {
                byte[] docx = DocumentoWord.Generar(doc);
                string archivoWord = nombre + ".docx";
                string id = _archivos.Guardar(context.Principal.Alias, context.Principal.Usuario, archivoWord, TipoWord, docx);
                // The Word note uses the content summary, or "para editar" when there is nothing
                // to count.
                bloquesEntregados.Add(Bloque(archivoWord, (resumen.Length == 0 ? "para editar" : resumen) + Hoja(doc), id));
                entregados.Add(archivoWord);
            }
        }
        catch (Exception e)
        {
            // Any exception from rendering or storing is logged with title and format, and its
            // message is returned so the agent can simplify a block and retry.
            MyLogger.logger.Error(e, "Selrovik: no se pudo armar el documento {Titulo} ({Formato})", titulo, formato);
            return ToolResult.Error("No se pudo armar el documento (" + e.Message + "). Si es por un bloque, simplificalo y volvé a llamarla.");
        }

        // The summary appears in the message only when it has something to say.
        string caras = resumen.Length == 0 ? string.Empty : " (" + resumen + ")";
        // Each file gets its own fenced `sabio-view` block, and the extra data lists all file
        // names separated by commas.
        string mensaje = "Listo: " + string.Join(" y ", entregados) + caras +
                         ". Copiá este bloque tal cual en la respuesta (es el link para bajarlo; si lo quiere por mail, mail_borrador lo adjunta por el nombre):\n" +
                         string.Join("\n", bloquesEntregados.Select(b => "```sabio-view\n" + b + "\n```"));
        return ToolResult.Ok(mensaje, new Dictionary<string, object?> { ["archivo"] = string.Join(", ", entregados) });
    }

    /// <summary>Lee el markdown en los bloques del documento, y saca el título si repite el de la portada.</summary>
    private static List<BloqueDoc> Leer(string contenido, string titulo, List<string> problemas, float anchoGrafico)
    {
        // Only the first block is checked. It is dropped when it is a heading of any level whose
        // plain text equals the title, ignoring case.
        List<BloqueDoc> bloques = DocumentoMarkdown.Leer(contenido, problemas, anchoGrafico);
        if (bloques.FirstOrDefault() is TituloDoc primero &&
            string.Equals(DocumentoMarkdown.TextoPlano(primero.Texto).Trim(), titulo, StringComparison.OrdinalIgnoreCase))
        {
            bloques.RemoveAt(0);
        }

        return bloques;
    }

    /// <summary>
    /// Empty for portrait A4. Otherwise it gives " · " plus the final page name and " apaisada"
    /// when landscape, e.g. " · A4 apaisada". It reads HojaFinal rather than Hoja.
    /// </summary>
    private static string Hoja(Documento d) =>
        d.HojaFinal.Nombre == HojaDoc.A4.Nombre && !d.Horizontal ? string.Empty : " · " + d.HojaFinal.Nombre + (d.Horizontal ? " apaisada" : string.Empty);

    /// <summary>
    /// The note goes into the `title` key; the keys are type, file, title and id.
    /// </summary>
    private static string Bloque(string archivo, string nota, string id) =>
        JsonSerializer.Serialize(new { type = "file", file = archivo, title = nota, id });

    /// <summary>Qué trae el documento (secciones, tablas, gráficos y diagramas). Va en lo que Selrovik le responde, no en el archivo.</summary>
    private static string Resumen(List<BloqueDoc> bloques)
    {
        // Contar skips zero counts and uses the singular word only for exactly one. Only level-1
        // headings count as sections. A chart block with AnchoMaxPt set counts as a diagram. For
        // example, 2 sections, 1 table and no charts gives "2 secciones y 1 tabla".
        List<string> partes = [];
        void Contar(int n, string uno, string varios)
        {
            if (n > 0)
            {
                partes.Add(n == 1 ? "1 " + uno : n.ToString(Ar) + " " + varios);
            }
        }

        Contar(bloques.OfType<TituloDoc>().Count(t => t.Nivel == 1), "sección", "secciones");
        Contar(bloques.OfType<TablaDoc>().Count(), "tabla", "tablas");
        Contar(bloques.OfType<GraficoDoc>().Count(g => g.AnchoMaxPt is null), "gráfico", "gráficos");
        Contar(bloques.OfType<GraficoDoc>().Count(g => g.AnchoMaxPt is not null), "diagrama", "diagramas");
        return partes.Count > 1
            ? string.Join(", ", partes.SkipLast(1)) + " y " + partes[^1]
            : string.Join(string.Empty, partes);
    }

    /// <summary>El nombre de la empresa para el encabezado; vacío si la base no responde o no hay.</summary>
    private async Task<string?> EmpresaAsync(string alias, CancellationToken ct)
    {
        try
        {
            // A fresh context per call, disposed asynchronously. It takes whichever company row
            // comes first, with no ordering.
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            string? nombre = await db.Empresas.AsNoTracking().Select(e => e.Nombre).FirstOrDefaultAsync(ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(nombre) ? null : nombre.Trim();
        }
        catch (Exception e)
        {
            // A failure here only logs a warning; the document is still built, just without a
            // company name.
            MyLogger.logger.Warning("Selrovik: no se pudo leer el nombre de la empresa para un documento: " + e.Message);
            return null;
        }
    }

    private static string Limpiar(string? nombre)
    {
        // Every character that is invalid in a file name becomes '_', so the name can be used as a
        // file name.
        string limpio = new([.. (nombre ?? string.Empty).Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]);
        // Strips a trailing extension of up to four characters. "informe.pdf" has its dot at 7 in
        // length 11, 11−7=4, so it becomes "informe". "x.final" keeps its suffix, and punto>0
        // leaves names that start with a dot alone.
        int punto = limpio.LastIndexOf('.');
        if (punto > 0 && limpio.Length - punto <= 5)
        {
            limpio = limpio[..punto];
        }

        // Names are cut to 80 characters before the extension is appended.
        return limpio.Length <= 80 ? limpio : limpio[..80];
    }
}
