/*
 * Holds two agent tools for the Planner and the record that carries file bytes back to the caller.
 * The attachment tool lists a task's attachments or picks one by id, exact name or part of a name,
 * then downloads it. An image goes back raw as an McpArchivo under a fixed fact key. Any other
 * file goes through the app's text extractor; the text is cut to length and wrapped as untrusted.
 * For .docx, .xlsx and .pptx it also returns the images stored inside the zip. The delete tool
 * removes one task or a whole plan, optionally limited to one type. Both paths wait for a human
 * confirmation keyed by a hash of what will be deleted. Both tools turn three exception types into
 * error results.
 */
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using SabioAPI.RalbeTia.Tools;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// A file handed back to the caller beside the text reply, with name, MIME type and raw bytes.
/// </summary>
public sealed record McpArchivo(string Nombre, string Mime, byte[] Datos)
{
    /// <summary>
    /// The result-facts key under which a List&lt;McpArchivo&gt; is returned.
    /// </summary>
    public const string Fact = "mcp_archivos";
}

/// <summary>
/// El adjunto de una tarea: imágenes crudas para que se vean, PDF/CSV/texto por el extractor
/// de la app, y de Word/Excel además las imágenes que llevan adentro (un plano en un .docx no
/// "existe"; su texto sí, pero esa foto sólo se vería abriendo el archivo).
/// </summary>
public sealed class PlannerAdjuntoTool : IAgentTool
{
    public const string ToolName = "planner_adjunto";

    /// <summary>
    /// Cap, in characters, on extracted text sent back.
    /// </summary>
    private const int TopeTexto = 50_000;
    /// <summary>
    /// At most this many embedded Office images per reply.
    /// </summary>
    private const int TopeImagenes = 6;
    /// <summary>
    /// 4 MiB: a larger direct image is rejected, and larger embedded images are skipped.
    /// </summary>
    private const int TopeImagenBytes = 4 * 1024 * 1024;

    private readonly ICrmPlannerService _planner;
    private readonly SabioIA.Services.FileProcessorService _archivos;

    public PlannerAdjuntoTool(ICrmPlannerService planner, SabioIA.Services.FileProcessorService archivos)
    {
        _planner = planner;
        _archivos = archivos;
        Descriptor = new()
        {
            Name = ToolName,
            Description =
                "Lee los adjuntos de una tarea del Planner. Sin adjunto, los lista (nombre, tamaño, quién y cuándo lo subió).\r\n" +
                "Con adjunto (el nombre, una parte que lo identifique o su número), devuelve el contenido: las imágenes se ven\r\n" +
                "directo; de PDF, Word, Excel, CSV y texto viene el texto, y de Word y Excel también las imágenes de adentro.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = new JsonObject { ["type"] = "integer", ["description"] = "Número de la tarea." },
                    ["adjunto"] = new JsonObject { ["type"] = "string", ["description"] = "Nombre (o una parte) o número del adjunto. Vacío: la lista." }
                },
                ["required"] = new JsonArray((JsonNode)"numero")
            },
            Category = ToolCategory.ReadOnly,
            RequiredCapability = "agent.planner",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(60000, 90)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var alias = context.Principal.AliasDatos;
        // A missing or non-integer numero becomes 0 and is rejected at once.
        var numero = ToolArguments.GetInt(arguments, "numero") ?? 0;
        if (numero <= 0) return ToolResult.Error("Falta el número de la tarea.");

