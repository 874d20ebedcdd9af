/*
 * Two agent tools read and write a demo's survey (relevamiento) through IPlaygroundService. The
 * reading tool checks access and resolves the alias, then loads the questionnaire. From there it
 * does one of three things: it emits a client event so the chat shows a form with every pending
 * question, it lists the base's real document flows, or it renders one section as markdown with
 * its pending questions and options taken from RelevamientoArbol. The writing tool turns the
 * `respuestas` argument into a case-insensitive id → text dictionary, hands it to ResponderAsync
 * and reports answered/total. Both tools run the same PlaygroundToolBase access check before
 * anything else.
 */
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Playground;
using QuataTia.Relevamiento;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools
{
    /// playground_relevamiento. Devuelve una sección del relevamiento de una demo con sus
    /// preguntas pendientes (id, texto, tipo, opciones y ayuda). Sin sección indicada devuelve la
    /// primera que tenga algo pendiente. Con «flujos» devuelve los flujos de comprobantes de la
    /// base, y con «formulario» le muestra al usuario el formulario con todo lo que falta.
    public sealed class PlaygroundRelevamientoTool : IAgentTool
    {
        /// <summary>
        /// The model calls the tool by this name, and the descriptor's Name uses it.
        /// </summary>
        public const string ToolName = "playground_relevamiento";

        private readonly IPlaygroundService playground;
        private readonly IConfiguration configuracion;

        /// <summary>
        /// The descriptor is built once per instance. It marks the tool as a Read tool gated by the
        /// "agent.playground" capability, with results capped at 6000 characters and a 20-second
        /// timeout.
        /// </summary>
        public PlaygroundRelevamientoTool(IPlaygroundService playground, IConfiguration configuracion)
        {
            this.playground = playground;
            this.configuracion = configuracion;
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Devuelve una sección del relevamiento de una demo con sus preguntas sin responder (id, texto,\r\n" +
                    "tipo, opciones y para qué sirve). Sin `seccion`, la primera que tenga algo pendiente. Las ya\r\n" +
                    "respondidas no vienen, ni las que no corren por lo que ya se respondió (es un árbol: una\r\n" +
                    "empresa de servicios no tiene preguntas de stock). Usala para saber qué preguntar; las respuestas se graban con\r\n" +
                    "`playground_responder`. Con `seccion: \"flujos\"`, los flujos de comprobantes REALES de la base\r\n" +
                    "de la demo (su regla de comprobantes, con nombres y usos del año): una base grande tiene\r\n" +
                    "muchos a la vez (pedido de vendedor, pedido web, transfer…). Ventas y compras los traen\r\n" +
                    "también: contá esos, no una opción del cuestionario.\r\n" +
                    "Con `formulario: true` el chat le muestra al usuario un FORMULARIO con todo lo que falta (todas\r\n" +
                    "las secciones): es la forma de relevar cuando quedan más de 3 preguntas. No las listes en el\r\n" +
                    "texto; cerrá diciendo que complete el formulario: al grabarlo te avisa y seguís.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["alias"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo (`distrand`, \"Distribuidora Andina\")." },
                        ["seccion"] = new JsonObject { ["type"] = "string", ["description"] = "Id de la sección (negocio, empresa, ventas, posventa, facturacion, precios, stock, compras, tesoreria, b2b, usuarios, demo) o «flujos». Opcional." },
                        ["formulario"] = new JsonObject { ["type"] = "boolean", ["description"] = "Mostrarle al usuario el formulario con todas las preguntas que faltan (en vez de preguntarlas por texto)." }
                    },
                    ["required"] = new JsonArray("alias")
                },
                Category = ToolCategory.Read,
                RequiredCapability = "agent.playground",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(MaxResultChars: 6000, TimeoutSeconds: 20)
            };
        }

        public ToolDescriptor Descriptor { get; }
        /// <summary>
        /// The label ignores the arguments and is the same for every call.
        /// </summary>
        public string DescribeCall(JsonElement arguments) => "Viendo qué falta preguntar";

        /// <summary>
        /// The order of branches matters: `formulario: true` wins over any `seccion`, and «flujos»
        /// is checked before an ordinary section id is looked up.
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // The access check runs before any service call, so a blocked context never reaches
            // the playground service.
            ToolResult? bloqueado = PlaygroundToolBase.SinAcceso(configuracion, context);
            if (bloqueado != null) return bloqueado;
            // AliasDe reports failure through its out parameter, and that ready-made result is
            // returned unchanged.
            string alias = PlaygroundToolBase.AliasDe(playground, arguments, "alias", out ToolResult? inexistente);
            if (inexistente != null) return inexistente;

            PlaygroundCuestionarioResponseDTO cuestionario = playground.Cuestionario(alias);
            // When the service gives no error detail, a generic message is used instead.
            if (!cuestionario.Success) return ToolResult.Error(cuestionario.Error?.Detail ?? "No se pudo leer el relevamiento.");

            string pedida = ToolArguments.GetString(arguments, "seccion");
            // «formulario: true»: no se responde por texto sino que se le muestra al usuario todo
            // lo que falta en un formulario.
            if (arguments.TryGetProperty("formulario", out JsonElement crudo) && crudo.ValueKind == JsonValueKind.True)
            {
                // Un agente de fondo no tiene formulario que mostrar ni tarjeta.
                if (TrabajoDeFondoTool.EsDeFondo(context))
                    return ToolResult.Error("Trabajás en segundo plano: no hay formulario ni tarjeta que alguien vaya a completar. Decidí con lo que dijo el usuario y lo razonable, y lo que quede para preguntar va en el cierre («Para decidir:»).");

                // The count covers every section, not only the requested one, so `seccion` is
                // ignored here. Sections with 2 and 3 pending questions give 5.
                int faltan = cuestionario.Secciones.Sum(s => s.Preguntas.Count(Falta));
                if (faltan == 0)
                    return ToolResult.Ok("El relevamiento está completo: no hay formulario que mostrar.");

                // The demo is read only for its display name; when Demo is null, the
                // questionnaire's alias is shown instead.
                PlaygroundDemoDTO? demo = playground.Obtener(alias).Demo;
                // The fact goes only to the client audience, with the alias and the number of
                // pending questions, so the chat can render the form; the model gets only the text
                // result below.
                await context.Emitter.EmitFactAsync(AgentEventType.ToolObservation,
                    new Dictionary<string, object?>
                    {
                        ["tipo"] = "relevamiento", ["preparado"] = false,
                        ["propuesta"] = cuestionario.Alias,
                        ["cuentaDescripcion"] = demo?.Nombre ?? cuestionario.Alias,
                        ["cantidad"] = faltan
                    }, cancellationToken, AgentEventAudience.Client);

                // The metadata carries the same count so callers can read it without parsing the
                // text.
                return ToolResult.Ok(
                    $"Le mostré al usuario el formulario con las {faltan} preguntas que faltan. No las repitas en el texto: " +
                    "cerrá en una línea diciendo que lo complete; cuando lo grabe, te avisa en el chat y seguís con lo que contestó.",
                    new Dictionary<string, object?> { ["pendientes"] = faltan });
            }

            // «flujos» is matched after trimming and ignoring case, with no group filter and a cap
            // of 40 lines.
            if (string.Equals(pedida?.Trim(), "flujos", StringComparison.OrdinalIgnoreCase))
            {
                string flujos = await FlujosAsync(alias, null, 40, cancellationToken);
                return ToolResult.Ok(flujos);
            }
            // With no section given, the first section that still has a pending question is
            // chosen. With one given, the id is matched ignoring case even if that section has
            // nothing pending, in which case the list below is empty.
            PlaygroundSeccionDTO? seccion = string.IsNullOrWhiteSpace(pedida)
                ? cuestionario.Secciones.FirstOrDefault(s => s.Preguntas.Any(Falta))
                : cuestionario.Secciones.FirstOrDefault(s => string.Equals(s.Id, pedida.Trim(), StringComparison.OrdinalIgnoreCase));
            // A null section means different things: with no section asked for, nothing is pending
            // anywhere, so the result is Ok with pendientes 0; with one asked for, the id does not
            // exist, so the result is an error.
            if (seccion == null)
                return string.IsNullOrWhiteSpace(pedida)
                    ? ToolResult.Ok("El relevamiento está completo.", new Dictionary<string, object?> { ["pendientes"] = 0 })
                    : ToolResult.Error($"No hay una sección «{pedida}».");

            // Only questions that apply and have no answer are listed; answered or non-applicable
            // ones are left out.
            var pendientes = seccion.Preguntas.Where(Falta).ToList();
            // Preguntas sin responder de todo el relevamiento.
            int faltanTotal = cuestionario.Secciones.Sum(s => s.Preguntas.Count(Falta));
            // Every question from every section is indexed by id ignoring case. Ids must be unique
            // under that comparison, because ToDictionary throws on a repeated key.
            var tienda = cuestionario.Secciones.SelectMany(s => s.Preguntas).ToDictionary(p => p.Id, p => p, StringComparer.OrdinalIgnoreCase);
            // The tree gets all questions plus a lookup that returns the recorded answer for an
            // id, or null when the id is unknown.
            RelevamientoArbol arbol = new(tienda.Values, id => tienda.TryGetValue(id, out var hallada) ? hallada.Respuesta : null);
            StringBuilder sb = new($"## {seccion.Titulo} (`{seccion.Id}`) — {pendientes.Count} sin responder; {faltanTotal} en todo el relevamiento\n\n");
            sb.Append("Las preguntas cambian con lo que se responde (quien vende sólo servicios no ve las de stock): después de grabar, volvé a mirar qué falta.\n\n");
            // El resumen de cómo trabaja la base de origen de la demo.
            string? resumen = playground.Listar().Demos.FirstOrDefault(d =>
                string.Equals(d.Alias, alias, StringComparison.OrdinalIgnoreCase))?.ResumenOrigen;
            // The origin summary is added only when the demo appears in Listar with a non-empty
            // ResumenOrigen.
            if (resumen is { Length: > 0 })
                sb.Append($"La base de origen trabaja así: {resumen} Usalo para preguntar lo que difiere en el prospecto.\n\n");
            // Each pending question becomes one bullet line: id, type and text, then options and
            // help.
            foreach (var p in pendientes)
            {
                sb.Append($"- `{p.Id}` [{p.Tipo}] {p.Texto}");
                // «sino» no lista opciones; «circuitos» lista los pasos del comprobante.
                var opciones = arbol.Opciones(p);
                // For «circuitos», the options are steps to chain with « → », not choices to pick,
                // so they get their own wording.
                if (p.Tipo == "circuitos")
                {
                    sb.Append($" Cada circuito son sus pasos en orden unidos por « → » (el que sea: «Cotización → Factura»); pasos: {string.Join(" | ", opciones)}.");
                    // Fijas may return null or an empty list; the extra sentence is written only
                    // when it has entries.
                    var fijas = arbol.Fijas(p);
                    if (fijas != null && fijas.Count > 0)
                        sb.Append($" O una forma que no va por pasos: {string.Join(" | ", fijas)}.");
                    sb.Append(" La factura sola es «Factura directa». Varios circuitos van separados por `;`, el principal primero.");
                }
                else if (p.Tipo != "sino" && opciones.Count > 0)
                    sb.Append($" Opciones: {string.Join(" | ", opciones)}.");
                // The help text, when present, goes in parentheses at the end of the line.
                if (!string.IsNullOrWhiteSpace(p.Ayuda)) sb.Append($" ({p.Ayuda})");
                // Each question is closed with a newline so the list stays one bullet per line.
                sb.Append('\n');
            }
            // Ventas y compras traen los flujos reales de la base de origen. «flujos» da la lista
            // entera cuando se la quiere sola.
            if (seccion.Id is "ventas" or "compras")
            {
                // The section id maps to the capitalized group name that FlujosAsync compares
                // exactly against each flow's Grupo, capped at 12 lines.
                sb.Append('\n').Append(await FlujosAsync(alias, seccion.Id == "ventas" ? "Ventas" : "Compras", 12, cancellationToken));
            }
            // The metadata reports the section actually shown, which may differ from the one asked
            // for when none was given.
            return ToolResult.Ok(sb.ToString(),
                new Dictionary<string, object?> { ["seccion"] = seccion.Id, ["pendientes"] = pendientes.Count });
        }

        /// <summary>
        /// A question is pending only when it applies and its answer is null; any non-null answer
        /// counts as answered.
        /// </summary>
        private static bool Falta(PlaygroundPreguntaDTO p) => p.Aplica && p.Respuesta is null;

        /// <summary>
        /// Returns markdown text even on failure, so a section listing still comes back when the
        /// flows can't be read. With grupo null it prefixes each line with the group and adds the
        /// standalone documents.
        /// </summary>
        private async Task<string> FlujosAsync(string alias, string? grupo, int tope, CancellationToken ct)
        {
            var respuesta = await playground.FlujosAsync(alias, ct);
            if (!respuesta.Success) return "No se pudieron leer los flujos de la base.";
            // The group filter is an exact, case-sensitive comparison against Grupo.
            var flujos = respuesta.Flujos.Where(x => grupo == null || x.Grupo == grupo).ToList();
            // The header counts every matching flow, not just the lines shown below it.
            var sb = new StringBuilder($"## Flujos reales de la base{(grupo != null ? " (" + grupo.ToLowerInvariant() + ")" : "")}: {flujos.Count}\n");
            foreach (var flujo in flujos.Take(tope))
                sb.Append($"- {(grupo == null ? flujo.Grupo + ": " : "")}{string.Join(" → ", flujo.Pasos.Select(p => $"{p.Nombre} ({p.Codigo}, {p.Usos} en el año)"))}\n");
            // With 50 flows and a cap of 40, 40 lines are shown followed by "… y 10 más".
            if (flujos.Count > tope) sb.Append($"- … y {flujos.Count - tope} más (seccion «flujos»).\n");
            // The standalone documents (Sueltos) appear only in the unfiltered listing.
            if (grupo == null && respuesta.Sueltos.Count > 0)
                sb.Append("Se usan solos: ").Append(string.Join(", ", respuesta.Sueltos.Select(p => $"{p.Nombre} ({p.Codigo}, {p.Usos})"))).Append('\n');
            return sb.ToString();
        }
    }

    /// playground_responder. Graba las respuestas del relevamiento de una demo: recibe un objeto
    /// id de pregunta → respuesta. El id de la pregunta sale de playground_relevamiento.
    public sealed class PlaygroundResponderTool : IAgentTool
    {
        /// <summary>
        /// The model calls the tool by this name, and the descriptor's Name uses it.
        /// </summary>
        public const string ToolName = "playground_responder";

        private readonly IPlaygroundService playground;
        private readonly IConfiguration configuracion;

        /// <summary>
        /// The descriptor marks this as a Write tool with the same capability, results capped at
        /// 2000 characters and a 20-second timeout. Its schema declares every answer value as a
        /// string.
        /// </summary>
        public PlaygroundResponderTool(IPlaygroundService playground, IConfiguration configuracion)
        {
            this.playground = playground;
            this.configuracion = configuracion;
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Graba respuestas del relevamiento de una demo: un objeto id de pregunta → respuesta. Para\r\n" +
                    "`opcion`, el texto de la opción; para `multiple`, las opciones separadas por `;`; para `sino`,\r\n" +
                    "\"Sí\" o \"No\"; para `circuitos`, cada circuito con sus pasos en orden unidos por \" → \"\r\n" +
                    "(\"Cotización → Factura; Pedido → Remito → Factura\"), varios separados por `;`. Sólo lo que dijo\r\n" +
                    "el usuario: nunca supongas por el prospecto. Vacía borra. Una respuesta puede sumar o sacar\r\n" +
                    "preguntas del relevamiento (es un árbol): después de grabar, mirá de nuevo qué falta.\r\n" +
                    "`demo.color` (#hex) cambia el color de marca de la empresa demo: el portal y la tienda de la demo\r\n" +
                    "se ven con ese color al momento (\"ponele a la tienda el verde de ellos\").",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["alias"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo (`distrand`, \"Distribuidora Andina\")." },
                        ["respuestas"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["description"] = "Id de la pregunta (de `playground_relevamiento`) → respuesta.",
                            ["additionalProperties"] = new JsonObject { ["type"] = "string" }
                        }
                    },
                    ["required"] = new JsonArray("alias", "respuestas")
                },
                Category = ToolCategory.Write,
                RequiredCapability = "agent.playground",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(MaxResultChars: 2000, TimeoutSeconds: 20)
            };
        }

        public ToolDescriptor Descriptor { get; }
        /// <summary>
        /// The label ignores the arguments and is the same for every call.
        /// </summary>
        public string DescribeCall(JsonElement arguments) => "Anotando lo que dijo el prospecto";

        /// <summary>
        /// The answers are parsed before the alias is resolved, so an empty or unreadable
        /// `respuestas` is rejected without any alias lookup.
        /// </summary>
        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            ToolResult? bloqueado = PlaygroundToolBase.SinAcceso(configuracion, context);
            if (bloqueado != null) return bloqueado;
            var respuestas = LeerRespuestas(arguments);
            if (respuestas.Count == 0)
                return ToolResult.Error("No vino ninguna respuesta. Pasá `respuestas` como objeto id → respuesta.");
            string alias = PlaygroundToolBase.AliasDe(playground, arguments, "alias", out ToolResult? inexistente);
            if (inexistente != null) return inexistente;

            // A failed save, or a success that comes back without a Demo, are both reported as
            // errors, because the message below needs the demo's counts.
            var resultado = await playground.ResponderAsync(alias, respuestas, true, cancellationToken);
            if (!resultado.Success || resultado.Demo is null)
                return ToolResult.Error(resultado.Error?.Detail ?? "No se pudieron grabar las respuestas.");
            // The reply shows how many answers were sent and the survey's progress, e.g. "Grabadas
            // 2. Relevamiento: 15/40."
            return ToolResult.Ok(
                $"Grabadas {respuestas.Count}. Relevamiento: {resultado.Demo.Respondidas}/{resultado.Demo.Preguntas}.",
                new Dictionary<string, object?> { ["grabadas"] = respuestas.Count, ["respondidas"] = resultado.Demo.Respondidas });
        }

        /// <summary>
        /// Accepts `respuestas` either as a JSON object or as a string holding JSON text. Anything
        /// else, including malformed JSON, yields an empty dictionary, which the caller reports as
        /// "no answer came".
        /// </summary>
        private static Dictionary<string, string> LeerRespuestas(JsonElement arguments)
        {
            // Keys are compared ignoring case, so ids that differ only in case collapse into one
            // entry and the last one wins.
            var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("respuestas", out var objeto))
                return resultado;
            if (objeto.ValueKind == JsonValueKind.String)
            {
                // Algún modelo lo manda como texto JSON.
                try
                {
                    // A JSON null string is treated as an empty object, giving no answers.
                    using var doc = JsonDocument.Parse(objeto.GetString() ?? "{}");
                    return Leer(doc.RootElement, resultado);
                }
                catch (JsonException)
                {
                    return resultado;
                }
            }
            return Leer(objeto, resultado);
        }

        /// <summary>
        /// Writes into the dictionary it is given and returns that same instance; a non-object
        /// leaves it unchanged.
        /// </summary>
        private static Dictionary<string, string> Leer(JsonElement objeto, Dictionary<string, string> resultado)
        {
            if (objeto.ValueKind != JsonValueKind.Object) return resultado;
            // Strings are taken as they are. Other values use JsonElement.ToString: a number 3
            // becomes "3", true becomes "True", and null becomes an empty string.
            foreach (var propiedad in objeto.EnumerateObject())
                resultado[propiedad.Name] = propiedad.Value.ValueKind == JsonValueKind.String
                    ? (propiedad.Value.GetString() ?? "")
                    : propiedad.Value.ToString();
            return resultado;
        }
    }
}
