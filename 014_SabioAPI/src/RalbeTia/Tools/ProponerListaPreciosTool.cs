/*
 * Builds a reviewable price-list difference from an Excel file without writing anything.
 * ExecuteAsync first resolves exactly one Excel through ListaPreciosArchivo.TryBytes, preferring
 * the turn's attachments over the files remembered for the session. It then maps the arguments
 * into a ListaPreciosPedido, turning blank values into null.
 * ImportacionesListaService.ProponerAsync returns the user-facing text plus a proposal and counts.
 * Only when both are present does the tool emit a DraftReady fact for the review card and return
 * the counts; otherwise the text comes back as an error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Cruza el Excel de una lista de precios con los artículos y deja un borrador con la
/// diferencia, que se muestra en una tarjeta para revisar. No graba nada.
/// </summary>
public sealed class ProponerListaPreciosTool : IAgentTool
{
    public const string ToolName = "proponer_lista_precios";

    private readonly ImportacionesListaService _listas;
    private readonly ImportacionesExcelStore _excels;

    public ProponerListaPreciosTool(ImportacionesListaService listas, ImportacionesExcelStore excels)
    {
        _listas = listas;
        _excels = excels;

        // campoDestino is the only required argument. Results are capped at 4000 characters and
        // the call at 120 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Cura el Excel adjunto, lo cruza con artículos y deja la diferencia en una tarjeta\r\n" +
                "para revisar. No graba. Llamala una sola vez, cuando ya sabés el campo de destino.\r\n\r\n" +
                "Lee todas las hojas, elige la columna de precio según el campo (la de costo para el\r\n" +
                "costo, la de lista para el precio de lista), prueba cómo encaja el código y elige el\r\n" +
                "rubro si uno concentra las coincidencias o el archivo lo nombra. Si hay varios rubros\r\n" +
                "parejos, no deja borrador: devuelve la lista para que preguntes (nombre o número).\r\n\r\n" +
                "campoDestino: COSREP (costo de reposición), PRELIS (precio de lista, de venta o al\r\n" +
                "público), BONIFI (bonificación) o PORUTI (utilidad). Sale de las palabras de la\r\n" +
                "persona, no del Excel: «lista de precios», «precios sin IVA» o «precio» en el título\r\n" +
                "no dicen si es costo o precio de lista. Si la persona no lo dijo, no la llames:\r\n" +
                "cerrá con la pregunta de dos opciones (Costo de reposición / Precio de lista).\r\n" +
                "rubro: vacío, salvo que la persona lo haya dicho. Número o nombre: 90, 090 o RALUX.\r\n" +
                "Si ese nombre no coincide con un solo rubro, el servicio lo ignora y lo investiga igual.\r\n" +
                "No le digas que falta el rubro salvo que esta tool te devuelva la lista para preguntar.\r\n" +
                "codigoPor, hoja y columnas los investiga el servicio: pasalos sólo si leer_lista_precios eligió mal.\r\n" +
                "factor: 1, salvo que el archivo traiga una fracción que hay que multiplicar.\r\n\r\n" +
                "Si el proveedor ya tuvo una lista aplicada, el servicio arranca del rubro, el código y el\r\n" +
                "factor que la persona aprobó esa vez. No los repitas ni los cambies salvo que la persona pida\r\n" +
                "otra cosa para esta lista.\r\n\r\n" +
                "Devuelve las líneas de cierre para el usuario (lista, campo en palabras, conteos y\r\n" +
                "cómo se aplica): empezá tu cierre con ellas. No la uses sin Excel. No listes las\r\n" +
                "filas en el cierre: la tarjeta las muestra.",

            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["campoDestino"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "COSREP, PRELIS, BONIFI o PORUTI, según lo que dijo la persona (no el título del Excel)."
                    },
                    ["rubro"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Número o nombre del rubro. Vacío si no hace falta desempatar."
                    },
                    ["codigoPor"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "CODABR, CODIGO o CODBAR. Default CODABR."
                    },
                    ["factor"] = new JsonObject
                    {
                        ["type"] = "number",
                        ["description"] = "1, o 100 si el archivo trae una fracción."
                    },
                    ["hoja"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Nombre de hoja, si hay que forzar una."
                    },
                    ["modo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "pares o columnas. Vacío: se detecta."
                    },
                    ["columnaCodigo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Pedazo del título de la columna de código."
                    },
                    ["columnaPrecio"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Pedazo del título de la columna de precio."
                    }
                },
                ["required"] = new JsonArray("campoDestino")
            },

            Category = ToolCategory.Query,
            RequiredCapability = "agent.importaciones",
            RequiereAlcanceEmpresa = true,

            Limits = new ToolLimits(MaxResultChars: 4000, TimeoutSeconds: 120)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Armando la diferencia de la lista";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Every false path in TryBytes sets error, so the null-forgiving operator holds. The file
        // is resolved before any argument is read, so a missing or ambiguous Excel stops the call
        // even when the arguments are valid.
        if (!ListaPreciosArchivo.TryBytes(context, _excels, out var bytes, out var nombre, out var error))
        {
            return ToolResult.Error(error!);
        }

        // CampoDestino skips Vacio, so a missing value reaches the service as an empty string, and
        // CodigoPor is forced back to empty. The other optional texts become null when blank.
        // Factor accepts only a JSON number that fits a decimal: 100 gives 100m, while "100" as a
        // string, or no value, gives 1m.
        var pedido = new ListaPreciosPedido
        {
            CampoDestino = Texto(arguments, "campoDestino"),
            Rubro = Vacio(Texto(arguments, "rubro")),
            CodigoPor = Vacio(Texto(arguments, "codigoPor")) ?? "",
            Factor = arguments.TryGetProperty("factor", out var f) && f.ValueKind == JsonValueKind.Number && f.TryGetDecimal(out var dec) ? dec : 1m,
            Hoja = Vacio(Texto(arguments, "hoja")),
            Modo = Vacio(Texto(arguments, "modo")),
            ColumnaCodigo = Vacio(Texto(arguments, "columnaCodigo")),
            ColumnaPrecio = Vacio(Texto(arguments, "columnaPrecio"))
        };

        // The service receives the principal's Alias and Usuario, not the data alias, together
        // with the person's own message.
        var (texto, propuesta, dto) = await _listas.ProponerAsync(
            bytes, nombre, pedido, context.Principal.Alias, context.Principal.Usuario,
            MensajeDeLaPersona(context), cancellationToken);

        // Without both a proposal and its counts no draft exists, and texto carries the service's
        // explanation as the error.
        if (propuesta is null || dto is null)
        {
            return ToolResult.Error(texto);
        }

        // The fact is emitted before returning, so the review card exists when the agent writes
        // its closing. cantidad carries only the rows that change.
        await context.Emitter.EmitFactAsync(AgentEventType.DraftReady, new Dictionary<string, object?>
        {
            ["tipo"] = "lista_precios",
            ["propuesta"] = propuesta,
            ["cantidad"] = dto.Cambian,
            ["cuentaDescripcion"] = ListaPreciosArchivo.EtiquetaArchivo(nombre)
        }, cancellationToken);

        return ToolResult.Ok(texto, new Dictionary<string, object?>
        {
            ["leidas"] = dto.Leidas,
            ["cambian"] = dto.Cambian,
            ["iguales"] = dto.Iguales,
            ["noEstan"] = dto.NoEstan,
            ["ambiguas"] = dto.Ambiguas
        });
    }

    /// <summary>
    /// Only JSON strings are read: a rubro sent as the number 90 reads as empty, and Vacio then
    /// makes it null.
    /// </summary>
    private static string Texto(JsonElement arguments, string nombre)
        => arguments.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Trims and maps blank to null, e.g. " 090 " becomes "090" and "   " becomes null.
    /// </summary>
    private static string? Vacio(string texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

    /// <summary>
    /// El mensaje de la persona, sin espacios en los bordes. Si llegó vacío, una frase
    /// que dice que adjuntó el archivo sin comentario.
    /// </summary>
    private static string? MensajeDeLaPersona(ToolExecutionContext context)
    {
        var texto = (context.MensajeUsuario ?? "").Trim();
        return texto.Length > 0 ? texto : "Adjuntó el archivo sin escribir un comentario.";
    }
}

/// <summary>
/// Resolver del archivo: los Excel adjuntos en el turno o, si no hay, los que la sesión
/// recuerda. Con más de un candidato no elige: devuelve un mensaje con los archivos numerados.
/// </summary>
internal static class ListaPreciosArchivo
{
    public static bool TryBytes(
        ToolExecutionContext context,
        ImportacionesExcelStore excels,
        out byte[] bytes,
        out string nombre,
        out string? error)
    {
        // Out parameters must be assigned on every path; these empty defaults are what callers get
        // on failure.
        bytes = [];
        nombre = "";
        error = null;

        // Recall runs even when the turn has attachments, because the several-candidates message
        // numbers both lists.
        var recordado = excels.Recall(context.Principal.Alias, context.Principal.Usuario, context.Emitter.SessionId);
        var del = context.Attachments.Where(EsExcel).ToList();
        // An Excel in the current turn wins outright. Remembered files count only when the turn
        // brings none, so a new upload never competes with older ones.
        var candidatos = del.Count > 0 ? del : recordado.Where(EsExcel).ToList();

        if (candidatos.Count == 0)
        {
            // The wording depends only on whether the turn had attachments. With a non-Excel
            // upload and no usable remembered file, the person is asked for the original.
            error = context.Attachments.Count > 0
                ? "El adjunto no es un Excel .xlsx. Pedile el archivo original."
                : "No hay Excel en esta conversación. Pedile el archivo de la lista.";
            return false;
        }

        if (candidatos.Count > 1)
        {
            // Numerar assigns identifiers across turn and remembered files. The filter keeps only
            // the candidates, so the message names just the conflicting Excels, with ids that can
            // be sent back.
            var numerados = ArchivosDelTurno.Numerar(context.Attachments, recordado)
                .Where(n => candidatos.Contains(n.Archivo)).ToList();
            error = MensajeVarios(numerados);
            return false;
        }

        var adjunto = candidatos[0];
        try
        {
            // Malformed base64 throws FormatException, which is reported as a damaged file instead
            // of propagating.
            bytes = Convert.FromBase64String(adjunto.Base64Content);
        }
        catch (FormatException)
        {
            error = "El Excel llegó dañado y no se pudo leer.";
            return false;
        }

        nombre = adjunto.FileName;
        return true;
    }

    public static string EtiquetaArchivo(string nombre)
    {
        var sinExtension = Path.GetFileNameWithoutExtension(nombre).Trim();
        // The label drops the extension, trims, and cuts at 42 characters plus an ellipsis. A
        // 50-character base name shows its first 42; shorter names pass unchanged.
        return sinExtension.Length > 42 ? sinExtension[..42] + "…" : sinExtension;
    }

    /// <summary>
    /// The kind and the extension must both match. Only .xlsx and .xlsm pass, compared
    /// case-insensitively, so an .xls file is rejected.
    /// </summary>
    private static bool EsExcel(AgentAttachment adjunto) =>
        adjunto.Kind == AgentAttachmentKind.Excel &&
        (adjunto.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
         adjunto.FileName.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each file appears as its id followed by its quoted name, and the agent is told to close
    /// instead of picking one.
    /// </summary>
    private static string MensajeVarios(IReadOnlyList<ArchivoNumerado> archivos) =>
        "Esta parte recibió más de un Excel (" +
        string.Join(", ", archivos.Select(a => $"{a.Id} «{a.Archivo.FileName}»")) +
        ") y no elijo uno por mi cuenta. Cerrá diciendo eso: Selrovik vuelve a delegar con el identificador en archivos.";
}
