/*
 * Asks the reports service for existing reports of the current company that could serve as a
 * starting point for a user's free-text request, and renders the answer as markdown text for the
 * agent. ExecuteAsync validates `pedido`, calls the service with the principal's data alias and
 * team flag, then stops early for legal packs (non-team companies), lists the menu branches, and
 * either lists the candidates or falls back to a suggestion from the markdown index.
 * EjemploDelIndice reads that index through the doc corpus, parses each row with FilaDelIndice and
 * scores rows by the five-letter word roots from Raices that they share with the request. A
 * failing service call or index read becomes text for the agent rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Docs;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// El paso cero de <c>crear_informe</c>: busca entre los informes de esta empresa
    /// uno del que partir. Si ninguno calza, lo dice y sugiere el ejemplo del índice
    /// que más se parezca al pedido.
    /// </summary>
    public sealed class BuscarInformeBaseTool : IAgentTool
    {
        public const string ToolName = "buscar_informe_base";

        /// <summary>
        /// Resolved through _docs in EjemploDelIndice; the same path is also written literally in
        /// that method's fallback messages, so a change must touch both.
        /// </summary>
        private const string RutaIndice = "Agente/ReportesIndice.md";

        private readonly IReportesIAService _reportes;
        private readonly IDocCorpus _docs;

        public BuscarInformeBaseTool(IReportesIAService reportes, IDocCorpus docs)
        {
            // The description and schema are what the model sees: one required string argument,
            // `pedido`, and a read-only tool that needs the `agent.reportes` capability and a
            // company scope.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Busca en EXPORTACIONES de esta empresa un informe del que partir. Siempre es\r\n" +
                    "la primera llamada del especialista de informes: nunca empieces un SELECT en\r\n" +
                    "blanco.\r\n" +
                    "\r\n" +
                    "Devuelve N, nombre, cómo aparece en el menú (etiqueta y ruta, o si está oculto o\r\n" +
                    "no tiene caso de uso), entradas (con las keys del dialecto de esta base: F1/F2,\r\n" +
                    "no DESDE/HASTA), SQL del primer archivo y las ramas de menú donde esta empresa\r\n" +
                    "ya publica informes. Si varios calzan igual por el nombre, lo avisa.\r\n" +
                    "\r\n" +
                    "Si el pedido es un informe legal (Libro IVA Digital, RG 3685, SICORE, SIFERE,\r\n" +
                    "Posición de IVA, Ajuste por Inflación, percepciones IIBB), corta y da la frase\r\n" +
                    "para el usuario.\r\n" +
                    "\r\n" +
                    "Mostrar, ocultar, colgar en otra carpeta o dar acceso a un informe que ya existe,\r\n" +
                    "sin tocar su SQL ni sus columnas, no es de este oficio: es configuración de casos\r\n" +
                    "de uso.\r\n" +
                    "\r\n" +
                    "Si el usuario ya dio un N, igual llamala para ver vecinos y ramas; después\r\n" +
                    "`leer_esquema_reporte` con ese N.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["pedido"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Qué pide el usuario, en sus palabras. Nombres de informes, tablas, filtros."
                        }
                    },
                    ["required"] = new JsonArray("pedido")
                },
                Category = ToolCategory.Read,
                RequiredCapability = "agent.reportes",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(14000, 30)
            };
            _reportes = reportes;
            _docs = docs;
        }

        public ToolDescriptor Descriptor { get; }

        public string DescribeCall(JsonElement arguments)
            => "Buscando un informe de esta empresa del que partir";

        public async Task<ToolResult> ExecuteAsync(
            JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // A missing argument gives null through `?.`, and whitespace-only text counts as
            // missing.
            string pedido = ToolArguments.GetString(arguments, "pedido")?.Trim();
            if (string.IsNullOrWhiteSpace(pedido))
            {
                return ToolResult.Error(
                    "Falta `pedido`: qué informe quiere el usuario.");
            }

            BuscarInformeBaseResultadoDTO res;
            try
            {
                // The principal's data alias picks whose reports are searched; the team flag is
                // also passed so the service can treat team companies differently.
                res = await _reportes
                    .BuscarInformeBaseAsync(context.Principal.AliasDatos, pedido, cancellationToken,
                        context.Principal.EsEmpresaEquipo)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Even when the service throws, the error text still carries an index suggestion
                // and tells the agent to keep going towards `proponer_informe`.
                return ToolResult.Error(
                    "No pude listar los informes de esta empresa. No pares: " + EjemploDelIndice(pedido) +
                    " Probá el SQL y llamá `proponer_informe` igual (si no hay rama, omitila: el " +
                    "servicio elige una de ARBOL).");
            }

            StringBuilder sb = new StringBuilder();

            // Legal pack for a non-team company: only the service's reason (or a default sentence)
            // is returned, with `pack_legal` in the metadata, and nothing else is listed.
            if (res.PackLegal && !context.Principal.EsEmpresaEquipo)
            {
                return ToolResult.Ok(
                    res.MotivoPackLegal
                        ?? "Los informes legales los prepara una persona: no se arman desde el chat.",
                    new Dictionary<string, object> { ["pack_legal"] = true });
            }
            // For team companies the legal-pack flag only prepends instructions; branches and
            // candidates still follow.
            if (res.PackLegal)
            {
                sb.Append("Informe de régimen (percepciones, retenciones, libros): sos del equipo de Sabio, armalo. ")
                  .Append("Pedí el ").Append("archivo de ejemplo o el diseño de registro (posición, ancho y relleno de cada campo) si no está en la ")
                  .Append("charla y respetalo al pie de la letra: una columna por campo, con LPAD/RPAD. Avisá en el cierre que ")
                  .Append("hay que validarlo contra el aplicativo antes de presentarlo.\n\n");
            }

            if (!string.IsNullOrWhiteSpace(res.Advertencia))
            {
                sb.Append(res.Advertencia).Append("\n\n");
            }

            // Branch codes are listed so the agent can pass one to `proponer_informe`; the count
            // of reports per branch comes from the service.
            if (res.RamasConInformes.Count > 0)
            {
                sb.Append("## Ramas donde ya viven informes de esta empresa\n");
                sb.Append("Elegí una de estas para `proponer_informe` (pasá el código). No crees ramas. ");
                sb.Append("Si ninguna aplica, omití `rama`: el servicio elige una. Al usuario, la ruta; nunca el código.\n");
                foreach (var r in res.RamasConInformes)
                {
                    sb.Append("- `").Append(r.Codigo).Append("` — ")
                        .Append(r.Label).Append(" (").Append(r.Informes).Append(" informes)\n");
                }
                sb.Append('\n');
            }

            // No candidates: the result is the branch list plus the closest index example, with
            // `candidatos` = 0 in the metadata.
            if (res.Candidatos.Count == 0)
            {
                sb.Append("No encontré un informe vecino en esta empresa para ese pedido. ");
                sb.Append(EjemploDelIndice(pedido)).Append(' ');
                sb.Append("Si tampoco aplica, plantilla mínima y lo declarás en supuestos. ");
                sb.Append("Si no hay de dónde partir, decilo y no inventes un SELECT de fantasía.\n");
                return ToolResult.Ok(sb.ToString(),
                    new Dictionary<string, object> { ["candidatos"] = 0, ["ramas"] = res.RamasConInformes.Count });
            }

            sb.Append("## Informes de esta empresa\n\n");
            // True only while the first candidate is written; it decides the SQL length limit and
            // the truncation note.
            bool alTope = true;
            foreach (var c in res.Candidatos)
            {
                sb.Append("- **#").Append(c.Numero).Append("** ").Append(c.Nombre);
                // The description is appended only when it adds something, i.e. it is not empty
                // and differs from the name ignoring case.
                if (!string.IsNullOrWhiteSpace(c.Descri)
                    && !string.Equals(c.Descri, c.Nombre, StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append(" — ").Append(c.Descri);
                }
                sb.Append('\n');
                sb.Append("  ").Append(c.Motivo).Append('\n');
                sb.Append("  ").Append(Menu(c)).Append('\n');

                if (c.Entradas.Count > 0)
                {
                    sb.Append("  Entradas: ");
                    // Each entry renders as, for example, key F1, type D, name Desde, Opcion true
                    // → `F1` (D Desde, opcional); a null Opcion counts as not optional.
                    sb.Append(string.Join(", ", c.Entradas.Select(e =>
                        $"`{e.Key}` ({e.Tipo} {e.Nombre}{(e.Opcion.GetValueOrDefault() ? ", opcional" : "")})")));
                    sb.Append('\n');
                }

                if (!string.IsNullOrWhiteSpace(c.Sql))
                {
                    // El primero entero: es el SQL de referencia; los demás, un vistazo.
                    sb.Append("  SQL:\n```sql\n")
                      .Append(Acotar(c.Sql, alTope ? 2500 : 700))
                      .Append("\n```\n");
                    // The note uses the full SQL, not the cut text. First candidate: flagged only
                    // above 2500 characters or when the SQL already ends in '…'. Every later
                    // candidate is flagged even when a short SQL was shown whole.
                    bool cortado = !alTope || c.Sql.Length > 2500 || c.Sql.EndsWith('…');
                    sb.Append(cortado
                        ? "  (recortado; `leer_esquema_reporte` con ese N antes de copiarlo)\n"
                        : string.Empty);
                }
                // Set after the SQL block, so a first candidate without SQL still uses up the
                // full-length slot.
                alTope = false;
            }

            return ToolResult.Ok(sb.ToString(),
                new Dictionary<string, object> { ["candidatos"] = res.Candidatos.Count, ["ramas"] = res.RamasConInformes.Count });
        }

        /// <summary>
        /// Three outcomes: no use case means not in the menu; hidden in the menu; or visible, with
        /// a ready-made sabio-view block for opening it.
        /// </summary>
        private static string Menu(InformeBaseCandidatoDTO c)
        {
            if (string.IsNullOrWhiteSpace(c.CodigoUseCase))
            {
                return "No está en el menú (no tiene caso de uso).";
            }
            // Falls back to the raw branch code when there is no branch label, and to the report
            // name when there is no menu label.
            string ruta = string.IsNullOrWhiteSpace(c.RamaLabel) ? c.Rama : c.RamaLabel;
            string etiqueta = string.IsNullOrWhiteSpace(c.LabelMenu) ? c.Nombre : c.LabelMenu;
            if (c.OcultoEnMenu)
            {
                return $"En el menú pero OCULTO: «{etiqueta}» en {ruta} (rama `{c.Rama}`). Nadie lo ve en el menú.";
            }
            // The JSON block is built by concatenation, so the label and use-case code go through
            // Escapar to keep backslashes and quotes from breaking the JSON strings.
            return $"En el menú como «{etiqueta}», en {ruta} (rama `{c.Rama}`). Si ya hace lo pedido, para abrirlo va en un " +
                   "bloque sabio-view: {\"type\":\"screen\",\"title\":\"" + Escapar(etiqueta)
                   + "\",\"useCase\":\"" + Escapar(c.CodigoUseCase)
                   + "\",\"query\":\"abrir=1\"} (si el usuario no lo ve, le falta el permiso: lo da un supervisor).";
        }

        /// <summary>
        /// Picks one row of the index to suggest; any missing file, empty table, lack of a match or
        /// exception ends in the same generic hint.
        /// </summary>
        private string EjemploDelIndice(string pedido)
        {
            try
            {
                if (!_docs.TryResolve(RutaIndice, out string? ruta) || !File.Exists(ruta))
                {
                    return "Leé `Agente/ReportesIndice.md` y el ejemplo que más se parezca.";
                }

                // Only lines that FilaDelIndice accepts as table rows pointing to an `Agente/`
                // file are kept; headers, separators and prose are dropped.
                var filas = File.ReadAllLines(ruta)
                    .Select(FilaDelIndice)
                    .Where(f => f.HasValue)
                    .Select(f => f!.Value)
                    .ToList();
                if (filas.Count == 0)
                {
                    return "Leé `Agente/ReportesIndice.md` y el ejemplo que más se parezca.";
                }

                // Rows whose path mentions Grilla or PackLegal are never suggested.
                var candidatas = filas
                    .Where(f => !f.Item2.Contains("Grilla", StringComparison.OrdinalIgnoreCase)
                             && !f.Item2.Contains("PackLegal", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // The score is the number of the row's roots found in the request's roots.
                // Example: "libro IVA compras" gives {libro, compr}; a row "Libro de compras"
                // scores 2. OrderByDescending is stable, so on a tie the earlier index row wins.
                var palabras = Raices(pedido);
                var mejor = candidatas
                    .Select(f => new
                    {
                        f,
                        Puntos = Raices(f.Item1).Count(palabras.Contains)
                    })
                    .OrderByDescending(x => x.Puntos)
                    .FirstOrDefault();

                // With no positive score, the first row whose path contains "Plantilla" is used;
                // if none exists, FirstOrDefault yields a default tuple whose null path leads to
                // the generic hint below.
                var elegida = mejor is null || mejor.Puntos == 0
                    ? candidatas.FirstOrDefault(f => f.Item2.Contains("Plantilla", StringComparison.OrdinalIgnoreCase))
                    : mejor.f;

                if (string.IsNullOrWhiteSpace(elegida.Item2))
                {
                    return "Leé `Agente/ReportesIndice.md` y el ejemplo que más se parezca.";
                }
                return $"El ejemplo del índice que más se parece es `{elegida.Item2}` ({elegida.Item1}): leé ése y sólo ése.";
            }
            catch (Exception)
            {
                return "Leé `Agente/ReportesIndice.md` y el ejemplo que más se parezca.";
            }
        }

        /// <summary>
        /// Splits a markdown table row on '|'. The leading pipe leaves an empty cell 0, so the
        /// request is cell 1 and the location cell 2. "| Ventas por cliente |
        /// `Agente/Reportes/Ventas.md` |" gives four cells and returns ("Ventas por cliente",
        /// "Agente/Reportes/Ventas.md").
        /// </summary>
        private static (string, string)? FilaDelIndice(string linea)
        {
            string[] celdas = linea.Split('|', StringSplitOptions.TrimEntries);
            if (celdas.Length < 4)
            {
                return null;
            }
            string pedido = celdas[1];
            string donde = celdas[2];
            int i = donde.IndexOf("`Agente/", StringComparison.Ordinal);
            if (i < 0)
            {
                return null;
            }
            // The path runs from just after the opening backtick up to the next backtick; an
            // unclosed backtick rejects the row.
            int f = donde.IndexOf('`', i + 1);
            return f < 0 ? null : (pedido, donde[(i + 1)..f]);
        }

        /// <summary>
        /// Raíces de palabra (primeras cinco letras) del pedido: "libro IVA digital",
        /// "iva compras", "retenciones iibb" calzan con informes que se llaman distinto.
        /// </summary>
        private static HashSet<string> Raices(string texto)
        {
            var limpio = new StringBuilder(texto.Length);
            // Lowercasing and then decomposing into FormD lets the loop drop accent marks, so
            // "Posición" becomes "posicion"; every non-letter, digits included, becomes a space.
            var normal = texto.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            foreach (char c in normal)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    limpio.Append(char.IsLetter(c) ? c : ' ');
                }
            }
            // Words under four letters are dropped and longer ones cut to five: "retenciones iibb"
            // gives {reten, iibb}, while "RG 3685" or "IVA" give nothing.
            return limpio.ToString()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Length >= 4)
                .Select(p => p.Length > 5 ? p[..5] : p)
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// A cut adds a newline and '…' after the first max characters, so the shown text can be
        /// slightly longer than max.
        /// </summary>
        private static string Acotar(string sql, int max)
            => sql.Length <= max ? sql : sql[..max] + "\n…";

        /// <summary>
        /// Null becomes an empty string; only backslashes and double quotes are escaped,
        /// backslashes first so the added ones are not doubled.
        /// </summary>
        private static string Escapar(string texto)
            => (texto ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
