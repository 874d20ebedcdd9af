/*
 * Lets the agent list the company's predefined bulk imports and preview how an attached file would
 * load into TEMP for one of them, without writing anything. ExecuteAsync sends any action other
 * than previsualizar to ListarAsync. The preview path checks, in order, the number, the
 * permission, the attachment, the import header and the file-type choice, and then asks the
 * execution service for a preview. A successful preview is stored in ImportacionMasiva.Previas
 * under the key ImportacionMasiva.Clave derives from the context. ImportarArchivoTool later reads
 * that record to run the same import on the same file once the user agrees.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Importaciones;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Las importaciones que la empresa ya definió (pantalla Importaciones): altas y cambios masivos con archivo
/// adjunto. El flujo replica el escritorio: primero la previsualización (TEMP lista, sin escribir nada)
/// y, con el sí del usuario, la carga real, que puede terminar corriendo SQL que deja versión de tablas.
/// </summary>
public sealed class ImportacionEmpresaTool : IAgentTool
{
    public const string ToolName = "importacion_empresa";

    /// <summary>
    /// Reads import definitions: the listing, and each import's header with its Nombre, Sqlfin,
    /// Tipvar and Sistema.
    /// </summary>
    private readonly IImportacionesAsistService _asistente;
    /// <summary>
    /// Produces the preview and lists the file types an import offers through its Tipvar.
    /// </summary>
    private readonly IImportacionesEjecucionService _ejecucion;
    /// <summary>
    /// Attachment store that ImportacionMasiva.TryArchivo searches for the file named in the call,
    /// or the only one present.
    /// </summary>
    private readonly ImportacionesExcelStore _archivos;
    /// <summary>
    /// The HTTP accessor and the service provider are used only to feed
    /// ImportacionMasiva.FaltaPermisoAsync for the per-import permission check.
    /// </summary>
    private readonly IHttpContextAccessor _http;
    private readonly IServiceProvider _servicios;

    public ImportacionEmpresaTool(
        IImportacionesAsistService asistente,
        IImportacionesEjecucionService ejecucion,
        ImportacionesExcelStore archivos,
        IHttpContextAccessor http,
        IServiceProvider servicios)
    {
        _asistente = asistente;
        _ejecucion = ejecucion;
        _archivos = archivos;
        _http = http;
        _servicios = servicios;

        // The schema offers only listar and previsualizar, and the tool is categorized as
        // read-only; the real load belongs to importar_archivo.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Las importaciones que la empresa ya tiene definidas (pantalla Importaciones): altas y cambios masivos de\r\n" +
                "artículos, precios, clientes, proveedores, padrones, convenios… cada una con el procedimiento de esta base.\r\n" +
                "- `listar` (filtro opcional por nombre): número, nombre y si pide elegir tipo de archivo.\r\n" +
                "- `previsualizar` (numero; archivo si hay varios, o el nombre del que armaste con `generar_archivo`; var_temp\r\n" +
                "  si la importación lo pide): cómo quedan en TEMP las primeras filas del archivo, con las advertencias.\r\n" +
                "  Mostráselo y pedí el sí: después `importar_archivo` corre eso mismo.\r\n" +
                "Para un Excel de lista de precios de un proveedor que la empresa no tiene definido, el especialista de listas.\r\n" +
                "No graba nada.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["accion"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray("listar", "previsualizar")
                    },
                    ["filtro"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "listar: parte del nombre o la descripción."
                    },
                    ["numero"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "previsualizar: número de la importación."
                    },
                    ["archivo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Parte del nombre del archivo, si hay varios en la charla."
                    },
                    ["var_temp"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Tipo de archivo elegido, si la importación lo pide (lo dice listar)."
                    }
                },
                ["required"] = new JsonArray("accion")
            },
            Grupo = GruposDeTools.CargasMasivas,
            Category = ToolCategory.LecturaPura,
            RequiredCapability = "agent.usar",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(9000, 120)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Progress label. A missing or unknown accion is shown as a search, which matches how
    /// ExecuteAsync routes it.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        ToolArguments.GetString(arguments, "accion") == "previsualizar"
            ? "Mirando cómo entra el archivo"
            : "Buscando las importaciones";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Anything but previsualizar, including no accion at all, falls through to listing instead
        // of failing.
        if (ToolArguments.GetString(arguments, "accion") != "previsualizar")
            return await ListarAsync(ToolArguments.GetString(arguments, "filtro"))
                .ConfigureAwait(false);

        // An absent numero becomes 0, so the next check rejects it together with negative numbers.
        var numero = ToolArguments.GetInt(arguments, "numero") ?? 0;
        if (numero <= 0)
            return ToolResult.Error("Falta `numero`: listá primero y elegí la importación.");
        // Permission is checked before the file is touched; a non-null string is the reason to
        // give the user.
        var falta = await ImportacionMasiva.FaltaPermisoAsync(_servicios, _http, numero)
            .ConfigureAwait(false);
        if (falta != null)
            return ToolResult.Error(falta);

        // When no usable attachment is found, the header is fetched only to hint at the expected
        // columns. The hint is added only if Sqlfin is non-blank after trimming. A missing config
        // leaves the error alone, because the null-conditional comparison then evaluates to false.
        if (!ImportacionMasiva.TryArchivo(context, _archivos, ToolArguments.GetString(arguments, "archivo"),
                out var adjunto, out var error))
        {
            var config = await _asistente.ObtenerConfigAsync(numero).ConfigureAwait(false);
            var script = config?.Cabecera.Sqlfin?.Trim()?.Length > 0
                ? " Qué columnas espera lo dice su script final: " + ImportacionMasiva.ScriptFinal(config.Cabecera.Sqlfin)
                : "";
            return ToolResult.Error(error + script);
        }
        // Bytes yields null for an attachment whose content can't be read, which ends the call
        // before the service is involved.
        if (ImportacionMasiva.Bytes(adjunto) is not { } bytes)
            return ToolResult.Error("El archivo llegó dañado y no se pudo leer. Pedile que lo adjunte de nuevo.");

        // El cabezal manda: si la importación pide elegir el tipo y no llega, no hay TEMP donde cargar.
        var config2 = await _asistente.ObtenerConfigAsync(numero).ConfigureAwait(false);
        // The header is loaded here because the earlier fetch happens only on the missing-file
        // path. Null means the number doesn't exist in this company.
        if (config2 is null)
            return ToolResult.Error($"La importación {numero} no existe en esta empresa. Listá las que hay.");
        var varTemp = ToolArguments.GetInt(arguments, "var_temp");
        // A positive Tipvar means the import needs a file type. A null, zero or negative var_temp
        // is rejected, and the available codes come back joined with " · ": for example, codes 1
        // and 2 give "1 name · 2 name".
        if (config2.Cabecera.Tipvar > 0 && (varTemp is null or <= 0))
        {
            var tipos = await _ejecucion.ListarVarTempAsync(config2.Cabecera.Tipvar!.Value).ConfigureAwait(false);
            return ToolResult.Error(
                $"«{config2.Cabecera.Nombre}» pide elegir el tipo de archivo (`var_temp`): " +
                string.Join(" · ", tipos.Select(t => t.Codigo + " " + t.Nombre)) +
                ". Si no sale de lo que dijo el usuario, preguntale con `elegir`.");
        }

        // The stream wraps the bytes and is disposed asynchronously when the method exits, after
        // the preview has read it.
        var stream = new MemoryStream(bytes);
        await using var _ = stream.ConfigureAwait(false);
        var response = await _ejecucion.PrevisualizarAsync(
            numero, 0, stream, adjunto.FileName, 30, pedidos: null, filtro: null)
            .ConfigureAwait(false);
        // The error detail is preferred, then the service message, then a fixed fallback.
        if (!response.Success)
            return ToolResult.Error($"No se pudo leer «{adjunto.FileName}» con «{config2.Cabecera.Nombre}»: " +
                (response.Error?.Detail ?? response.Mensaje ?? "error sin detalle"));

        // Recording the preview is what unlocks importar_archivo. The record keeps the number,
        // name, file name and var_temp so the run can reuse them. It also keeps the turn id and
        // the UTC time, which the other tool uses to refuse a run in the same turn or after its
        // validity window. A later preview under the same key overwrites this one.
        ImportacionMasiva.Previas[ImportacionMasiva.Clave(context)] = new ImportacionMasiva.Previa(
            context.Principal.AliasDatos, numero, config2.Cabecera.Nombre, adjunto.FileName, varTemp,
            context.Emitter.TurnId, DateTime.UtcNow);

        var sb = new StringBuilder($"## «{config2.Cabecera.Nombre}» (importación {numero}) con «{adjunto.FileName}»\n\n");
        sb.Append($"Filas leídas: {response.FilasLeidas}.");
        // The breakdown appears only when at least one of the three counts is non-zero; with 0, 0
        // and 0 the line shows just the rows read.
        if (response.Actualizables + response.Inexistentes + response.ConError > 0)
            sb.Append($" Actualizables {response.Actualizables}, inexistentes {response.Inexistentes}, " +
                      $"con error {response.ConError}.");
        sb.Append('\n');
        if (!string.IsNullOrWhiteSpace(response.Mensaje))
            sb.Append(response.Mensaje!.Trim()).Append('\n');
        // Only the first 8 warnings are listed, each prefixed as a bullet.
        foreach (var advertencia in response.Advertencias.Take(8))
            sb.Append("- ⚠ ").Append(advertencia).Append('\n');
        sb.Append("\nAsí quedan en TEMP las primeras filas:\n\n")
            .Append(ImportacionMasiva.Tabla(response.Columnas, response.Filas, 12));

        // El script final aplica el TEMP a las tablas reales: lo dice el cabezal, para que la versión de cola
        // y el Deshacer no caigan solos como un hecho seco.
        if (!string.IsNullOrWhiteSpace(config2.Cabecera.Sqlfin))
            sb.Append("\nDespués corre el script final, igual que en el escritorio: ")
                .Append(ImportacionMasiva.ScriptFinal(config2.Cabecera.Sqlfin)).Append('\n');
        // Sistema 1 marks an import that leaves no version, so the text tells the agent to warn
        // about the missing undo before asking for the yes.
        if (config2.Cabecera.Sistema == 1)
            sb.Append("Esta importación no queda como versión: no tiene Deshacer. Decíselo antes de pedir el sí.\n");

        sb.Append("\nMostrale lo importante (cuántas filas, advertencias, si las columnas caen donde deben) y " +
                  "pedí el sí. Con el sí, `importar_archivo`.");
        return ToolResult.Ok(sb.ToString());
    }

    // ---------------------------------------------------------------- listado

    private async Task<ToolResult> ListarAsync(string? filtro)
    {
        var response = await _asistente.ListarAsync(filtro).ConfigureAwait(false);
        if (!response.Success)
            return ToolResult.Error(response.Error?.Detail ?? "No se pudieron leer las importaciones.");
        // An empty result gets one of two messages: "none defined" when there was no filter,
        // otherwise a suggestion to retry without the filter.
        if (response.Items.Count == 0)
            return ToolResult.Ok(string.IsNullOrWhiteSpace(filtro)
                ? "Esta empresa no tiene importaciones definidas. Se arman en el asistente de importaciones."
                : $"Ninguna importación coincide con «{filtro}». Probá sin filtro.");

        var sb = new StringBuilder($"## Importaciones ({response.Items.Count})\n\n");
        // Only the first 80 items are written, while the heading keeps the full count. For
        // example, 95 matches show 80 lines plus "(y 15 más: usá `filtro`)".
        foreach (var item in response.Items.Take(80))
        {
            sb.Append($"- {item.Numero} · {item.Nombre.Trim()}");
            // The description is added only when it says something new. Blank descriptions are
            // skipped, and so are ones equal to the name once both are trimmed, ignoring case.
            if (!string.IsNullOrWhiteSpace(item.Descri) &&
                !string.Equals(item.Descri.Trim(), item.Nombre.Trim(), StringComparison.OrdinalIgnoreCase))
                sb.Append(" — ").Append(item.Descri.Trim());
            // Any Sistema other than 1 is labelled as working by column mapping.
            if (item.Sistema != 1)
                sb.Append(" (por mapeo de columnas)");
            sb.Append('\n');
        }
        if (response.Items.Count > 80)
            sb.Append($"(y {response.Items.Count - 80} más: usá `filtro`)\n");
        sb.Append("\nPara ver cómo entra el archivo: `previsualizar` con el número.");
        return ToolResult.Ok(sb.ToString());
    }
}
