/*
 * Runs a line-by-line regular-expression search over a loaded copy of source files and formats the
 * matches as text for an agent tool. ExecuteAsync reads and clamps the arguments, builds one
 * Regex, narrows the file list with the folder and file filters, then scans every file in
 * parallel. The scan leaves one sorted array of matching line indexes per file, or null where
 * nothing matched. One of three formatters then renders those arrays: lines with context, files
 * with counts, or totals per folder. The returned flag marks output that was cut by paging or
 * size, and the message says which desde value continues it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Codigo
{
    /// <summary>
    /// Busca con una expresión regular en el código del producto. Es un grep: recorre las fuentes
    /// línea por línea, no tiene cupo y contesta en un tiempo serio.
    ///
    /// No busca por palabras parecidas: busca la cadena exacta del patrón, porque de eso se trata
    /// grepear ("DETCONXNOCONXART", "ORICON" + "1").
    /// </summary>
    public sealed class CodigoGrepTool : IAgentTool
    {
        /// <summary>
        /// Upper bound for the context lines requested on each side of a match.
        /// </summary>
        private const int MaxContexto = 20;
        /// <summary>
        /// Upper bound for max, which counts matches in line mode and files in file mode.
        /// </summary>
        private const int MaxCoincidencias = 500;
        /// <summary>
        /// Soft character budget for line-mode output, checked after each fragment is built.
        /// </summary>
        private const int TopeCaracteres = 36_000;
        /// <summary>
        /// Longer source lines are cut to this many characters and marked with " …".
        /// </summary>
        private const int LargoMaxLinea = 400;

        /// <summary>
        /// Source of the file copy, its status message and the map text appended to the tool
        /// description.
        /// </summary>
        private readonly ICodigoFuente _codigo;

        public CodigoGrepTool(ICodigoFuente codigo)
        {
            _codigo = codigo;
            // The description ends with the source's Mapa text, so it is read once here, when the
            // descriptor is built.
            Descriptor = new ToolDescriptor
            {
                Name = "codigo_grep",
                Description =
                    "Busca en el código fuente del producto con una expresión regular, línea por línea, en todos los archivos.\r\n" +
                    "Es grep: no tiene cupo y contesta en un instante, así que usala todas las veces que haga falta.\r\n\r\n" +
                    "Para qué: los datos dicen qué pasó; el código dice por qué. Si dos pantallas no coinciden (la web y el\r\n" +
                    "escritorio), o la pregunta es por qué el sistema hace algo, buscá quién graba el dato y quién lo lee en\r\n" +
                    "cada lado antes de suponer nada. Una hipótesis sin código leído no es una causa.\r\n\r\n" +
                    "Cómo:\r\n" +
                    "- Regex .NET: \"ORICON\\s*=\\s*1\", \"class \\w*Saldo\", \"Sub Grabar\\w*\", \"DETCONXNOCONXART\". Para texto tal\r\n" +
                    "  cual, literal=true. No distingue mayúsculas salvo mayusculas=true.\r\n" +
                    "- Acotá con carpeta (\"MainMelvaZa\", \"API/Services\") y archivos (\"*.vb\", \"frmVenCom*\", \"*Saldo*.cs\").\r\n" +
                    "- Si el término es común, empezá con modo=archivos (dónde aparece y cuántas veces) o modo=conteo.\r\n" +
                    "- Devuelve ruta, línea y contexto (las coincidencias van con \":\" y el contexto con \"-\"). Después abrí el\r\n" +
                    "  archivo con codigo_leer en ese tramo para leer la lógica entera.\r\n" +
                    "- Si hay más de las que se ven, seguí con desde.\r\n\r\n" +
                    "Lo que leés es para entender: el código nunca se muestra, a nadie (tampoco al equipo de Brimetro). Ni\r\n" +
                    "fragmentos, ni rutas, ni nombres de archivos, clases o métodos, ni en la Evidencia: contá el proceso con\r\n" +
                    "las palabras del sistema (la pantalla, el comprobante, la tabla y la columna, el valor que mira).\r\n\r\n" +
                    codigo.Mapa,
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["patron"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Expresión regular (.NET) que se busca en cada línea, o el texto tal cual con literal=true.",
                        },
                        ["literal"] = new JsonObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "true busca el patrón tal cual (sin regex). Default false.",
                        },
                        ["mayusculas"] = new JsonObject
                        {
                            ["type"] = "boolean",
                            ["description"] = "true distingue mayúsculas de minúsculas. Default false.",
                        },
                        ["carpeta"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Sólo bajo estas carpetas, separadas por coma: \"MainMelvaZa\", \"API/Services/Comprobantes\", \"NetStandard,BaseForms\".",
                        },
                        ["archivos"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Sólo los archivos que coinciden, separados por coma: \"*.vb\", \"frmVenCom*\", \"API/**/*Saldo*.cs\". Sin comodines, alcanza con que la ruta lo contenga.",
                        },
                        ["contexto"] = new JsonObject
                        {
                            ["type"] = "integer",
                            ["description"] = "Líneas de contexto antes y después de cada coincidencia (0 a 20). Default 2.",
                        },
                        ["modo"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JsonArray("lineas", "archivos", "conteo"),
                            ["description"] = "lineas (default): cada coincidencia con su contexto. archivos: sólo dónde aparece y cuántas veces. conteo: cuántas por carpeta.",
                        },
                        ["max"] = new JsonObject
                        {
                            ["type"] = "integer",
                            ["description"] = "Tope de coincidencias (o de archivos con modo=archivos) que se muestran, hasta 500. Default 80.",
                        },
                        ["desde"] = new JsonObject
                        {
                            ["type"] = "integer",
                            ["description"] = "Saltea las primeras N coincidencias (o archivos): para seguir donde cortó la llamada anterior. Default 0.",
                        },
                    },
                    ["required"] = new JsonArray("patron"),
                },
                Category = ToolCategory.Lectura,
                RequiredCapability = "agent.codigo.leer",
                Limits = new ToolLimits(40_000, 60),
            };
        }

        /// <summary>
        /// Set once in the constructor and never replaced.
        /// </summary>
        public ToolDescriptor Descriptor { get; }

        public string DescribeCall(JsonElement arguments)
        {
            // Trimmed only for this label; ExecuteAsync searches the pattern untrimmed.
            var patron = ToolArguments.GetString(arguments, "patron")?.Trim();
            // A pattern longer than 60 characters shows its first 60 and "…", so a 75-character
            // pattern loses its last 15.
            return string.IsNullOrEmpty(patron)
                ? "Buscando en el código"
                : "Buscando «" + (patron.Length > 60 ? patron[..60] + "…" : patron) + "» en el código";
        }

        public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            var patron = ToolArguments.GetString(arguments, "patron");
            // Null and empty both fail here; a pattern of only spaces passes and is searched as
            // given.
            if (string.IsNullOrEmpty(patron))
            {
                return Task.FromResult(ToolResult.Error("Falta el parámetro 'patron'."));
            }

            // A null copy means the source is not available; Estado is returned as the error text.
            var copia = _codigo.Copia;
            if (copia == null)
            {
                return Task.FromResult(ToolResult.Error(_codigo.Estado));
            }

            var literal = ToolArguments.GetBool(arguments, "literal") ?? false;
            var mayusculas = ToolArguments.GetBool(arguments, "mayusculas") ?? false;
            // A missing value becomes 2, and the result is kept between 0 and 20, so 35 becomes 20
            // and -1 becomes 0.
            var contexto = Math.Clamp(ToolArguments.GetInt(arguments, "contexto") ?? 2, 0, MaxContexto);
            // Any value other than "archivos" or "conteo" falls through to line mode in the switch
            // below.
            var modo = (ToolArguments.GetString(arguments, "modo") ?? "lineas").Trim().ToLowerInvariant();
            // Kept between 1 and 500 with a default of 80, so max=0 still shows one match.
            var max = Math.Clamp(ToolArguments.GetInt(arguments, "max") ?? 80, 1, MaxCoincidencias);
            // A negative offset is treated as 0.
            var desde = Math.Max(0, ToolArguments.GetInt(arguments, "desde") ?? 0);
            var carpeta = ToolArguments.GetString(arguments, "carpeta");
            var archivos = ToolArguments.GetString(arguments, "archivos");

            Regex regex;
            try
            {
                // With literal=true the text is escaped, so "a.b" matches only a dot. Case is
                // ignored unless mayusculas is true. Each single match attempt may run for at most
                // one second before it throws a timeout.
                regex = new Regex(
                    literal ? Regex.Escape(patron) : patron,
                    RegexOptions.CultureInvariant | (mayusculas ? RegexOptions.None : RegexOptions.IgnoreCase),
                    matchTimeout: TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                // Invalid regex syntax is reported as a tool error instead of being thrown.
                return Task.FromResult(ToolResult.Error($"La expresión regular no es válida: {ex.Message}. Escapá los símbolos (\\. \\( \\[) o pasá literal=true."));
            }

            // Times filtering, scanning and formatting, and the result is stored as durationMs.
            var cronometro = Stopwatch.StartNew();
            var enCarpeta = CopiaDeCodigo.FiltroDeCarpetas(carpeta);
            var deArchivo = CopiaDeCodigo.FiltroDeArchivos(archivos);
            // A file is searched only if it passes both filters; a null or empty argument is
            // passed to the filter factory as is.
            var aBuscar = copia.Archivos.Where(a => enCarpeta(a) && deArchivo(a)).ToArray();
            if (aBuscar.Length == 0)
            {
                return Task.FromResult(ToolResult.Error(
                    $"Ningún archivo entra en carpeta «{carpeta}» y archivos «{archivos}». Mirá las carpetas con codigo_archivos."));
            }

            // Cada archivo tiene su lugar en el arreglo, así que ninguno pisa a otro.
            var porArchivo = new int[aBuscar.Length][];
            try
            {
                // The cancellation token stops the loop with an OperationCanceledException, which
                // the catch below does not handle.
                Parallel.For(0, aBuscar.Length, new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
                {
                    string[] lineas;
                    try
                    {
                        // A file that fails with IOException keeps a null slot and counts like a
                        // file with no match.
                        lineas = copia.Lineas(aBuscar[i]);
                    }
                    catch (IOException)
                    {
                        return; // Una fuente que no se puede leer no rompe la búsqueda.
                    }

                    // Created only on the first hit, so files without matches allocate nothing.
                    List<int>? hits = null;
                    // Lines are scanned in order, so the stored indexes are ascending; the paging
                    // in ConContexto relies on that.
                    for (var li = 0; li < lineas.Length; li++)
                    {
                        if (regex.IsMatch(lineas[li]))
                        {
                            (hits ??= []).Add(li);
                        }
                    }

                    // Stores null when there were no hits, so "non-null" means "at least one
                    // match" in the counts below.
                    porArchivo[i] = hits?.ToArray()!;
                });
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is RegexMatchTimeoutException))
            {
                // The filter catches only failures that include a regex timeout; any other
                // exception from the loop propagates.
                return Task.FromResult(ToolResult.Error("La expresión regular tardó demasiado en algún archivo. Simplificala (sin .* repetidos) o acotá con carpeta y archivos."));
            }

            // Null slots count as zero matches.
            var total = porArchivo.Sum(c => c?.Length ?? 0);
            var archivosConCoincidencia = porArchivo.Count(c => c != null);
            // Structured data returned with the text; durationMs is added just before each return.
            var datos = new Dictionary<string, object?>
            {
                ["patron"] = patron,
                ["coincidencias"] = total,
                ["archivos"] = archivosConCoincidencia,
                ["revisados"] = aBuscar.Length,
                ["version"] = copia.Version,
            };

            // With no matches the mode is ignored and a hint to widen the search is returned.
            if (total == 0)
            {
                datos["durationMs"] = cronometro.ElapsedMilliseconds;
                return Task.FromResult(ToolResult.Ok(
                    $"Sin coincidencias para «{patron}» en {aBuscar.Length} archivos ({copia.Version}). " +
                    "Probá otra forma del nombre (otra parte de la palabra, el nombre de la tabla o de la columna), " +
                    "sin filtros, o literal=true si el patrón tiene símbolos.",
                    datos));
            }

            // Header shared by all modes, with singular or plural forms: for example "3
            // coincidencias en 1 archivo (v)."
            var salida = new StringBuilder()
                .Append(total).Append(total == 1 ? " coincidencia en " : " coincidencias en ")
                .Append(archivosConCoincidencia).Append(archivosConCoincidencia == 1 ? " archivo" : " archivos")
                .Append(" (").Append(copia.Version).Append(").\n");

            // Each formatter appends to salida and returns whether more remains beyond what it
            // shows.
            var recortado = modo switch
            {
                "archivos" => PorArchivo(salida, aBuscar, porArchivo, desde, max),
                "conteo" => PorCarpeta(salida, aBuscar, porArchivo),
                _ => ConContexto(salida, copia, aBuscar, porArchivo, total, desde, max, contexto),
            };

            datos["durationMs"] = cronometro.ElapsedMilliseconds;
            // TrimEnd removes the trailing newline left by the last block or list line.
            return Task.FromResult(ToolResult.Ok(salida.ToString().TrimEnd(), datos, recortado));
        }

        /// <summary>
        /// Walks the files in search order, skips the first desde matches across files, and shows
        /// up to max matches with their context lines. It stops early once the character budget is
        /// reached. It returns true when matches remain, and it appends the desde value that
        /// continues the listing.
        /// </summary>
        private static bool ConContexto(StringBuilder salida, CopiaDeCodigo copia, string[] archivos, int[][] porArchivo, int total, int desde, int max, int contexto)
        {
            // Matches actually written so far, across all files.
            var mostradas = 0;
            // Matches skipped so far because of desde.
            var seSalteadas = 0;
            // Set when a fragment no longer fits in TopeCaracteres; it ends the outer loop.
            var sinEspacio = false;

            for (var i = 0; i < archivos.Length && mostradas < max && !sinEspacio; i++)
            {
                var hits = porArchivo[i];
                if (hits == null)
                {
                    continue;
                }

                // A file whose matches all fall before desde is skipped whole; for example, with
                // desde=5, a first file with 3 hits is skipped and the count becomes 3.
                if (seSalteadas + hits.Length <= desde)
                {
                    seSalteadas += hits.Length;
                    continue;
                }

                // Las coincidencias están ordenadas; el rango de cada archivo se cruza con lo que falta mostrar.
                var saltear = desde - seSalteadas;
                // Continuing that example, if the next file has 4 hits, saltear is 5-3=2 and its
                // 3rd and 4th hits are taken, limited by what max still allows.
                var tomar = Math.Min(hits.Length - saltear, max - mostradas);
                var mostrar = hits.Skip(saltear).Take(tomar).ToArray();
                seSalteadas = desde; // A partir del próximo archivo ya no se salteará nada dentro de uno.

                string[] lineas;
                try
                {
                    // The file is read again to print context; if it now fails, its selected hits
                    // are not added to mostradas and still count as remaining.
                    lineas = copia.Lineas(archivos[i]);
                }
                catch (IOException)
                {
                    continue;
                }

                // El bloque se arma aparte, porque el tope de caracteres se prueba al terminar cada fragmento:
                // así no se corta ninguno a la mitad.
                var bloque = new StringBuilder().Append('\n').Append(archivos[i]).Append('\n');
                // Only the hits chosen for display get ":"; other matching lines that appear as
                // context get "-".
                var esMatch = mostrar.ToHashSet();
                // Last line index already written for this file; -1 means none yet.
                var desdePrevio = -1;
                var mostradasEnArchivo = 0;

                foreach (var hit in mostrar)
                {
                    // Saved so that a fragment that does not fit, including its separator, can be
                    // removed.
                    var largoAntes = bloque.Length;
                    var inicio = Math.Max(0, hit - contexto);

                    // Entre fragmentos que no son vecinos se pone un "--", como en grep, para no mezclar líneas sin avisar.
                    if (desdePrevio >= 0 && inicio > desdePrevio + 1)
                    {
                        bloque.Append("--\n");
                    }

                    // The context window is clipped to the file's last line.
                    var fin = Math.Min(lineas.Length - 1, hit + contexto);
                    // Starting after desdePrevio keeps lines shared by overlapping windows from
                    // being printed twice.
                    for (var li = Math.Max(inicio, desdePrevio + 1); li <= fin; li++)
                    {
                        var linea = lineas[li].TrimEnd();
                        if (linea.Length > LargoMaxLinea)
                        {
                            linea = linea[..LargoMaxLinea] + " …";
                        }

                        // Output line numbers are 1-based, as in grep: index 9 prints as 10.
                        bloque.Append(li + 1).Append(esMatch.Contains(li) ? ':' : '-').Append(linea).Append('\n');
                        desdePrevio = li;
                    }

                    // The first fragment of the whole output is always kept, even when it alone
                    // goes over the budget, so paging with desde always moves forward.
                    if (salida.Length + bloque.Length > TopeCaracteres && mostradas + mostradasEnArchivo > 0)
                    {
                        // Removes only the last fragment; earlier fragments of this file stay in
                        // the block.
                        bloque.Length = largoAntes;
                        sinEspacio = true;
                        break;
                    }

                    mostradasEnArchivo++;
                }

                // Writes the file path only when at least one of its fragments fit.
                if (mostradasEnArchivo > 0)
                {
                    salida.Append(bloque);
                }

                mostradas += mostradasEnArchivo;
            }

            // If desde is larger than the total this is negative, no message is added and the
            // result is false.
            var restantes = total - desde - mostradas;
            if (restantes > 0)
            {
                // The next call's offset is desde plus the matches shown; for example, desde=0
                // with 80 shown gives desde=80.
                salida.Append("\nQuedan ").Append(restantes).Append(" coincidencias sin mostrar")
                    .Append(sinEspacio ? " (se cortó por tamaño)" : string.Empty)
                    .Append(": seguí con desde=").Append(desde + mostradas)
                    .Append(", o acotá con carpeta, archivos o un patrón más preciso.");
            }

            return restantes > 0;
        }

        /// <summary>
        /// Lists each file that has matches, with its match count, in search order, paging by file
        /// with desde and max.
        /// </summary>
        private static bool PorArchivo(StringBuilder salida, string[] archivos, int[][] porArchivo, int desde, int max)
        {
            // Keeps the file's index in porArchivo by projecting path and count together before
            // filtering.
            var conCoincidencia = archivos
                .Select((a, i) => (archivo: a, hits: porArchivo[i]?.Length ?? 0))
                .Where(x => x.hits > 0)
                .ToList();

            foreach (var (archivo, hits) in conCoincidencia.Skip(desde).Take(max))
            {
                salida.Append(archivo).Append(" (").Append(hits).Append(")\n");
            }

            // For example, with 100 files, desde=0 and max=80, 20 remain and the hint says
            // desde=80.
            var restantes = conCoincidencia.Count - desde - max;
            if (restantes > 0)
            {
                salida.Append("Quedan ").Append(restantes).Append(" archivos: seguí con desde=").Append(desde + max).Append('.');
            }

            return restantes > 0;
        }

        /// <summary>
        /// Summarizes matches per top-level folder and lists the 15 files with the most matches.
        /// desde and max are not used, and it always returns false, so this output is never marked
        /// as cut.
        /// </summary>
        private static bool PorCarpeta(StringBuilder salida, string[] archivos, int[][] porArchivo)
        {
            var conCoincidencia = archivos
                .Select((a, i) => (archivo: a, hits: porArchivo[i]?.Length ?? 0))
                .Where(x => x.hits > 0)
                .ToList();

            // Dos niveles alcanza para ubicar: "API/Services" y no cada carpeta por separado.
            salida.Append("Por carpeta:\n");
            // Folders are ordered by total matches, largest first.
            foreach (var carpeta in conCoincidencia.GroupBy(x => Carpeta(x.archivo)).OrderByDescending(g => g.Sum(x => x.hits)))
            {
                salida.Append("  ").Append(carpeta.Key).Append(": ").Append(carpeta.Sum(x => x.hits))
                    .Append(" en ").Append(carpeta.Count()).Append(carpeta.Count() == 1 ? " archivo\n" : " archivos\n");
            }

            salida.Append("Los archivos con más:\n");
            // Only the 15 files with the most matches are listed, however many matched.
            foreach (var (archivo, hits) in conCoincidencia.OrderByDescending(x => x.hits).Take(15))
            {
                salida.Append("  ").Append(archivo).Append(" (").Append(hits).Append(")\n");
            }

            return false;
        }

        /// <summary>
        /// Returns the first two path segments split on '/': "API/Services/X.cs" gives
        /// "API/Services", "API/X.cs" gives "API", and a root file such as "X.cs" is its own group.
        /// </summary>
        private static string Carpeta(string ruta)
        {
            var partes = ruta.Split('/');
            return partes.Length > 2 ? partes[0] + "/" + partes[1] : partes[0];
        }
    }
}
