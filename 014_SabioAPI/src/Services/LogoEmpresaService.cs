using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia.Documentos;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.SistemaConfig;
using SabioDbContext;
using System.Data.Common;
using System.Text;

namespace SabioAPI.Services
{
    /// <summary>
    /// Implementación del servicio de logo de empresa.
    /// El logo vectorial vive como el registro LOGO de un tipo de imagen propio,
    /// buscado por su nombre en la tabla de tipos de imágenes.
    /// </summary>
    public partial class LogoEmpresaService : ServiceErrorBase, ILogoEmpresaService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IPkSequenceService _secuencias;
        private readonly ICacheService _cache;

        /// <summary>Parámetros que guardan el logo raster, por orden de preferencia.</summary>
        private static readonly string[] ParametrosLogo = { "IMG_LOGO", "IMG_LOGITO" };

        /// <summary>Tipo de imagen del logo.</summary>
        private const short TipoImagenLogo = 3;
        /// <summary>Nombre del tipo, buscado siempre por nombre, nunca por número.</summary>
        private const string NombreTipoVectorial = "Logo vectorial";
        /// <summary>Nombre del registro del logo vectorial.</summary>
        private const string NombreLogo = "LOGO";
        /// <summary>Tope generoso para el SVG: un vector pesa kilobytes, no megas.</summary>
        private const int MaxCaracteres = 600_000;

        /// <summary>Logo de la empresa ya resuelto: el SVG y la imagen raster con su tipo MIME.</summary>
        private sealed record Logo(string? Svg, byte[]? Imagen, string? Mime);

