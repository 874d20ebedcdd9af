/*
 * Runs for real the import last previewed by importacion_empresa. The number, file name and
 * var_temp come from the record in ImportacionMasiva.Previas, not from arguments. That record must
 * exist, be under two hours old and come from an earlier turn; after that, the user's yes, the
 * permission and the file are checked. Only then is the record removed, so a failed check leaves
 * it available for another try. The result reports counts, a sample of rows and a version card
 * when the service returns a version.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Domain;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Segundo paso de la importación: la carga real, la misma que hace el botón Ejecutar del escritorio. Puede
/// terminar corriendo SQL de la empresa que deja versión de tablas: por eso exige el sí del usuario.
/// </summary>
public sealed class ImportarArchivoTool : IAgentTool
{
    public const string ToolName = "importar_archivo";
    /// <summary>
    /// A preview older than this counts as absent.
    /// </summary>
    private static readonly TimeSpan Vigencia = TimeSpan.FromHours(2);

    private readonly IImportacionesEjecucionService _ejecucion;
    private readonly ImportacionesExcelStore _archivos;
    private readonly IHttpContextAccessor _http;
    private readonly IServiceProvider _servicios;

    public ImportarArchivoTool(
        IImportacionesEjecucionService ejecucion,
        ImportacionesExcelStore archivos,
        IHttpContextAccessor http,
        IServiceProvider servicios)
    {
        _ejecucion = ejecucion;
        _archivos = archivos;
        _http = http;
        _servicios = servicios;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Corre la importación que mostraste con `importacion_empresa` (previsualizar), con ese mismo archivo, cuando el\r\n" +
                "usuario dijo que sí en este mensaje. Nunca en el mismo mensaje en que la previsualizaste. Graba en la base lo que\r\n" +
                "haga el script de la importación (altas, precios, comprobantes…): no se deshace desde acá.",
            ParametersSchema = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
            Grupo = GruposDeTools.CargasMasivas,
            Category = ToolCategory.EscrituraAprobada,
            RequiredCapability = "agent.usar",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(6000, 600)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) => "Importando el archivo";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The tool takes no arguments, so the stored preview is the only source of what to import.
        // A missing or expired preview ends the call.
        if (!ImportacionMasiva.Previas.TryGetValue(ImportacionMasiva.Clave(context), out var previa) ||
            DateTime.UtcNow - previa.Cuando > Vigencia)
            return ToolResult.Error("No hay una importación previsualizada para correr. Primero " +
                "`importacion_empresa` con `previsualizar` y mostrale el resultado al usuario.");

        // Equal turn ids mean the preview was shown in the current message, so the user can't have
        // answered it yet.
        if (previa.TurnId == CorreccionDelTurno.TurnoParaAplicar(context))
            return ToolResult.Error("No importé: «" + previa.Nombre + "» la mostraste en este mismo mensaje. Esperá el sí del usuario.");

        // A non-null result is returned unchanged to ask for the yes; the import name and file
        // name are passed along to that check.
        if (ConfirmacionHumana.ExigirSiEnElMensaje(context, "la importación", [previa.Nombre, previa.Archivo]) is { } pedido)
            return pedido;
        var falta = await ImportacionMasiva.FaltaPermisoAsync(_servicios, _http, previa.Numero)
            .ConfigureAwait(false);
        if (falta != null)
            return ToolResult.Error(falta);
        // The file is looked up again by the stored name, so it must still be in the store when
        // the run happens.
        if (!ImportacionMasiva.TryArchivo(context, _archivos, previa.Archivo, out var adjunto, out var error))
            return ToolResult.Error(error);
        if (ImportacionMasiva.Bytes(adjunto) is not { } bytes)
            return ToolResult.Error("El archivo llegó dañado y no se pudo leer. Pedile que lo adjunte de nuevo.");

        // Removal succeeds only while the entry still holds this exact preview. A second call,
        // whether concurrent or after the first one, fails here instead of importing twice, and so
        // does a run whose preview was replaced meanwhile. From here on, running again needs a new
        // preview.
        if (!ImportacionMasiva.Previas.TryRemove(KeyValuePair.Create(ImportacionMasiva.Clave(context), previa)))
            return ToolResult.Error("No importé: esa importación ya se corrió o se está corriendo.");

        var stream = new MemoryStream(bytes);
        await using var _ = stream.ConfigureAwait(false);
        var response = await _ejecucion.EjecutarMasivoAsync(
            previa.Numero, stream, adjunto.FileName, parametros: null,
            previa.VarTemp, pedidos: null, numArchivo: 0, filtro: null).ConfigureAwait(false);

        // On failure the preview is not restored, and the message asks to check what remained in
        // the database before running the import again.
        if (!response.Success)
            return ToolResult.Error($"La importación «{previa.Nombre}» falló: " +
                (response.Error?.Detail ?? response.Mensaje ?? "sin detalle") +
                ". Revisá en la base qué quedó antes de volver a correrla.");

        // The card is emitted only when the service reports a version, and it counts created plus
        // updated rows: 3 altas and 5 cambios give 8.
        if (response.Version is { } version)
            await VersionTarjeta.EmitirAsync(context, version,
                "Listo: importé «" + previa.Nombre + "»",
                response.Creados + response.Actualizados, cancellationToken).ConfigureAwait(false);

        var sb = new StringBuilder($"## Importación hecha\n\n«{previa.Nombre}» con «{adjunto.FileName}»: ");
        sb.Append($"{response.FilasProcesadas} filas procesadas");
        if (response.Creados + response.Actualizados > 0)
            sb.Append($", {response.Creados} altas y {response.Actualizados} cambios");
        if (response.Errores > 0)
            sb.Append($", {response.Errores} con error");
        sb.Append(".\n");
        if (!string.IsNullOrWhiteSpace(response.Mensaje))
            sb.Append(response.Mensaje!.Trim()).Append('\n');
        // The row table is added only when the service returned rows.
        if (response.Filas.Count > 0)
            sb.Append('\n').Append(ImportacionMasiva.Tabla(response.Columnas, response.Filas, 8));
        sb.Append("\nSi el usuario quiere comprobarlo, una consulta a la base lo muestra.");
        // The footer is appended even when Version is null; what it prints in that case is decided
        // by VersionTarjeta.Pie.
        sb.Append(VersionTarjeta.Pie(response.Version));
        return ToolResult.Ok(sb.ToString());
    }
}
