using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using SabioAPI.SabioIA.ConfigModels;

namespace SabioAPI.SabioIA.Services
{
    /// <summary>
    /// Implementación de <see cref="ISabioIAAppSettingsService"/> que se suscribe a los
    /// cambios del proveedor de configuración y mantiene en memoria los valores más
    /// recientes de la sección <c>Settings:SabioIA</c>.
    /// </summary>
    public class SabioIAAppSettingsService : ISabioIAAppSettingsService
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Replaced as a whole on reload, so readers see either the old or the new object, never a
        /// half-bound one.
        /// </summary>
        private SabioIASettings _settings;

        public SabioIAAppSettingsService(IConfiguration configuration)
        {
            _configuration = configuration;
            _settings = Leer(configuration);

            // ChangeToken.OnChange re-subscribes after every reload; the producer lambda must
            // fetch a fresh token each time because reload tokens fire only once.
            ChangeToken.OnChange(
                () => configuration.GetReloadToken(),
                () => _settings = Leer(_configuration)
            );
        }

        public string? OpenAIApiKey => _settings.OpenAIApiKey;
        public double Temperature => _settings.Temperature;
        public string? OpenAIModel => _settings.OpenAIModel;
        public int MaxTokens => _settings.MaxTokens;

        /// <summary>
        /// Returns the shared instance held at call time; a later reload swaps the field but does
        /// not alter this object.
        /// </summary>
        public SabioIASettings GetSabioIASettings() => _settings;

        private static SabioIASettings Leer(IConfiguration configuration)
        {
            var settings = new SabioIASettings();
            configuration.GetSection("Settings:SabioIA").Bind(settings);
            return settings;
        }
    }
}