        public LogoEmpresaService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory,
            IPkSequenceService secuencias,
            ICacheService cache)
        {
            _httpContextAccessor = httpContextAccessor;
            _dbFactory = dbFactory;
            _secuencias = secuencias;
            _cache = cache;
        }

        /// <summary>
        /// Obtiene el logo de la empresa. Cache de 30 min por empresa; el guardado la invalida.
        /// </summary>
        public async Task<LogoEmpresaDTO> ObtenerAsync(CancellationToken ct = default)
        {
            var dto = new LogoEmpresaDTO();
            var alias = Alias();
            if (alias == null)
            {
                return Fallar(dto, "No se pudo identificar la empresa o el usuario.", 401);
            }

            // The cached value is shared by all users of the company, so it must hold nothing
            // user-specific.
            var logo = await _cache.GetOrCreateAsync(
                Clave(alias),
                () => LeerAsync(alias, ct),
                TimeSpan.FromMinutes(30));

            dto.Svg = logo.Svg;
            dto.Imagen = logo.Imagen;
            dto.Mime = logo.Mime;
            // Evaluated on every call and kept out of the cache, because the cache key is per
            // company while this flag is per user.
            dto.PuedeCambiar = await EsSupervisorAsync(alias, ct);
            return dto;
        }

        /// <summary>
        /// Guarda o borra el logo vectorial de la empresa. Sin SVG, el registro LOGO
        /// del tipo vectorial se elimina si existe. Sólo un supervisor cambia el logo.
        /// </summary>
        public async Task<LogoEmpresaDTO> GuardarAsync(LogoEmpresaGuardarDTO pedido, CancellationToken ct = default)
        {
            var dto = new LogoEmpresaDTO();
            var alias = Alias();
            if (alias == null)
            {
                return Fallar(dto, "No se pudo identificar la empresa o el usuario.", 401);
            }

            if (!await EsSupervisorAsync(alias, ct))
            {
                return Fallar(dto, "El logo de la empresa lo cambia un supervisor.", 403);
            }

            string? svg = null;
            // A blank or whitespace-only SVG is treated as a delete request, the same as a missing
            // one.
            if (!string.IsNullOrWhiteSpace(pedido.Svg))
            {
                // Checked before parsing so an oversized document never reaches SvgDibujo. With
                // 600,000 characters the message reports 600 KB.
                if (pedido.Svg.Length > MaxCaracteres)
                {
                    return Fallar(dto, $"El SVG pesa demasiado para un logo (más de {MaxCaracteres / 1000} KB): simplificá los contornos.", 400);
                }

                var listo = SvgDibujo.Preparar(pedido.Svg);
                if (listo.Error != null || listo.Svg == null)
                {
                    return Fallar(dto, listo.Error ?? "El SVG no se pudo leer.", 400);
                }

                svg = listo.Svg;
            }

            try
            {
                await using var db = _dbFactory.CreateDbContext(alias);

                // Con SVG el tipo vectorial se asienta si falta; sin él sólo se busca.
                var tipo = await TipoVectorialAsync(db, svg != null, ct);
                // A null type here only happens when deleting and the type was never created, so
                // there is no record to remove and nothing is saved.
                if (tipo != null)
                {
                    var registro = await db.Imagenes
                        .FirstOrDefaultAsync(i => i.Tipo == tipo && i.Nombre == NombreLogo, ct);

                    if (svg == null)
                    {
                        if (registro != null)
                        {
                            db.Imagenes.Remove(registro);
                        }
                    }
                    else if (registro != null)
                    {
                        // The stored bytes are UTF-8, so any reader must decode them with the same
                        // encoding.
                        registro.Imagen = Encoding.UTF8.GetBytes(svg);
                    }
                    else
                    {
                        db.Imagenes.Add(new ImagenesModel
                        {
                            Numero = await _secuencias.GetNextAsync<ImagenesModel>(db),
                            Tipo = tipo.Value,
                            Nombre = NombreLogo,
                            Patori = string.Empty,
                            Imagen = Encoding.UTF8.GetBytes(svg),
                            Wooid = 0,
                            Orden = 0
                        });
                    }

                    await db.SaveChangesAsync(ct);
                }
            }
            catch (Exception ex) when (ex is DbUpdateException or DbException)
            {
                MyLogger.logger.Error(ex, "No se pudo guardar el logo en SVG de {Alias}", alias);
                return Fallar(dto, "No se pudo guardar el logo. Probá de nuevo; si sigue, avisá a soporte.", 500);
            }

            // The cache is cleared only after a successful save; on a database error the old
            // cached logo stays valid.
            await _cache.RemoveAsync(Clave(alias));
            // Returning through ObtenerAsync refills the cache and reports PuedeCambiar with the
            // same rules as a plain read.
            return await ObtenerAsync(ct);
        }

        /// <summary>
        /// El tipo de imagen vectorial, identificado por su nombre. Con
        /// <paramref name="crear"/> se asienta si falta, con el número siguiente al
        /// mayor de la tabla.
        /// </summary>
        private static async Task<short?> TipoVectorialAsync(SabioDbContext.SabioDbContext db, bool crear, CancellationToken ct)
        {
            var tipo = await db.Tipoimagenes
                .AsNoTracking()
                .Where(t => t.Nombre == NombreTipoVectorial)
                .Select(t => (short?)t.Numero)
                .FirstOrDefaultAsync(ct);

            // Without an SVG to store there is nothing to hang on a new type, so a delete request
            // never creates one.
            if (tipo != null || !crear)
            {
                return tipo;
            }

            // If the table is empty, MaxAsync yields null, so the first type gets number 1;
            // otherwise it is the largest number plus one, e.g. 7 becomes 8. The short cast wraps
            // past 32767.
            var numero = (short)((await db.Tipoimagenes.MaxAsync(t => (short?)t.Numero, ct) ?? (short)0) + 1);
            db.Tipoimagenes.Add(new TipoimagenesModel { Numero = numero, Nombre = NombreTipoVectorial });
            // Saved here rather than with the image, because the LOGO record needs this number to
            // exist as a foreign value before it is added.
            await db.SaveChangesAsync(ct);
            return numero;
        }

        /// <summary>
        /// El logo de la empresa: el SVG del registro LOGO del tipo vectorial y la imagen raster
        /// del primer parámetro de <see cref="ParametrosLogo"/> con nombre, buscada en IMAGENES
        /// con tipo 3 como el logo de los informes.
        /// </summary>
        private async Task<Logo> LeerAsync(string alias, CancellationToken ct)
        {
            await using var db = _dbFactory.CreateDbContext(alias);

            string? svg = null;
            var tipo = await TipoVectorialAsync(db, false, ct);
            if (tipo != null)
            {
                var bytes = await db.Imagenes.AsNoTracking()
                    .Where(i => i.Tipo == tipo && i.Nombre == NombreLogo)
                    .Select(i => i.Imagen)
                    .FirstOrDefaultAsync(ct);
                svg = bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }

            var nombres = await db.Parametros.AsNoTracking()
                .Where(p => ParametrosLogo.Contains(p.Codigo))
                .Select(p => new { p.Codigo, p.Texto1 })
                .ToListAsync(ct);

            byte[]? imagen = null;
            foreach (var parametro in ParametrosLogo)
            {
                var nombre = nombres.FirstOrDefault(n => n.Codigo == parametro)?.Texto1;
                if (string.IsNullOrWhiteSpace(nombre))
                {
                    continue;
                }

                var clave = nombre.ToUpperInvariant().Trim().Replace(".JPG", string.Empty);
                imagen = await db.Imagenes.AsNoTracking()
                    .Where(i => i.Tipo == TipoImagenLogo && i.Nombre != null && i.Nombre.ToUpper().StartsWith(clave))
                    .Select(i => i.Imagen)
                    .FirstOrDefaultAsync(ct);
                if (imagen != null)
                {
                    break;
                }
            }

            return new Logo(svg, imagen, Mime(imagen));
        }

        /// <summary>Tipo MIME de una imagen por su firma: PNG, JPG, GIF o BMP.</summary>
        private static string? Mime(byte[]? imagen)
        {
            // Fewer than two bytes, or an unknown signature, yields null rather than a guess. Each
            // pattern checks the length it indexes before reading.
            return imagen is { Length: >= 2 } ? imagen[0] switch
            {
                0xFF when imagen[1] == 0xD8 => "image/jpeg",
                0x89 when imagen.Length >= 4 && imagen[1..4].SequenceEqual("PNG"u8) => "image/png",
                0x47 when imagen.Length >= 3 && imagen[1..3].SequenceEqual("IF"u8) => "image/gif",
                0x42 when imagen[1] == 0x4D => "image/bmp",
                _ => null
            } : null;
        }

        /// <summary>El cambio del logo es de supervisor (su.USUARIOS.ESROOT).</summary>
        private async Task<bool> EsSupervisorAsync(string alias, CancellationToken ct)
        {
            var sesion = _httpContextAccessor.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // A missing or non-numeric UserId claim denies supervisor rights instead of failing
            // the request.
            if (!short.TryParse(sesion, out var usuario))
            {
                return false;
            }

            await using var db = _dbFactory.CreateDbContext(alias);
            // An unknown user or a null Esroot also counts as not supervisor.
            return await db.Usuarios
                .AsNoTracking()
                .Where(u => u.Numero == usuario)
                .Select(u => u.Esroot)
                .FirstOrDefaultAsync(ct) ?? false;
        }

        /// <summary>
        /// The alias is trimmed and lowercased so that the cache key and the database context do
        /// not depend on its casing; an empty result is treated as no company.
        /// </summary>
        private string? Alias() => _httpContextAccessor.HttpContext?.User.GetAlias()?.Trim().ToLowerInvariant() is { Length: > 0 } alias ? alias : null;

        private static string Clave(string alias) => "logo_empresa:" + alias;

        private LogoEmpresaDTO Fallar(LogoEmpresaDTO dto, string mensaje, int codigo)
        {
            dto.Success = false;
            dto.Error = codigo switch
            {
                401 => ServiceErrorBase.CreateUnauthorizedError(mensaje),
                500 => ServiceErrorBase.CreateGenericError(mensaje, null, 500),
                _ => ServiceErrorBase.CreateParameterError(mensaje)
            };
            // Any code other than 401 and 500 goes through the parameter error, so 403 reuses it
            // and overrides only the status.
            if (codigo == 403)
            {
                // El 403 no tiene creador propio: se ajusta el código del error.
                dto.Error.StatusCode = 403;
            }

            return dto;
        }
    }
}
