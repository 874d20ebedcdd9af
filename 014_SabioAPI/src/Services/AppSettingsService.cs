using Comunes;
using Comunes.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SabioAPI.Services
{
    public class AppSettingsService : IAppSettingsService
    {
        private readonly string _filePath;

        /// <summary>
        /// Ruta del archivo de configuracion que este servicio lee y escribe.
        /// </summary>
        public string FilePath => _filePath;

        /// <summary>
        /// Ignores $type and similar metadata properties and skips nulls, so absent values keep the
        /// AppSettings defaults.
        /// </summary>
        private static readonly JsonSerializerSettings DeserializeSettings = new()
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Apunta al <c>appsettings.json</c> publico que usa toda la API.
        /// </summary>
        public AppSettingsService()
        {
            _filePath = Path.Combine(FuncionesComunes.PUBLIC_PATH, "appsettings.json");
        }

        /// <summary>
        /// Apunta a un archivo cualquiera.
        /// </summary>
        public static AppSettingsService DeArchivo(string filePath)
        {
            return new AppSettingsService(filePath);
        }

        private AppSettingsService(string filePath)
        {
            _filePath = filePath;
        }

        public AppSettings GetAppSettings()
        {
            string json = File.ReadAllText(_filePath);

            using var reader = new JsonTextReader(new StringReader(json));
            var serializer = Newtonsoft.Json.JsonSerializer.Create(DeserializeSettings);

            // An empty or literal null file gives default settings instead of null; a missing file
            // throws from ReadAllText.
            return serializer.Deserialize<AppSettings>(reader) ?? new AppSettings();
        }

        public void SaveAppSettings(AppSettings appSettings)
        {
            // Pasa por el escritor atomico para no dejar el archivo a medio escribir, sin control
            // de version ni respaldo.
            Configuration.AtomicConfigWriter.Escribir(_filePath, Serializar(appSettings), null, false);
        }

        /// <summary>
        /// versionEsperada lets the writer reject the save when the file changed since GetVersion
        /// was read, and keeps a backup copy.
        /// </summary>
        public Configuration.AtomicConfigWriter.Resultado SaveAppSettingsConRespaldo(AppSettings appSettings, string? versionEsperada)
        {
            return Configuration.AtomicConfigWriter.Escribir(_filePath, Serializar(appSettings), versionEsperada, conRespaldo: true);
        }

        /// <summary>
        /// Version actual del archivo, para detectar en el panel si alguien lo cambio entre
        /// leerlo y guardar.
        /// </summary>
        public string? GetVersion()
        {
            return Configuration.AtomicConfigWriter.LeerVersion(_filePath);
        }

        private static string Serializar(AppSettings appSettings)
        {
            return JsonConvert.SerializeObject(appSettings, Formatting.Indented);
        }
    }
}
