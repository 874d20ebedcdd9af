namespace SabioAPI.Services
{
    /// <summary>
    /// Cache en disco de las imágenes del catálogo, con la URL versionada de cada una.
    /// </summary>
    public interface IStaticImageCacheService
    {
        /// <summary>
        /// URL versionada de la imagen; si no está en disco la trae con <paramref name="loadFromDatabase"/>.
        /// </summary>
        Task<string?> GetVersionedImageUrlAsync(string alias, int nroImagen, Func<Task<(byte[]? ImageData, long Size)>> loadFromDatabase);
    }
}
