using Microsoft.AspNetCore.Hosting;

namespace SabioAPI.Services;

/// <summary>
/// Servicio para cache de imágenes estáticas con versionado.
/// Formato: {WebRoot}\images\catalogo\{ALIAS}\{NROIMAGEN}.{TAMAÑO}.jpg
/// </summary>
public class StaticImageCacheService : IStaticImageCacheService
{
    private readonly IWebHostEnvironment _env;
    private readonly string _imagesBasePath;
    /// <summary>
    /// This single-slot gate serializes writes and deletes inside this instance. It is not
    /// reentrant, so code that already holds it must not wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// 10 * 1024^3 = 10,737,418,240 bytes.
    /// </summary>
    private readonly long _maxDiskCacheSize = 10L * 1024 * 1024 * 1024; // 10GB

    public StaticImageCacheService(IWebHostEnvironment env)
    {
        _env = env;

        // When there is no wwwroot, images are stored under the content root instead.
        _imagesBasePath = Path.Combine(_env.WebRootPath ?? _env.ContentRootPath, "images", "catalogo");
        Directory.CreateDirectory(_imagesBasePath);
    }

    /// <summary>
    /// Obtiene o crea una imagen versionada y devuelve su URL.
    /// Si la imagen ya existe con tamaño correcto, retorna URL inmediatamente.
    /// Si no existe, la guarda versionada y retorna URL.
    /// </summary>
    public async Task<string?> GetVersionedImageUrlAsync(string alias, int nroImagen, Func<Task<(byte[]? ImageData, long Size)>> loadFromDatabase)
    {
        // The database is queried on every call, even when the file is already cached, because the
        // size is part of the file name.
        var (imageData, size) = await loadFromDatabase();

        if (imageData == null || imageData.Length == 0 || size == 0)
        {
            Comunes.MyLogger.logger.Warning("StaticImageCache: Imagen no encontrada - {alias}/{nroImagen}", alias, nroImagen);
            return null;
        }

        // The byte size from the loader acts as the version. Example: image 7 with 52,341 bytes is
        // stored as "7.52341.jpg", so a changed size produces a new URL.
        var versionedFilename = $"{nroImagen}.{size}.jpg";
        var imagePath = Path.Combine(_imagesBasePath, alias, versionedFilename);

        // Si ya existe, retorna su URL directamente
        if (File.Exists(imagePath))
        {
            return $"/images/catalogo/{alias}/{versionedFilename}";
        }

        // Guarda la imagen versionada
        await SaveVersionedImageAsync(alias, nroImagen, size, imageData);

        // Limpia versiones antiguas del mismo nroImage
        await CleanOldVersionsAsync(alias, nroImagen, size);

        return $"/images/catalogo/{alias}/{versionedFilename}";
    }

