/*
 * Reads, lists, creates, updates and deletes store announcements, plus the category list, in a
 * database chosen per request. Every public method first resolves the company alias from the
 * current user's claims and opens a fresh context for that alias, disposed when the method ends.
 * Each method catches its own exceptions, logs them and returns an empty or failed result instead
 * of throwing. A failure to resolve the alias therefore reaches callers as that fallback result.
 * GrabarAsync both inserts and updates, chosen by the request's Estado.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.TiendaAnuncios;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services
{
    public class TiendaAnunciosService : ITiendaAnunciosService
    {
        /// <summary>
        /// Gives access to the current request's user, whose claims select the database.
        /// </summary>
        private readonly IHttpContextAccessor _ctx;
        /// <summary>
        /// Builds a database context for a given alias; each method creates and disposes its own.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;

        public TiendaAnunciosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory)
        {
            _ctx = httpContextAccessor;
            _dbFactory = sabioDbContextFactory;
        }

        /// <summary>
        /// Returns the lowercased "Alias" claim of the current user. It throws when there is no
        /// HTTP context, no user, no such claim or an empty value. Every caller invokes it inside
        /// its try block, so that exception becomes the caller's fallback result.
        /// </summary>
        private string ObtenerAlias()
        {
            var alias = _ctx.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            if (string.IsNullOrEmpty(alias))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa en TiendaAnunciosService");
                throw new InvalidOperationException("No se pudo identificar la empresa");
            }

            return alias;
        }

        /// <summary>
        /// Filters, counts, orders and pages announcements, returning the page's rows and the total
        /// count before paging. On any error it logs and returns a newly constructed response with
        /// no values set.
        /// </summary>
        public async Task<TiendaAnunciosListadoResponseDTO> ListarAsync(TiendaAnunciosFiltrosDTO filtros)
        {
            try
            {
                var alias = ObtenerAlias();
                using var db = _dbFactory.CreateDbContext(alias);

                IQueryable<Tienda_AnunciosModel> query = db.Tienda_Anuncios.AsNoTracking().AsQueryable();

                if (!string.IsNullOrWhiteSpace(filtros.Busqueda))
                {
                    // Both the search term and the columns are lowercased, so matching ignores
                    // case. A match in either the section title or the text keeps the row.
                    var bus = filtros.Busqueda.ToLower();
                    query = query.Where(a =>
                        (a.Seccion_Titulo != null && a.Seccion_Titulo.ToLower().Contains(bus)) ||
                        (a.Anuncio_Texto != null && a.Anuncio_Texto.ToLower().Contains(bus)));
                }

                if (filtros.Categoria.HasValue)
                {
                    var cat = filtros.Categoria.Value;
                    // Rows with no category are kept under every category filter. For example,
                    // Categoria 5 returns rows whose category is 5 or null.
                    query = query.Where(a => a.Categoria == null || a.Categoria == cat);
                }

                // Counted after the filters but before Skip/Take, so the total covers all matching
                // rows, not just one page.
                var totalRegistros = await query.CountAsync();

                // Pages below 1 become 1, and page sizes below 1 become 20. For example, Pagina 3
                // with 20 per page skips 40 rows and takes 20, and Pagina 0 gives the first page.
                var pagina = filtros.Pagina < 1 ? 1 : filtros.Pagina;
                var tamanio = filtros.RegistrosPorPagina < 1 ? 20 : filtros.RegistrosPorPagina;

                // Rows without a section order sort as order 0, ahead of positive orders. Ties are
                // broken by Numero, which keeps paging stable.
                query = query
                    .OrderBy(a => a.Seccion_Orden ?? 0)
                    .ThenBy(a => a.Numero)
                    .Skip((pagina - 1) * tamanio)
                    .Take(tamanio);

                // The projection returns only whether an image exists, not its bytes. The bytes
                // are sent only by ObtenerDetalleAsync.
                var items = await query
                    .Select(a => new TiendaAnunciosListItemDTO
                    {
                        Numero = a.Numero,
                        SeccionOrden = a.Seccion_Orden,
                        SeccionTitulo = a.Seccion_Titulo,
                        AnuncioTexto = a.Anuncio_Texto,
                        AnuncioLink = a.Anuncio_Link,
                        NuevaVentana = a.Nueva_Ventana,
                        Desde = a.Desde,
                        Hasta = a.Hasta,
                        EsPopup = a.Espopup,
                        Descartable = a.Descartable,
                        TieneImagen = a.Anuncio_Imagen != null && a.Anuncio_Imagen.Length > 0,
                        Categoria = (short?)a.Categoria
                    })
                    .ToListAsync();

                MyLogger.logger.Warning("TiendaAnuncios Listar alias={Alias} totalDb={Total} pagina={Pagina} devueltos={Devueltos} busqueda={Busqueda}",
                    alias, totalRegistros, pagina, items.Count, filtros.Busqueda ?? "");

                return new TiendaAnunciosListadoResponseDTO
                {
                    TotalRegistros = totalRegistros,
                    Items = items
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al listar anuncios de tienda");
                return new TiendaAnunciosListadoResponseDTO();
            }
        }

        /// <summary>
        /// Loads one announcement by number, including its image as Base64. It returns null both
        /// when the number does not exist and when an error occurs.
        /// </summary>
        public async Task<TiendaAnunciosDetalleDTO?> ObtenerDetalleAsync(int numero)
        {
            try
            {
                var alias = ObtenerAlias();
                using var db = _dbFactory.CreateDbContext(alias);

                var anuncio = await db.Tienda_Anuncios
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Numero == numero);

                if (anuncio is null)
                {
                    MyLogger.logger.Warning("Anuncio de tienda no encontrado: {Numero}", numero);
                    return null;
                }

                return new TiendaAnunciosDetalleDTO
                {
                    Numero = anuncio.Numero,
                    SeccionOrden = anuncio.Seccion_Orden,
                    SeccionTitulo = anuncio.Seccion_Titulo,
                    AnuncioTexto = anuncio.Anuncio_Texto,
                    AnuncioImagenBase64 = anuncio.Anuncio_Imagen != null && anuncio.Anuncio_Imagen.Length > 0
                        ? Convert.ToBase64String(anuncio.Anuncio_Imagen)
                        : null,
                    AnuncioLink = anuncio.Anuncio_Link,
                    NuevaVentana = anuncio.Nueva_Ventana,
                    Desde = anuncio.Desde,
                    Hasta = anuncio.Hasta,
                    EsPopup = anuncio.Espopup,
                    Descartable = anuncio.Descartable,
                    Categoria = anuncio.Categoria == null ? (short?)null : (short)anuncio.Categoria.Value
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener detalle del anuncio {Numero}", numero);
                return null;
            }
        }

        /// <summary>
        /// Validates the announcement, then inserts it when Estado is "A" (the default when Estado
        /// is null, compared case-insensitively). Any other Estado updates the row with dto.Numero.
        /// Validation failures return before the alias is resolved or a context is opened.
        /// </summary>
        public async Task<TiendaAnunciosResponseDTO> GrabarAsync(TiendaAnunciosGrabarRequestDTO request)
        {
            try
            {
                var dto = request.Anuncio;
                if (dto is null)
                {
                    return new TiendaAnunciosResponseDTO { Success = false, Error = "Datos del anuncio requeridos." };
                }

                if (string.IsNullOrWhiteSpace(dto.SeccionTitulo))
                {
                    return new TiendaAnunciosResponseDTO { Success = false, Error = "La sección es obligatoria." };
                }

                // A section order is required and must be positive, so null, 0 and negative values
                // are rejected.
                if (!dto.SeccionOrden.HasValue || dto.SeccionOrden.Value <= 0)
                {
                    return new TiendaAnunciosResponseDTO { Success = false, Error = "El orden en sección es obligatorio." };
                }

                var estado = (request.Estado ?? "A").ToUpperInvariant();
                var alias = ObtenerAlias();
                using var db = _dbFactory.CreateDbContext(alias);

                if (estado == "A")
                {
                    // The new number is one more than the current maximum. An empty table gives
                    // null, so the first announcement gets 1; a maximum of 7 gives 8. The client's
                    // Numero is ignored on insert.
                    var ultimo = await db.Tienda_Anuncios.AsNoTracking().MaxAsync(a => (int?)a.Numero);
                    var numero = (ultimo ?? 0) + 1;

                    var entity = new Tienda_AnunciosModel
                    {
                        Numero = numero,
                        Seccion_Orden = dto.SeccionOrden,
                        Seccion_Titulo = dto.SeccionTitulo,
                        Anuncio_Texto = dto.AnuncioTexto,
                        Anuncio_Imagen = dto.AnuncioImagenBase64 is not null
                            ? Convert.FromBase64String(dto.AnuncioImagenBase64)
                            : null,
                        Anuncio_Link = dto.AnuncioLink,
                        Nueva_Ventana = dto.NuevaVentana,
                        Desde = dto.Desde,
                        Hasta = dto.Hasta,
                        Espopup = dto.EsPopup,
                        Descartable = dto.Descartable,
                        Categoria = dto.Categoria == null ? (int?)null : dto.Categoria.Value
                    };

                    db.Tienda_Anuncios.Add(entity);
                    await db.SaveChangesAsync();

                    return new TiendaAnunciosResponseDTO
                    {
                        Success = true,
                        Numero = numero
                    };
                }

                // On update the row is loaded with tracking, so the property changes below are
                // saved by SaveChangesAsync.
                var actual = await db.Tienda_Anuncios.FirstOrDefaultAsync(a => a.Numero == dto.Numero);
                if (actual is null)
                {
                    MyLogger.logger.Warning("Anuncio de tienda no encontrado para modificar: {Numero}", dto.Numero);
                    return new TiendaAnunciosResponseDTO { Success = false, Error = "No se encontró el anuncio a modificar." };
                }

                actual.Seccion_Orden = dto.SeccionOrden;
                actual.Seccion_Titulo = dto.SeccionTitulo;
                actual.Anuncio_Texto = dto.AnuncioTexto;
                // A null image leaves the stored image unchanged. Any non-null string, including
                // an empty one, replaces it with the decoded bytes.
                if (dto.AnuncioImagenBase64 is not null)
                {
                    actual.Anuncio_Imagen = Convert.FromBase64String(dto.AnuncioImagenBase64);
                }
                actual.Anuncio_Link = dto.AnuncioLink;
                actual.Nueva_Ventana = dto.NuevaVentana;
                actual.Desde = dto.Desde;
                actual.Hasta = dto.Hasta;
                actual.Espopup = dto.EsPopup;
                actual.Descartable = dto.Descartable;
                // All other fields, including nulls, overwrite the stored values, so the client
                // must send the complete announcement.
                actual.Categoria = dto.Categoria == null ? (int?)null : dto.Categoria.Value;

                await db.SaveChangesAsync();

                return new TiendaAnunciosResponseDTO
                {
                    Success = true,
                    Numero = dto.Numero
                };
            }
            catch (FormatException ex)
            {
                MyLogger.logger.Error(ex, "Error al procesar la imagen del anuncio {Numero}", request.Anuncio?.Numero);
                return new TiendaAnunciosResponseDTO { Success = false, Error = "La imagen del anuncio no tiene un formato válido." };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al grabar anuncio de tienda {Numero}", request.Anuncio?.Numero);
                return new TiendaAnunciosResponseDTO { Success = false, Error = "No se pudo guardar el anuncio. Intente nuevamente." };
            }
        }

        /// <summary>
        /// Deletes one announcement by number, reporting a failure when it does not exist or the
        /// delete throws.
        /// </summary>
        public async Task<TiendaAnunciosResponseDTO> EliminarAsync(int numero)
        {
            try
            {
                var alias = ObtenerAlias();
                using var db = _dbFactory.CreateDbContext(alias);

                var actual = await db.Tienda_Anuncios.FirstOrDefaultAsync(a => a.Numero == numero);
                if (actual is null)
                {
                    MyLogger.logger.Warning("Anuncio de tienda no encontrado para eliminar: {Numero}", numero);
                    return new TiendaAnunciosResponseDTO { Success = false, Error = "No se encontró el anuncio a eliminar." };
                }

                // The row must be loaded first, because Remove needs a tracked entity.
                db.Tienda_Anuncios.Remove(actual);
                await db.SaveChangesAsync();

                return new TiendaAnunciosResponseDTO
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar anuncio de tienda {Numero}", numero);
                return new TiendaAnunciosResponseDTO { Success = false, Error = "No se pudo eliminar el anuncio. Intente nuevamente." };
            }
        }

        /// <summary>
        /// Returns every category ordered by name, for use as filter options. A null name becomes
        /// an empty string, and any error returns an empty list.
        /// </summary>
        public async Task<List<FiltroOpcionDTO>> ListarCategoriasAsync()
        {
            try
            {
                var alias = ObtenerAlias();
                using var db = _dbFactory.CreateDbContext(alias);

                var lista = await db.Categorias
                    .AsNoTracking()
                    .OrderBy(c => c.Nombre)
                    .Select(c => new FiltroOpcionDTO
                    {
                        Numero = c.Numero,
                        Nombre = c.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                return lista;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al listar categorías para anuncios");
                return new List<FiltroOpcionDTO>();
            }
        }
    }
}
