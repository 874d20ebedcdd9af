using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using SabioAPI.Extensions;
using QuataTia.DTOs.CatalogosWeb;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using SkiaSharp;

namespace SabioAPI.Services
{
    /// <summary>
    /// Archivos PDF de un cliente en disco, servidos para la página CatalogosWeb
    /// (pestaña de administración).
    /// 
    /// Cada alias tiene su carpeta bajo <c>{PUBLIC_PATH}/CatalogosWeb/{alias}</c>; el alias
    /// del usuario logueado se normaliza a minúsculas, igual que en el acceso público.
    /// 
    /// La pestaña deja listar, subir, editar, renombrar o borrar los archivos. La carpeta
    /// es única y viene del usuario logueado.
    /// </summary>
    public class CatalogosWebService : ServiceErrorBase, ICatalogosWebService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IFiltrosCatalogoService _filtrosCatalogoService;

        /// <summary>Subcarpeta de PUBLIC_PATH donde se apilan los PDF de la
        /// pestaña Catálogos web, con una carpeta por alias de cada cliente.</summary>
        private const string Subcarpeta = "CatalogosWeb";

        /// <summary>
        /// Ruta publica de los PDF, seguida de <c>/{alias}/{nombre.pdf}</c>:
        /// <c>catalogos-web/archivos/{alias}/{nombre.pdf}</c>.
        /// </summary>
        public const string RutaPublica = "catalogos-web/archivos";

        /// <summary>Largo máximo del título del catálogo.</summary>
        private const int LargoMaximoTitulo = 120;

        /// <summary>Marcas del cliente enlazadas a sus catalogos: un archivo
        /// <c>nombreArchivo.pdf → numeroMarca</c>. Vive en la misma carpeta que los PDF y lo
        /// escribe solo el servidor.</summary>
        private const string NombreArchivoAsociaciones = "marcas.json";

        /// <summary>Subcarpeta bajo cada unidad donde se guardan los JPG de portada, aparte
        /// de los PDF.</summary>
        private const string SubcarpetaPortadas = "portadas";

        /// <summary>
        /// Ruta pública de las miniaturas, con el mismo esquema que <see cref="RutaPublica"/>:
        /// <c>catalogos-web/portadas/{alias}/{nombre.pdf}</c>.
        /// </summary>
        public const string RutaPortadas = "catalogos-web/portadas";

        /// <summary>
        /// Ruta pública de descarga del mismo PDF. Mismo esquema de unidad que <see cref="RutaPublica"/>.
        /// </summary>
        public const string RutaDescargas = "catalogos-web/descargar";

        /// <summary>Ancho en píxeles de la portada generada.</summary>
        private const int AnchoPortada = 600;

        private const int CalidadPortada = 80;

        /// <summary>Testigo de un PDF que no se pudo pintar (cifrado, dañado). Recordarlo
        /// evita reintentar el render con cada imagen que pida la grilla.</summary>
        private const string ExtensionSinPortada = ".sinportada";

        /// <summary>
        /// Semáforo global de generación de portadas: varias portadas frías pedidas a la vez
        /// se renderizan de a una, sin acumular CPU. Es uno por proceso.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim GenerandoPortada = new System.Threading.SemaphoreSlim(1, 1);

        public CatalogosWebService(IHttpContextAccessor httpContextAccessor, IFiltrosCatalogoService filtrosCatalogoService)
        {
            _httpContextAccessor = httpContextAccessor;
            _filtrosCatalogoService = filtrosCatalogoService;
        }

