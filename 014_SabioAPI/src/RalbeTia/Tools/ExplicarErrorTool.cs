using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Traduce un error que le mostró el sistema (un MessageBox o un aviso de la web) al código que lo produce,
    /// a la condición y a la nota de errores conocidos si la hay.
    /// </summary>
    public sealed class ExplicarErrorTool : IAgentTool
    {
        public const string ToolName = "explicar_error";

        /// <summary>Mensajes distintos que devuelve. Con más, el índice pierde foco y la nota se entierra.</summary>
        private const int MaxCoincidencias = 4;

        /// <summary>Lugares de código por mensaje antes de decir que hay más.</summary>
        private const int MaxLugaresPorMensaje = 3;

        private readonly ErroresIndice _indice;

        public ExplicarErrorTool(ErroresIndice indice)
        {
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Primera llamada cuando el usuario cuenta un error o un aviso que le mostró el\r\n"
                    + "sistema (\"me tira Grabación cancelada. No hay talonario definido\", \"dice que\r\n"
                    + "falta la cuenta\"). Pasá el texto TAL CUAL lo vio (si lo vio en la web está en la\r\n"
                    + "foto de su pantalla). Devuelve dónde sale ese mensaje en el producto, en qué\r\n"
                    + "proceso y la condición del código que lo dispara, y la nota de errores conocidos\r\n"
                    + "si la hay (causa real, qué tool usar, quién lo arregla).\r\n\r\n"
                    + "Después comprobá cada condición en esta base (SQL o la tool de diagnóstico que\r\n"
                    + "nombre) y contá la causa con sus valores. Al usuario no le muestres código.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["mensaje"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "El texto del error como lo vio el usuario, completo."
                        }
                    },
                    ["required"] = new JsonArray("mensaje")
                },
                Category = ToolCategory.Read,
                RequiredCapability = "agent.usar",
                Grupo = GruposDeTools.Diagnostico,
                Transversal = true,
                Limits = new ToolLimits(14000, 20)
            };

            _indice = indice;
        }

        public ToolDescriptor Descriptor { get; }

        public string DescribeCall(JsonElement arguments)
        {
            var mensaje = Mensaje(arguments);
            // Only the first 60 characters are shown, so a long pasted error keeps the status line
            // short.
            return mensaje.Length == 0
                ? "Buscando el error"
                : "Buscando de dónde sale \"" + (mensaje.Length > 60 ? mensaje[..60] + "…" : mensaje) + "\"";
        }

        public Task<ToolResult> ExecuteAsync(
            JsonElement arguments,
            ToolExecutionContext context,
            CancellationToken cancellationToken)
        {
            var mensaje = Mensaje(arguments);
            if (mensaje.Length == 0)
            {
                return Task.FromResult(ToolResult.Error("Falta el texto del error."));
            }

            // Checked after the argument so a missing text is reported even on a server without
            // the index.
            if (!_indice.Disponible)
            {
                return Task.FromResult(ToolResult.Error(
                    "El índice de errores no está en este servidor (SabioIA/Docs/Errores). "
                    + "Seguí con grep_docs y SQL."));
            }

            var sb = new StringBuilder();

            var notas = _indice.Notas(mensaje);
            foreach (var (titulo, cuerpo) in notas)
            {
                sb.Append("## Error conocido: ").Append(titulo).Append('\n')
                  .Append(cuerpo).Append("\n\n");
            }

            // Si la nota apunta a un diagnóstico, al agente no le queda casi nada que inventar: va el
            // nombre concreto y los datos conocidos ya valen (aplicaciones duplicadas).
            var toolDeLaNota = ToolDeLaNota(notas, context);

            // Un mensaje suele estar en varios archivos (el mismo método en v3 y v4, referencias de
            // formulario con el mismo texto). Pedirle al agente con 40 resultados no sirve: se dispersa y
            // la nota queda enterrada con 100 mil caracteres de código por encima.
            var porMensaje = _indice.Buscar(mensaje, 40)
                .GroupBy(c => c.Entrada.Texto)
                .Take(MaxCoincidencias)
                .ToList();

            // Only when both the code search and the notes come back empty; a note with no code
            // match still gets reported.
            if (porMensaje.Count == 0 && notas.Count == 0)
            {
                return Task.FromResult(ToolResult.Ok(
                    "No encontré ese mensaje en el código. Puede venir de Firebird, de ARCA o de otro "
                    + "servicio, o estar escrito distinto. Probá con una parte más literal, o buscá en "
                    + "`buscar_logs` con un pedazo del texto.",
                    new Dictionary<string, object?> { ["coincidencias"] = 0 }));
            }

            // When a note names a diagnostic tool, the code locations and conditions are left out
            // entirely; only where the message appears and the next call are returned, so the
            // agent follows the note instead of reading code.
            if (toolDeLaNota is not null)
            {
                // Distinct over the friendly type names, so the same message in several files of
                // the same kind is listed once.
                var dondeSale = porMensaje
                    .SelectMany(g => g)
                    .Select(c => Tipo(c.Entrada.Tipo))
                    .Distinct()
                    .ToList();
                if (dondeSale.Count > 0)
                {
                    sb.Append("Sale en: ").Append(string.Join(", ", dondeSale)).Append(".\n\n");
                }

                sb.Append("Siguiente paso: llamá `").Append(toolDeLaNota).Append("` como dice la nota y cerrá con ")
                  .Append(CierreDeLaNota(notas))
                  .Append(". No le muestres código al usuario.");
                return Task.FromResult(ToolResult.Ok(
                    sb.ToString(),
                    new Dictionary<string, object?> { ["coincidencias"] = porMensaje.Count, ["conocido"] = true, ["diagnostico"] = toolDeLaNota }));
            }

            foreach (var grupo in porMensaje)
            {
                // The first entry of each group supplies both the percentage and the condition
                // block, so the other places are listed without their own context.
                var primera = grupo.First();
                sb.Append("## \"").Append(grupo.Key).Append("\" (coincide ")
                  .Append((int)Math.Round(primera.Puntaje * 100)).Append(" %)\n");

                foreach (var c in grupo.Take(MaxLugaresPorMensaje))
                {
                    var e = c.Entrada;
                    sb.Append("- ").Append(Tipo(e.Tipo)).Append(": `").Append(e.Archivo).Append(':').Append(e.Linea).Append('`');
                    if (!string.IsNullOrWhiteSpace(e.Metodo))
                    {
                        sb.Append(" en `").Append(e.Metodo).Append('`');
                    }
                    sb.Append('\n');
                }
                // With 5 places and a limit of 3, two are listed, then "… y en 2 lugar(es) más".
                if (grupo.Count() > MaxLugaresPorMensaje)
                {
                    sb.Append("- … y en ").Append(grupo.Count() - MaxLugaresPorMensaje).Append(" lugar(es) más\n");
                }

                sb.Append("Condición (código de arriba del mensaje):\n```\n")
                  .Append(primera.Entrada.Contexto).Append("\n```\n\n");
            }

            sb.Append("Siguiente paso: comprobá en esta base cada condición de arriba y contá la causa con sus valores. ")
              .Append("\"…\" en un mensaje es una parte que se calcula (un código, un número). No le muestres código al usuario.");

            return Task.FromResult(ToolResult.Ok(
                sb.ToString(),
                new Dictionary<string, object?> { ["coincidencias"] = porMensaje.Count, ["conocido"] = notas.Count > 0 }));
        }

        /// <summary>
        /// La tool concreta que indica la nota entre sus tools disponibles ("Tools a usar: crm_diag_aplicaciones
        /// y crm_empresa_detalle"). De ahí sale el siguiente paso: si la nota ya nombra el diagnóstico, el
        /// agente no tiene que adivinar cuál correr entre 80.
        /// </summary>
        private static string ToolDeLaNota(
            IReadOnlyList<(string Titulo, string Cuerpo)> notas,
            ToolExecutionContext context)
        {
            if (notas.Count == 0)
            {
                return null;
            }

            // Las que recomienda para comprobarlo, no el "A qué tool llevar" donde suele citar qué NO sirve.
            var comprobarlo = notas
                .Select(n => Seccion(n.Cuerpo, "Comprobarlo"))
                .Where(c => c.Length > 0)
                .ToList();
            if (comprobarlo.Count == 0)
            {
                return null;
            }

            // The first tool in the toolset order that appears in backticks wins, not the first
            // one mentioned in the note; this tool itself is skipped so it never points back to
            // itself.
            return context.Toolset
                .Select(t => t.Descriptor.Name)
                .Where(n => !string.Equals(n, ToolName, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(n => comprobarlo.Any(c => c.Contains("`" + n + "`", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Cierre para cada nota: va al usuario y tiene que servir en las tres versiones que hay hoy (por qué
        /// pasa, quién lo arregla, qué hacer mientras tanto) y cualquier nota nueva.
        /// </summary>
        private static string CierreDeLaNota(IReadOnlyList<(string Titulo, string Cuerpo)> notas)
        {
            // "La causa en palabras" is always first, so there is at least one part and the join
            // below never sees an empty list.
            var partes = new List<string> { "la causa en palabras" };

            var secciones = new[]
            {
                ("Quién lo arregla", "quién lo arregla"),
                ("Mientras tanto", "el «Mientras tanto» de la nota"),
                ("Qué hacer", "el «Qué hacer» de la nota"),
            };
            for (var i = 0; i < secciones.Length; i++)
            {
                var (seccion, pista) = secciones[i];
                // A section counts if any of the notes has it, so several notes together can add
                // every hint.
                if (notas.Any(n => Seccion(n.Cuerpo, seccion).Length > 0))
                {
                    partes.Add(pista);
                }
            }

            // With three parts this gives "a, b y c"; with one part it returns that part alone.
            return partes.Count == 1
                ? partes[0]
                : string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[partes.Count - 1];
        }

        /// <summary>De una «- **Comprobarlo:** …» sacar sus palabras: sin esto no se sabe qué tool aconseja la nota.</summary>
        private static string Seccion(string nota, string nombre)
        {
            // The match includes the bold marker and the colon, so a plain mention of the word in
            // the text does not count.
            var idx = nota.IndexOf("**" + nombre + ":**", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return string.Empty;
            }
            // La sección llega hasta el final de su renglón: la siguiente es «- **Reparar:**».
            var fin = nota.IndexOf("\n- ", idx + ("**" + nombre + ":**").Length, StringComparison.Ordinal);
            return fin < 0 ? nota[idx..] : nota[idx..fin];
        }

        private static string Tipo(string tipo) => tipo switch
        {
            "throw" => "excepción del backend",
            "strErr" => "error del backend",
            "api" => "error de la API (web)",
            "msgbox" => "mensaje del escritorio",
            "toast" => "aviso de la web",
            _ => tipo
        };

        private static string Mensaje(JsonElement arguments)
        {
            if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("mensaje", out var prop) || prop.ValueKind != JsonValueKind.String)
            {
                return string.Empty;
            }

            // Trimming means a message surrounded by spaces or line breaks is searched and shown
            // without them.
            return (prop.GetString() ?? string.Empty).Trim();
        }
    }
}
