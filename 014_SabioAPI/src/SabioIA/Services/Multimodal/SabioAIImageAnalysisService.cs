using System.IO.Compression;
using Comunes;
using SabioAPI.Services.Multimedia;

namespace SabioAPI.SabioIA.Services.Multimodal;

/// <summary>
/// Pedido de análisis de imagen para el contexto del agente.
/// </summary>
public class SabioAIImageAnalysisRequest
{
    /// <summary>
    /// FileName and UserPrompt have no default and may be null.
    /// </summary>
    public string FileName { get; set; }
    public string MimeType { get; set; } = "image/jpeg";
    public byte[] ImageBytes { get; set; } = [];
    public string UserPrompt { get; set; }
    public string RoleContext { get; set; } = "Agente IA interno del ERP MelvaZa";
    public string TaskContext { get; set; } = "chat_ia";
    public string Detail { get; set; } = "original";
    public int MaxTokens { get; set; } = 1200;

    /// <summary>Modelo preferido de SabioIA para analizar imágenes.</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>Último modelo usable del stack.</summary>
    public string ModeloRespaldo { get; set; } = string.Empty;

    /// <summary>Imágenes extra del mismo mensaje.</summary>
    public List<SabioAIImagePart> AdditionalImages { get; set; } = [];

    /// <summary>
    /// Si se pide un análisis libre en vez de uno estructurado.
    /// </summary>
    public bool RespuestaLibre { get; set; }

    public string? EsquemaJson { get; set; }
}

/// <summary>
/// Una imagen de más en un análisis con varias.
/// </summary>
public sealed class SabioAIImagePart
{
    public byte[] Bytes { get; set; } = [];
    public string MimeType { get; set; } = "image/jpeg";
}
/// <summary>
/// Resultado de un análisis de imagen.
/// </summary>
public class SabioAIImageAnalysisResult
{
    public bool Success { get; set; }
    public string FileName { get; set; } = "imagen";
    public string MimeType { get; set; } = "image/jpeg";
    public string? DetectedContext { get; set; }
    public string AnalysisText { get; set; } = string.Empty;
    public string? Error { get; set; }
}

