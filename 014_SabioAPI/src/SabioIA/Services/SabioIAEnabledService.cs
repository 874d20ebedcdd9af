using System.IO;
using Comunes;
using Microsoft.Extensions.Configuration;

namespace SabioAPI.SabioIA.Services
{
    /// <summary>
    /// Deduce si SabioIA está habilitado según la presencia de la sección
    /// <c>Settings:SabioIA</c> en el <see cref="IConfiguration"/> y de
    /// <c>OpenAIApiKey</c> poblada.
    /// No cachea nada propio: cada llamada consulta el <see cref="IConfiguration"/>,
    /// de modo que un cambio en la configuración se refleja inmediatamente.
    /// </summary>
    public class SabioIAEnabledService : ISabioIAEnabledService
    {
        private readonly IConfiguration _configuration;
        private readonly string _configFilePath;

        public SabioIAEnabledService(IConfiguration configuration)
        {
            _configuration = configuration;
            // The path is only composed here; this class never reads the file itself.
            _configFilePath = Path.Combine(FuncionesComunes.PUBLIC_PATH, "sabioai-appsettings.json");
        }

        /// <summary>
        /// true si existe la sección <c>Settings:SabioIA</c> y la <c>OpenAIApiKey</c> no está vacía.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // Both conditions are needed: the section can exist with a blank key, and a
                // whitespace-only key counts as missing.
                var existe = _configuration.GetSection("Settings:SabioIA").Exists();
                var apiKey = _configuration["Settings:SabioIA:OpenAIApiKey"];
                return existe && !string.IsNullOrWhiteSpace(apiKey);
            }
        }

        public string ConfigFilePath => _configFilePath;
    }
}
