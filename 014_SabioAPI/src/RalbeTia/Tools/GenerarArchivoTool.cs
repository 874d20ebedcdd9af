/*
 * Builds a downloadable xlsx, csv or txt file from the rows of a read-only SELECT or from rows
 * passed as JSON objects, and hands the model a `sabio-view` block to paste into its reply.
 * ExecuteAsync validates the name and format, gets columns and rows from DatosAsync, then renders
 * bytes with Excel or with Texto (which uses Formatear and Campo per value). The bytes are either
 * saved as a new file through the store or published as the next version of a file already made in
 * the same conversation. Either path yields an id that goes into the view block and the result
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using OfficeOpenXml;
using RalbeTia.Sdk.Sql;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Arma un archivo (xlsx, csv, txt) con el resultado de un SELECT (o de filas pasadas) y queda para que
    /// el usuario lo baje: el modelo nunca tipea las filas.
    /// </summary>
    public sealed class GenerarArchivoTool : IAgentTool
    {
        /// <summary>
        /// Runs the SELECT under the caller's principal with the Limites caps.
        /// </summary>
        private readonly IReadOnlySqlExecutor sql;
        /// <summary>
        /// Stores files that do not replace an earlier one; Guardar returns the id placed in the
        /// view block.
        /// </summary>
        private readonly ArchivosSelrovikStore archivos;
        /// <summary>
        /// Finds files already made in this conversation by name, publishes new versions of them
        /// and lists them for error messages.
        /// </summary>
        private readonly ArchivosDeLaCharla charla;

        public GenerarArchivoTool(IReadOnlySqlExecutor sql, ArchivosSelrovikStore archivos, ArchivosDeLaCharla charla)
        {
            this.sql = sql;
            this.archivos = archivos;
            this.charla = charla;
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Arma un archivo para que el usuario lo baje: Excel (xlsx), CSV o TXT. Los datos salen de un SELECT de esta\r\n" +
                    "base (`sql`, corre sólo lectura, hasta 100.000 filas) o de `filas` que ya tenés (lista de objetos).\r\n" +
                    "TXT de ancho fijo (regímenes de ARBA, ARWeb, SIFERE…): el SELECT devuelve cada campo ya con su ancho\r\n" +
                    "(LPAD/RPAD) y el archivo los pega sin separador, una línea por fila; `separador` sólo si el formato lo pide.\r\n" +
                    "Devuelve un bloque `sabio-view` de tipo file: copialo tal cual en la respuesta; el usuario lo baja ahí o lo\r\n" +
                    "abre en pantalla (Expandir) y lo ve cambiar mientras te sigue pidiendo cosas.\r\n" +
                    "Un cambio a un archivo que ya armaste NO es otro archivo: si se resuelve sobre lo que ya tiene (sacar o\r\n" +
                    "reordenar columnas, filtrar, ordenar, una columna calculada), `editar_planilla`; si hacen falta datos nuevos\r\n" +
                    "de la base, esta misma con `reemplaza` = su nombre y el SELECT corregido (el que usaste lo devuelve\r\n" +
                    "`leer_adjunto`): queda como versión nueva del mismo archivo.\r\n" +
                    "Si es para cargarlo, no hace falta que lo suba: `importacion_empresa` o `articulos_por_fila` con `archivo` = su nombre.\r\n" +
                    "No inventes datos: si el SELECT falla, corregilo y volvé a llamarla.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre del archivo, sin extensión (percepciones_julio)." },
                        ["formato"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("xlsx", "csv", "txt"), ["description"] = "xlsx (default), csv o txt." },
                        ["sql"] = new JsonObject { ["type"] = "string", ["description"] = "SELECT de Firebird que trae las filas." },
                        ["filas"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "object" }, ["description"] = "Filas ya armadas, si no hay SELECT." },
                        ["separador"] = new JsonObject { ["type"] = "string", ["description"] = "Sólo txt/csv: separador de campos. txt sin separador = ancho fijo; csv por defecto «;»." },
                        ["encabezados"] = new JsonObject { ["type"] = "boolean", ["description"] = "Primera fila con los nombres de columna. Default: sí en xlsx/csv, no en txt." },
                        ["codificacion"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("ansi", "utf8"), ["description"] = "Sólo txt/csv. ansi (default, la que leen los aplicativos) o utf8." },
                        ["reemplaza"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre de un archivo que ya armaste en esta charla: éste queda como su versión nueva (mismo archivo, misma tarjeta), en vez de otro suelto." }
                    },
                    ["required"] = new JsonArray("nombre")
                },
                Grupo = GruposDeTools.Archivos,
                Category = ToolCategory.Read,
                RequiredCapability = "agent.sql.libre",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(4_000, 120)
            };
        }

        private static readonly SqlReadLimits Limites = new SqlReadLimits(90, 100_000, 30 * 1024 * 1024);
        /// <summary>
        /// Argentine culture: grouping dots for the row count (12345 becomes "12.345") and decimal
        /// commas for csv numbers.
        /// </summary>
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        public const string ToolName = "generar_archivo";

        public ToolDescriptor Descriptor { get; }

        /// <summary>
        /// Uses the raw `nombre` argument, before Limpiar runs, so the label may differ from the
        /// final file name.
        /// </summary>
        public string DescribeCall(JsonElement arguments) => "Armando el archivo " + ToolArguments.GetString(arguments, "nombre");

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // Limpiar never returns null, so an absent name becomes "" and is rejected on the next
            // line.
            string nombre = Limpiar(ToolArguments.GetString(arguments, "nombre"))!;
            if (nombre.Length == 0)
                return ToolResult.Error("Falta el nombre del archivo.");
            // Format matching ignores case and surrounding spaces, so " CSV " is accepted as csv.
            string formato = (ToolArguments.GetString(arguments, "formato") ?? "xlsx").Trim().ToLowerInvariant();
            if (formato is not ("xlsx" or "csv" or "txt"))
                return ToolResult.Error("El formato es xlsx, csv o txt.");

            (List<string> columnas, List<object[]> filas, string? problema) = await DatosAsync(arguments, context, cancellationToken).ConfigureAwait(false);
            if (problema is not null)
                return ToolResult.Error(problema);
            // Rows are checked before any file is stored, so a SELECT with no rows, or an empty
            // `filas` array, leaves nothing behind.
            if (filas.Count == 0)
                return ToolResult.Error("El SELECT no trajo filas: no armé un archivo vacío. Revisá los filtros (fechas, comprobantes) y volvé a llamarla.");

            // Only a real JSON boolean overrides the default; a string such as "true" falls back
            // to headers for xlsx/csv and none for txt.
            bool encabezados = arguments.TryGetProperty("encabezados", out JsonElement h) && h.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? h.GetBoolean()
                : formato != "txt";
            // An explicit separator always wins. Without one, csv uses ";" and txt uses "", which
            // glues the pre-padded fields into fixed-width lines.
            string separador = ToolArguments.GetString(arguments, "separador") ?? (formato == "csv" ? ";" : string.Empty);
            // Anything other than "utf8" (case-insensitive), including a missing value, selects
            // Latin-1.
            bool ansi = !string.Equals(ToolArguments.GetString(arguments, "codificacion"), "utf8", StringComparison.OrdinalIgnoreCase);

            (byte[] contenido, string tipo) = formato switch
            {
                "xlsx" => (Excel(columnas, filas, encabezados), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
                "csv" => (Texto(columnas, filas, encabezados, separador, ansi, csv: true), "text/csv"),
                _ => (Texto(columnas, filas, encabezados, separador, ansi, csv: false), "text/plain")
            };
            // Default name for the stored file; the replacement branch may swap it for the old
            // file's name.
            string archivo = nombre + "." + formato;

            var charlaActual = context.Principal.Alias;
            var usuarioActual = context.Principal.Usuario;
            var sesionActual = context.Emitter.SessionId;
            int version = 1;
            string id;
            string aQueArchivo = ToolArguments.GetString(arguments, "reemplaza");
            // A blank `reemplaza` is treated as absent, and a new file is stored.
            if (aQueArchivo is { Length: > 0 })
            {
                // The lookup is scoped to alias, user and session, so only files made in this
                // conversation can be replaced.
                var reemplaza = charla.Buscar(charlaActual, usuarioActual, sesionActual, aQueArchivo);
                if (reemplaza is null)
                    return ToolResult.Error(
                        "No encontré «" + aQueArchivo.Trim() + "» entre los archivos de esta charla." + Armados(charlaActual, usuarioActual, sesionActual) +
                        " Los que adjuntó el usuario: `leer_adjunto` sin archivo.");
                // The previous name is kept only when the format is unchanged. Replacing
                // "ventas.xlsx" with csv output publishes "<nombre>.csv" as the new version.
                if (reemplaza.Nombre.EndsWith("." + formato, StringComparison.OrdinalIgnoreCase))
                    archivo = reemplaza.Nombre;
                // The trimmed SQL travels with the content, so `leer_adjunto` can later return the
                // SELECT that produced this version.
                var (idReemplaza, guardado) = charla.Publicar(charlaActual, usuarioActual, sesionActual, reemplaza, contenido, "la armó de nuevo con datos de la base", ToolArguments.GetString(arguments, "sql")?.Trim() ?? string.Empty, archivo, tipo);
                id = idReemplaza;
                version = guardado.Version;
            }
            else
            {
                // Version stays 1 on this path, so neither the view nor the message mentions a
                // version.
                id = archivos.Guardar(charlaActual, usuarioActual, archivo, tipo, contenido, sesionActual, ToolArguments.GetString(arguments, "sql")?.Trim() ?? string.Empty);
            }
            // Example subtitle for a third version: "12.345 filas · 8 columnas · versión 3".
            string view = JsonSerializer.Serialize(new ViewSpec("file", archivo, filas.Count.ToString("N0", Ar) + " filas · " + columnas.Count + " columnas" + (version > 1 ? " · versión " + version : string.Empty), id));
            return ToolResult.Ok(
                (version > 1
                    ? "Listo: " + archivo + " quedó en su versión " + version + ", con " + filas.Count + " filas. Es el mismo archivo: su tarjeta y la planilla abierta en pantalla ya muestran esta versión. Copiá este bloque tal cual en la respuesta (es su link):"
                    : "Archivo listo: " + archivo + ", " + filas.Count + " filas. Copiá este bloque tal cual en la respuesta (es el link para bajarlo):") +
                "\n```sabio-view\n" + view + "\n```",
                new Dictionary<string, object?> { ["archivo"] = archivo, ["archivoId"] = id, ["version"] = version, ["filas"] = filas.Count });
        }

        /// <summary>
        /// Lo que el usuario ya puede abrir en esta charla (por si reemplazó uno con un nombre mal escrito):
        /// sin esto, «no existe» no enseña nada y el modelo se lo pregunta de vuelta.
        /// </summary>
        private string Armados(string alias, string usuario, string sesion)
        {
            var archivo = charla.Armados(alias, usuario, sesion);
            // Each known name is quoted with «» and joined with "; ", so the model can retry with
            // an exact name.
            return archivo is { Count: > 0 } ? " En esta charla armaste: " + string.Join("; ", archivo.Select(a => "«" + a + "»")) + "." : " En esta charla todavía no armaste ninguno.";
        }

        private async Task<(List<string> Columnas, List<object[]> Filas, string? Problema)> DatosAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken ct)
        {
            string? sqlText = ToolArguments.GetString(arguments, "sql");
            // `sql` takes priority: when it has text, `filas` is ignored even if present.
            if (!string.IsNullOrWhiteSpace(sqlText))
            {
                SqlReadResult resultado = await sql.ExecuteAsync(context.Principal, sqlText.Trim(), Limites, ct).ConfigureAwait(false);
                // An engine error is returned as text for the model to correct its SELECT; nothing
                // is rendered.
                if (!string.IsNullOrWhiteSpace(resultado.EngineError))
                    return ([], [], "El SELECT falló: " + resultado.EngineError);
                // A truncated result is rejected outright rather than written partially.
                if (resultado.Truncated)
                    return ([], [], "El SELECT pasa el tope de " + Limites.MaxRows.ToString("N0") + " filas o de 30 MB: acotalo (por fechas) y armá más de un archivo.");
                return (resultado.Columns.ToList(), resultado.Rows.ToList(), null);
            }
            if (arguments.TryGetProperty("filas", out JsonElement filasElem) && filasElem.ValueKind == JsonValueKind.Array)
            {
                // Array elements that are not objects are dropped silently.
                List<JsonElement> filas = filasElem.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.Object).ToList();
                // Columns are the union of property names in first-seen order. For [{a,b},{b,c}]
                // this gives a, b, c.
                List<string> columnas = filas.SelectMany(o => o.EnumerateObject().Select(p => p.Name)).Distinct().ToList();
                // Cells are aligned to that column list; a property missing from a row becomes
                // null. The second row of the example above becomes [null, b, c].
                List<object[]> datos = filas.Select(o => columnas.Select(c => o.TryGetProperty(c, out JsonElement v) ? Valor(v) : null).ToArray()).ToList();
                return (columnas, datos, null);
            }
            return ([], [], "Pasá `sql` (un SELECT) o `filas`.");
        }

        /// <summary>
        /// Numbers become decimal when they fit and double otherwise. Nested objects or arrays are
        /// kept as their raw JSON text.
        /// </summary>
        private static object? Valor(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetDecimal(out decimal d) ? d : v.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.String => v.GetString(),
            _ => v.GetRawText()
        };

        /// <summary>Nombre de archivo legible: lo que el usuario escribe forma parte de la ruta.</summary>
        private static string? Limpiar(string? nombre)
        {
            // Characters not allowed in file names become '_'. For example, "a/b" becomes "a_b".
            string limpio = new string((nombre ?? string.Empty).Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            // A trailing extension of up to four characters after the last dot is dropped.
            // "julio.xlsx" becomes "julio", and "v1.2025" becomes "v1". A leading dot such as
            // ".csv" is kept.
            int punto = limpio.LastIndexOf('.');
            if (punto > 0 && limpio.Length - punto <= 5)
                limpio = limpio[..punto]; // el formato lo pone el tool
            // Names are capped at 80 characters, after the extension is removed.
            return limpio.Length <= 80 ? limpio : limpio[..80];
        }

#pragma warning disable EPPlus0003, EPPlus0008 // la licencia se fija con LicenseContext
        private static byte[] Excel(List<string> columnas, List<object[]> filas, bool encabezados)
        {
            // The license context is set on every call, before the package is created.
            OfficeOpenXml.ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;
            using OfficeOpenXml.ExcelPackage paquete = new();
            OfficeOpenXml.ExcelWorksheet hoja = paquete.Workbook.Worksheets.Add("Datos");
            int primera = 1;
            if (encabezados)
            {
                for (int i = 0; i < columnas.Count; i++)
                    hoja.Cells[1, i + 1].Value = columnas[i];
                hoja.Row(1).Style.Font.Bold = true;
                // Freezing at row 2, column 1 keeps the header row visible while scrolling;
                // without headers nothing is frozen.
                hoja.View.FreezePanes(2, 1);
                primera = 2;
            }
            foreach (object?[] fila in filas)
            {
                // Writes up to the shorter of the column list and the row array, so extra values
                // are ignored and missing ones leave blank cells.
                for (int columna = 0; columna < columnas.Count && columna < fila.Length; columna++)
                {
                    OfficeOpenXml.ExcelRange celda = hoja.Cells[primera, columna + 1];
                    // DBNull is turned into an empty cell instead of being written as an object.
                    celda.Value = fila[columna] is DBNull ? null : fila[columna];
                    // Dates get an explicit day/month/year display format so the cell shows a date
                    // rather than a serial number.
                    if (fila[columna] is DateTime)
                        celda.Style.Numberformat.Format = "dd/mm/yyyy";
                }
                primera++;
            }
            // Auto-fit runs only up to 5.000 rows, with widths clamped between 6 and 60.
            if (filas.Count <= 5_000)
                hoja.Cells[hoja.Dimension.Address].AutoFitColumns(6, 60);
            return paquete.GetAsByteArray();
        }
#pragma warning restore EPPlus0003, EPPlus0008

        private static byte[] Texto(List<string> columnas, List<object[]> filas, bool encabezados, string separador, bool ansi, bool csv)
        {
            StringBuilder sb = new();
            if (encabezados)
                sb.Append(string.Join(separador, columnas.Select(c => Campo(c, separador, csv)))).Append("\r\n");
            foreach (object?[] fila in filas)
                sb.Append(string.Join(separador, fila.Select(v => Campo(Formatear(v, csv), separador, csv)))).Append("\r\n");
            // Latin-1 has no preamble. UTF8Encoding(csv) emits a byte-order mark only for csv, so
            // utf8 txt files start directly with data.
            Encoding codificacion = ansi ? Encoding.Latin1 : new UTF8Encoding(csv);
            // GetBytes never includes the preamble, so it is copied in front of the body by hand.
            byte[] preambulo = codificacion.GetPreamble();
            byte[] cuerpo = codificacion.GetBytes(sb.ToString());
            if (preambulo.Length == 0)
                return cuerpo;
            byte[] salida = new byte[preambulo.Length + cuerpo.Length];
            preambulo.CopyTo(salida, 0);
            cuerpo.CopyTo(salida, preambulo.Length);
            return salida;
        }

        private static string Formatear(object? v, bool csv) => v switch
        {
            null or DBNull => string.Empty,
            DateTime f => f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            decimal or double or float when csv => Convert.ToDecimal(v).ToString("0.##########", Ar),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString() ?? string.Empty
        };

        // CSV: entre comillas sólo cuando hace falta (separador, comilla o salto adentro).
        private static string Campo(string texto, string separador, bool csv)
            => csv && (texto.Contains(separador, StringComparison.Ordinal) || texto.Contains('"') || texto.Contains('\n'))
                ? "\"" + texto.Replace("\"", "\"\"") + "\""
                : texto;
    }
}
