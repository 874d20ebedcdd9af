/*
 * Keeps FastReport usable in a server process and turns report factories into PDF bytes. Off
 * Windows, a static constructor hooks a font resolver that SkiaSharp feeds. EnsureReady warms the
 * engine once with a blank report under the shared Gate lock. ExportarPdf runs each export under
 * the same lock and retries once after a NullReferenceException. Before every prepare, text
 * objects that would clip by at most half a line are allowed to overflow instead.
 */
using FastReport;
using FastReport.Export.Pdf;
using FastReport.Fonts;
using SkiaSharp;

namespace SabioAPI.Tools;

public static class FastReportRuntime
{
    /// <summary>
    /// Lock shared by warmup and every export, so only one report is prepared or exported at a
    /// time.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Set only after a warmup that does not throw; a failed warmup leaves it false so the next
    /// caller tries again.
    /// </summary>
    private static bool _listo;
    /// <summary>
    /// Interlocked.Exchange flips this from 0 to 1 on the first measuring failure, so that warning
    /// is logged once per process.
    /// </summary>
    private static int _avisoRecorte;

    static FastReportRuntime()
    {
        // Only non-Windows hosts get the resolver; there FastReport requests font bytes by family
        // name, bold and italic through this event.
        if (!OperatingSystem.IsWindows())
        {
            TrueTypeCollection.OnRequestFontData += (font, out stream) =>
                stream = DarFuenteDeSkia(font.Name, font.Bold, font.Italic);
        }
    }

    private static Stream? DarFuenteDeSkia(string familia, bool negrita, bool cursiva)
    {
        var estilo = new SKFontStyle(
            negrita ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            cursiva ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

        using var tipografia = SKTypeface.FromFamilyName(familia, estilo);
        using var flujo = tipografia?.OpenStream(out _);
        if (flujo is null)
            return null;

        using var datos = SKData.Create(flujo);
        // The bytes are copied into a new MemoryStream because the typeface, stream and SKData are
        // disposed on return; null when Skia finds no typeface or stream.
        return datos is null ? null : new MemoryStream(datos.ToArray());
    }

    public static void EnsureReady()
    {
        if (_listo)
            return;

        lock (Gate)
        {
            // Double-checked: the flag is read again inside the lock, so concurrent first callers
            // warm the engine only once.
            if (_listo)
                return;

            try
            {
                CalentarMotor();
            }
            catch (NullReferenceException)
            {
                //   El primer arranque puede fallar con NullReferenceException;
                //   se reintenta una vez.
                CalentarMotor();
            }

            // A second NullReferenceException escapes the catch above, so this flag stays unset.
            _listo = true;
        }
    }

    public static byte[] ExportarPdf(Func<Report> crearReporte)
        => ExportarPdf(crearReporte, out _);

    public static byte[] ExportarPdf(Func<Report> crearReporte, out int paginas)
    {
        EnsureReady();
        paginas = 0;

        // C# locks are reentrant, so Gate can be taken again after EnsureReady; holding it here
        // serializes exports with each other and with warmup.
        lock (Gate)
        {
            NullReferenceException? comofue = null;

            // At most two attempts; the factory runs on each one, so a retry uses a fresh report
            // rather than the one that failed.
            for (var intento = 0; intento < 2; intento++)
            {
                Report? informe = null;
                try
                {
                    informe = crearReporte();
                    var pdf = ExportarPdfCore(informe);
                    paginas = informe.PreparedPages?.Count ?? 0;
                    return pdf;
                }
                catch (NullReferenceException error) when (intento == 0)
                {
                    // The filter matches only on the first attempt; a NullReferenceException on
                    // the second propagates straight out of the loop.
                    comofue = error;
                    //   Mismo motivo que EnsureReady: el primer uso puede tropezar y el reintento anda.
                }
                finally
                {
                    // Also runs on success, after the PDF bytes and page count have already been
                    // taken from the report.
                    informe?.Dispose();
                }
            }

            throw comofue!;
        }
    }

    private static void CalentarMotor()
    {
        {
            using var informe = new Report();
            
            informe.Pages.Add(new ReportPage());

            //   Exportar a un stream descartado:
            //   tambien inicializa el exportador PDF.
            using var salida = new MemoryStream(ExportarPdfCore(informe));
        }
    }

    //   Fuera de Windows, un texto recortado que entraria con un poco mas de alto
    //   (le falta como mucho media linea) deja de recortarse.
    //   Un texto que de verdad no entra se sigue recortando.
    public static void AjustarRecorteTexto(Report report)
    {
        if (OperatingSystem.IsWindows())
            return;

        foreach (var c in report.AllObjects)
        {
            if (c is TextObject texto && texto.Clip && !texto.CanGrow && texto.Angle == 0)
                texto.AfterData += LiberarRecorteSiFaltaPoco;
        }
    }

    private static void LiberarRecorteSiFaltaPoco(object? sender, EventArgs e)
    {
        if (sender is not TextObject texto)
            return;

        // Clip is reset first because AfterData fires again for each printed instance, and an
        // earlier one may have turned clipping off.
        texto.Clip = true;

        float faltante;
        float alturaDeLinea;
        bool entraEnaAncho;
        try
        {
            // Example: Height 30, measured height 36 and line height 12 give faltante 6, within
            // half a line (6), so clipping is lifted; a measured height of 40 gives 10 and stays
            // clipped.
            faltante = texto.CalcHeight() - texto.Height;
            alturaDeLinea = texto.Font.GetHeight();
            entraEnaAncho = texto.WordWrap || texto.CalcWidth() <= texto.Width;
        }
        catch (Exception ex)
        {
            // A measuring error leaves the text clipped.
            if (Interlocked.Exchange(ref _avisoRecorte, 1) == 0)
                Comunes.MyLogger.logger.Warning("No se pudo medir el texto '" + texto.Name + "' al imprimir: " + ex.Message);
            return;
        }

        if (entraEnaAncho && faltante > 0 && faltante <= alturaDeLinea * 0.5f)
            texto.Clip = false;
    }

    /// <summary>
    /// Every export passes through here, so the clipping adjustment always runs before Prepare; the
    /// PDF embeds fonts and is compressed.
    /// </summary>
    private static byte[] ExportarPdfCore(Report report)
    {
        //   Ajusta el recorte de los textos antes de preparar el reporte.
        AjustarRecorteTexto(report);
        report.Prepare();

        using var salida = new MemoryStream();
        using var pdf = new PDFExport
        {
            EmbeddingFonts = true,
            Compressed = true,
            PrintOptimized = false
        };

        pdf.Export(report, salida);

        return salida.ToArray();
    }
}
