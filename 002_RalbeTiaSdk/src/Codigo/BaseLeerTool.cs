/*
 * Reads one stored procedure, trigger, view or function from the company's live database and
 * returns a numbered slice of its lines. ExecuteAsync loads the whole database logic through
 * LogicaDeLaBase, then resolves the requested name: first as an exact name, and only if that fails
 * as the "NAME:line" or "NAME:from-to" short form. Buscar does both lookups. ExecuteAsync then
 * reads the first match, clamps the line range, and writes numbered lines until the range ends or
 * the character budget runs out. It adds a header with type, detail, range and any same-named
 * objects, and a hint telling where to continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Sql;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Codigo
{
    /// <summary>
    /// Lee un procedimiento/trigger/vista/función de la base viva de la empresa con las líneas numeradas: la
    /// versión INSTALADA acá, que es la que corre (puede no ser la que está en el fuente), y lo que no está en el
    /// fuente — los parámetros de un procedimiento, cuándo corre un trigger. Es el par de <see cref="BaseGrepTool"/>:
    /// él encuentra, este lee entero.
    /// </summary>
    public sealed class BaseLeerTool : IAgentTool
    {
        private static readonly Regex ConLinea =
            new Regex(@"^(?<nombre>.+?):(?<desde>\d+)(?:-(?<hasta>\d+))?$", RegexOptions.CultureInvariant);

        private readonly IReadOnlySqlExecutor _sql;
        private readonly LogicaDeLaBase _logica;
        /// <summary>
        /// The default span is 400 lines, the whole listing is capped at 36000 characters, and each
        /// line is cut at 600 characters.
        /// </summary>
        private const int TramoPorDefecto = 400;
        private const int TopeCaracteres = 36000;
        private const int LargoMaxLinea = 600;

        public BaseLeerTool(IReadOnlySqlExecutor sql, LogicaDeLaBase logica)
        {
            _sql = sql;
            _logica = logica;
            this.Descriptor = new ToolDescriptor
            {
                Name = "base_leer",
                Description =
                    "Lee un procedimiento, trigger, vista o función de la base de ESTA empresa, con las líneas numeradas: la\r\n" +
                    "versión instalada acá, que es la que corre (puede no ser la del código del producto). Trae además lo que no\r\n" +
                    "está en el fuente: los parámetros de un procedimiento y cuándo corre un trigger (tabla, antes o después de\r\n" +
                    "qué operación, orden, si está activo).\r\n" +
                    "\r\n" +
                    "- nombre: el del objeto (P_DETSALDOS_NOC_FAST), o \"NOMBRE:línea\" o \"NOMBRE:desde-hasta\".\r\n" +
                    $"- Lee {TramoPorDefecto} líneas desde 'desde' si no decís 'hasta'; si sigue, te dice desde dónde pedir.\r\n" +
                    "- Si no sabés el nombre, buscalo con base_grep.\r\n" +
                    "\r\n" +
                    "Lo que leés es para entender: no pegues el fuente en la respuesta. Contá qué hace con las palabras del\r\n" +
                    "sistema (la tabla, la columna, el valor que mira).",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["nombre"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre del objeto, o \"NOMBRE:línea\", o \"NOMBRE:desde-hasta\"." },
                        ["tipo"] = new JsonObject { ["type"] = "string", ["description"] = "Sólo si hay dos objetos con el mismo nombre: procedimiento, trigger, vista o funcion." },
                        ["desde"] = new JsonObject { ["type"] = "integer", ["description"] = "Primera línea a leer (desde 1). Default 1." },
                        ["hasta"] = new JsonObject { ["type"] = "integer", ["description"] = $"Última línea a leer. Default desde + {TramoPorDefecto - 1}." },
                    },
                    ["required"] = new JsonArray("nombre"),
                },
                Category = ToolCategory.Lectura,
                RequiredCapability = "agent.sql.libre",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(40000, 120),
            };
        }

        /// <inheritdoc/>
        public ToolDescriptor Descriptor { get; }

        /// <inheritdoc/>
        public string DescribeCall(JsonElement arguments)
        {
            var pedido = ToolArguments.GetString(arguments, "nombre")?.Trim();
            // Only the text before the first colon is shown, so "P_X:120" is described as "Leyendo
            // P_X en la base".
            return string.IsNullOrEmpty(pedido) ? "Leyendo la lógica de la base" : "Leyendo " + pedido.Split(':')[0] + " en la base";
        }

        /// <inheritdoc/>
        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // Surrounding quotes and backticks are stripped because the name may arrive quoted.
            var pedido = ToolArguments.GetString(arguments, "nombre")?.Trim().Trim('"', '`', '\'');
            if (string.IsNullOrEmpty(pedido))
            {
                return ToolResult.Error("Falta el parámetro 'nombre'.");
            }

            // The full read is needed up front: the exact lookup, the short-form lookup and the
            // suggestion list all search it.
            var lectura = await _logica.LeerAsync(_sql, context.Principal, cancellationToken).ConfigureAwait(false);
            if (lectura.Error != null)
            {
                return ToolResult.Error("No se pudo leer la lógica de la base: " + lectura.Error);
            }

            var desde = ToolArguments.GetInt(arguments, "desde");
            var hasta = ToolArguments.GetInt(arguments, "hasta");
            var tipo = ToolArguments.GetString(arguments, "tipo");
            // An empty 'tipo' leaves the filter null, which Buscar treats as any type; otherwise
            // it is normalized the same way base_grep does.
            var tipoFiltro = string.IsNullOrEmpty(tipo) ? null : BaseGrepTool.NormalizarTipo(tipo);

            var nombre = pedido;
            // la forma corta con número de línea: solo si NO hay un objeto con ese nombre entero (que puede llevar dos puntos).
            if (Buscar(lectura, nombre, tipoFiltro).Count == 0)
            {
                var conLinea = ConLinea.Match(pedido);
                if (conLinea.Success)
                {
                    nombre = conLinea.Groups["nombre"].Value.Trim();
                    var a = int.Parse(conLinea.Groups["desde"].Value);
                    if (conLinea.Groups["hasta"].Success)
                    {
                        // The ??= keeps explicit 'desde'/'hasta' arguments ahead of the numbers
                        // embedded in the name.
                        desde ??= a;
                        hasta ??= int.Parse(conLinea.Groups["hasta"].Value);
                    }
                    else
                    {
                        // A single line number opens a window of 60 lines before and 140 after it.
                        // For example, "P_X:100" gives 40 to 240, and "P_X:30" gives 1 to 170.
                        desde ??= Math.Max(1, a - 60);
                        hasta ??= a + 140;
                    }
                }
            }

            var encontrados = Buscar(lectura, nombre, tipoFiltro);
            if (encontrados.Count == 0)
            {
                // Suggestions match when either name contains the other, ignoring case; at most 8
                // are listed.
                var parecidos = lectura.Objetos
                    .Where(o => o.Nombre.Contains(nombre, StringComparison.OrdinalIgnoreCase) || nombre.Contains(o.Nombre, StringComparison.OrdinalIgnoreCase))
                    .Take(8).Select(o => o.Tipo + " " + o.Nombre).ToList();
                return ToolResult.Error(
                    $"En esta base no hay un objeto «{nombre}»." + (parecidos.Count > 0 ? " Puede ser: " + string.Join(", ", parecidos) + "." : " Buscalo con base_grep."));
            }

            // With duplicate names the first match is read, and the rest are named in the header
            // so a 'tipo' can pick them.
            var objeto = encontrados[0];
            var lineas = objeto.Lineas;
            // A missing, zero or negative 'desde' becomes 1.
            var primera = Math.Max(1, desde ?? 1);
            if (primera > lineas.Length)
            {
                return ToolResult.Error($"{objeto.Nombre} tiene {lineas.Length} líneas: 'desde' ({primera}) se pasa.");
            }

            // Without 'hasta' the range is 400 lines. A 'hasta' below 'primera' collapses to that
            // one line, and the end never passes the object's length. For example, 1000 lines read
            // with desde=950 gives 950 to 1000.
            var ultima = Math.Min(lineas.Length, Math.Max(primera, hasta ?? primera + TramoPorDefecto - 1));

            var sb = new StringBuilder();
            // quedan tracks the last line actually written, so the header and the continuation
            // hint reflect a listing cut short by size.
            var quedan = primera - 1;
            // Numbers are padded to the width of the last requested line so they right-align.
            var anchoNumero = ultima.ToString().Length;
            for (var i = primera; i <= ultima; i++)
            {
                var texto = lineas[i - 1].TrimEnd();
                if (texto.Length > LargoMaxLinea)
                {
                    texto = texto.Substring(0, LargoMaxLinea) + " …";
                }

                // The size check never stops the first line, so every successful call shows at
                // least one line, even if that line alone is near 600 characters.
                if (sb.Length + texto.Length > TopeCaracteres && i > primera)
                {
                    break;
                }

                sb.Append(i.ToString().PadLeft(anchoNumero)).Append('\t').Append(texto).Append('\n');
                quedan = i;
            }

            var cabecera = new StringBuilder();
            cabecera.Append(objeto.Tipo.ToUpperInvariant()).Append(' ').Append(objeto.Nombre);
            if (objeto.Detalle.Length > 0)
            {
                cabecera.Append(" (").Append(objeto.Detalle).Append(')');
            }

            cabecera.Append(" — líneas ").Append(primera).Append(" a ").Append(quedan).Append(" de ").Append(lineas.Length).Append('\n');
            if (encontrados.Count > 1)
            {
                cabecera.Append("Hay otro objeto con ese nombre: ").Append(string.Join(", ", encontrados.Skip(1).Select(o => o.Tipo))).Append(" (pedilo con tipo).\n");
            }

            cabecera.Append(sb);
            if (quedan < lineas.Length)
            {
                // The hint appears whenever lines remain after quedan; "se cortó por tamaño" is
                // added only when the character cap stopped the loop before 'ultima'.
                cabecera.Append("[sigue: pedí desde=").Append(quedan + 1).Append(quedan < ultima ? ", se cortó por tamaño" : string.Empty).Append(']');
            }

            return ToolResult.Ok(cabecera.ToString().TrimEnd(), new Dictionary<string, object>
            {
                ["objeto"] = objeto.Nombre,
                ["tipo"] = objeto.Tipo,
                ["desde"] = primera,
                ["hasta"] = quedan,
                ["lineas"] = lineas.Length,
            });
        }

        /// <summary>
        /// Matches names ignoring case, but compares the type exactly against the
        /// already-normalized filter.
        /// </summary>
        private static List<ObjetoDeBase> Buscar(LecturaDeBase lectura, string nombre, string tipo)
        {
            return lectura.Objetos
                .Where(o => string.Equals(o.Nombre, nombre, StringComparison.OrdinalIgnoreCase) && (tipo == null || o.Tipo == tipo))
                .ToList();
        }
    }
}
