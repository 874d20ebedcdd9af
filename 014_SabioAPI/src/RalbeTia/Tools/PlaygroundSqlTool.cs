/*
 * Runs write SQL statements against a Playground demo or copy, either as a dry run or for real,
 * and reports how each statement went. ExecuteAsync checks access, resolves the alias and
 * normalizes the statements with Sentencias. It then passes them to
 * PlaygroundBaseDeTrabajo.EjecutarAsync together with the aplicar flag, the motivo and the user. A
 * non-null Motivo on the result ends the call with an error. Otherwise the Aplicado and Ok flags
 * pick a summary line, followed by the restore point, up to 40 statement lines and numeric facts.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Sentencias SQL que escriben en la base de una demo o copia: lo que la herramienta de ajustar no cubre.</summary>
public sealed class PlaygroundSqlTool : IAgentTool
{
   public const string ToolName = "playground_sql";

   /// <summary>
   /// Limits only the text. The facts built later still count and sum every statement.
   /// </summary>
   private const int MaxSentenciasEnResultado = 40;

   private readonly IPlaygroundService _service;
   private readonly PlaygroundBaseDeTrabajo _baseDeTrabajo;
   private readonly Microsoft.Extensions.Configuration.IConfiguration _configuracion;

   public PlaygroundSqlTool(IPlaygroundService playground, PlaygroundBaseDeTrabajo baseDeTrabajo,
      Microsoft.Extensions.Configuration.IConfiguration configuracion)
   {
      _service = playground;
      _baseDeTrabajo = baseDeTrabajo;
      _configuracion = configuracion;
      Descriptor = new ToolDescriptor
      {
         Name = ToolName,
         Description = "Ejecuta sentencias SQL que ESCRIBEN (UPDATE, INSERT, DELETE, ALTER, CREATE…) en la base de una demo o copia de\r\n" +
                       "trabajo del Playground, nunca en la empresa de la sesión ni en otra base. Para lo que `playground_ajustar` y\r\n" +
                       "`playground_en_demo` no traen: corregir datos en cantidad, limpiar, recortar historia, completar lo que falta.\r\n" +
                       "Primero con `aplicar: false` (prueba en seco: corre todo en una transacción que se deshace y dice cuántas filas\r\n" +
                       "tocaría cada sentencia); si es lo que querés, otra vez con `aplicar: true`. Al aplicar, si alguna falla en la\r\n" +
                       "prueba no se aplica ninguna; antes queda un punto de restauración (`playground_punto` vuelve atrás) y cada\r\n" +
                       "sentencia va al diario de la demo. Una sentencia por elemento de `sentencias`, dialecto Firebird. Para mirar,\r\n" +
                       "`playground_consultar`.",
         ParametersSchema = new JsonObject
         {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
               ["demo"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo o copia." },
               ["sentencias"] = new JsonObject
               {
                  ["type"] = "array",
                  ["items"] = new JsonObject { ["type"] = "string" },
                  ["description"] = "Las sentencias, una por elemento, en el orden en que van.",
               },
               ["aplicar"] = new JsonObject
               {
                  ["type"] = "boolean",
                  ["description"] = "false (por defecto): sólo probar. true: grabar.",
               },
               ["motivo"] = new JsonObject
               {
                  ["type"] = "string",
                  ["description"] = "Para qué, en una línea: va al diario y al punto.",
               },
            },
            ["required"] = new JsonArray("demo", "sentencias"),
         },
         Category = ToolCategory.Query,
         RequiredCapability = "agent.playground",
         RequiereAlcanceEmpresa = true,
         Limits = new ToolLimits(12000, 300),
      };
   }

   public ToolDescriptor Descriptor { get; }

   /// <summary>
   /// Only an explicit true reads as applying. The label prefers motivo and falls back to the demo
   /// argument.
   /// </summary>
   public string DescribeCall(JsonElement arguments)
      => (ToolArguments.GetBool(arguments, "aplicar") == true ? "Aplicando en la demo: " : "Probando en la demo: ")
         + (ToolArguments.GetString(arguments, "motivo") ?? ToolArguments.GetString(arguments, "demo"));

   public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
      CancellationToken cancellationToken)
   {
      var acceso = PlaygroundToolBase.SinAcceso(_configuracion, context);
      if (acceso is not null)
      {
         return acceso;
      }

      var alias = PlaygroundToolBase.AliasDe(_service, arguments, "demo", out var motivo);
      if (motivo is not null)
      {
         return motivo;
      }

      // An empty list covers a missing property, a non-array value and an array whose entries are
      // all blank or non-string.
      var sentencias = Sentencias(arguments);
      if (sentencias.Count == 0)
      {
         return ToolResult.Error("Falta `sentencias`: una lista con las sentencias SQL, una por elemento.");
      }

      // GetBool can return null, so an absent or false aplicar means a dry run.
      bool aplicar = ToolArguments.GetBool(arguments, "aplicar") == true;
      var r = await _baseDeTrabajo.EjecutarAsync(alias, sentencias, aplicar,
         ToolArguments.GetString(arguments, "motivo"), context.Principal.Usuario, cancellationToken);

      // A Motivo means the run could not start or finish as a whole, so no per-statement detail is
      // added.
      if (r.Motivo is not null)
      {
         return ToolResult.Error(r.Motivo);
      }

      var detalle = new StringBuilder();
      // Four cases: applied and ok; applied with a failure (earlier statements kept); dry run ok;
      // dry run with errors. If aplicar was requested but nothing was applied and Ok is true, an
      // empty line is appended, and the final Trim removes it when it leads.
      detalle.AppendLine(r.Aplicado
         ? r.Ok ? "Aplicado." : "Se aplicó hasta la sentencia que falló (las anteriores quedaron grabadas)."
         : r.Ok
            ? (aplicar ? "" : "Prueba en seco: todas anduvieron y nada quedó grabado. Para grabar, otra vez con `aplicar: true`.")
            : "Prueba en seco con errores: no se aplicó nada. Corregí y probá de nuevo.");
      // Present only when EjecutarAsync created a point before writing.
      if (r.Punto is not null)
      {
         detalle.AppendLine($"Punto de restauración antes de aplicar: {r.Punto.Id} (`playground_punto` `volver`).");
      }
      foreach (var sentencia in r.Sentencias.Take(MaxSentenciasEnResultado))
      {
         // Keeps each statement line short: a 200-character statement shows its first 160
         // characters plus "…", and its line breaks are flattened.
         string texto = sentencia.Sentencia.Length > 160 ? sentencia.Sentencia[..160] + "…" : sentencia.Sentencia;
         detalle.Append(sentencia.Ok ? $"- OK, {sentencia.Filas} filas: " : "- ERROR (" + sentencia.Error + "): ")
                .AppendLine(texto.ReplaceLineEndings(" "));
      }
      // With 55 statements, 40 are listed and this line reports the remaining 15.
      if (r.Sentencias.Count > MaxSentenciasEnResultado)
      {
         detalle.AppendLine($"… y {r.Sentencias.Count - MaxSentenciasEnResultado} más.");
      }

      // filas sums Filas over all statements, not only the ones listed.
      var datos = new Dictionary<string, object>
      {
         ["demo"] = alias,
         ["aplicado"] = r.Aplicado,
         ["sentencias"] = r.Sentencias.Count,
         ["filas"] = r.Sentencias.Sum(s => s.Filas),
      };

      // The same text and facts go out either way; r.Ok alone decides between success and error.
      return r.Ok ? ToolResult.Ok(detalle.ToString().Trim(), facts: datos) : ToolResult.Error(detalle.ToString().Trim(), facts: datos);
   }

   /// <summary>Acepta una lista (lo normal) o un texto: suelto, o una lista en JSON metida ahí por quien llama.</summary>
   private static List<string> Sentencias(JsonElement arguments)
   {
      // Non-object arguments or a missing property give an empty list, which ExecuteAsync reports
      // as missing.
      if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("sentencias", out var solicitado))
      {
         return [];
      }

      if (solicitado.ValueKind == JsonValueKind.String)
      {
         string? texto = solicitado.GetString();
         if (texto is not null)
         {
            // After leading whitespace is skipped, any string that does not start with '[' counts
            // as one statement.
            if (!texto.TrimStart().StartsWith('['))
            {
               return [texto];
            }

            try
            {
               // Text that looks like a JSON array is parsed, and its root replaces solicitado for
               // the array handling below.
               solicitado = System.Text.Json.JsonDocument.Parse(texto).RootElement;
            }
            catch (System.Text.Json.JsonException)
            {
               // Text that starts with '[' but is not valid JSON is kept whole as a single
               // statement.
               return [texto];
            }
         }
      }

      // Only arrays yield statements. Non-string elements are skipped and blank strings dropped,
      // so ["UPDATE a", 5, "  "] becomes ["UPDATE a"].
      return solicitado.ValueKind != JsonValueKind.Array
         ? []
         : solicitado.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "")
                                     .Where(t => t.Trim().Length > 0).ToList();
   }
}
