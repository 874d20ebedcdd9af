/*
 * Lets a caller mark, list and restore restore points on a Playground demo or working copy, and
 * read the journal of statements that playground_sql recorded there. ExecuteAsync checks access
 * first and then resolves the demo alias; only after both pass does it dispatch on "accion" to
 * PlaygroundBaseDeTrabajo. Marking and restoring are awaited calls that return either a point or a
 * reason. Listing and the journal are synchronous reads formatted into one-line-per-item text. Any
 * other accion, including a missing one, falls through to listing.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Marcar y volver a puntos de restauración; mirar el diario de lo que se grabó.</summary>
public sealed class PlaygroundPuntoTool : IAgentTool
{
   public const string ToolName = "playground_punto";

   private readonly IPlaygroundService _service;
   private readonly PlaygroundBaseDeTrabajo _baseDeTrabajo;
   private readonly Microsoft.Extensions.Configuration.IConfiguration _configuracion;

   public PlaygroundPuntoTool(IPlaygroundService playground, PlaygroundBaseDeTrabajo baseDeTrabajo,
      Microsoft.Extensions.Configuration.IConfiguration configuracion)
   {
      _service = playground;
      _baseDeTrabajo = baseDeTrabajo;
      _configuracion = configuracion;
      // Built once per instance. The schema requires only demo and accion, so etiqueta and punto
      // may be absent and are defaulted or passed on as null below.
      Descriptor = new ToolDescriptor
      {
         Name = ToolName,
         Description = "Puntos de restauración de una demo o copia de trabajo del Playground. `marcar` guarda cómo está la base ahora\r\n" +
                       "(antes de un cambio grande con otras herramientas; `playground_sql` marca uno solo al aplicar). `listar` los\r\n" +
                       "muestra. `volver` deja la base como estaba en un punto (`punto`, o el último): lo grabado después se pierde.\r\n" +
                       "`diario` muestra lo que se grabó con `playground_sql`, en orden, para revisarlo o rehacerlo en otra base.",
         ParametersSchema = new JsonObject
         {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
               ["demo"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo o copia." },
               ["accion"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("marcar", "listar", "volver", "diario") },
               ["etiqueta"] = new JsonObject { ["type"] = "string", ["description"] = "Para `marcar`: qué está por hacerse." },
               ["punto"] = new JsonObject
               {
                  ["type"] = "string",
                  ["description"] = "Para `volver`: el id del punto (vacío = el último).",
               },
            },
            ["required"] = new JsonArray("demo", "accion"),
         },
         Category = ToolCategory.Query,
         RequiredCapability = "agent.playground",
         RequiereAlcanceEmpresa = true,
         Limits = new ToolLimits(12000, 300),
      };
   }

   public ToolDescriptor Descriptor { get; }

   /// <summary>
   /// Unknown or missing accion gets the listing label, matching the default branch of
   /// ExecuteAsync.
   /// </summary>
   public string DescribeCall(JsonElement arguments)
      => ToolArguments.GetString(arguments, "accion") switch
      {
         "marcar" => "Marcando un punto de restauración",
         "volver" => "Volviendo a un punto de restauración",
         "diario" => "Leyendo lo que se grabó en la demo",
         _ => "Mirando los puntos de restauración",
      };

   public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
      CancellationToken cancellationToken)
   {
      // Runs before any argument is read. A non-null value is a ready-made refusal and is returned
      // unchanged.
      var acceso = PlaygroundToolBase.SinAcceso(_configuracion, context);
      if (acceso is not null)
      {
         return acceso;
      }

      // Failure comes back through the out parameter as a finished ToolResult, so alias is used
      // only when motivo is null.
      var alias = PlaygroundToolBase.AliasDe(_service, arguments, "demo", out var motivo);
      if (motivo is not null)
      {
         return motivo;
      }

      string autor = context.Principal.Usuario;
      string? accion = ToolArguments.GetString(arguments, "accion");
      switch (accion)
      {
         case "marcar":
         {
            // A missing etiqueta still produces a labelled point, using this fixed text.
            string etiqueta = ToolArguments.GetString(arguments, "etiqueta") ?? "punto marcado a mano";
            // A null point means failure. The reason is preferred, with a generic message when
            // MarcarAsync gives none.
            var (punto, amotivo) = await _baseDeTrabajo.MarcarAsync(alias, etiqueta, autor, cancellationToken);
            return punto is null
               ? ToolResult.Error(amotivo ?? "No se pudo marcar el punto.")
               : ToolResult.Ok($"Punto {punto.Id} marcado: {punto.Etiqueta}.");
         }
         case "volver":
         {
            // The punto argument is passed as read, so a missing id is left for VolverAsync to
            // resolve.
            var (cuando, vmotivo) = await _baseDeTrabajo.VolverAsync(alias,
               ToolArguments.GetString(arguments, "punto"), autor, cancellationToken);
            return cuando is null
               ? ToolResult.Error(vmotivo ?? "No se pudo volver al punto.")
               : ToolResult.Ok($"La base de {alias} quedó como en el punto {cuando.Id} ({cuando.Etiqueta}, {cuando.Fecha:dd/MM HH:mm}). Lo grabado después se perdió.");
         }
         case "diario":
            return Diario(alias);
         default:
            return Puntos(alias);
      }

      // Asks for at most 200 entries. Each statement is cut to 300 characters plus "…" (a
      // 450-character statement shows its first 300) and its line breaks become spaces, so every
      // entry stays on one line.
      ToolResult Diario(string alias2)
      {
         var diario = _baseDeTrabajo.Diario(alias2, 200);
         if (diario.Count == 0)
         {
            return ToolResult.Ok("No hay nada grabado con playground_sql en esta demo.");
         }
         var detalle = new StringBuilder($"Lo grabado en {alias2}, en orden ({diario.Count}):\n");
         foreach (var entrada in diario)
         {
            detalle.Append($"- {entrada.Fecha:dd/MM HH:mm} {entrada.Usuario}, {entrada.Filas} filas, punto previo {entrada.Punto}: ")
                   .AppendLine((entrada.Sentencia.Length > 300 ? entrada.Sentencia[..300] + "…" : entrada.Sentencia).ReplaceLineEndings(" "));
         }
         return ToolResult.Ok(detalle.ToString().Trim());
      }

      // The header line claims newest first, but the loop keeps the order that Puntos returns.
      ToolResult Puntos(string alias2)
      {
         var puntos = _baseDeTrabajo.Puntos(alias2);
         if (puntos.Count == 0)
         {
            return ToolResult.Ok("La demo no tiene puntos de restauración todavía.");
         }
         var detalle = new StringBuilder($"Puntos de {alias2} (el más nuevo primero):\n");
         foreach (var punto in puntos)
         {
            // Bytes are divided by 1,048,576 and shown with at most one decimal, so 3,670,016
            // bytes prints as "3.5 MB".
            detalle.AppendLine($"- {punto.Id} — {punto.Etiqueta} ({punto.Fecha:dd/MM HH:mm}, {punto.Usuario}, {punto.Bytes / 1_048_576.0:0.#} MB)");
         }
         return ToolResult.Ok(detalle.ToString().Trim());
      }
   }
}
