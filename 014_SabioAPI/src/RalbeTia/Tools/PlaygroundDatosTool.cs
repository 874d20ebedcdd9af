/*
 * Queues a background job that fills a playground demo with data: invented data, rows imported
 * from an attached Excel, or only the missing product photos. ExecuteAsync first runs the shared
 * access check and alias resolution from PlaygroundToolBase, and stops with their result if either
 * returns one. The fotos source goes straight to CompletarFotos. Every other source builds a
 * request and goes to CargarDatos, passing the Excel bytes only when the source is excel. Both
 * paths hand the queued-job text to _despertar.Registrar and return at once, without awaiting the
 * job.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// El que llena la demo con datos, en segundo plano: inventados para el rubro del prospecto,
    /// desde el Excel que adjuntó el usuario, o sólo las fotos que faltan.
    /// </summary>
    public sealed class PlaygroundDatosTool : IAgentTool
    {

        public const string ToolName = "playground_datos";

        private readonly IPlaygroundService _playground;
        private readonly IConfiguration _configuracion;
        private readonly IHttpContextAccessor _http;
        private readonly ImportacionesExcelStore _excels;
        private readonly PlaygroundDespertar _despertar;

        public PlaygroundDatosTool(IPlaygroundService playground, IConfiguration configuracion, IHttpContextAccessor http, ImportacionesExcelStore excels, PlaygroundDespertar despertar)
        {
            _playground = playground;
            _configuracion = configuracion;
            _http = http;
            _excels = excels;
            _despertar = despertar;
        }

        /// <summary>
        /// The description and schema are what the model sees. Only alias and fuente are required,
        /// and the count defaults appear here only as prose; the values actually used are applied
        /// in ExecuteAsync.
        /// </summary>
        public ToolDescriptor Descriptor { get; } = new ToolDescriptor
        {
            Name = ToolName,
            Description = "Llena una demo con datos, en segundo plano. `fuente`:\r\n" +
                          "- `inventar`: rubros, marcas, artículos con precio, clientes y proveedores creíbles para el rubro\r\n" +
                          "  del prospecto (sale del modelo y del relevamiento; `rubro` lo precisa si hace falta).\r\n" +
                          "- `excel`: el Excel real del prospecto que adjuntó el usuario (artículos, clientes o proveedores:\r\n" +
                          "  la tool reconoce qué es y qué columna es cada dato).\r\n" +
                          "- `fotos`: SÓLO las fotos de producto que faltan, sin tocar artículos ni clientes. Es la que va\r\n" +
                          "  cuando faltan fotos (lo dice playground_revisar): `inventar` suma artículos y clientes.\r\n" +
                          "Con `inventar` y `excel` también completa las fotos que falten. Las fotos salen de bancos de\r\n" +
                          "imágenes libres (nunca se generan). Lo que ya existe (mismo código, mismo nombre) no se duplica.\r\n" +
                          "Al crear una demo esto ya corre solo: úsala cuando pidan más datos (\"cargale 200 artículos\"),\r\n" +
                          "adjunten la lista del prospecto o falten fotos.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["alias"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo." },
                    ["fuente"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("inventar", "excel", "fotos") },
                    ["articulos"] = new JsonObject { ["type"] = "integer", ["description"] = "Cuántos artículos inventar (10 a 300, 80 si no dicen)." },
                    ["clientes"] = new JsonObject { ["type"] = "integer", ["description"] = "Cuántos clientes inventar (5 a 100, 25 si no dicen)." },
                    ["rubro"] = new JsonObject { ["type"] = "string", ["description"] = "El negocio del prospecto en pocas palabras, si el modelo no alcanza (\"ferretería industrial\")." }
                },
                ["required"] = new JsonArray("alias", "fuente")
            },
            Category = ToolCategory.Auto,
            RequiredCapability = "agent.playground",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(MaxResultChars: 2000, TimeoutSeconds: 30)
        };

        /// <summary>
        /// The default arm covers inventar and also a missing or unknown fuente, which matches the
        /// path ExecuteAsync takes for those values.
        /// </summary>
        public string DescribeCall(JsonElement arguments) =>
            ToolArguments.GetString(arguments, "fuente") switch
            {
                "excel" => $"Cargando el Excel en {ToolArguments.GetString(arguments, "alias")}",
                "fotos" => $"Buscando las fotos que faltan en {ToolArguments.GetString(arguments, "alias")}",
                _ => $"Armando datos de prueba para {ToolArguments.GetString(arguments, "alias")}"
            };

        public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
        {
            // The access check runs before anything else, so a caller without access triggers no
            // alias lookup and queues no work.
            ToolResult? acceso = PlaygroundToolBase.SinAcceso(_configuracion, context);
            if (acceso is not null) return Task.FromResult(acceso);

            string? alias = PlaygroundToolBase.AliasDe(_playground, arguments, "alias", out ToolResult? corte);
            if (corte is not null) return Task.FromResult(corte);

            // The fotos path ignores articulos, clientes and rubro and never reads the Excel
            // store.
            if (ToolArguments.GetString(arguments, "fuente") == "fotos")
            {
                var trabajoFotos = _playground.CompletarFotos(alias!, context.Principal.Usuario, PlaygroundTrabajoTexto.Numero(_http));
                // The job is only queued here and nothing is awaited, so the returned result
                // describes the queued job, not its outcome.
                return Task.FromResult(_despertar.Registrar(context, PlaygroundTrabajoTexto.Encolado(trabajoFotos)));
            }

            // Stays null unless the source is excel, so inventar and any other fuente reach
            // CargarDatos with no file.
            byte[]? bytes = null;
            if (ToolArguments.GetString(arguments, "fuente") == "excel")
            {
                // TryBytes reads the attachment through the context and the Excel store; if it
                // fails without giving a message, the fixed text is used instead.
                if (!ListaPreciosArchivo.TryBytes(context, _excels, out byte[] bytesExcel, out string? _, out string? error))
                    return Task.FromResult(ToolResult.Error(error ?? "No hay Excel adjunto."));
                bytes = bytesExcel;
            }

            // Counts are passed on as given, and only a missing or non-integer value falls back.
            // For example, articulos absent and clientes 40 gives 80 and 40.
            var pedido = new PlaygroundDatosRequestDTO
            {
                Articulos = Entero(arguments, "articulos") ?? 80,
                Clientes = Entero(arguments, "clientes") ?? 25,
                Rubro = ToolArguments.GetString(arguments, "rubro")
            };

            // The null-forgiving alias relies on a null corte above meaning AliasDe produced an
            // alias.
            var trabajo = _playground.CargarDatos(alias!, pedido, bytes, context.Principal.Usuario, PlaygroundTrabajoTexto.Numero(_http));
            return Task.FromResult(_despertar.Registrar(context, PlaygroundTrabajoTexto.Encolado(trabajo)));
        }

        /// <summary>
        /// Returns null when arguments is not an object, when the property is absent, when it is
        /// not a JSON number, or when it does not fit in Int32. So 12.5, "200" and 3000000000 all
        /// yield null and take the caller's default.
        /// </summary>
        private static int? Entero(JsonElement arguments, string nombre)
        {
            if (arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(nombre, out var v)
                && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n))
            {
                return n;
            }
            return null;
        }
    }
}