        try
        {
            var tarea = await _planner.ObtenerAsync(alias, numero, cancellationToken);
            // Checked before the adjunto argument is read, so a task with no attachments answers
            // the same way in both modes.
            if (tarea.Adjuntos.Count == 0) return ToolResult.Ok($"La tarea #{numero} no tiene adjuntos.");

            var buscado = ToolArguments.GetString(arguments, "adjunto")?.Trim();
            // Sin adjunto se listan (con el id para nombrarlo sin ambigüedad).
            if (string.IsNullOrEmpty(buscado))
            {
                return ToolResult.Ok(
                    $"Adjuntos de la tarea #{numero}:\n" +
                    string.Join("\n", tarea.Adjuntos.Select(x => $"- {x.Id}: {x.Nombre} ({Tamaño(x.Bytes)}, {x.Autor}, {x.Fecha:dd/MM/yyyy})")));
            }

            var normalizado = McpPlanner.Normalizar(buscado);
            // Primero lo exacto (el id o el nombre completo); si no hay, por una parte del nombre.
            var porId = tarea.Adjuntos.Where(x => x.Id.ToString() == buscado.TrimStart('#')
                                                 || McpPlanner.Normalizar(x.Nombre) == normalizado).ToList();
            // The substring search runs only when nothing matched exactly; "plano" against "Plano
            // A.pdf" and "Plano B.pdf" gives two matches and so an error.
            var coincidencias = porId.Count > 0 ? porId :
                tarea.Adjuntos.Where(x => McpPlanner.Normalizar(x.Nombre).Contains(normalizado)).ToList();
            // Zero or several matches both fail, and the message lists every attachment's id and
            // name so the next call can be exact.
            if (coincidencias.Count != 1)
            {
                return ToolResult.Error(
                    $"{(coincidencias.Count == 0 ? "No encontré" : "Hay varios")} adjuntos «{buscado}» en la tarea #{numero}. " +
                    $"Adjuntos: {string.Join("; ", tarea.Adjuntos.Select(x => $"{x.Id} {x.Nombre}"))}.");
            }

            var elegido = coincidencias[0];
            var bajado = await _planner.BajarAdjuntoAsync(alias, numero, elegido.Id, cancellationToken);
            // The attachment was listed but the download came back empty, so the attachment is
            // reported as gone.
            if (bajado is null) return ToolResult.Error($"El adjunto «{elegido.Nombre}» ya no está en la tarea #{numero}.");

            return Leer(numero, bajado.Value.Contenido, bajado.Value.Nombre, bajado.Value.Tipo);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            return ToolResult.Error(ex.Message);
        }
    }

    private ToolResult Leer(int numero, byte[] contenido, string nombre, string tipo)
    {
        // The name's extension decides the type when the stored type is blank or the generic
        // octet-stream.
        var mime = string.IsNullOrWhiteSpace(tipo) || tipo == "application/octet-stream"
            ? MimePorExtension(nombre) : tipo;

        // Una imagen se muestra tal cual: convertirla a texto sería tirarse encima del plano.
        if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            // Direct images over 4 MiB are refused, not trimmed.
            if (contenido.Length > TopeImagenBytes)
                return ToolResult.Error($"«{nombre}» pesa {Tamaño(contenido.Length)}: es muy grande para mandarla (hasta {Tamaño(TopeImagenBytes)}).");

            // The bytes travel only in the facts; the text just names the image and its size.
            return ToolResult.Ok($"Imagen «{nombre}» de la tarea #{numero} ({Tamaño(contenido.Length)}).",
                new Dictionary<string, object>
                {
                    [McpArchivo.Fact] = new List<McpArchivo> { new(nombre, mime, contenido) }
                });
        }

        // El extractor de la app (PDF, Word, Excel, CSV) responde para cada tipo soportado.
        string texto;
        // The extractor takes base64 and the file name; NotSupportedException becomes an error
        // naming the extension.
        try { texto = _archivos.ExtractText(Convert.ToBase64String(contenido), nombre); }
        catch (NotSupportedException)
        {
            return ToolResult.Error($"«{nombre}» es un {Path.GetExtension(nombre)}: no sé leer ese tipo de archivo.");
        }

        // Empty for anything but .docx, .xlsx and .pptx.
        var imagenes = ImagenesDeAdentro(nombre, contenido);
        var sb = new StringBuilder($"Adjunto «{nombre}» de la tarea #{numero} ({Tamaño(contenido.Length)})");
        if (imagenes.Count > 0) sb.Append($", con {imagenes.Count} imagen(es) de adentro a continuación");
        sb.Append(".\n");
        // Lo que lea el agente es dato externo: va envuelto como no confiable.
        var cuerpo = texto.Length > TopeTexto ? texto.Substring(0, TopeTexto) + "\n[…recortado]" : texto;
        sb.Append(DatosNoConfiables.Envolver("adjunto " + nombre,
            string.IsNullOrWhiteSpace(cuerpo) ? "(sin texto)" : cuerpo));

        // Facts are null when there are no embedded images.
        return ToolResult.Ok(sb.ToString(), imagenes.Count > 0
            ? new Dictionary<string, object> { [McpArchivo.Fact] = imagenes }
            : null);
    }

    /// <summary>
    /// Los archivos Office llevan los planos dentro: un .docx/.xlsx/.pptx es un .zip, y las
    /// imágenes están en su `media/`. Se sacan hasta [TopeImagenes], las chicas, por nombre.
    /// </summary>
    private static List<McpArchivo> ImagenesDeAdentro(string nombre, byte[] contenido)
    {
        var ext = Path.GetExtension(nombre).ToLowerInvariant();
        if (ext is not (".docx" or ".xlsx" or ".pptx")) return [];

        try
        {
            // Content that isn't a valid zip throws InvalidDataException, which yields no images
            // rather than an error.
            using var archivo = new System.IO.Compression.ZipArchive(new MemoryStream(contenido), System.IO.Compression.ZipArchiveMode.Read);
            // Keeps entries under a media folder whose extension maps to an image type (png, jpg,
            // jpeg, gif, webp) and whose uncompressed size is between 1 byte and 4 MiB. It then
            // takes the first 6 by full path.
            return archivo.Entries
                .Where(e => e.FullName.Contains("/media/", StringComparison.OrdinalIgnoreCase)
                            && MimePorExtension(e.Name).StartsWith("image/", StringComparison.Ordinal)
                            && e.Length is > 0 and <= TopeImagenBytes)
                .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                .Take(TopeImagenes)
                .Select(e =>
                {
                    // Each entry is read while the archive is still open; the ToList below forces
                    // this before the using disposes the archive.
                    using var stream = e.Open();
                    using var copia = new MemoryStream();
                    stream.CopyTo(copia);
                    return new McpArchivo(e.Name, MimePorExtension(e.Name), copia.ToArray());
                })
                .ToList();
        }
        catch (InvalidDataException) { return []; }
    }

    /// <summary>
    /// Any extension not listed maps to application/octet-stream.
    /// </summary>
    private static string MimePorExtension(string nombre) => Path.GetExtension(nombre).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Below 1 MiB it shows whole KB with a floor of 1: 500 bytes gives "1 KB". Above that it shows
    /// MB with one decimal: 3,500,000 bytes gives "3.3 MB", with the current culture's decimal
    /// separator.
    /// </summary>
    private static string Tamaño(long bytes) => bytes < 1024 * 1024 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / 1048576.0:0.#} MB";
}

