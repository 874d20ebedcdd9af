/*
 * Turns an agent attachment into text the agent can read, or into a failure that carries a reason.
 * Clasificar chooses a kind from the mime type and, when that is not decisive, from the file
 * extension. ReadAsync then routes on the attachment's Kind to image analysis, audio/video
 * transcription or document extraction. The image and media paths decode the Base64 payload
 * themselves and stop early if it is invalid. The document path passes the Base64 text unchanged
 * to the file processor. The vision settings are read from the settings service on every image
 * call.
 */
using RalbeTia.Sdk.Multimodal;
using SabioAPI.SabioIA.Services;
using SabioAPI.SabioIA.Services.Multimodal;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Traducción de adjuntos del agente (multimodalidad): reutiliza el circuito de
/// visión/audio/documentos de <c>SabioIA.Services</c> en vez de duplicarlo.
/// Imagen → descripción textual vía <see cref="ISabioAIVisionAnalysisService"/>;
/// video/audio → transcripción vía <see cref="SabioAITranscripcionLarga"/>;
/// documentos → texto extraído por <see cref="FileProcessorService"/>. Si algo
/// falla devuelve un fallo EXPLÍCITO en vez de un contenido vacío.
/// </summary>
public sealed class RalbeTiaAttachmentInterpreter : IAttachmentInterpreter
{
    /// <summary>
    /// Document extensions are used only when the mime type starts with none of image/, audio/ or
    /// video/ and is not a zip type. Lookups ignore case, so "ventas.CSV" matches ".csv".
    /// </summary>
    private static readonly HashSet<string> ExtensionesDocumento = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".txt", ".md", ".csv", ".xlsx", ".xls", ".docx", ".doc", ".json", ".xml", ".html", ".htm", ".zip"
    };

    /// <summary>
    /// Audio and video extensions share one kind because both go to the same transcription service;
    /// this set is checked before the document set.
    /// </summary>
    private static readonly HashSet<string> ExtensionesMedio = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".m4a", ".wav", ".ogg", ".oga", ".opus", ".aac", ".flac", ".weba",
        ".webm", ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".3gp", ".mpeg", ".mpg", ".mpga"
    };

    private readonly ISabioAIVisionAnalysisService _vision;
    private readonly SabioAITranscripcionLarga _audio;
    private readonly FileProcessorService _archivos;
    private readonly ISabioIAAppSettingsService _settings;

    public RalbeTiaAttachmentInterpreter(
        ISabioAIVisionAnalysisService vision,
        SabioAITranscripcionLarga audio,
        FileProcessorService archivos,
        ISabioIAAppSettingsService settings)
    {
        _vision = vision;
        _audio = audio;
        _archivos = archivos;
        _settings = settings;
    }

    /// <summary>
    /// Clasifica por mime-type (con la extensión como desempate para los mimes
    /// genéricos de CSV/XML/JSON). null = tipo que el agente no entiende.
    /// </summary>
    public static AgentAttachmentKind? Clasificar(string mimeType, string fileName)
    {
        // A null mime is treated as empty, so the decision falls through to the extension. For
        // example, "application/octet-stream" with "nota.ogg" yields Medio.
        string mime = (mimeType ?? string.Empty).Trim();
        if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return AgentAttachmentKind.Image;
        if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
            || mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            return AgentAttachmentKind.Medio;
        // Zip mime types are matched explicitly because a zip does not start with any of the media
        // prefixes. Its file name may also lack a ".zip" extension.
        if (mime.Equals("application/zip", StringComparison.OrdinalIgnoreCase)
            || mime.Equals("application/x-zip-compressed", StringComparison.OrdinalIgnoreCase))
            return AgentAttachmentKind.Documento;

        // Path.GetExtension includes the leading dot, which matches the entries in both sets. A
        // name without an extension gives an empty string, and the method returns null.
        string extension = Path.GetExtension(fileName ?? string.Empty);
        if (ExtensionesMedio.Contains(extension))
            return AgentAttachmentKind.Medio;
        if (ExtensionesDocumento.Contains(extension))
            return AgentAttachmentKind.Documento;
        return null;
    }

    public async Task<AttachmentReading> ReadAsync(
        AgentAttachment attachment,
        string userQuestion,
        CancellationToken cancellationToken)
    {
        // Only the image path receives the user's question, which it uses as the vision prompt.
        // Any Kind other than Image or Medio falls through to document extraction.
        switch (attachment.Kind)
        {
            case AgentAttachmentKind.Image:
                return await LeerImagenAsync(attachment, userQuestion, cancellationToken);
            case AgentAttachmentKind.Medio:
                return await LeerAudioAsync(attachment, cancellationToken);
            default:
                return LeerDocumento(attachment);
        }
    }

    private async Task<AttachmentReading> LeerImagenAsync(
        AgentAttachment attachment,
        string userQuestion,
        CancellationToken cancellationToken)
    {
        if (!TryDecodificar(attachment.Base64Content, out byte[] bytes, out string error))
            return AttachmentReading.Failed(error);

        // Model, detail level and token limit come from the current settings at each call, so
        // changes to the settings take effect without a restart.
        SabioAIImageAnalysisResult resultado = await _vision.AnalyzeImageAsync(
            new SabioAIImageAnalysisRequest
            {
                ImageBytes = bytes,
                MimeType = attachment.MimeType,
                FileName = attachment.FileName,
                UserPrompt = userQuestion,
                RoleContext = "Agente del ERP MelvaZa",
                TaskContext = "agente_erp",
                Model = _settings.GetSabioIASettings().VisionModeloAdjuntos,
                Detail = _settings.GetSabioIASettings().VisionDetalleAdjuntos,
                MaxTokens = _settings.GetSabioIASettings().VisionMaxTokensAdjuntos
            },
            cancellationToken);

        // When the service reports failure without an error text, a fixed message is used so the
        // failure is never blank.
        return resultado.Success
            ? AttachmentReading.Ok(resultado.AnalysisText)
            : AttachmentReading.Failed(resultado.Error ?? "el modelo de visión no devolvió análisis");
    }

    private async Task<AttachmentReading> LeerAudioAsync(
        AgentAttachment attachment,
        CancellationToken cancellationToken)
    {
        if (!TryDecodificar(attachment.Base64Content, out byte[] bytes, out string error))
            return AttachmentReading.Failed(error);

        SabioAIAudioTranscriptionResult resultado = await _audio.TranscribirAsync(
            bytes, attachment.FileName, attachment.MimeType, cancellationToken);

        return resultado.Success
            ? AttachmentReading.Ok(resultado.Text)
            : AttachmentReading.Failed(resultado.Error ?? "no se pudo transcribir el audio");
    }

    private AttachmentReading LeerDocumento(AgentAttachment attachment)
    {
        // The Base64 string is passed without decoding, so decoding and format detection are left
        // to ExtractText, which works from the file name.
        string texto = _archivos.ExtractText(attachment.Base64Content, attachment.FileName);
        // Empty or whitespace-only text is rejected before the sentinel check. A file that yields
        // no words therefore fails instead of reaching the agent as empty content.
        if (string.IsNullOrWhiteSpace(texto))
            return AttachmentReading.Failed("el archivo no tiene texto extraíble");
        // FileProcessorService devuelve centinelas "[Error ...]" cuando la
        // extracción falla: se propagan como fallo real, no como si fueran contenido.
        if (texto.StartsWith("[Error al procesar archivo", StringComparison.OrdinalIgnoreCase))
            return AttachmentReading.Failed(texto.Trim('[', ']'));
        return AttachmentReading.Ok(texto);
    }

    private static bool TryDecodificar(string base64, out byte[] bytes, out string error)
    {
        try
        {
            // An empty string decodes to a zero-length array without throwing. The length check
            // below then makes the method return false.
            bytes = Convert.FromBase64String(base64);
            error = string.Empty;
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            // The out parameters must be assigned on every path, so the catch block sets an empty
            // array along with a readable message.
            bytes = Array.Empty<byte>();
            error = "el contenido del archivo no llegó en base64 válido";
            return false;
        }
    }
}