        /// <summary>
        /// Unidad de almacenamiento de los PDF web: <c>public/CatalogosWeb/</c>, arriba de un
        /// subfolder por alias. Se crea si no existe.
        /// </summary>
        public static string ObtenerRaiz()
        {
            var raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, Subcarpeta);
            if (!Directory.Exists(raiz))
            {
                Directory.CreateDirectory(raiz);
            }
            return raiz;
        }

        /// <summary>
        /// Lists only the top-level *.pdf files of the user's folder, so the portadas subfolder,
        /// marcas.json and any .pdf.tmp are never listed. Files are sorted by name, ignoring case.
        /// </summary>
        public async Task<CatalogosWebListadoResponseDTO> ListarAsync()
        {
            var respuesta = new CatalogosWebListadoResponseDTO();
            try
            {
                if (!TryObtenerAlias(out var alias))
                {
                    respuesta.Success = false;
                    respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa del usuario.");
                    return respuesta;
                }

                var carpeta = ObtenerCarpetaAlias(alias);
                var asociaciones = LeerAsociaciones(carpeta);
                var marcasAptasWeb = await ObtenerMarcasAptasWebAsync();
                // Each item gets its brand only if the association points to a brand that is still
                // web-enabled. An association to a brand no longer enabled is left in marcas.json
                // but shown as no brand.
                respuesta.Items = Directory.EnumerateFiles(carpeta, "*.pdf")
                    .Select(ruta => new FileInfo(ruta))
                    .OrderBy(fi => fi.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(fi => MapearItem(alias, fi, asociaciones, marcasAptasWeb))
                    .ToList();

                respuesta.Success = true;
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "[CatalogosWeb] Listar");
                respuesta.Error = CreateGenericError("No se pudieron leer los catálogos.", e);
            }
            return respuesta;
        }

        /// <summary>
        /// Guarda un PDF subido a mano en la carpeta del cliente. El nombre sale del archivo
        /// tal como lo dejó el cliente, validado por <see cref="SanitizarTitulo"/>.
        /// Si ya existe otro con ese nombre se guarda al lado con sufijo " (2)", " (3)"…
        /// sin pisar el anterior. La firma %PDF valida que el contenido sea un PDF y no
        /// cualquier otra cosa con extensión .pdf.
        /// </summary>
        public async Task<CatalogoWebResponseDTO> SubirAsync(IFormFile archivo, int? numeroMarca)
        {
            var respuesta = new CatalogoWebResponseDTO();
            try
            {
                if (!TryObtenerAlias(out var alias))
                {
                    respuesta.Success = false;
                    respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa del usuario.");
                    return respuesta;
                }

                // La marca es opcional, pero si se manda tiene que ser una marca apta web.
                var marcasAptasWeb = await ObtenerMarcasAptasWebAsync();
                // The brand is checked before the file is read, so a bad brand rejects the upload
                // without touching disk.
                if (numeroMarca.HasValue && !marcasAptasWeb.ContainsKey(numeroMarca.Value))
                {
                    respuesta.Error = CreateParameterError("La marca elegida no está habilitada para el catálogo web.");
                    return respuesta;
                }

                if (archivo == null || archivo.Length == 0)
                {
                    respuesta.Error = CreateParameterError("No llegó ningún archivo.");
                    return respuesta;
                }

                if (!Path.GetExtension(archivo.FileName ?? "")
                        .Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    respuesta.Error = CreateParameterError("Solo se admiten archivos PDF.");
                    return respuesta;
                }

                var titulo = SanitizarTitulo(Path.GetFileNameWithoutExtension(archivo.FileName ?? ""));
                if (titulo is null)
                {
                    respuesta.Error = CreateParameterError("El nombre del archivo no es válido.");
                    return respuesta;
                }

                // The stream is opened after all name checks, so a rejected name never reads the
                // body.
                await using var origen = archivo.OpenReadStream();

                var cabecera = new byte[4];
                // These four bytes are consumed from the stream, so they are written back before
                // CopyToAsync below. Otherwise the saved PDF would lose its %PDF header.
                var leido = await origen.ReadAtLeastAsync(cabecera, cabecera.Length, throwOnEndOfStream: false);
                if (leido < cabecera.Length || !EsFirmaPdf(cabecera))
                {
                    respuesta.Error = CreateParameterError("El archivo no es un PDF válido.");
                    return respuesta;
                }

                var carpeta = ObtenerCarpetaAlias(alias);
                // This name is free only at this moment. CreateNew below throws if another request
                // took it in between, and the upload then ends as a generic error without
                // overwriting.
                var nombre = ResolverNombreLibre(carpeta, titulo);
                var destino = Path.Combine(carpeta, nombre);
                // FileShare.None keeps readers off a half-written PDF while it is copied.
                await using (var salida = new FileStream(destino, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await salida.WriteAsync(cabecera);
                    await origen.CopyToAsync(salida);
                }

                // Associations are read after the PDF is written. If the write throws, marcas.json
                // is left unchanged.
                var asociaciones = LeerAsociaciones(carpeta);
                if (numeroMarca.HasValue)
                {
                    asociaciones[nombre] = numeroMarca.Value;
                    GuardarAsociaciones(carpeta, asociaciones);
                }

                // MapearItem gets the same dictionary that was just saved, so the response shows
                // the new brand without reading the file again.
                respuesta.Item = MapearItem(alias, new FileInfo(destino), asociaciones, marcasAptasWeb);
                respuesta.Success = true;
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "[CatalogosWeb] Subir '{Archivo}'", archivo?.FileName ?? "");
                respuesta.Error = CreateGenericError("No se pudo guardar el catálogo.", e);
            }
            return respuesta;
        }

        /// <summary>
        /// Replaces the content (optional), renames and sets or clears the brand. A null
        /// NumeroMarca clears the association rather than keeping the old one.
        /// </summary>
        public async Task<CatalogoWebResponseDTO> EditarAsync(EditarCatalogoWebRequestDTO request, IFormFile nuevoArchivo)
        {
            var respuesta = new CatalogoWebResponseDTO();
            try
            {
                if (!TryObtenerAlias(out var alias))
                {
                    respuesta.Success = false;
                    respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa del usuario.");
                    return respuesta;
                }

                var carpeta = ObtenerCarpetaAlias(alias);
                // TryResolverRuta also rejects a null request, so the dereferences of request
                // below are reached only with a valid file.
                if (!TryResolverRuta(carpeta, request?.Archivo, out var actual))
                {
                    respuesta.Error = CreateNotFoundError("El catálogo ya no existe.");
                    return respuesta;
                }

                // The new title goes through the same rules as an upload name, and ".pdf" is added
                // here.
                var titulo = SanitizarTitulo(request.NuevoTitulo);
                if (titulo is null)
                {
                    respuesta.Error = CreateParameterError(
                        $"El nombre no puede estar vacío, superar {LargoMaximoTitulo} caracteres ni contener \\ / : * ? \" < > |");
                    return respuesta;
                }

                var marcasAptasWeb = await ObtenerMarcasAptasWebAsync();
                if (request.NumeroMarca.HasValue)
                {
                    if (!marcasAptasWeb.ContainsKey(request.NumeroMarca.Value))
                    {
                        respuesta.Error = CreateParameterError("La marca elegida no está habilitada para el catálogo web.");
                        return respuesta;
                    }
                }

                // Sin archivo nuevo solo se renombra y cambia la marca: el PDF se mueve sin
                // modificarse.
                string vigente;
                // The content is replaced under the current name before any rename. If the new
                // content fails validation, nothing has been renamed or reassociated yet.
                if (nuevoArchivo != null && nuevoArchivo.Length > 0)
                {
                    var error = await ReemplazarContenidoAsync(actual, nuevoArchivo);
                    if (error != null)
                    {
                        respuesta.Error = error;
                        return respuesta;
                    }

                    vigente = Path.GetFileName(actual);
                }
                else
                {
                    vigente = Path.GetFileName(actual);
                }

                // La portada no se regenera acá: si el PDF es más nuevo que el JPG, el chequeo
                // de vigencia la vuelve a generar cuando se pida.

                var destino = Path.Combine(carpeta, titulo + ".pdf");
                // The comparison is ordinal, so a change only in letter case counts as a rename.
                if (!string.Equals(destino, actual, StringComparison.Ordinal))
                {
                    // A rename never overwrites another catalog. Unlike upload, no " (2)" suffix
                    // is added; the request is refused instead.
                    if (System.IO.File.Exists(destino))
                    {
                        respuesta.Error = CreateParameterError("Ya hay un catálogo llamado '" + titulo + "'.");
                        return respuesta;
                    }
                    System.IO.File.Move(actual, destino);

                    // La portada y su testigo acompañan el renombrado, pisando lo que hubiera
                    // de antes bajo el nombre nuevo.
                    var portadaVieja = RutaPortada(carpeta, vigente);
                    var portadaNueva = RutaPortada(carpeta, Path.GetFileName(destino));
                    foreach (var extension in new[] { ".jpg", ExtensionSinPortada })
                    {
                        var marcaVieja = Path.ChangeExtension(portadaVieja, extension);
                        if (System.IO.File.Exists(marcaVieja))
                        {
                            // overwrite: true drops a stale cover or marker left under the new
                            // name, which would otherwise look current.
                            System.IO.File.Move(marcaVieja, Path.ChangeExtension(portadaNueva, extension), overwrite: true);
                        }
                    }
                }

                var asociaciones = LeerAsociaciones(carpeta);
                var nombreFinal = Path.GetFileName(destino);
                // The old key is removed first, so a rename without a brand leaves no entry behind
                // under either name.
                asociaciones.Remove(vigente); // si fue renombrado, el nombre viejo no puede quedar
                if (request.NumeroMarca.HasValue)
                {
                    asociaciones[nombreFinal] = request.NumeroMarca.Value;
                }
                else
                {
                    asociaciones.Remove(nombreFinal);
                }
                // Always saved, even when unchanged. An empty dictionary deletes marcas.json.
                GuardarAsociaciones(carpeta, asociaciones);

                respuesta.Item = MapearItem(alias, new FileInfo(destino), asociaciones, marcasAptasWeb);
                respuesta.Success = true;
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "[CatalogosWeb] Editar '{Archivo}'", request?.Archivo ?? "");
                respuesta.Error = CreateGenericError("No se pudo editar el catálogo.", e);
            }
            return respuesta;
        }

        /// <summary>
        /// Pisa el contenido de un PDF existente sin tocar su nombre (la URL pública y las
        /// marcas enlazadas siguen valiendo). Valida que llegue un PDF de verdad; escribe
        /// a un temporal y lo mueve encima solo con todo escrito.
        /// </summary>
        private static async Task<ErrorModelDTO> ReemplazarContenidoAsync(string rutaActual, IFormFile nuevoArchivo)
        {
            if (!Path.GetExtension(nuevoArchivo.FileName ?? "")
                    .Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return ServiceErrorBase.CreateParameterError("Solo se admiten archivos PDF.");
            }

            await using var origen = nuevoArchivo.OpenReadStream();
            var cabecera = new byte[4];
            var leido = await origen.ReadAtLeastAsync(cabecera, cabecera.Length, throwOnEndOfStream: false);
            if (leido < cabecera.Length || !EsFirmaPdf(cabecera))
            {
                return ServiceErrorBase.CreateParameterError("El archivo no es un PDF válido.");
            }

            // The temp file sits in the same folder, so the Move below is a rename on one volume.
            // Its name ends in ".pdf.tmp", so the *.pdf listing never picks it up.
            var temporal = rutaActual + ".tmp";
            try
            {
                await using (var salida = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await salida.WriteAsync(cabecera);
                    await origen.CopyToAsync(salida);
                }

                // The PDF gets a new mtime here. That makes the current cover and any failure
                // marker older than the PDF, so the cover is rendered again on the next request.
                System.IO.File.Move(temporal, rutaActual, overwrite: true);
                return null;
            }
            finally
            {
                // The temp file still exists only if writing or moving threw, so a successful
                // replace deletes nothing here.
                if (System.IO.File.Exists(temporal))
                {
                    System.IO.File.Delete(temporal);
                }
            }
        }

        /// <summary>
        /// Work is synchronous and the result is wrapped in a completed Task. Errors become
        /// respuesta.Error and never reach the caller as exceptions.
        /// </summary>
        public Task<CatalogoWebResponseDTO> EliminarAsync(string archivo)
        {
            var respuesta = new CatalogoWebResponseDTO();
            try
            {
                if (!TryObtenerAlias(out var alias))
                {
                    respuesta.Success = false;
                    respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa del usuario.");
                }
                else
                {
                    var carpeta = ObtenerCarpetaAlias(alias);
                    if (!TryResolverRuta(carpeta, archivo, out var ruta))
                    {
                        respuesta.Error = CreateNotFoundError("El catálogo ya no existe.");
                    }
                    else
                    {
                        // The PDF is deleted first. If cover cleanup then throws, the catalog is
                        // already gone and the error is still reported.
                        System.IO.File.Delete(ruta);

                        // Se barren juntos el JPG y su testigo: un catálogo borrado no deja
                        // portadas huérfanas.
                        var portada = RutaPortada(carpeta, Path.GetFileName(ruta));
                        foreach (var extension in new[] { ".jpg", ExtensionSinPortada })
                        {
                            var marca = Path.ChangeExtension(portada, extension);
                            if (System.IO.File.Exists(marca))
                            {
                                System.IO.File.Delete(marca);
                            }
                        }

                        var asociaciones = LeerAsociaciones(carpeta);
                        // marcas.json is rewritten only when an entry was actually removed.
                        if (asociaciones.Remove(Path.GetFileName(ruta)))
                        {
                            GuardarAsociaciones(carpeta, asociaciones);
                        }
                        respuesta.Success = true;
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "[CatalogosWeb] Eliminar '{Archivo}'", archivo ?? "");
                respuesta.Error = CreateGenericError("No se pudo eliminar el catálogo.", e);
            }
            return Task.FromResult(respuesta);
        }

        /// <summary>
        /// Public cover lookup by alias and file name. Returns the JPG path, or null when the PDF
        /// does not exist, could not be rendered or anything throws.
        /// </summary>
        public async Task<string> ObtenerPortadaAsync(string alias, string archivo)
        {
            try
            {
                var rutaPdf = ObtenerRutaPdfPublico(alias, archivo);
                if (rutaPdf is null)
                {
                    return null;
                }

                // Fast path without the semaphore: a current JPG or a current failure marker
                // answers at once.
                if (PortadaVigente(rutaPdf, out var fallo) is { } jpg)
                {
                    return jpg;
                }
                if (fallo)
                {
                    return null;
                }

                // Doble chequeo: varias imágenes frías llegan juntas; el que entra después
                // encuentra el JPG o el testigo.
                await GenerandoPortada.WaitAsync();
                try
                {
                    // Checked again inside the semaphore. A request that waited finds the JPG or
                    // the marker written by the one before it and does not render a second time.
                    return PortadaVigente(rutaPdf, out fallo) ?? (fallo ? null : GenerarPortada(rutaPdf));
                }
                finally
                {
                    GenerandoPortada.Release();
                }
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "[CatalogosWeb] Portada '{Archivo}'", archivo ?? "");
                return null;
            }
        }

        /// <summary>
        /// Ruta física del PDF del alias si el archivo es un .pdf seguro dentro de su
        /// carpeta, o null. El alias se limita a [a-z0-9-_] y el nombre no puede escaparse
        /// de la carpeta.
        /// </summary>
        public string ObtenerRutaPdfPublico(string alias, string archivo)
        {
            // The public alias is lowercased like the logged-in one, so "ACME" and "acme" reach
            // the same folder.
            var aliasSeguro = (alias ?? "").Trim().ToLowerInvariant();
            // Only ASCII letters, digits, '-' and '_' pass, which keeps "..", separators and empty
            // values out of Path.Combine.
            if (aliasSeguro.Length == 0 || !aliasSeguro.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            {
                return null;
            }

            var carpeta = Path.Combine(ObtenerRaiz(), aliasSeguro);
            // A missing alias folder returns null instead of being created, so public requests
            // never create folders.
            if (!Directory.Exists(carpeta) || !TryResolverRuta(carpeta, archivo, out var ruta))
            {
                return null;
            }
            return ruta;
        }

        /// <summary>
        /// Sello de la portada: el mtime del JPG contra el del PDF. Si gana el PDF hay que
        /// regenerar; el testigo <see cref="ExtensionSinPortada"/> más nuevo que el PDF marca
        /// un PDF que no se pudo pintar.
        /// </summary>
        private static string PortadaVigente(string rutaPdf, out bool fallo)
        {
            var pdf = new FileInfo(rutaPdf);
            var jpg = new FileInfo(RutaPortada(pdf.DirectoryName, pdf.Name));
            // ">=" treats equal mtimes as current. A PDF replaced later has a newer mtime and
            // invalidates the JPG.
            if (jpg.Exists && jpg.LastWriteTimeUtc >= pdf.LastWriteTimeUtc)
            {
                fallo = false;
                return jpg.FullName;
            }

            var testigo = new FileInfo(Path.ChangeExtension(jpg.FullName, ExtensionSinPortada));
            // A marker only counts if it is not older than the PDF. Replacing a broken PDF with a
            // good one therefore allows another try.
            fallo = testigo.Exists && testigo.LastWriteTimeUtc >= pdf.LastWriteTimeUtc;
            return null;
        }

        private static string GenerarPortada(string rutaPdf)
        {
            var ruta = RutaPortada(Path.GetDirectoryName(rutaPdf), Path.GetFileName(rutaPdf));
            // The portadas subfolder is created on first use, not when the alias folder is
            // created.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            try
            {
                using var origen = System.IO.File.OpenRead(rutaPdf);
                // Rendered at AnchoPortada pixels wide on white, so transparent pages do not
                // become black in a JPEG.
                using var pagina = PDFtoImage.Conversion.ToImage(origen,
                    options: new PDFtoImage.RenderOptions(Width: AnchoPortada,
                        BackgroundColor: SKColors.White));

                using (var datos = pagina.Encode(SKEncodedImageFormat.Jpeg, CalidadPortada))
                using (var salida = System.IO.File.Create(ruta + ".tmp"))
                {
                    datos.SaveTo(salida);
                }
                // Se mueve entero: un JPG a medias no pasa la vigencia.
                System.IO.File.Move(ruta + ".tmp", ruta, overwrite: true);
                return ruta;
            }
            catch (Exception e)
            {
                // Se recuerda el fallo con el testigo para no reintentar el render en cada pedido.
                MyLogger.logger.Warning(e, "[CatalogosWeb] No se pudo dibujar la portada de {Pdf}", rutaPdf);
                // The marker is empty because only its mtime is read. If this write throws, the
                // exception reaches ObtenerPortadaAsync, which logs it and returns null.
                System.IO.File.WriteAllText(Path.ChangeExtension(ruta, ExtensionSinPortada), string.Empty);
                return null;
            }
        }

        /// <summary>Ruta del JPG de portada de un PDF dentro de la subcarpeta de portadas de
        /// la unidad, sin crearla.</summary>
        private static string RutaPortada(string carpeta, string nombrePdf)
        {
            // Example: "Lista 2024.pdf" in carpeta gives carpeta/portadas/Lista 2024.jpg. Two PDFs
            // differing only in extension case would share one cover.
            return Path.Combine(carpeta, SubcarpetaPortadas,
                Path.GetFileNameWithoutExtension(nombrePdf) + ".jpg");
        }

        /// <summary>
        /// Carpeta del alias bajo <see cref="ObtenerRaiz"/>, la crea si falta.
        /// </summary>
        private static string ObtenerCarpetaAlias(string alias)
        {
            var carpeta = Path.Combine(ObtenerRaiz(), alias);
            if (!Directory.Exists(carpeta))
            {
                Directory.CreateDirectory(carpeta);
            }
            return carpeta;
        }

        private bool TryObtenerAlias(out string alias)
        {
            // The alias is trimmed and lowercased, like ObtenerRutaPdfPublico, so uploads and
            // public links use the same folder. A missing user or claim gives "" and false.
            alias = _httpContextAccessor.HttpContext?.User?.GetAlias()?.Trim().ToLowerInvariant() ?? string.Empty;
            return !string.IsNullOrEmpty(alias);
        }

        /// <summary>
        /// Marcas aptas para catálogo web con su nombre, filtradas por el servicio de filtros
        /// del catálogo. Se usa para mapear la marca asociada de cada PDF a su nombre y para
        /// validar la que llega al subir/editar.
        /// </summary>
        private async Task<Dictionary<int, string>> ObtenerMarcasAptasWebAsync()
        {
            var filtros = await _filtrosCatalogoService.ObtenerFiltrosCatalogoAsync(
                rubros: false, subrubros: false, marcas: true);
            // ToDictionary throws if the filter service returns two brands with the same Numero.
            // That fails the whole list, upload or edit request.
            return (filtros.Marcas ?? new List<FiltroOpcionDTO>())
                .ToDictionary(m => m.Numero, m => m.Nombre);
        }

        /// <summary>
        /// Mapea un PDF al DTO público, con sus URLs de vista, portada y descarga versionadas
        /// por la fecha de modificación.
        /// </summary>
        private static CatalogoWebDTO MapearItem(
            string alias, FileInfo fi,
            IReadOnlyDictionary<string, int> asociaciones,
            IReadOnlyDictionary<int, string> marcasAptasWeb)
        {
            int? numeroMarca = null;
            string nombreMarca = null;
            if (asociaciones != null && marcasAptasWeb != null
                && asociaciones.TryGetValue(fi.Name, out var nm)
                && marcasAptasWeb.TryGetValue(nm, out var nombre))
            {
                numeroMarca = nm;
                nombreMarca = nombre;
            }
            // The file name is escaped as one path segment. Example: "Lista A#1.pdf" becomes
            // "Lista%20A%231.pdf".
            var archivoUrl = Uri.EscapeDataString(fi.Name);
            // The UTC mtime ticks act as a cache-busting version, e.g. ?v=638000000000000000. A
            // content replace changes the mtime and so the URLs. A rename alone keeps the mtime,
            // but the URL changes through the name.
            var versionUrl = fi.LastWriteTimeUtc.Ticks;

            return new CatalogoWebDTO
            {
                Archivo = fi.Name,
                Titulo = Path.GetFileNameWithoutExtension(fi.Name),
                Url = $"{RutaPublica}/{Uri.EscapeDataString(alias)}/{archivoUrl}?v={versionUrl}",
                PortadaUrl = $"{RutaPortadas}/{Uri.EscapeDataString(alias)}/{archivoUrl}?v={versionUrl}",
                DescargaUrl = $"{RutaDescargas}/{Uri.EscapeDataString(alias)}/{archivoUrl}?v={versionUrl}",
                Tamano = fi.Length,
                Modificado = fi.LastWriteTime,
                NumeroMarca = numeroMarca,
                NombreMarca = nombreMarca
            };
        }

        /// <summary>
        /// Asociaciones nombre.pdf → numeroMarca de la unidad. Tolerante a faltantes y
        /// JSON corrupto (log + vacío): una asociación perdida deja el catálogo sin marca,
        /// no rompe la pestaña.
        /// </summary>
        private static Dictionary<string, int> LeerAsociaciones(string carpeta)
        {
            var ruta = Path.Combine(carpeta, NombreArchivoAsociaciones);
            if (!System.IO.File.Exists(ruta))
            {
                // Ordinal, so keys match file names exactly, including case, as TryResolverRuta
                // does.
                return new Dictionary<string, int>(StringComparer.Ordinal);
            }

            try
            {
                var json = System.IO.File.ReadAllText(ruta);
                // A file containing "null" deserializes to null and is treated as empty.
                return JsonSerializer.Deserialize<Dictionary<string, int>>(json)
                    ?? new Dictionary<string, int>(StringComparer.Ordinal);
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "[CatalogosWeb] No se pudo leer {Archivo}", ruta);
                return new Dictionary<string, int>(StringComparer.Ordinal);
            }
        }

        /// <summary>Vacío (el último catálogo se borró o se desasoció) borra el archivo.</summary>
        private static void GuardarAsociaciones(string carpeta, Dictionary<string, int> asociaciones)
        {
            var ruta = Path.Combine(carpeta, NombreArchivoAsociaciones);
            // An empty map removes the file instead of writing "{}", so a folder with no brands
            // has no marcas.json.
            if (asociaciones.Count == 0)
            {
                if (System.IO.File.Exists(ruta))
                {
                    System.IO.File.Delete(ruta);
                }
                return;
            }
            System.IO.File.WriteAllText(ruta, JsonSerializer.Serialize(asociaciones, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// El nombre tiene que ser un archivo .pdf directo, sin separadores, y la ruta
        /// resultante debe quedar dentro de la carpeta (GetFullPath vs StartsWith además del
        /// filtro del nombre: en Linux un nombre con backslash es un archivo válido y el
        /// filtro solo no bastaría). El archivo tiene que existir.
        /// </summary>
        private static bool TryResolverRuta(string carpeta, string archivo, out string ruta)
        {
            ruta = string.Empty;
            // Null, empty and whitespace-only names are all rejected before any path work.
            if (string.IsNullOrWhiteSpace(archivo)) return false;

            // The name must equal its own GetFileName. Example: "sub/x.pdf" gives "x.pdf", which
            // differs, so anything with a separator is rejected.
            var nombre = Path.GetFileName(archivo.Trim());
            if (string.IsNullOrEmpty(nombre)
                || !nombre.Equals(archivo.Trim(), StringComparison.Ordinal)
                || !Path.GetExtension(nombre).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var candidata = Path.GetFullPath(Path.Combine(carpeta, nombre));
            // The separator is appended so a sibling folder with the same prefix does not pass.
            // Example: ".../acme2/x.pdf" does not start with ".../acme/".
            if (!candidata.StartsWith(Path.GetFullPath(carpeta) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || !System.IO.File.Exists(candidata))
            {
                return false;
            }

            ruta = candidata;
            return true;
        }

        /// <summary>
        /// Valida y normaliza el título del catálogo: se recibe sin el ".pdf" (lo agrega el
        /// servidor) pero tolera que venga con él; sin puntos ni espacios al final; largo
        /// máximo <see cref="LargoMaximoTitulo"/>; y sin caracteres inválidos para un nombre
        /// de archivo. Null si no se puede.
        /// </summary>
        private static string SanitizarTitulo(string titulo)
        {
            if (string.IsNullOrWhiteSpace(titulo))
                return null;

            var t = titulo.Trim();
            // A trailing ".pdf" in any case is removed once. Example: "Catalogo.PDF" gives
            // "Catalogo", and the server adds ".pdf" again.
            if (t.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                t = t[..^4].Trim();

            // Trailing dots and spaces are dropped. Example: "Lista. ." gives "Lista", which
            // avoids names like "Lista..pdf".
            t = t.TrimEnd('.', ' ');
            // Length is checked after trimming, so 1 to 120 characters are kept, without the
            // extension.
            if (t.Length == 0 || t.Length > LargoMaximoTitulo)
                return null;

            // GetInvalidFileNameChars depends on the platform. On Linux it excludes ':' or '*',
            // even though the edit error message lists them.
            return t.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? t : null;
        }

        /// <summary>"titulo.pdf" si está libre, si no "titulo (2).pdf", "titulo (3).pdf"…</summary>
        private static string ResolverNombreLibre(string carpeta, string titulo)
        {
            var nombre = titulo + ".pdf";
            // At most 998 suffixes are tried, " (2)" to " (999)". If all are taken, the last one
            // is returned anyway, and CreateNew then throws.
            for (var n = 2; System.IO.File.Exists(Path.Combine(carpeta, nombre)) && n < 1000; n++)
            {
                nombre = $"{titulo} ({n}).pdf";
            }
            return nombre;
        }

        private static bool EsFirmaPdf(ReadOnlySpan<byte> cabecera)
        {
            // The length check comes first, so spans shorter than 4 bytes return false instead of
            // going out of range.
            return cabecera.Length >= 4
                   && cabecera[0] == (byte)'%' && cabecera[1] == (byte)'P'
                   && cabecera[2] == (byte)'D' && cabecera[3] == (byte)'F';
        }
    }
}
