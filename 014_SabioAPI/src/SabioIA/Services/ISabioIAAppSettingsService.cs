/*
 * Exposes the OpenAI API key, model, temperature and max tokens, plus the full SabioIASettings
 * object.
 */
using SabioAPI.SabioIA.ConfigModels;

namespace SabioAPI.SabioIA.Services
{
    public interface ISabioIAAppSettingsService
    {
        string OpenAIApiKey { get; }
        double Temperature { get; }
        string OpenAIModel { get; }
        int MaxTokens { get; }
        SabioIASettings GetSabioIASettings();
    }
}
