using System;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Serialization;

namespace SabioAPI.SabioIA.Services.Multimodal
{
    /// <summary>Solicitud de transcripción en el servidor (bytes ya en memoria).</summary>
    public class SabioAIAudioTranscriptionRequest
    {
        /// <summary>
        /// Defaults give a valid empty request; callers must set the bytes.
        /// </summary>
        public byte[] AudioBytes { get; set; } = Array.Empty<byte>();
        public string MimeType { get; set; } = "audio/webm";
        public string FileName { get; set; } = "audio.webm";
    }

    /// <summary>Resultado de transcribir el audio.</summary>
    public class SabioAIAudioTranscriptionResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }

        /// <summary>Texto transcrito (puede venir vacío si el modelo no devolvió voz reconocible).</summary>
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>Cuerpo JSON del POST (audio codificado en base64).</summary>
    public class SabioAIAudioTranscriptionHttpRequest
    {
        /// <summary>
        /// Base64 text must be decoded into AudioBytes before transcription.
        /// </summary>
        public string AudioBase64 { get; set; } = string.Empty;
        public string MimeType { get; set; } = "audio/webm";
        public string FileName { get; set; } = "audio.webm";
    }
}
