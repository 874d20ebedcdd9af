/*
 * Lists the files of the loaded source-code copy by name pattern and/or folder, with each file's
 * line count. When neither a pattern nor a folder is given, it lists folders with file counts
 * instead. ExecuteAsync takes the current copy from ICodigoFuente and builds two predicates with
 * CopiaDeCodigo. A file must pass both to be listed. From there it produces the folder map, a
 * no-match hint, or a list capped at 'max'. Any overflow is summarized per folder through Carpeta,
 * which reduces a path to at most its first two segments.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Codigo
{
    /// <summary>
    /// Lista los archivos del código por nombre o por carpeta, o muestra el mapa de carpetas. Es después de esto que
    /// <see cref="CodigoGrepTool"/> tiene con qué acotar un patrón: con un archivo (o un puñado) en vez de la copia
    /// entera. No abre contenido — para eso está <c>codigo_leer</c>.
    /// </summary>
    public sealed class CodigoArchivosTool : IAgentTool
    {
        /// <summary>
        /// This is the upper bound for the 'max' argument.
        /// </summary>
        private const int MaxArchivos = 1000;
        private readonly ICodigoFuente _codigo;

        public CodigoArchivosTool(ICodigoFuente codigo)
        {
            _codigo = codigo;
            this.Descriptor = new ToolDescriptor
            {
                Name = "codigo_archivos",
                Description =
                    "Encuentra archivos del código del producto por nombre o por carpeta, con cuántas líneas tiene cada uno.\r\n" +
                    "Sin patrón ni carpeta, muestra el mapa de carpetas.\r\n" +
                    "\r\n" +
                    "- patron: \"frmVenCom*\", \"*Saldo*.cs\", \"API/Services/Comprobantes/*\", \"MainMelvaZa/**/*.vb\". Sin comodines,\r\n" +
                    "  alcanza con que la ruta lo contenga (\"CobPag\" trae frmCobPag.vb, CobPagService.cs y la pantalla web).\r\n" +
                    "- Para buscar por contenido está codigo_grep; para abrir uno, codigo_leer.\r\n" +
                    "\r\n" +
                    "Lo que leés es para entender: el código nunca se muestra, a nadie (tampoco al equipo de Brimetro). Ni\r\n" +
                    "fragmentos, ni rutas, ni nombres de archivos, clases o métodos, ni en la Evidencia: contá el proceso con\r\n" +
                    "las palabras del sistema (la pantalla, el comprobante, la tabla y la columna, el valor que mira).",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["patron"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre o patrón, separados por coma: \"frmVenCom*\", \"*Saldo*.cs\", \"API/**/Comprobantes/*\". Sin comodines, la ruta lo contiene." },
                        ["carpeta"] = new JsonObject { ["type"] = "string", ["description"] = "Sólo bajo estas carpetas, separadas por coma: \"MainMelvaZa\", \"portal-front\"." },
                        ["max"] = new JsonObject { ["type"] = "integer", ["description"] = $"Tope de archivos que se muestran, hasta {MaxArchivos}. Default 200." },
                    },
                },
                Category = ToolCategory.Lectura,
                RequiredCapability = "agent.codigo.leer",
                Limits = new ToolLimits(40000, 30),
            };
        }

        /// <inheritdoc/>
        public ToolDescriptor Descriptor { get; }

        /// <inheritdoc/>
        public string DescribeCall(JsonElement arguments)
        {
            var patron = ToolArguments.GetString(arguments, "patron")?.Trim();
            return string.IsNullOrEmpty(patron) ? "Mirando las carpetas del código" : "Buscando el archivo «" + patron + "»";
        }

        /// <inheritdoc/>
        public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // A null copy means no source is loaded; the source's Estado text is returned as the
            // error.
            var copia = _codigo.Copia;
            if (copia == null)
            {
                return Task.FromResult(ToolResult.Error(_codigo.Estado));
            }

            var patron = ToolArguments.GetString(arguments, "patron");
            var carpeta = ToolArguments.GetString(arguments, "carpeta");
            // 'max' defaults to 200 and is clamped to 1..1000. For example, 0 becomes 1 and 5000
            // becomes 1000.
            var max = Math.Clamp(ToolArguments.GetInt(arguments, "max") ?? 200, 1, MaxArchivos);

            var enCarpeta = CopiaDeCodigo.FiltroDeCarpetas(carpeta);
            var deArchivo = CopiaDeCodigo.FiltroDeArchivos(patron);
            var hallados = copia.Archivos.Where(a => enCarpeta(a) && deArchivo(a)).ToList();

            var sb = new StringBuilder();
            // The map uses every file in the copy, grouped by Carpeta and sorted
            // case-insensitively by folder.
            if (string.IsNullOrWhiteSpace(patron) && string.IsNullOrWhiteSpace(carpeta))
            {
                // sin acotar: el mapa por carpeta en vez de la lista entera.
                sb.Append(copia.Archivos.Count).Append(" archivos (").Append(copia.Version).Append("). Carpetas:\n");
                foreach (var grupo in copia.Archivos.GroupBy(Carpeta).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    sb.Append("  ").Append(grupo.Key).Append(" (").Append(grupo.Count()).Append(")\n");
                }

                return Task.FromResult(ToolResult.Ok(sb.ToString().TrimEnd()));
            }

            // No match is returned as a successful result with a suggestion, not as an error.
            if (hallados.Count == 0)
            {
                return Task.FromResult(ToolResult.Ok(
                    $"Ningún archivo coincide con «{patron}»{(string.IsNullOrWhiteSpace(carpeta) ? "" : " en «" + carpeta + "»")} ({copia.Version}). " +
                    "Probá con una parte del nombre sin comodines, o buscá por contenido con codigo_grep."));
            }

            // The count reports every match, even when only 'max' of them are listed below.
            sb.Append(hallados.Count).Append(hallados.Count == 1 ? " archivo" : " archivos").Append(" (").Append(copia.Version).Append("):\n");
            foreach (var archivo in hallados.Take(max))
            {
                // Line counts are computed only for the files actually shown.
                sb.Append(archivo).Append(" (").Append(copia.ContarLineas(archivo)).Append(" líneas)\n");
            }

            if (hallados.Count > max)
            {
                sb.Append("Quedan ").Append(hallados.Count - max).Append(", por carpeta:\n");
                // Files past 'max' are grouped by folder, largest group first, so the caller can
                // narrow with 'carpeta'.
                foreach (var grupo in hallados.Skip(max).GroupBy(Carpeta).OrderByDescending(g => g.Count()))
                {
                    sb.Append("  ").Append(grupo.Key).Append(" (").Append(grupo.Count()).Append(")\n");
                }
            }

            // The third argument is true exactly when the listing was cut at 'max'.
            return Task.FromResult(ToolResult.Ok(
                sb.ToString().TrimEnd(),
                new System.Collections.Generic.Dictionary<string, object> { ["archivos"] = hallados.Count, ["version"] = copia.Version },
                hallados.Count > max));
        }

        /// <summary>
        /// Splits on '/' only. For example, "x.cs" gives "(raíz)", "API/x.cs" gives "API", and
        /// "API/Services/Comprobantes/x.cs" gives "API/Services".
        /// </summary>
        private static string Carpeta(string ruta)
        {
            var partes = ruta.Split('/');
            return partes.Length == 1 ? "(raíz)" : partes.Length == 2 ? partes[0] : partes[0] + "/" + partes[1];
        }
    }
}