    /// <summary>
    /// Guarda una imagen versionada en disco
    /// </summary>
    private async Task SaveVersionedImageAsync(string alias, int nroImagen, long size, byte[] imageData)
    {
        await _semaphore.WaitAsync();
        try
        {
            // Verifica tamaño máximo del caché
            var currentSize = await GetCacheSizeAsync();
            // The limit is checked before the write, so the cache can exceed 10 GB by up to one
            // image.
            if (currentSize > _maxDiskCacheSize)
            {
                Comunes.MyLogger.logger.Warning("StaticImageCache: Tamaño máximo alcanzado ({currentMB} MB), iniciando limpieza", currentSize / 1024 / 1024);
                // CleanupOldImagesAsync runs while this method holds the semaphore, which is why
                // it never acquires the semaphore itself.
                await CleanupOldImagesAsync();
            }

            // Crea directorio del alias si no existe
            var aliasPath = Path.Combine(_imagesBasePath, alias);
            Directory.CreateDirectory(aliasPath);

            // Genera nombreversionado
            var versionedFilename = $"{nroImagen}.{size}.jpg";
            var imagePath = Path.Combine(aliasPath, versionedFilename);

            // Guarda la imagen
            await File.WriteAllBytesAsync(imagePath, imageData);
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "StaticImageCache: Error guardando imagen - {alias}/{nroImagen}", alias, nroImagen);
            // The exception is rethrown after logging, and the finally block still releases the
            // semaphore.
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Elimina versiones antiguas de la misma imagen (por nroImage con otro tamaño)
    /// </summary>
    private async Task CleanOldVersionsAsync(string alias, int nroImagen, long currentSize)
    {
        await _semaphore.WaitAsync();
        try
        {
            var aliasPath = Path.Combine(_imagesBasePath, alias);
            if (!Directory.Exists(aliasPath))
                return;

            // Busca todos los archivos que empiezan con {nroImage}.
            var pattern = $"{nroImagen}.*.jpg";
            // The glob also matches names such as "7.x.jpg". The EndsWith filter keeps only the
            // current size. Example: for 7.52341.jpg, the file 7.40000.jpg is deleted.
            var oldVersions = Directory.GetFiles(aliasPath, pattern)
                .Where(f => !f.EndsWith($"{nroImagen}.{currentSize}.jpg", StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var oldVersion in oldVersions)
            {
                try
                {
                    File.Delete(oldVersion);
                }
                catch (Exception ex)
                {
                    Comunes.MyLogger.logger.Warning(ex, "StaticImageCache: Error eliminando versión antigua - {file}", oldVersion);
                }
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Limpia las imágenes más antiguas cuando se alcanza el límite de tamaño
    /// </summary>
    private async Task CleanupOldImagesAsync()
    {
        try
        {
            var allFiles = Directory.GetFiles(_imagesBasePath, "*.jpg", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.LastAccessTime)
                .ToList();

            // Integer division means fewer than 5 files deletes nothing. Example: 12 files deletes
            // 2.
            var deleteCount = allFiles.Count / 5; // Elimina 20% de los más antiguos
            var filesToDelete = allFiles.Take(deleteCount).ToList();

            foreach (var file in filesToDelete)
            {
                try
                {
                    file.Delete();
                }
                catch (Exception ex)
                {
                    Comunes.MyLogger.logger.Warning(ex, "StaticImageCache: Error eliminando - {file}", file.FullName);
                }
            }

            await GetCacheSizeAsync();
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "StaticImageCache: Error en limpieza automática");
        }
    }

    /// <summary>
    /// Obtiene el tamaño total del caché en bytes
    /// </summary>
    public async Task<long> GetCacheSizeAsync()
    {
        try
        {
            var files = Directory.GetFiles(_imagesBasePath, "*.jpg", SearchOption.AllDirectories);
            // Only .jpg files count toward the size. On error the result is 0, which keeps the
            // limit check from triggering.
            return files.Sum(f => new FileInfo(f).Length);
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "StaticImageCache: Error calculando tamaño de caché");
            return 0;
        }
    }

    /// <summary>
    /// Limpia el caché completo, un alias o una imagen (útil para mantenimiento)
    /// </summary>
    public async Task ClearCacheAsync(string? alias = null, int? nroImagen = null)
    {
        await _semaphore.WaitAsync();
        try
        {
            if (string.IsNullOrEmpty(alias))
            {
                // Limpiar todo
                if (Directory.Exists(_imagesBasePath))
                {
                    // The base folder is recreated immediately, because later saves expect it to
                    // exist.
                    Directory.Delete(_imagesBasePath, recursive: true);
                    Directory.CreateDirectory(_imagesBasePath);
                }
            }
            else if (nroImagen.HasValue)
            {
                // Limpiar una imagen específica (todas sus versiones)
                var aliasPath = Path.Combine(_imagesBasePath, alias);
                if (Directory.Exists(aliasPath))
                {
                    // This uses the same glob as the old-version cleanup, so every size of that
                    // image is removed.
                    var pattern = $"{nroImagen}.*.jpg";
                    var files = Directory.GetFiles(aliasPath, pattern);
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }
            }
            else
            {
                // Limpiar todo el alias
                var aliasPath = Path.Combine(_imagesBasePath, alias);
                if (Directory.Exists(aliasPath))
                {
                    Directory.Delete(aliasPath, recursive: true);
                }
            }
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "StaticImageCache: Error limpiando caché - alias: {alias}, nroImagen: {nroImagen}", alias, nroImagen);
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
