/*
 * Hands over a Playground demo's work in one of two forms: a backup of its database registered as
 * a one-time download, or the final recorded SQL script saved to the files store. ExecuteAsync
 * first checks access and resolves the demo alias, then branches on the "que" argument. Both
 * branches end in Bloque, which wraps a JSON file descriptor in a sabio-view fenced block that the
 * model is told to copy verbatim. The script branch also appends the script text, cut to a size
 * cap, so the model can review it.
 */
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// El cierre de una demo: el script final (lo que quedó grabado)
    /// o el backup de la base para bajar. Sin escritura sobre
    /// producción — los archivos van a la carpeta dedicada de
    /// Archivos Selrovik.
    /// </summary>
    public sealed class PlaygroundEntregaTool: IAgentTool
    {
        private IPlaygroundService playground;
        private PlaygroundBaseDeTrabajo baseDeTrabajo;
        private PlaygroundDescargas descargas;
        private ArchivosSelrovikStore archivos;
        private IConfiguration configuracion;

        public const string ToolName = "playground_entrega";
        /// <summary>
        /// Prepended to the download alias so that the fileId in the block marks a backup download
        /// rather than an id returned by the files store.
        /// </summary>
        public const string PrefijoDescarga = "descarga:";
        /// <summary>
        /// Caps only the preview echoed back, while the saved file keeps the full script: a
        /// 9,000-character script shows its first 8,000 characters plus a marker line.
        /// </summary>
        private const int MaxScriptVisible = 8000;

        public PlaygroundEntregaTool(IPlaygroundService playground,
            PlaygroundBaseDeTrabajo baseDeTrabajo,
            PlaygroundDescargas descargas,
            ArchivosSelrovikStore archivos,
            IConfiguration configuracion)
        {
            this.playground = playground;
            this.baseDeTrabajo = baseDeTrabajo;
            this.descargas = descargas;
            this.archivos = archivos;
            this.configuracion = configuracion;
            // The schema limits "que" to script or base and requires both arguments; the
            // 600-second timeout bounds the whole call, including the backup build.
            Descriptor = new ToolDescriptor
            {
                Name = ToolName,
                Description =
                    "Entrega lo trabajado en una demo o copia de trabajo del Playground. `script`: el script final con lo que quedó\r\ngrabado con `playground_sql` (en orden, sin lo deshecho al volver a un punto, comentado y con COMMIT) para que una\r\npersona lo corra en producción; vos nunca lo corrés ahí. `base`: un backup de cómo está la base ahora, para\r\nbajarlo (el link sirve una vez y vence a los 15 minutos). Devuelve un bloque `sabio-view` de tipo file: copialo tal\r\ncual en la respuesta. Con `script` trae también el texto: revisalo, es lo que va a producción.",
                ParametersSchema = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["demo"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["description"] = "Alias o nombre de la demo o copia.",
                        },
                        ["que"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JsonArray("script", "base"),
                        },
                    },
                    ["required"] = new JsonArray("demo", "que"),
                },
                Category = ToolCategory.ReadOnly,
                RequiredCapability = "agent.playground",
                RequiereAlcanceEmpresa = true,
                Limits = new ToolLimits(MaxResultChars: 12_000, TimeoutSeconds: 600),
            };
        }

        public ToolDescriptor Descriptor
        { get; }
        /// <summary>
        /// Only "base" gets the backup label; any other value, including a missing one, is
        /// described as the script, which matches the branching in ExecuteAsync.
        /// </summary>
        public string DescribeCall(JsonElement arguments) => (ToolArguments.GetString(arguments, "que") == "base" ? "Armando la base para bajar" : "Armando el script final");

        public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // Access is checked before the alias is resolved, so a caller without access gets that
            // refusal whatever demo was passed.
            var sinAcceso = PlaygroundToolBase.SinAcceso(configuracion, context);
            if (sinAcceso != null) return sinAcceso;
            // AliasDe reports failure through error rather than throwing; demo is used only after
            // error is confirmed null.
            var demo = PlaygroundToolBase.AliasDe(playground, arguments, "demo", out var error);
            if (error != null) return error;

            if (ToolArguments.GetString(arguments, "que") == "base")
            {
                // A null path signals failure, and the generic message below covers the case where
                // no reason comes back.
                var (ruta, titulo, tamano, motivoBase) = await baseDeTrabajo.ArmarEntregaAsync(demo, cancellationToken);
                if (ruta == null) return ToolResult.Error(motivoBase ?? "No se pudo armar el backup.");
                // The backup is not copied into the files store; it is registered with the
                // download service and referenced by the returned alias.
                var aliasDescarga = descargas.Registrar(ruta, titulo);
                // Size is shown in MiB with at most one decimal: 5,767,168 bytes gives 5.5 MB and
                // 1,048,576 gives 1 MB.
                return Bloque(titulo, $"backup de la base · {tamano / 1048576.0:0.#} MB · el link sirve una vez y vence a los 15 minutos",
                    PrefijoDescarga + aliasDescarga, $"Backup listo ({tamano / 1048576.0:0.#} MB).");
            }

            // A null script means nothing recorded remains, either because nothing was run or
            // because everything was undone by returning to a point.
            var script = baseDeTrabajo.ScriptFinal(demo);
            if (script == null)
                return ToolResult.Error("No hay nada grabado con playground_sql en esta demo para repetir (o se deshizo todo al volver a un punto).");
            // The file is stored under the caller's alias and user as UTF-8 SQL, and the returned
            // id goes into the block.
            var fileId = archivos.Guardar(context.Principal.Alias, context.Principal.Usuario, script.Value.Archivo,
                "application/sql", Encoding.UTF8.GetBytes(script.Value.Contenido));
            // The singular form is used only for exactly one statement: 1 gives "1 sentencia",
            // while 0 or 3 give "0 sentencias" or "3 sentencias".
            var cuantas = script.Value.Sentencias == 1 ? "1 sentencia" : $"{script.Value.Sentencias} sentencias";
            var block = Bloque(script.Value.Archivo, $"{cuantas} · para correr en una transacción", fileId, "Script listo (" + cuantas + ").");
            var visible = script.Value.Contenido.Length <= MaxScriptVisible
                ? script.Value.Contenido
                : script.Value.Contenido[..MaxScriptVisible] + "\n-- … (sigue en el archivo)";
            // TrimEnd stops trailing newlines in the script from leaving blank lines before the
            // closing fence.
            return ToolResult.Ok(block.ModelContent +
                "\n\nLo que dice el script (revisalo antes de entregarlo):\n```sql\n" + visible.TrimEnd() + "\n```");
        }

        private static ToolResult Bloque(string titulo, string nota, string fileId, string encabezado)
        {
            // The anonymous object serializes to the keys type, title, note and fileId, the shape
            // carried inside the sabio-view block.
            var payload = JsonSerializer.Serialize(new { type = "file", title = titulo, note = nota, fileId });
            return ToolResult.Ok(encabezado + " Copiá este bloque tal cual en la respuesta (es el link para bajarlo):\n```sabio-view\n" + payload + "\n```");
        }
    }
}
