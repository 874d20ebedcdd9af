using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services;
using QuataTia.DTOs.Importaciones;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Importaciones masivas en la conversación: ubicar el archivo adjunto, pedir el permiso de la
/// importación del ERP y mostrar la vista previa de sus filas.
/// </summary>
internal static class ImportacionMasiva
{
    /// <summary>
    /// Extensiones de archivo que se aceptan para importar.
    /// </summary>
    internal static readonly string[] Extensiones = { ".xlsx", ".xls", ".xlsm", ".csv", ".txt", ".xml" };

    /// <summary>
    /// Previas guardadas por charla (<c>ALIAS|USUARIO|ALIASDATOS</c>, ver <see cref="Clave"/>).
    /// </summary>
    internal static readonly ConcurrentDictionary<string, Previa> Previas = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key for one chat: company alias, user and data alias joined by "|". Two sessions of the same
    /// user on the same data share one entry.
    /// </summary>
    internal static string Clave(ToolExecutionContext context) =>
        $"{context.Principal.Alias}|{context.Principal.Usuario}|{context.Principal.AliasDatos}";

    /// <summary>
    /// El archivo a importar: entre los adjuntos del turno y los recordados de la sesión, filtrados
    /// por extensión y por la pista (un pedazo del nombre). Si la pista no calza con ninguno, entra
    /// el armado por Selrovik con ese nombre.
    /// </summary>
    internal static bool TryArchivo(ToolExecutionContext context, ImportacionesExcelStore archivos,
        string pista, out AgentAttachment adjunto, out string error)
    {
        adjunto = null;
        error = null;
        var sesion = archivos.Recall(context.Principal.Alias, context.Principal.Usuario, context.Emitter.SessionId);
        // Attachments from this turn come first, so when a remembered session file has the same
        // name (ignoring case) the current one wins the group.
        var candidatos = context.Attachments.Concat(sesion)
            .Where(a => Extensiones.Any(e => a.FileName.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(a => a.FileName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        if (!string.IsNullOrWhiteSpace(pista))
        {
            // Only a candidate whose file name contains the trimmed hint survives, compared
            // case-insensitively; an empty or blank hint keeps every candidate.
            candidatos = candidatos.Where(a => a.FileName.Contains(pista.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // The file Selrovik built is tried only when a hint was given and nothing matched it, and
        // only if its extension is accepted, so it never competes with real attachments.
        if (candidatos.Count == 0 && !string.IsNullOrWhiteSpace(pista))
        {
            var armado = archivos.ArmadoPorSelrovik(context.Principal.Alias, context.Principal.Usuario, pista);
            if (armado is not null && Extensiones.Any(e => armado.FileName.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            {
                candidatos.Add(armado);
            }
        }
        if (candidatos.Count == 0)
        {
            error = "No hay un archivo para importar en esta charla (Excel, CSV, TXT o XML). Pedile que lo adjunte, o armalo con `generar_archivo` y pasá su nombre en `archivo`.";
            return false;
        }
        // With several files left the tool refuses to pick one and lists the names, so the caller
        // has to narrow it with a piece of the name.
        if (candidatos.Count > 1)
        {
            error = "Hay más de un archivo en la charla: " + string.Join(", ", candidatos.Select(a => $"«{a.FileName}»")) + ". Pasá en `archivo` cuál (un pedazo del nombre alcanza).";
            return false;
        }
        adjunto = candidatos[0];
        return true;
    }

    /// <summary>Cita el script final de la importación, recortado a 200 caracteres.</summary>
    internal static string ScriptFinal(string sqlfin)
    {
        // A null script becomes empty, so the quote is "«»".
        var a = (sqlfin ?? "").Trim();
        return "«" + (a.Length <= 200 ? a : a[..200] + "…") + "». Si nombra un procedimiento, leelo con `base_leer` para saber qué columnas usa antes de armar el archivo o de pedir el sí.";
    }

    internal static byte[] Bytes(AgentAttachment adjunto)
    {
        try
        {
            // A malformed base64 payload gives null instead of an exception, so callers must check
            // for null.
            return Convert.FromBase64String(adjunto.Base64Content);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pide el permiso para ejecutar la importación <paramref name="numero"/>.
    /// Devuelve el motivo de la negación o null si pasa.
    /// </summary>
    internal static async Task<string> FaltaPermisoAsync(IServiceProvider sp, IHttpContextAccessor http, int numero)
    {
        var ctx = http.HttpContext;
        if (ctx is null)
        {
            return "No se pudo identificar al usuario para pedir el permiso de la importación.";
        }
        // A non-null result from the check means denied; the specific reason is replaced by one
        // message that points to the menu use case and to Seguridad.
        var negado = await ImportacionesPermisos.ExigirEjecutarAsync(ctx, sp.GetRequiredService<ISistemaConfigService>(), sp.GetRequiredService<ISabioDbContextFactory>(), numero);
        return negado is null ? null : $"No tiene permiso para ejecutar la importación {numero}: hace falta el caso de uso del menú que la abre " +
            "(o el asistente de importaciones). Lo da Seguridad.";
    }

    internal static string Tabla(List<string> columnas, List<ImportacionPreviewFilaDTO> filas, int max = 12)
    {
        if (columnas.Count == 0 || filas.Count == 0)
        {
            return "(sin filas)";
        }
        // "|" becomes "/" and newlines become spaces so a value cannot break the markdown row;
        // anything past 40 characters is cut and gets "…".
        static string Recortar(string v) { var s = (v ?? "").Replace('|', '/').Replace('\n', ' ').Trim(); return s.Length <= 40 ? s : s[..40] + "…"; }
        // At most 14 columns are shown; with 20 columns the footer reads "(y 6 columnas más)".
        var cols = columnas.Take(14).ToList();
        var sb = new System.Text.StringBuilder();
        sb.Append("| ").Append(string.Join(" | ", cols)).Append(" |\n|").Append(string.Concat(cols.Select(_ => "---|"))).Append('\n');
        foreach (var f in filas.Take(max))
        {
            // A row that has no value for a shown column gets an empty cell.
            sb.Append("| ").Append(string.Join(" | ", cols.Select(c => f.Valores.TryGetValue(c, out var v) ? Recortar(v) : ""))).Append(" |\n");
        }
        // The count refers only to the rows passed in, for example 30 rows with max 12 gives "(y
        // 18 filas más en la muestra)".
        if (filas.Count > max)
        {
            sb.Append($"(y {filas.Count - max} filas más en la muestra)\n");
        }
        if (columnas.Count > cols.Count)
        {
            sb.Append($"(y {columnas.Count - cols.Count} columnas más)\n");
        }
        return sb.ToString();
    }

    /// <summary>La simulación guardada de una importación.</summary>
    internal sealed record Previa(string AliasDatos, int Numero, string Nombre, string Archivo,
        int? VarTemp, string TurnId, DateTime Cuando);
}
