using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Docs;
using QuataTia.DTOs.Docs;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.RalbeTia.Tools
{

    /// <summary>
    /// Herramienta <c>docs_editar</c> — ediciones quirúrgicas sobre el cuerpo de una entrada.
    /// </summary>
    /// <remarks>
    /// Es el equivalente a como <c>str_replace_editor</c> trabaja en Claude Code: el modelo manda
    /// cambios chicos con contexto único (<c>buscar</c> → <c>reemplazar</c>, <c>linea</c> →
    /// <c>insertar</c>, o <c>al_final</c>), así toca unas líneas sin releer ni regenerar la entrada
    /// entera. Se aplican en orden y juntos: si uno falla, no se graba ninguno.
    /// </remarks>
    public sealed class DocsEditarTool : IAgentTool
    {
        public const string ToolName = "docs_editar";
        private IDocsService _docs;

        public DocsEditarTool(IDocsService docs)
        {
            _docs = docs;
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Edita el cuerpo de una entrada de la ayuda con cambios precisos, como el editor de Claude Code. Cada cambio es\r\n" +
                    "uno de: {\"buscar\": texto exacto, \"reemplazar\": texto nuevo, \"todas\": true|false} (el texto tiene que aparecer\r\n" +
                    "una sola vez salvo con todas=true; copiá espacios y saltos de línea tal cual de docs_ver, sin el número de\r\n" +
                    "renglón), {\"linea\": N, \"insertar\": texto} (inserta después del renglón N; 0 = al principio) o\r\n" +
                    "{\"al_final\": texto}. Se aplican en orden y juntos: si uno falla, no se graba ninguno. Sin `id`, la entrada\r\n" +
                    "abierta en el estudio. El estudio se actualiza en vivo.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["id"] = DocsSelrovik.Texto("La entrada. Vacío: la abierta en el estudio."),
                        ["cambios"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["description"] = "Los cambios, en orden.",
                            ["items"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject
                                {
                                    ["buscar"] = new JsonObject { ["type"] = "string" },
                                    ["reemplazar"] = new JsonObject { ["type"] = "string" },
                                    ["todas"] = new JsonObject { ["type"] = "boolean" },
                                    ["linea"] = new JsonObject { ["type"] = "integer" },
                                    ["insertar"] = new JsonObject { ["type"] = "string" },
                                    ["al_final"] = new JsonObject { ["type"] = "string" },
                                },
                            },
                        },
                    },
                    ["required"] = new JsonArray("cambios"),
                },
                Category = ToolCategory.Write,
                RequiredCapability = "agent.docs",
                Grupo = GruposDeTools.Docs,
                Limits = new ToolLimits(MaxResultChars: 4_000, TimeoutSeconds: 30),
            };
        }

        public ToolDescriptor Descriptor { get; }

        public string DescribeCall(JsonElement arguments) => "Editando el texto de la entrada";

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // Without an explicit `id`, the entry currently open on the screen is used.
            string id = DocsSelrovik.Id(arguments, context.Screen);
            if (string.IsNullOrEmpty(id))
            {
                return ToolResult.Error("Falta `id` (y no hay una entrada abierta en el estudio). Mirá la lista con docs_ver.");
            }

            JsonElement cambios;
            if (!arguments.TryGetProperty("cambios", out cambios) || cambios.ValueKind != JsonValueKind.Array || cambios.GetArrayLength() == 0)
            {
                return ToolResult.Error("Falta `cambios`: una lista de {buscar, reemplazar} / {linea, insertar} / {al_final}.");
            }

            DocsEntradaRespuestaDTO leida = await _docs.LeerAsync(id, cancellationToken);
            QuataTia.DTOs.Docs.DocsEntradaDTO entrada = leida.Entrada;
            if (entrada is null)
            {
                return ToolResult.Error("No hay una entrada «" + id + "».");
            }

            // Line endings are folded to "\n" so that `buscar` text copied from docs_ver matches,
            // and so that line splitting counts each row once; the saved body keeps "\n" only.
            string texto = entrada.Cuerpo.Replace("\r\n", "\n");
            int n = 0;
            foreach (JsonElement cambio in cambios.EnumerateArray())
            {
                n++;
                string buscar = ToolArguments.GetString(cambio, "buscar");
                // An empty `buscar` is treated as absent so that Contar never loops on a
                // zero-length match; the change then falls through to the `linea` and `al_final`
                // checks.
                if (buscar != null && buscar.Length > 0)
                {
                    string reemplazar = ToolArguments.GetString(cambio, "reemplazar") ?? string.Empty;
                    int repeticiones = Contar(texto, buscar);
                    if (repeticiones == 0)
                    {
                        return ToolResult.Error("Cambio " + n + ": no encontré el texto a reemplazar. Releé la entrada con docs_ver y copialo exacto (sin el número de renglón).");
                    }

                    // A repeated match without todas=true is refused rather than guessed, since
                    // replacing the wrong occurrence would silently change a different paragraph.
                    if (repeticiones > 1 && !(DocsSelrovik.Bool(cambio, "todas") ?? false))
                    {
                        return ToolResult.Error("Cambio " + n + ": el texto aparece " + repeticiones + " veces. Sumá contexto para que sea único o mandá todas=true.");
                    }

                    // "todas" is read a second time here; any value other than true (missing or
                    // not a boolean) means a single replacement, which at this point is the only
                    // occurrence.
                    texto = (DocsSelrovik.Bool(cambio, "todas") ?? false) ? texto.Replace(buscar, reemplazar, System.StringComparison.Ordinal) : ReemplazarUna(texto, buscar, reemplazar);
                    continue;
                }

                int? renglon = ToolArguments.GetInt(cambio, "linea");
                // A `linea` without `insertar` is not an error by itself: it falls through to
                // `al_final`, and only fails if that is missing too.
                if (renglon != null)
                {
                    int despues = renglon.Value;
                    string insertar = ToolArguments.GetString(cambio, "insertar");
                    if (insertar != null)
                    {
                        System.Collections.Generic.List<string> renglones = texto.Split('\n').ToList<string>();
                        // Valid positions run from 0 to the row count. Example: with 3 rows, 0
                        // inserts before the first row and 3 appends after the last; 4 is
                        // rejected.
                        if (despues < 0 || despues > renglones.Count)
                        {
                            return ToolResult.Error("Cambio " + n + ": el cuerpo tiene " + renglones.Count + " renglones; no existe el " + despues + ".");
                        }

                        // Because Split drops no empty pieces, an inserted text ending in "\n"
                        // adds a blank row after it.
                        renglones.InsertRange(despues, insertar.Replace("\r\n", "\n").Split('\n'));
                        texto = string.Join('\n', renglones);
                        continue;
                    }
                }

                string alFinal = ToolArguments.GetString(cambio, "al_final");
                if (alFinal != null)
                {
                    // Trailing whitespace is trimmed from the body and the new text is trimmed on
                    // both sides, so the block always sits after exactly one blank line and the
                    // body ends in a single "\n".
                    texto = texto.TrimEnd() + "\n\n" + alFinal.Trim() + "\n";
                    continue;
                }

                // Returning mid-loop leaves `entrada` untouched, so any earlier change that
                // already succeeded is discarded; nothing is saved unless every change applies.
                return ToolResult.Error("Cambio " + n + ": no entiendo qué hacer. Usá buscar+reemplazar, linea+insertar o al_final.");
            }

            // The save happens only after the whole list has applied to the local copy, which is
            // what makes the changes all-or-nothing.
            entrada.Cuerpo = texto;
            DocsEntradaRespuestaDTO listo = await _docs.ModificarAsync(id, entrada, "Selrovik", cancellationToken);
            if (!listo.Success || listo.Entrada is null)
            {
                return ToolResult.Error("No se grabó: " + listo.Error?.Detail);
            }

            // A published entry is live as soon as it is saved, so the reply warns the model that
            // the edit is already visible.
            string nota = listo.Entrada.Estado == "publicada" ? " Está publicada: el cambio ya se ve afuera." : "";
            return ToolResult.Ok(
                "Apliqué " + n + " cambio(s) en «" + listo.Entrada.Titulo + "»." + nota + " El estudio se actualizó solo.",
                new System.Collections.Generic.Dictionary<string, object> { ["id"] = listo.Entrada.Id, ["cambios"] = n });
        }

        private static int Contar(string texto, string buscar)
        {
            int cantidad = 0;
            int i = texto.IndexOf(buscar, System.StringComparison.Ordinal);
            while (i >= 0)
            {
                cantidad++;
                // The search resumes after the end of the match, so overlapping matches are not
                // counted: "aa" in "aaa" counts 1, matching what String.Replace would change.
                i = texto.IndexOf(buscar, i + buscar.Length, System.StringComparison.Ordinal);
            }

            return cantidad;
        }

        private static string ReemplazarUna(string texto, string buscar, string reemplazar)
        {
            // Only called after Contar found exactly one match, so `i` is never -1 here.
            int i = texto.IndexOf(buscar, System.StringComparison.Ordinal);
            return texto.Substring(0, i) + reemplazar + texto.Substring(i + buscar.Length);
        }
    }
}
