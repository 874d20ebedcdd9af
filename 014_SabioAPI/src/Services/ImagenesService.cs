/*
 * Manages photos attached to articles in a per-company database, where the company alias comes
 * from the caller's claims. It covers uploading, listing, renaming and retyping, shrinking,
 * enhancing, deleting and bulk importing them. Image data lives in Imagenes and each link to an
 * article in Img_Art, and ImagenesDelArticulo joins the two for every per-article query. Form
 * uploads and the bulk import convert files with ImagenesSkia, then pass the bytes to
 * SubirImagenesArticuloDesdeBytesAsync, which assigns numbers, names and order and writes both
 * rows. Public operations that change data, except the bytes-based upload, log an audit entry
 * through AuditarAsync when something changed.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    /// <summary>
    /// Imágenes de artículos (IMAGENES / IMG_ART).
    /// </summary>
    public class ImagenesService : IImagenesService
    {
        private readonly IUseCaseEventLogService _logService;

        /// <summary>
        /// Use-case codes sent to the log; the modification code covers renames, shrinking and
        /// enhancement alike.
        /// </summary>
        private const string CasoAlta = "ALTAIMAGEN";
        private const string CasoBaja = "ELIMIMAGEN";
        private const string CasoModificacion = "MODIIMAGEN";
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IPkSequenceService _pkSequenceService;
        public ImagenesService(IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPkSequenceService pkSequenceService,
            IUseCaseEventLogService logService)
        {
            _logService = logService;
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _pkSequenceService = pkSequenceService;
        }

        /// <summary>
        /// Every non-empty file is read into memory and converted before any database work. A file
        /// that fails conversion throws before anything is saved, so one bad file aborts the whole
        /// batch. A null or empty list returns 0 with no audit.
        /// </summary>
        public async Task<int> SubirImagenesArticuloAsync(string codart, short tipo, List<IFormFile> archivos)
        {
            if (string.IsNullOrWhiteSpace(codart))
                throw new ArgumentException("El código de artículo es requerido.");

            if (archivos == null || archivos.Count == 0)
                return 0;

            // A missing Alias claim throws here, before any file is read.
            var alias = ObtenerAlias();

            // Cada archivo se normaliza a JPEG para la ficha del artículo.
            // Si no es una imagen, la subida se rechaza.
            var lista = new List<(byte[] Bytes, string Nombre)>();
            foreach (var archivo in archivos)
            {
                // Both the reported length and the bytes actually read are checked, so an upload
                // that yields no data is skipped rather than rejected.
                if (archivo.Length == 0) continue;
                using var ms = new MemoryStream();
                await archivo.CopyToAsync(ms);
                var bytes = ms.ToArray();
                if (bytes.Length == 0) continue;

                var jpeg = ImagenesSkia.FotoArticulo(bytes, 1600, 82)
                    ?? throw new ArgumentException($"El archivo '{archivo.FileName}' no es una imagen.");
                // A null FileName becomes empty, which the bytes method later replaces with
                // img_{number}.
                lista.Add((jpeg, archivo.FileName ?? ""));
            }

            var guardadas = await SubirImagenesArticuloDesdeBytesAsync(alias, codart, tipo, lista);

            // No audit is written when every file was skipped as empty.
            if (guardadas > 0)
                await AuditarAsync(alias, CasoAlta, $"Se agregaron {guardadas} imagen(es) al artículo {codart}.", codart);

            return guardadas;
        }

        /// <summary>
        /// Shared insert path for form uploads and bulk import. Each non-empty byte array gets the
        /// next number from the sequence service and a unique name, then an Imagenes row and an
        /// Img_Art link are queued. Everything is written in a single SaveChangesAsync at the end.
        /// The alias is trimmed and lowercased here, and this method writes no audit of its own.
        /// </summary>
        public async Task<int> SubirImagenesArticuloDesdeBytesAsync(
            string alias, string codart, short tipo,
            IReadOnlyList<(byte[] Bytes, string Nombre)> archivos)
        {
            if (string.IsNullOrWhiteSpace(codart))
                throw new ArgumentException("El código de artículo es requerido.");
            if (string.IsNullOrWhiteSpace(alias))
                throw new ArgumentException("El alias es requerido.", nameof(alias));
            if (archivos == null || archivos.Count == 0)
                return 0;

            alias = alias.Trim().ToLowerInvariant();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Imágenes que ya tiene el artículo, para no repetir ni ordenar mal.
            var imagenesVinculadas = await db.Img_Art
                .AsNoTracking()
                .Where(ia => ia.Codart == codart)
                .Select(ia => ia.Imagen)
                .ToListAsync();

            // New images continue after the highest Orden among the article's current images: an
            // existing maximum of 4 gives ordenBase 5, so three new files get 5, 6 and 7. With no
            // linked images, or a null maximum, numbering starts at 0.
            short ordenBase = 0;
            if (imagenesVinculadas.Count > 0)
            {
                var maxOrden = await db.Imagenes.AsNoTracking()
                    .Where(img => imagenesVinculadas.Contains(img.Numero))
                    .MaxAsync(img => (short?)img.Orden);
                if (maxOrden.HasValue) ordenBase = (short)(maxOrden.Value + 1);
            }

            var guardadas = 0;
            // Rows added to the context but not yet saved are invisible to the AnyAsync check
            // below, so names given in this batch are tracked here.
            var usados = new HashSet<string>(StringComparer.Ordinal);

            foreach (var (bytes, nombreRaw) in archivos)
            {
                // Skipped entries take no sequence number and leave no gap in Orden, because
                // guardadas only counts rows actually added.
                if (bytes == null || bytes.Length == 0) continue;
                
                var imgNumero = await _pkSequenceService.GetNextAsync<ImagenesModel>(db);

                // IMAGENES.NOMBRE es char(60): que no exceda, y sin repetirlo en la misma tanda.
                var nombre = string.IsNullOrWhiteSpace(nombreRaw)
                    ? $"img_{imgNumero}"
                    : Path.GetFileNameWithoutExtension(nombreRaw.Trim());
                // GetFileNameWithoutExtension returns an empty string for a name such as ".jpg",
                // which falls back to img_{number}.
                if (string.IsNullOrEmpty(nombre)) nombre = $"img_{imgNumero}";
                if (nombre.Length > 60) nombre = nombre.Substring(0, 60);

                // Names are unique per Tipo. A clash with a stored image of the same type, or with
                // an earlier file in this batch, appends _{number} and trims the base so the total
                // stays within 60. Example: a 58-character name with number 1234 gets the
                // 5-character suffix "_1234"; 58 + 5 = 63 exceeds 60, so the base is cut to 55 and
                // the result is 60 characters.
                if (usados.Contains(nombre) ||
                    await db.Imagenes.AsNoTracking().AnyAsync(img => img.Tipo == tipo && img.Nombre == nombre))
                {
                    var sufijo = $"_{imgNumero}";
                    nombre = (nombre.Length + sufijo.Length > 60
                        ? nombre.Substring(0, 60 - sufijo.Length)
                        : nombre) + sufijo;
                }
                usados.Add(nombre);
                // Orden is ordenBase plus the count already added in this call, so the stored
                // order follows the input order.
                db.Imagenes.Add(new ImagenesModel
                {
                    Numero = imgNumero,
                    Tipo = tipo,
                    Nombre = nombre,
                    Patori = string.Empty,
                    Imagen = bytes,
                    Wooid = 0,
                    Orden = (short)(ordenBase + guardadas)
                });

                db.Img_Art.Add(new Img_ArtModel
                {
                    Codart = codart,
                    Imagen = imgNumero
                });

                guardadas++;
            }

            // When nothing was added, the database is not touched.
            if (guardadas > 0)
                await db.SaveChangesAsync();

            return guardadas;
        }

        /// <summary>
        /// A missing link throws. The link removal is saved on its own, before the image row is
        /// loaded. This method reads the alias from the claims, so when bulk import calls it, it
        /// opens its own context and writes its own audit entry.
        /// </summary>
        public async Task EliminarImagenArticuloAsync(string codart, int nroImagen)
        {
            if (string.IsNullOrWhiteSpace(codart))
                throw new ArgumentException("El código de artículo es requerido.");

            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Primero sacamos el vínculo Img_Art
            var vinculo = await db.Img_Art.FirstOrDefaultAsync(i => i.Codart == codart && i.Imagen == nroImagen)
                ?? throw new InvalidOperationException($"No se encontró la imagen {nroImagen} para el artículo '{codart}'.");

            db.Img_Art.Remove(vinculo);

            // Guardamos los cambios del vínculo primero.
            await db.SaveChangesAsync();

            // Ahora sí eliminamos los datos de la imagen de la tabla IMAGENES
            var imagen = await db.Imagenes.FirstOrDefaultAsync(i => i.Numero == nroImagen);
            // A missing Imagenes row is tolerated: the link is already gone and the audit below
            // still runs.
            if (imagen != null)
            {
                db.Imagenes.Remove(imagen);
                await db.SaveChangesAsync();
            }

            await AuditarAsync(alias, CasoBaja, $"Se quitó la imagen {nroImagen} del artículo {codart}.", codart);
        }

        // -- ABM de imágenes --

        public async Task<ImagenesArticuloAbmDTO> ListarImagenesArticuloAsync(string codart)
        {
            // Images come back ordered by Orden, with ties broken by Numero.
            using var db = _sabioDbContextFactory.CreateDbContext(ObtenerAlias());
            var imagenes = await ImagenesDelArticulo(db, codart)
                .AsNoTracking()
                .OrderBy(i => i.Orden).ThenBy(i => i.Numero)
                .ToListAsync();   // sin ImagenesSkia en la SQL: se mide en memoria

            // Tipos lists every image type sorted by name, as the choices for editing an image.
            return new ImagenesArticuloAbmDTO
            {
                Imagenes = imagenes.Select(i =>
                {
                    // When Medidas yields null, width and height are reported as 0, while Bytes
                    // still shows the stored length.
                    var medidas = i.Imagen != null ? ImagenesSkia.Medidas(i.Imagen) : null;
                    return new ImagenArticuloDetalleDTO
                    {
                        Numero = i.Numero,
                        Nombre = i.Nombre?.Trim() ?? string.Empty,
                        Tipo = i.Tipo,
                        Bytes = i.Imagen?.Length ?? 0,
                        Ancho = medidas?.Ancho ?? 0,
                        Alto = medidas?.Alto ?? 0
                    };
                }).ToList(),
                Tipos = await db.Tipoimagenes.AsNoTracking()
                    .OrderBy(t => t.Nombre)
                    .Select(t => new ArticuloABMOpcionDTO { Numero = t.Numero, Nombre = t.Nombre ?? "" })
                    .ToListAsync()
            };
        }

        /// <summary>
        /// The trimmed name must have 1 to 60 characters. The image must be linked to codart, the
        /// type must exist in Tipoimagenes, and no other image of that type may already use the
        /// name. Unlike uploads, a name clash is rejected rather than suffixed.
        /// </summary>
        public async Task ModificarImagenArticuloAsync(string codart, int nroImagen, string nombre, short tipo)
        {
            nombre = (nombre ?? string.Empty).Trim();
            if (nombre.Length == 0)
                throw new ArgumentException("El nombre de la imagen es obligatorio.");
            if (nombre.Length > 60)
                throw new ArgumentException("El nombre de la imagen admite hasta 60 caracteres.");

            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var imagen = await ImagenesDelArticulo(db, codart).FirstOrDefaultAsync(i => i.Numero == nroImagen)
                ?? throw new InvalidOperationException($"No se encontró la imagen {nroImagen} para el artículo '{codart}'.");

            if (!await db.Tipoimagenes.AsNoTracking().AnyAsync(t => t.Numero == tipo))
                throw new ArgumentException("El tipo de imagen no existe.");
            // The image itself is excluded, so saving its current name and type again passes.
            if (await db.Imagenes.AsNoTracking().AnyAsync(i => i.Numero != nroImagen && i.Tipo == tipo && i.Nombre == nombre))
                throw new ArgumentException("Ya existe una imagen con ese nombre.");

            // Old values are captured before the change so the audit text can show before and
            // after.
            var antes = $"NOMBRE = {imagen.Nombre?.Trim()}, TIPO = {imagen.Tipo}";
            imagen.Nombre = nombre;
            imagen.Tipo = tipo;
            await db.SaveChangesAsync();

            await AuditarAsync(alias, CasoModificacion,
                $"Se modificó la imagen {nroImagen} del artículo {codart}. Antes: {antes}. Ahora: NOMBRE = {nombre}, TIPO = {tipo}.", codart);
        }

        /// <summary>
        /// Every linked image is run through ImagenesSkia.Reducir, and a result is kept only if it
        /// is smaller. BytesAntes sums all non-empty images and BytesDespues sums what remains.
        /// Example: 200000 bytes reduced to 80000 is kept; a 250000-byte result is discarded, and
        /// 200000 is counted on both sides.
        /// </summary>
        public async Task<ImagenesReducirDTO> ReducirImagenesArticuloAsync(string codart)
        {
            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var imagenes = await ImagenesDelArticulo(db, codart).ToListAsync();
            var resultado = new ImagenesReducirDTO();

            foreach (var imagen in imagenes.Where(i => i.Imagen != null && i.Imagen.Length > 0))
            {
                resultado.BytesAntes += imagen.Imagen!.Length;
                var reducida = ImagenesSkia.Reducir(imagen.Imagen, 768, 480, 70);
                if (reducida != null && reducida.Length < imagen.Imagen.Length)
                {
                    imagen.Imagen = reducida;
                    resultado.Reducidas++;
                }
                resultado.BytesDespues += imagen.Imagen!.Length;
            }

            // Save and audit happen only when at least one image was replaced. KB figures use
            // integer division, so 1500 bytes shows as 1 KB.
            if (resultado.Reducidas > 0)
            {
                await db.SaveChangesAsync();
                await AuditarAsync(alias, CasoModificacion,
                    $"Se redujeron {resultado.Reducidas} imagen(es) del artículo {codart}: de {resultado.BytesAntes / 1024} KB a {resultado.BytesDespues / 1024} KB.", codart);
            }

            return resultado;
        }

        /// <summary>
        /// With aplicar false, nothing is saved or audited, and the enhanced bytes return as a
        /// base64 preview. With aplicar true, the stored bytes are replaced and VistaPrevia is
        /// null.
        /// </summary>
        public async Task<ImagenMejoraDTO> MejorarImagenArticuloAsync(string codart, int nroImagen, bool aplicar)
        {
            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var imagen = await ImagenesDelArticulo(db, codart).FirstOrDefaultAsync(i => i.Numero == nroImagen)
                ?? throw new InvalidOperationException($"No se encontró la imagen {nroImagen} para el artículo '{codart}'.");

            var actual = imagen.Imagen;
            if (actual == null || actual.Length == 0)
                throw new ArgumentException("La imagen está vacía.");

            // A null result is reported as an unreadable image, and the stored image is left as it
            // was.
            var mejorada = ImagenesSkia.Mejorar(actual, 1600, 2f, 0.6f, 450000)
                ?? throw new ArgumentException("No se pudo leer la imagen para mejorarla.");

            // Both versions are measured for the result; a null measurement is reported as 0.
            var medidasAntes = ImagenesSkia.Medidas(actual);
            var medidasDespues = ImagenesSkia.Medidas(mejorada);

            var resultado = new ImagenMejoraDTO
            {
                AnchoAntes = medidasAntes?.Ancho ?? 0,
                AltoAntes = medidasAntes?.Alto ?? 0,
                BytesAntes = actual.Length,
                AnchoDespues = medidasDespues?.Ancho ?? 0,
                AltoDespues = medidasDespues?.Alto ?? 0,
                BytesDespues = mejorada.Length,
                Aplicada = aplicar,
                VistaPrevia = aplicar ? null : Convert.ToBase64String(mejorada)
            };

            if (!aplicar) return resultado;

            imagen.Imagen = mejorada;
            await db.SaveChangesAsync();
            await AuditarAsync(alias, CasoModificacion,
                $"Se mejoró la imagen {nroImagen} del artículo {codart}: de {resultado.AnchoAntes}×{resultado.AltoAntes} a {resultado.AnchoDespues}×{resultado.AltoDespues}.", codart);

            return resultado;
        }

        // -- Importación masiva de imágenes --

        public async Task<ImagenesImportacionDTO> ImportarImagenesMasivoAsync(List<IFormFile> archivos)
        {
            // Each file name without extension, trimmed and cut to 20 characters, is taken as the
            // article code. Files whose code matches no article go to SinArticulo, and files that
            // fail conversion go to NoSonImagen. Everything else is stored with type 3 and named
            // after the code.
            var alias = ObtenerAlias();
            var resultado = new ImagenesImportacionDTO();

            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // Zero-length files are ignored and appear in neither list.
            foreach (var archivo in archivos.Where(a => a.Length > 0))
            {
                var codigo = Path.GetFileNameWithoutExtension(archivo.FileName ?? string.Empty).Trim();
                if (codigo.Length > 20) codigo = codigo.Substring(0, 20);
                if (codigo.Length == 0 || !await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == codigo))
                {
                    resultado.SinArticulo.Add(archivo.FileName ?? string.Empty);
                    continue;
                }

                using var ms = new MemoryStream();
                await archivo.CopyToAsync(ms);

                var jpeg = ImagenesSkia.FotoArticulo(ms.ToArray(), 1600, 82);
                if (jpeg == null)
                {
                    resultado.NoSonImagen.Add(archivo.FileName ?? string.Empty);
                    continue;
                }

                // A linked image already named exactly as the code is deleted first, so importing
                // again replaces that photo instead of adding another. That deletion is saved and
                // audited separately, and the new image takes its Orden after the images that
                // remain.
                var existente = await ImagenesDelArticulo(db, codigo).AsNoTracking()
                    .Where(i => i.Nombre == codigo)
                    .Select(i => (int?)i.Numero)
                    .FirstOrDefaultAsync();
                if (existente != null)
                    await EliminarImagenArticuloAsync(codigo, existente.Value);

                // La foto importada se guarda con tipo 3.
                resultado.Importadas += await SubirImagenesArticuloDesdeBytesAsync(alias, codigo, 3, new[] { (jpeg, codigo) });
            }

            // The whole import produces one summary audit entry with an empty article code.
            if (resultado.Importadas > 0)
                await AuditarAsync(alias, CasoAlta, $"Importación masiva: se agregaron {resultado.Importadas} imagen(es) a sus artículos.", string.Empty);

            return resultado;
        }

        /// <summary>
        /// Returns a composable query of Imagenes rows linked to codart through Img_Art, so callers
        /// add ordering, filters or tracking as needed. A blank codart throws when this is called,
        /// before any query runs.
        /// </summary>
        private static IQueryable<ImagenesModel> ImagenesDelArticulo(SabioDbContext.SabioDbContext db, string codart)
        {
            if (string.IsNullOrWhiteSpace(codart))
                throw new ArgumentException("El código de artículo es requerido.");

            return db.Imagenes.Where(i => db.Img_Art.Any(x => x.Codart == codart && x.Imagen == i.Numero));
        }

        /// <summary>
        /// The entry is written only when the request carries a UserId claim that parses as a
        /// short. Otherwise the method returns silently and the change goes unlogged. It opens its
        /// own context for the alias and cuts codart to 20 characters.
        /// </summary>
        private async Task AuditarAsync(string alias, string caso, string obsolmedorn, string codart)
        {
            var userIdClaim = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            if (!short.TryParse(userIdClaim, out var userId))
                return;

            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            await _logService.AppendLogWithUseCaseCodeAsync(db, userId, caso, obsolmedorn, null,
                codart.Length > 20 ? codart.Substring(0, 20) : codart);
        }

        /// <summary>
        /// The lowercased Alias claim selects the company database. A missing HttpContext, user or
        /// claim throws.
        /// </summary>
        private string ObtenerAlias()
        {
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo identificar la empresa del usuario.");
            return alias;
        }
    }
}
