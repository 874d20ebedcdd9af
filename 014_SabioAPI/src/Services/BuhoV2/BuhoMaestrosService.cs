using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Maestros para Buho: productos, ubicaciones y códigos de barras. La lista
/// serializada va cacheada ~90 segundos; el armado de cada maestro tiene un
/// candado por COMPA para que una carga no se repita en paralelo.
/// </summary>
public class BuhoMaestrosService : BuhoServiceBase, IBuhoMaestrosService
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IMaestroProductosService _maestroProductos;
    private readonly IBarcodesConfigService _codigosBarra;
    private readonly ICacheService _cache;
    private readonly IStaticImageCacheService _imagenesCache;
    private readonly IArticulosService _articulos;
    private readonly IWebHostEnvironment _entorno;

    private static readonly TimeSpan Reuso = TimeSpan.FromSeconds(90);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Armando =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan SinFoto = TimeSpan.FromMinutes(10);
    private const int TandaArticulos = 5000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public BuhoMaestrosService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory dbFactory,
        IMaestroProductosService maestroProductos,
        IBarcodesConfigService codigosBarra,
        ICacheService cache,
        IStaticImageCacheService imagenesCache,
        IArticulosService articulos,
        IWebHostEnvironment entorno)
        : base(httpContextAccessor)
    {
        _dbFactory = dbFactory;
        _maestroProductos = maestroProductos;
        _codigosBarra = codigosBarra;
        _cache = cache;
        _imagenesCache = imagenesCache;
        _articulos = articulos;
        _entorno = entorno;
    }

    /// <summary>
    /// Maestro de productos: código, código de barras, abreviado, descripción,
    /// unidad, conservador, los tres packs con su cantidad y la foto (cruce por
    /// código y, si no hay, por el código real del abreviado).
    /// </summary>
    public Task<MaestroSerializadoBuho> ProductosAsync() =>
        ArmarAsync("productos", async () =>
        {
            // The whole master is read unpaged in one call.
            var result = await _maestroProductos.ObtenerMaestroProductosAsync(conPaginacion: false);
            if (result == null || result.Error is not null)
                throw new InvalidOperationException(result?.Error?.Detail ?? "No se pudo leer el maestro de artículos.");

            await using var ctx = _dbFactory.CreateDbContext(Alias);

            // Foto de cada artículo: la de menor orden (y menor número) en Img_Art.
            var rows = await ctx.Img_Art.AsNoTracking()
                .Join(ctx.Imagenes.AsNoTracking(), x => x.Imagen, i => i.Numero, (x, i) => new
                {
                    x.Codart,
                    i.Numero,
                    Orden = i.Orden ?? (short)0
                })
                .ToListAsync();
            // Codes are trimmed and compared case-insensitively, the same way lookups in Foto are
            // done, so padded or differently cased codes still match.
            var fotoPorCodigo = rows
                .GroupBy(f => f.Codart.Trim())
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(f => f.Orden).ThenBy(f => f.Numero).First().Numero,
                    StringComparer.OrdinalIgnoreCase);

            // Código real de cada abreviado, leído por tandas ordenadas por código.
            var realPorAbreviado = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            string desde = null;
            while (true)
            {
                var consulta = ctx.Articulos.AsNoTracking();
                if (desde != null)
                    consulta = consulta.Where(a => string.Compare(a.Codigo, desde) > 0);
                var tanda = await consulta
                    .OrderBy(a => a.Codigo)
                    .Take(TandaArticulos)
                    .Select(a => new { a.Codigo, a.Codabr })
                    .ToListAsync();
                foreach (var a in tanda)
                    if (!string.IsNullOrWhiteSpace(a.Codabr))
                        realPorAbreviado.TryAdd(a.Codabr.Trim(), a.Codigo.Trim());
                // A short batch means the table is exhausted; a batch of exactly 5000 costs one
                // more, empty, query before stopping.
                if (tanda.Count < TandaArticulos) break;
                desde = tanda[^1].Codigo;
            }

            int? Foto(string codigo, string codabr)
            {
                // The direct match by code wins; the abbreviation's real code is only a fallback
                // when the article itself has no image row.
                if (fotoPorCodigo.TryGetValue(codigo.Trim(), out var directa)) return directa;
                if (!string.IsNullOrWhiteSpace(codabr)
                    && realPorAbreviado.TryGetValue(codabr.Trim(), out var real)
                    && fotoPorCodigo.TryGetValue(real, out var indirecta)) return indirecta;
                return null;
            }

            return result.maestroproductos
                .Select(p => new ProductoBuhoDTO
                {
                    Codigo = p.codigo.Trim(),
                    Codbar = Limpio(p.codbar),
                    Codabr = Limpio(p.codabr),
                    Descri = p.descri.Trim(),
                    Unidad = Limpio(p.unidad),
                    Conser = p.conser ?? false,
                    Nropack1 = Limpio(p.nropack1), Cantxpack1 = p.cantxpack1,
                    Nropack2 = Limpio(p.nropack2), Cantxpack2 = p.cantxpack2,
                    Nropack3 = Limpio(p.nropack3), Cantxpack3 = p.cantxpack3,
                    Foto = Foto(p.codigo, p.codabr)
                })
                .OrderBy(p => p.Codigo, StringComparer.Ordinal)
                .ToList();
        });

    /// <summary>
    /// Maestro de ubicaciones (tabla Ubicaciones), ordenado por bin.
    /// </summary>
    public Task<MaestroSerializadoBuho> UbicacionesAsync() =>
        ArmarAsync("ubicaciones", async () =>
        {
            await using var ctx = _dbFactory.CreateDbContext(Alias);
            // Ordering by bin is done in the database, so the serialized list and its ETag do not
            // depend on table order.
            return await ctx.Ubicaciones_Art.AsNoTracking()
                .OrderBy(u => u.Codigo)
                .Select(u => new UbicacionBuhoDTO
                {
                    Numero = u.Numero,
                    Nombre = u.Nombre == null ? string.Empty : u.Nombre.Trim(),
                    Codigo = u.Codigo == null ? null : u.Codigo.Trim(),
                    Deposito = u.Deposi,
                    Orden = u.Orden ?? 0,
                    Capacidad = u.Capaci ?? 0,
                    Picking = u.Picking ?? false,
                    Fila = u.Fila,
                    Columna = u.Columna,
                    Altura = u.Altura,
                    Hilo = u.Hilo ?? 0
                })
                .ToListAsync();
        });

    /// <summary>
    /// Maestro de códigos de barra (tabla ConfigCodigosBarra): los formatos de
    /// código, con sus largos, posiciones y flags. Sin formatos configurados
    /// (404) el maestro sale vacío.
    /// </summary>
    public Task<MaestroSerializadoBuho> CodigosAsync() =>
        ArmarAsync("codigos", async () =>
        {
            var config = await _codigosBarra.ObtenerConfigDeCodBarAsync();
            // A 404 from the barcode configuration is accepted and not thrown; any other error or
            // a null result aborts the build.
            if (config == null || (config.Error is not null && config.Error.StatusCode != 404))
                throw new InvalidOperationException(config?.Error?.Detail ?? "No se pudieron leer los formatos de código de barras.");

            return config.ConfigCodigosBarra
                .Select(c => new CodigoBarraBuhoDTO
                {
                    Numero = c.NUMERO,
                    Nombre = c.NOMBRE?.Trim(),
                    Descri = c.DESCRI?.Trim(),
                    Lartot = c.LARTOT,
                    Pesable = (int)c.PESABLE,
                    Repite = (int)c.REPITE,
                    Ubicod = c.UBICOD,
                    Larcod = c.LARCOD,
                    Ubipes = c.UBIPES,
                    Larpes = c.LARPES,
                    Empcon = c.EMPCON,
                    Decimals = c.DECIMALS,
                    Espack = (int)c.ESPACK.GetValueOrDefault()
                })
                .ToList();
        });

    /// <summary>
    /// Foto de un producto: la ruta del archivo más reciente en la carpeta del
    /// catálogo del COMPA; si no está, se pide a la caché de imágenes y se vuelve
    /// a buscar. Sin foto => error de negocio 404, recordado unos minutos.
    /// </summary>
    public async Task<(string Foto, ErrorModelDTO Error)> FotoAsync(int numero)
    {
        if (SinSesion(out var sinSesion)) return (null, sinSesion);

        var alias = Alias;
        var claveSin = $"buho:sinfoto:{alias}:{numero}";
        // Marca de "sin foto" cacheada: evita revisar la carpeta en cada pedido.
        var foto = await _cache.GetAsync<string>(claveSin);
        // Any cached value means "no photo"; the marker lasts ten minutes, so a photo added in
        // that window is not seen until it expires.
        if (foto != null)
            return (null, Error("FOTO_INEXISTENTE", "El artículo no tiene foto.", 404));

        // The web root is preferred; the content root is used only when there is no web root.
        var carpeta = Path.Combine(_entorno.WebRootPath ?? _entorno.ContentRootPath,
            "images", "catalogo", alias);
        // Files are matched as number, any version segment, .jpg; when several exist the most
        // recently written one is returned.
        string HabidaEnFilesystem() => Directory.Exists(carpeta)
                ? Directory.EnumerateFiles(carpeta, $"{numero}.*.jpg")
                           .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
        string resuelta = HabidaEnFilesystem();
        if (resuelta != null)
            return (resuelta, null);

        try
        {
            var foto2 = await _imagenesCache.GetVersionedImageUrlAsync(
                alias, numero,
                async () => await _articulos.LoadObtenerImagenConTamanioAsync(alias, numero));
            // The folder is searched again after the fetch because the image cache writes the file
            // to disk; a non-null return alone is not taken as success.
            resuelta = HabidaEnFilesystem();
            if (foto2 != null && resuelta != null)
                return (resuelta, null);
        }
        catch (Exception ex)
        {
            // A fetch failure is only logged and then treated like a missing photo, so it is also
            // remembered for ten minutes.
            Comunes.MyLogger.logger.Warning(ex, "BuhoV2 foto {Alias}/{Numero}", alias, numero);
        }
        await _cache.SetAsync(claveSin, "1", expiration: SinFoto);
        return (null, Error("FOTO_INEXISTENTE", "El artículo no tiene foto.", 404));
    }

    // -------------------------------------------------------------------------

    /// <summary>
    /// Arma un maestro y lo serializa UNA sola vez: bytes + ETag,
    /// cacheado ~90 segundos (una re-entrega no re-arma nada).
    /// Fallo inesperado => error en la respuesta.
    /// </summary>
    private async Task<MaestroSerializadoBuho> ArmarAsync<T>(string nombre,
        Func<Task<List<T>>> leer)
    {
        if (SinSesion(out var sinSesion))
            return new MaestroSerializadoBuho { Error = sinSesion };
        try
        {
            var clave = "buho:maestro:" + nombre + ":" + Alias;
            // Un candado por maestro y COMPA: si dos pedidos para el mismo COMPA
            // caen en paralelo, el segundo espera y toma lo cacheado por el
            // primero; otro COMPA no se bloquea.
            var candado = Armando.GetOrAdd(clave, _ => new SemaphoreSlim(1, 1));
            // The semaphore is held across the whole cache lookup and build, so a second caller
            // for the same key waits and then finds the cached result instead of building again.
            await candado.WaitAsync();
            try
            {
                return await _cache.GetOrCreateAsync(clave, async () =>
                {
                    var lista = await leer();
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(lista, Json);
                    var hash = SHA256.HashData(bytes);
                    // The ETag is the first 32 hex characters of the SHA-256 of the exact bytes
                    // sent, in quotes; identical lists give identical ETags across rebuilds.
                    var etag = "\"" + Convert.ToHexString(hash)[..32].ToLowerInvariant() + "\"";
                    return new MaestroSerializadoBuho { Json = bytes, ETag = etag };
                }, absoluteExpiration: Reuso);
            }
            finally
            {
                // Released in finally so a failing build does not leave later callers for this key
                // blocked forever.
                candado.Release();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including from reading the master, comes back as an error inside the
            // result rather than as an exception to the caller.
            return new MaestroSerializadoBuho
            {
                Error = FallaInesperada<ResponseModelDTO>(ex, "Maestro " + nombre, "bajar los datos").Error
            };
        }
    }

    /// <summary>Texto vacío o en blanco = null; si no, recortado.</summary>
    private static string Limpio(string texto) =>
        string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
}
