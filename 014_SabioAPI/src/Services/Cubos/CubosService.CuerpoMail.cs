/*
 * Builds the HTML body of the scheduled-send mail and holds the static helpers, JSON options, wait
 * times and private records that the rest of the partial class shares. CuerpoMail passes every
 * piece of text from the config, design name, period and measure names through EscaparHtml before
 * adding it. It summarizes the pivot result by reading the last row at the total column, writing
 * one table row per measure.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Comunes;
using Npgsql;
using QuataTia.DTOs;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService : ServiceErrorBase, ICubosService
{
    /// <summary>Mail HTML del envío programado.</summary>
    private static string CuerpoMail(string diseno, string periodo, QuataTia.DTOs.Cubos.CuboEnvioConfigDTO config, QuataTia.DTOs.Cubos.PivotResultadoDTO r, bool prueba)
    {
        // Measure values are formatted with the es-AR culture, so number separators follow that
        // culture whatever the server's culture is.
        var cultura = CultureInfo.GetCultureInfo("es-AR");
        var sb = new System.Text.StringBuilder();
        sb.Append("<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;max-width:640px;'>");
        if (prueba) sb.Append("<p style='padding:8px 10px;background:#fff7e0;border:1px solid #f0d58a;border-radius:6px;'>Esto es una <strong>prueba</strong> del envío programado.</p>");
        // The message is escaped first and its newlines are turned into <br/> afterwards, so the
        // inserted breaks are not themselves encoded.
        if (!string.IsNullOrWhiteSpace(config.Mensaje)) sb.Append("<p>").Append(EscaparHtml(config.Mensaje)!.Replace("\n", "<br/>")).Append("</p>");
        sb.Append("<h2 style='font-size:17px;margin:12px 0 2px;'>").Append(EscaparHtml(diseno)).Append("</h2>");
        sb.Append("<p style='margin:0 0 12px;color:#666;'>Período: ").Append(EscaparHtml(periodo)).Append(". El detalle completo va en el Excel adjunto.</p>");
        // The last row is treated as the totals row; with no rows this is -1 and the summary table
        // is skipped.
        var fila = r.Filas.Count - 1;
        // FindIndex gives -1 when no column is of total type, which also skips the table.
        var totalCol = r.Columnas.FindIndex(c => c.Tipo == PivotTipoColumna.Total);
        if (fila >= 0 && totalCol >= 0 && r.Medidas.Count > 0)
        {
            sb.Append("<table style='border-collapse:collapse;min-width:280px;'>");
            for (var m = 0; m < r.Medidas.Count; m++)
            {
                // Each column holds one slot per measure in sequence; with 3 measures and the
                // total column at index 2, the slots read are 6, 7 and 8.
                var v = r.Valores[fila][totalCol * r.Medidas.Count + m];
                // A null value is shown as a dash rather than an empty cell.
                sb.Append("<tr><td style='padding:5px 14px 5px 0;border-bottom:1px solid #eee;color:#555;'>").Append(EscaparHtml(r.Medidas[m].Nombre)).Append("</td><td style='padding:5px 0;border-bottom:1px solid #eee;text-align:right;font-weight:600;'>")
                    .Append(EscaparHtml(v?.ToString(r.Medidas[m].Formato, cultura) ?? "—")).Append("</td></tr>");
            }
            sb.Append("</table>");
        }
        sb.Append("</div>");
        return sb.ToString();
    }
    private static readonly JsonSerializerOptions JsonMeta = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };
    private static readonly TimeSpan EsperaCarga = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan EsperaPantalla = TimeSpan.FromSeconds(150);

    /// <summary>Una ruta de la agrupación de filas como una sola clave.</summary>
    internal static string ClaveRuta(List<string> ruta) => string.Join('\u001f', ruta);

    /// <summary>Escapa texto para incrustarlo en el HTML del mail.</summary>
    internal static string EscaparHtml(string? t) => WebUtility.HtmlEncode(t ?? string.Empty);

    /// <summary>Un diseño leído de detcubos.</summary>
    private sealed record DetcubosInfo(int Numero, string Cubo, string Nombre, byte[] Diseno);

    /// <summary>
    /// Reads send settings matching property names regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonEnvio = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Diseño exportado con su formato y versión.</summary>
    private sealed record ArchivoCubo(string Formato, int Version, DateTime Exportado, string Empresa, CuboConfigDTO Cubo);

    /// <summary>
    /// Every member is nullable, so any of them may be absent.
    /// </summary>
    private sealed record Contexto(string? Alias, int? NroVista, string? CuboFijo, string? CodigoUseCase, string? Rama);

    /// <summary>Datos del diseño, si vinieron del caché, y el error o el progreso en curso.</summary>
    private sealed record Carga(CuboDatos Datos, bool DesdeCache, ErrorModelDTO? Error, CuboProgresoDTO? EnProceso);
}
