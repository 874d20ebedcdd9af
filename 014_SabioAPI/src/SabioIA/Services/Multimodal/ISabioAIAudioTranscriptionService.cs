/*
 * Transcribes an audio request asynchronously, with optional cancellation, and exposes a Modelo
 * string.
 */
namespace SabioAPI.SabioIA.Services.Multimodal
{
    public interface ISabioAIAudioTranscriptionService
    {
        string Modelo { get; }

        Task<SabioAIAudioTranscriptionResult> TranscribeAsync(SabioAIAudioTranscriptionRequest request, CancellationToken ct = default);
    }
}
