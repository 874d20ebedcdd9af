namespace SabioAPI.Services
{
    /// <summary>
    /// Un archivo intermedio del import de Excel: el binario original y su tipo, tanto para
    /// volver a leerlo en la confirmacion como para poder descargarlo del storage temporal.
    /// </summary>
    public sealed class ArchivoTemporal
    {
        public required byte[] Contenido { get; init; }

        public required string ContentType { get; init; }

        public required string NombreArchivo { get; init; }
    }

    public class ArchivoTemporalService : ServiceErrorBase, IArchivoTemporalService
    {
        private ICacheService _cacheService;

        public ArchivoTemporalService(ICacheService cacheService)
        {
            _cacheService = cacheService;
        }

        private const string Prefijo = "archivo-temporal";

        /// <summary>
        /// Lo que dura en la cache uno de estos archivos intermedios.
        /// </summary>
        private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(20);

        public async Task<string> GuardarAsync(string alias, byte[] contenido, string contentType, string nombreArchivo)
        {
            // An empty string id signals nothing was stored; callers must check for it.
            if (string.IsNullOrEmpty(alias) || contenido is null || contenido.Length <= 0)
            {
                return string.Empty;
            }

            string id = Guid.NewGuid().ToString("N");

            await _cacheService.SetAsync(
                Clave(alias, id),
                new ArchivoTemporal
                {
                    Contenido = contenido,
                    ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType,
                    NombreArchivo = string.IsNullOrWhiteSpace(nombreArchivo) ? "archivo" : nombreArchivo
                },
                Vigencia);

            return id;
        }

        public async Task<ArchivoTemporal?> LeerAsync(string alias, string id)
        {
            if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            try
            {
                return await _cacheService.GetAsync<ArchivoTemporal>(Clave(alias, id));
            }
            catch (Exception e)
            {
                // Un archivo que no se pudo leer se trata como si no estuviera: el llamador decide.
                Comunes.MyLogger.logger.Warning("No se pudo leer el archivo temporal {Id}: {Mensaje}", id, e.Message);

                return null;
            }
        }

        /// <summary>
        /// Alias is lowercased so the same company reaches its files regardless of claim casing,
        /// and ids never collide across companies. Example: "Acme", "ab12" gives
        /// "archivo-temporal:acme:ab12".
        /// </summary>
        private static string Clave(string alias, string id)
        {
            return $"{Prefijo}:{alias.ToLowerInvariant()}:{id}";
        }
    }
}