/// <summary>
/// Audio o video que no entra en un solo pedido de transcripción: ffmpeg le saca el audio en pedazos y se
/// esperan <b>todos</b> los textos antes de devolver nada.
/// </summary>
/// <remarks>
/// El tipo de media <c>audio/x-sabio-pedazos+zip</c> lo usa el portal cuando saca el sonido en el
/// navegador (video largo).
/// </remarks>
public sealed class SabioAITranscripcionLarga(
    ISabioAIAudioTranscriptionService audio,
    Ffmpeg ffmpeg,
    ISabioIAAppSettingsService settings)
{
    /// <summary>
    /// Upper limit on how long ffmpeg may run on one file.
    /// </summary>
    private static readonly TimeSpan TopeFfmpeg = TimeSpan.FromHours(2);

    /// <summary>Videos que el portal le manda sin convertir: ffmpeg los saca igual.</summary>
    private static readonly HashSet<string> ExtensionesVideo = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".3gp", ".mpeg", ".mpg"
    };

    /// <summary>Tipo de media del zip con los pedazos de audio que sacó el navegador.</summary>
    public const string MimePedazos = "audio/x-sabio-pedazos+zip";

    /// <summary>Tope del total que deja pasar a un zip de pedazos.</summary>
    private const long TopePedazos = 1L << 31;

    /// <summary>
    /// Only the media type before any ';' is compared, ignoring case; null counts as no match.
    /// </summary>
    public static bool EsPedazos(string mime)
        => string.Equals((mime ?? string.Empty).Split(';', 2)[0].Trim(), MimePedazos, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lo transcribe como sea que llegue: directo si entra en el pedido, por pedazos si no.
    /// </summary>
    public async Task<SabioAIAudioTranscriptionResult> TranscribirAsync(
        byte[] bytes, string nombre, string mime, CancellationToken ct)
    {
        // Order of routes: a zip of pieces always goes through the zip route, even when small;
        // anything else within the direct limit goes as one request; only larger files need
        // ffmpeg.
        if (bytes.Length == 0)
            return Fallo("El archivo llegó vacío.");

        if (EsPedazos(mime))
            return await DesdeZipAsync(bytes, ct);

        if (bytes.Length <= TopeDirecto())
            return await audio.TranscribeAsync(new SabioAIAudioTranscriptionRequest
            {
                AudioBytes = bytes,
                MimeType = mime,
                FileName = nombre ?? "audio"
            }, ct);

        var extension = Path.GetExtension(nombre ?? string.Empty);
        // The video check affects only the wording of the message when ffmpeg is missing.
        var esVideo = mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
                      || ExtensionesVideo.Contains(extension);
        if (!await ffmpeg.AndaAsync(ct))
            return Fallo($"El {(esVideo ? "video" : "audio")} pesa {Mb(bytes.Length)}: para transcribirlo hay que sacarle "
                + "el audio en pedazos y este servidor no tiene ffmpeg (Settings:Grabaciones:Ffmpeg). Desde "
                + "Chrome o Edge el portal saca el audio antes de subir.");

        // Each call gets its own GUID folder so calls running at once do not mix pieces; the
        // folder is removed in finally.
        var carpeta = Path.Combine(Path.GetTempPath(), "sabio-audio-" + Guid.NewGuid().ToString("N"));
        var salida = Path.Combine(carpeta, "pedazos");
        Directory.CreateDirectory(salida);
        try
        {
            var origen = Path.Combine(carpeta, "origen" + (extension.Length > 0 ? extension : ".bin"));
            await File.WriteAllBytesAsync(origen, bytes, ct);

            // Pieces of 180 seconds; the timestamps in TranscribirPedazosAsync assume this same
            // length.
            var error = await ffmpeg.PedazosDeAudioAsync(origen, salida,
                180, TopeFfmpeg, ct);
            if (error is not null)
                return Fallo(error == "no tiene audio"
                    ? "El archivo no tiene audio."
                    : "No se pudo sacar el audio: " + error);

            var pedazos = Directory.EnumerateFiles(salida)
                .Order(StringComparer.Ordinal)
                .Select(ruta => new PedazoDeAudio(
                    Path.GetFileName(ruta),
                    PedazosDeAudio.TipoDe(ruta),
                    c => File.ReadAllBytesAsync(ruta, c)))
                .ToList();
            return await TranscribirPedazosAsync(pedazos, ct);
        }
        finally
        {
            try { Directory.Delete(carpeta, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { MyLogger.logger.Warning(ex, "No se pudo borrar la carpeta temporal del audio {Carpeta}", carpeta); }
        }
    }

    /// <summary>Los pedazos que sacó el navegador: se leen del zip y se transcriben en orden.</summary>
    private async Task<SabioAIAudioTranscriptionResult> DesdeZipAsync(byte[] bytes, CancellationToken ct)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var ordenados = zip.Entries
            .Where(e => e.Length > 0 && !e.FullName.EndsWith('/'))
            .OrderBy(e => e.FullName, StringComparer.Ordinal)
            .ToList();
        if (ordenados.Count == 0)
            return Fallo("El audio llegó sin pedazos.");

        // El zip lo arma el cliente: si lo declarado pasa el tope, se corta en vez de abrirlo.
        if (ordenados.Sum(e => e.Length) > TopePedazos)
            return Fallo("El audio de los pedazos pesa más de lo que se puede abrir.");

        var leidos = new List<PedazoDeAudio>(ordenados.Count);
        var buffer = new byte[81920];
        long abiertos = 0;
        foreach (var entrada in ordenados)
        {
            byte[] contenido;
            await using var stream = entrada.Open();
            using (var pedazo = new MemoryStream())
            {
                int leido;
                while ((leido = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    // Lo declarado en el zip puede no coincidir con lo que sale al abrirlo: se cuenta lo leído.
                    abiertos += leido;
                    if (abiertos > TopePedazos)
                        return Fallo("El audio de los pedazos pesa más de lo que se puede abrir.");
                    pedazo.Write(buffer, 0, leido);
                }
                contenido = pedazo.ToArray();
                // The content is read here, ahead of time, so the loader just returns the bytes
                // already in memory.
                leidos.Add(new PedazoDeAudio(entrada.Name, PedazosDeAudio.TipoDe(entrada.Name), _ => Task.FromResult(contenido)));
            }
        }
        return await TranscribirPedazosAsync(leidos, ct);
    }

    /// <summary>Cada pedazo se transcribe aparte y su texto va en un renglón con la hora en que empieza
    /// al frente.</summary>
    private async Task<SabioAIAudioTranscriptionResult> TranscribirPedazosAsync(
        IReadOnlyList<PedazoDeAudio> pedazos, CancellationToken ct)
    {
        // Any failed piece fails the whole transcription; no partial text is returned.
        var (textos, fallo) = await PedazosDeAudio.TranscribirAsync(audio, pedazos, ct);
        if (fallo is not null)
            return Fallo(fallo);

        var texto = new System.Text.StringBuilder();
        for (var indice = 0; indice < textos.Length; indice++)
        {
            // Silent pieces are skipped, but indice keeps counting so later timestamps stay right.
            if (textos[indice].Trim().Length == 0) continue; // pedazo en silencio total
            // Example: the third piece (indice 2) starts at 360 s and is shown as [00:06:00].
            texto.Append('[').Append(TimeSpan.FromSeconds(indice * 180).ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)).Append("] ")
                 .AppendLine(textos[indice].Trim());
        }
        return texto.Length == 0
            ? Fallo("En el audio no se escucha nada que transcribir.")
            : new SabioAIAudioTranscriptionResult { Success = true, Text = texto.ToString().Trim() };
    }
    /// <summary>El tope del método directo, nunca menor que 1 byte ni mayor que 24 MB.</summary>
    private long TopeDirecto()
        => Math.Min(Math.Max(1, settings.GetSabioIASettings().AudioTranscriptionMaxBytes),
                    24 * 1024 * 1024);

    private static string Mb(long bytes)
        => Math.Max(1, (int)Math.Round(bytes / 1048576.0)).ToString(System.Globalization.CultureInfo.GetCultureInfo("es-AR")) + " MB";

    private static SabioAIAudioTranscriptionResult Fallo(string error)
        => new() { Success = false, Error = error };
}
