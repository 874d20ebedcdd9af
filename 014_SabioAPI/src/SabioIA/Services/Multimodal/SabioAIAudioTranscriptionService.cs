/*
 * Sends one audio clip to the ElevenLabs speech-to-text endpoint using the current company's key,
 * and reports every outcome as a result object with text or a Spanish message instead of throwing.
 * TranscribeAsync first rejects empty audio, audio over the configured size cap and a missing key.
 * It then builds a multipart form with a normalized MIME type and the model from Modelo, and posts
 * it. Rechazo turns an HTTP error into a user message; on success only a string "text" property
 * counts as a transcript.
 */
using System.Text.Json;
using Comunes;
using SabioAPI.SabioIA.ConfigModels;
using SabioAPI.SabioIA.Services.Empresas;
using Serilog;

namespace SabioAPI.SabioIA.Services.Multimodal;

public class SabioAIAudioTranscriptionService : ISabioAIAudioTranscriptionService
{
    /// <summary>Modelo que se usa hasta que el servidor configure otro (<c>AudioTranscriptionModel</c>).</summary>
    public const string ModeloPorDefecto = "scribe_v3";

    /// <summary>
    /// Callers can compare against this exact string to tell "no speech" apart from real failures.
    /// </summary>
    public const string SinTexto = "El modelo de transcripción no devolvió texto.";

    public const string SinClave =
        "La empresa no tiene clave de ElevenLabs y el audio se transcribe con ElevenLabs. " +
        "Se carga en la configuración del servidor, en la empresa (Clave de ElevenLabs).";

    public const string ClaveRechazada =
        "ElevenLabs rechaza la clave de la empresa: no existe, está apagada, no tiene permiso para " +
        "transcribir o está mal copiada (Clave de ElevenLabs, en la configuración del servidor).";

    /// <summary>
    /// The request below uses a relative URI, so this client must come with BaseAddress set or
    /// SendAsync throws.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ISabioIAAppSettingsService _settingsService;
    private readonly IaEmpresaConfig _claves;
    private readonly IaEmpresaActual _empresa;

    public SabioAIAudioTranscriptionService(
        HttpClient httpClient,
        ISabioIAAppSettingsService settingsService,
        IaEmpresaConfig claves,
        IaEmpresaActual empresa)
    {
        _httpClient = httpClient;
        _settingsService = settingsService;
        _claves = claves;
        _empresa = empresa;
    }

    /// <summary>Modelo que transcribe hoy; respeta lo que <c>Settings:SabioIA</c> cargó en el servidor.</summary>
    public string Modelo => _settingsService.GetSabioIASettings().AudioTranscriptionModel is { } configurado
        && !string.IsNullOrWhiteSpace(configurado)
            ? configurado.Trim()
            : ModeloPorDefecto;

    public async Task<SabioAIAudioTranscriptionResult> TranscribeAsync(
        SabioAIAudioTranscriptionRequest request,
        CancellationToken ct = default)
    {
        try
        {
            if (request.AudioBytes.Length == 0)
                return Fail("El audio está vacío.");

            var settings = _settingsService.GetSabioIASettings();
            // Math.Max keeps a zero or negative setting from disabling the cap. The MB figure uses
            // integer division, so a 1.5 MB cap is shown as 1 MB.
            var maximo = Math.Max(1, settings.AudioTranscriptionMaxBytes);
            if (request.AudioBytes.Length > maximo)
                return Fail($"El audio supera el máximo permitido ({maximo / 1024 / 1024} MB).");

            // The key is looked up per call by the current company's alias; an empty string means
            // no key is configured.
            var claveElevenLabs = _claves.ElevenLabsApiKey(_empresa.Alias);
            if (claveElevenLabs.Length == 0)
                return Fail(SinClave);

            using var formData = new MultipartFormDataContent();
            using var audioContent = new ByteArrayContent(request.AudioBytes);
            // Parameters such as ";codecs=opus" are stripped, so the part gets a bare type like
            // "audio/webm".
            audioContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(NormalizeMimeType(request.MimeType));
            formData.Add(audioContent, "file", string.IsNullOrWhiteSpace(request.FileName) ? "audio.webm" : request.FileName);
            formData.Add(new StringContent(Modelo), "model_id");
            // language_code is sent only when configured; otherwise the service is left to detect
            // the language.
            if (!string.IsNullOrWhiteSpace(settings.AudioTranscriptionLanguage))
                formData.Add(new StringContent(settings.AudioTranscriptionLanguage.Trim()), "language_code");
            formData.Add(new StringContent("true"), "no_verbatim");
            formData.Add(new StringContent("false"), "tag_audio_events");

            using var pedido = new HttpRequestMessage(HttpMethod.Post, "/v1/speech-to-text");
            pedido.Content = formData;
            pedido.Headers.Add("xi-api-key", claveElevenLabs);

            using var response = await _httpClient.SendAsync(pedido, ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(ct);
                MyLogger.logger.Warning("SabioIA Audio Transcribe: ElevenLabs respondió {Estado}. {Error}",
                    (int)response.StatusCode, error.Length > 600 ? error[..600] : error);
                return Fail(Rechazo(response.StatusCode, error));
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            // A missing or non-string "text" leaves null, which ends in SinTexto below.
            var text = document.RootElement.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String
                ? textElement.GetString()
                : null;

            return !string.IsNullOrWhiteSpace(text)
                ? new SabioAIAudioTranscriptionResult { Success = true, Text = text.Trim() }
                : Fail(SinTexto);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Fail("Se cortó la transcripción antes de terminar.");
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error transcribiendo audio en SabioIA");
            return Fail("Error interno al transcribir el audio.");
        }
    }

    private static string Rechazo(System.Net.HttpStatusCode estado, string cuerpo)
    {
        // 401 and 403 always map to the key message, whatever the body says.
        if (estado is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            return ClaveRechazada;

        string? detalle = null;
        try
        {
            // A body that is not JSON throws JsonException and is swallowed below, leaving detalle
            // null.
            using var doc = JsonDocument.Parse(cuerpo);
            if (doc.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.Object
                && detail.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String)
                detalle = message.GetString();
        }
        catch (JsonException)
        {
            // ElevenLabs no siempre devuelve JSON; el estado HTTP alcanza para el mensaje.
        }

        // A 422 whose body has detail.message "bad file" gives "No se pudo transcribir el audio
        // (422): bad file"; without that field only the status code is shown.
        return string.IsNullOrWhiteSpace(detalle)
            ? $"No se pudo transcribir el audio ({(int)estado})."
            : $"No se pudo transcribir el audio ({(int)estado}): {detalle.Trim()}";
    }

    private static string NormalizeMimeType(string mimeType)
    {
        if (string.IsNullOrWhiteSpace(mimeType))
            return "audio/webm";

        // Split with a limit of 2 keeps everything before the first ';'. A value like " ; x" trims
        // to empty and falls back to audio/webm.
        var separators = mimeType.Split(';', 2);
        var normalized = separators[0].Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "audio/webm" : normalized;
    }

    /// <summary>
    /// Text is set to an empty string, so failed results never carry a null Text.
    /// </summary>
    private static SabioAIAudioTranscriptionResult Fail(string error)
        => new() { Success = false, Error = error, Text = string.Empty };
}
