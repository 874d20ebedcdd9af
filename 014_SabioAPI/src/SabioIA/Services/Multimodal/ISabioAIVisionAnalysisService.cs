/*
 * Analyzes an image request asynchronously and returns its result, with optional cancellation.
 */
namespace SabioAPI.SabioIA.Services.Multimodal
{
    public interface ISabioAIVisionAnalysisService
    {
        Task<SabioAIImageAnalysisResult> AnalyzeImageAsync(SabioAIImageAnalysisRequest request, CancellationToken ct = default);
    }
}
