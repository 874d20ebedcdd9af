namespace SabioAPI.Services {
    /// <summary>
    /// SaveAppSettings has no version check. Use SaveAppSettingsConRespaldo when concurrent writers
    /// must not overwrite each other.
    /// </summary>
    public interface IAppSettingsService {
        string FilePath { get; }
        Comunes.Models.AppSettings GetAppSettings();
        void SaveAppSettings(Comunes.Models.AppSettings appSettings);
        /// <summary>
        /// Guarda la config con concurrencia optimista y respaldo: rechaza si
        /// <paramref name="versionEsperada"/> no coincide con la versión actual del disco
        /// (dos escrituras concurrentes no se pisan solas). La versión, el respaldo y la
        /// escritura son internos del servicio — el llamador define la config (qué
        /// contraseña poner), no la mecánica de guardado.
        /// </summary>
        SabioAPI.Services.Configuration.AtomicConfigWriter.Resultado SaveAppSettingsConRespaldo(Comunes.Models.AppSettings appSettings, string versionEsperada);
        /// <summary>
        /// Version string from the service, the same value SaveAppSettingsConRespaldo expects as
        /// versionEsperada.
        /// </summary>
        string GetVersion();
    }
}