/// <summary>
/// Borra del Planner de la compañía: una tarea (con su checklist, comentarios, adjuntos y
/// grabaciones) o un plan entero. Se pide confirmación.
/// </summary>
public sealed class PlannerEliminarTool : IAgentTool
{
    public const string ToolName = "planner_eliminar";

    private readonly ICrmComercialService _comercial;
    private readonly ICrmPlannerService _planner;
    /// <summary>
    /// Pending-choice store that ConfirmacionHumana uses to hold the confirmation between calls.
    /// </summary>
    private readonly IEleccionPendiente _elecciones;

    public PlannerEliminarTool(ICrmComercialService comercial, ICrmPlannerService planner, IEleccionPendiente elecciones)
    {
        _comercial = comercial;
        _planner = planner;
        _elecciones = elecciones;
        Descriptor = new()
        {
            Name = ToolName,
            Description =
                "Elimina del Planner una tarea (`numero`) o un plan entero (`cliente`, y `tipo` para borrar sólo las tareas de\r\n" +
                "ese tipo): abiertas y completadas, con checklist, comentarios, adjuntos y grabaciones. No se puede recuperar.\r\n" +
                "Sólo cuando el usuario pide eliminar/borrar; para dar por terminada una tarea es cerrarla\r\n" +
                "(crm_registrar_actividad realizada=true). Pide la confirmación del usuario. Lo puede hacer quien dirige el plan.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = new JsonObject { ["type"] = "integer", ["description"] = "Tarea a eliminar." },
                    ["cliente"] = new JsonObject { ["type"] = "string", ["description"] = "Plan a eliminar entero: cliente por nombre, CUIT o número de cuenta." },
                    ["tipo"] = new JsonObject { ["type"] = "string", ["description"] = "Con cliente: borrar sólo las tareas de este tipo (nombre o número)." }
                }
            },
            Category = ToolCategory.Action,
            RequiredCapability = "agent.planner",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(2000, 120)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var alias = context.Principal.AliasDatos;
        var ct = cancellationToken;
        try
        {
            var numero = ToolArguments.GetInt(arguments, "numero");
            // A positive numero wins; cliente and tipo are then ignored.
            if (numero is > 0)
            {
                var t = await _comercial.ObtenerAsync(alias, numero.Value, ct);
                // The task is loaded before asking, so the confirmation text can name its title
                // and account.
                if (t is null) return ToolResult.Error($"No existe la tarea #{numero}.");
                var accion = $"eliminar la tarea #{numero} «{t.Titulo}» de {t.CuentaNombre} (con su checklist, comentarios y adjuntos)";
                // A non-null result from Exigir is returned as is, and nothing is deleted;
                // deletion runs only when it returns null.
                var atascada = ConfirmacionHumana.Exigir(_elecciones, context, Clave($"t|{numero}"), accion);
                if (atascada is not null) return atascada;
                // EliminarAsync returns the deleted task's title, which is used in the reply.
                var titulo = await _planner.EliminarAsync(alias, numero.Value, ct);
                return ToolResult.Ok($"Se eliminó la tarea #{numero} «{titulo}».");
            }

            var cliente = ToolArguments.GetString(arguments, "cliente")?.Trim() ?? string.Empty;
            if (cliente.Length == 0) return ToolResult.Error("Decí qué eliminar: `numero` (una tarea) o `cliente` (el plan entero).");
            // Resolves the name, CUIT or account number to an account, or returns an error
            // message.
            var (cuenta, nombreCuenta, error) = await CrmComercialToolComun.CuentaAsync(_comercial, alias, cliente, ct);
            if (error is not null) return ToolResult.Error(error);

            int? tipo = null;
            var nombreTipo = string.Empty;
            var pedidoTipo = ToolArguments.GetString(arguments, "tipo");
            if (!string.IsNullOrEmpty(pedidoTipo))
            {
                var catalogos = await _comercial.ObtenerCatalogosAsync(alias, ct);
                var tipos = catalogos.Tipos
                    .Select(n => (n.Numero, QuataTia.DTOs.CRM.CrmEtapas.SinPrefijo(n.Nombre))).ToList();
                // Matches the requested type by name or number against the catalog; p carries the
                // error text when it can't resolve.
                var (n, p) = CrmComercialToolComun.Resolver("tipo", pedidoTipo, tipos);
                if (p is not null) return ToolResult.Error(p);
                tipo = n;
                nombreTipo = tipos.First(x => x.Item1 == n).Item2;
            }

            var accionPlan = tipo is null
                ? $"eliminar el plan entero de {nombreCuenta} (todas sus tareas, abiertas y completadas)"
                : $"eliminar las tareas de {nombreTipo} del plan de {nombreCuenta} (abiertas y completadas)";
            // The key holds account and type, so a whole-plan confirmation (e.g. "p|42|") doesn't
            // count for a type-scoped one ("p|42|3"), and the reverse.
            var atascadaPlan = ConfirmacionHumana.Exigir(_elecciones, context, Clave($"p|{cuenta}|{tipo}"), accionPlan);
            if (atascadaPlan is not null) return atascadaPlan;
            // Returns how many tasks were removed, which is reported back.
            var borradas = await _planner.EliminarPlanAsync(alias, cuenta, tipo, ct);
            return ToolResult.Ok($"Se eliminó el plan de {nombreCuenta}{(tipo is null ? "" : " (" + nombreTipo + ")")}: {borradas} tarea(s).");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            return ToolResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// The key is the tool name plus the first 10 uppercase hex characters of the fingerprint's
    /// SHA-256. Equal fingerprints always give the same key, so a repeated request finds its
    /// pending confirmation.
    /// </summary>
    private static string Clave(string huella) =>
        "planner_eliminar:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(huella)))[..10];
}
