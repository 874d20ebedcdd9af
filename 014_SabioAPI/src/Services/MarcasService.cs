/*
 * Reads brand rows from a per-company database and maps them to the shared Marca model or to a
 * public DTO. Three methods find the company from the "Alias" claim of the current HTTP user,
 * lowercase it and open a context through the factory. The public listing instead takes the alias
 * as an argument and asks the articles service for image sizes. Every public method catches
 * exceptions, logs them and returns an empty list or null, so callers cannot tell a failure from
 * an empty result.
 */
using Comunes;
using Comunes.Models.Stock;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace SabioAPI.Services
{
    /// <summary>
    /// ImagenSize is the length that the articles service reports for the brand image, or 0 when
    /// there is no image or the lookup failed.
    /// </summary>
    public record MarcaPublicaDTO(int Numero, string Nombre, int NumeroImagen, long ImagenSize);

    public class MarcasService : IMarcasService
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;

        public MarcasService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
        {
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        public async Task<List<Marca>> ObtenerMarcasAsync()
        {
            try
            {
                // A missing HttpContext, user or claim gives a null alias, which is logged and
                // turned into an empty list.
                var aliasClaim = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias");
                var alias = aliasClaim?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerMarcasAsync");
                    return new List<Marca>();
                }

                // The context is disposed when the method exits, after ToListAsync has already
                // materialized the rows.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Only brands flagged for web sale are returned, ordered by name.
                var marcas = await db.Marca.AsNoTracking()
                    .Where(m => m.Vtaweb == true)
                    .OrderBy(m => m.Nombre)
                    .ToListAsync();

                return marcas.Select(ToMarca).ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener las marcas");
                return new List<Marca>();
            }
        }

        /// <summary>
        /// Same flow as ObtenerMarcasAsync but without the Vtaweb filter, so hidden brands are
        /// included.
        /// </summary>
        public async Task<List<Marca>> ObtenerTodasMarcasAsync()
        {
            try
            {
                var aliasClaim = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias");
                var alias = aliasClaim?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerTodasMarcasAsync");
                    return new List<Marca>();
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var marcas = await db.Marca.AsNoTracking()
                    .OrderBy(m => m.Nombre)
                    .ToListAsync();

                return marcas.Select(ToMarca).ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener todas las marcas");
                return new List<Marca>();
            }
        }

        /// <summary>
        /// Only a predicate of the form "Numero = n" is honoured; anything else returns null, for
        /// example "numero=12" looks up brand 12.
        /// </summary>
        public async Task<Marca?> ObtenerMarcaAsync(string where = "")
        {
            try
            {
                // The predicate is checked before the alias so that a bad predicate returns
                // without opening a database context.
                if (!TryParseNumeroIgual(where, out var numero))
                {
                    MyLogger.logger.Warning("ObtenerMarcaAsync: predicado no soportado o vacío: {Where}", where ?? "");
                    return null;
                }

                var aliasClaim = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias");
                var alias = aliasClaim?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerMarcaAsync");
                    return null;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var marca = await db.Marca.AsNoTracking()
                    .FirstOrDefaultAsync(m => m.Numero == numero);

                return marca is null ? null : ToMarca(marca);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener la marca");
                return null;
            }
        }

        /// <summary>
        /// Null columns become empty strings or zeros so that consumers of Marca never see nulls in
        /// these fields.
        /// </summary>
        private static Marca ToMarca(MarcaModel m) => new()
        {
            Numero = m.Numero,
            Nombre = m.Nombre ?? "",
            Observ = m.Observ ?? "",
            Nivel_Destacado = m.Nivel_Destacado ?? 0,
            Imagen = m.Imagen ?? 0
        };

        /// <summary>
        /// The alias comes from the caller, not from a claim, and is not lowercased here; a blank
        /// or whitespace alias returns an empty list.
        /// </summary>
        public async Task<List<MarcaPublicaDTO>> ObtenerMarcasPublicasAsync(string alias, IArticulosService articulosService)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(alias))
                    return new List<MarcaPublicaDTO>();

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // A brand is kept only if it is flagged for web sale and at least one web-sale
                // article with Perfil 1 or 4 has a Modelo belonging to that brand; the nested Any
                // calls stay inside the single query.
                var marcas = await db.Marca.AsNoTracking()
                    .Where(m => m.Vtaweb == true &&
                        db.Articulos.Any(a => a.Vtaweb == true &&
                                              (a.Perfil == 1 || a.Perfil == 4) &&
                                              db.Modelo.Any(mo => mo.Numero == a.Modelo &&
                                                                  mo.Marca == m.Numero)))
                    .OrderBy(m => m.Nombre)
                    .ToListAsync();

                var dtos = new List<MarcaPublicaDTO>(marcas.Count);
                foreach (var m in marcas)
                {
                    int numeroImagen = m.Imagen ?? 0;
                    long size = 0;
                    // Sizes are looked up one image at a time; a failure is logged as a warning
                    // and leaves size 0, so one bad image does not drop the whole list.
                    if (numeroImagen > 0)
                    {
                        try
                        {
                            var (_, length) = await articulosService.LoadObtenerImagenConTamanioAsync(alias, numeroImagen);
                            size = length;
                        }
                        catch (Exception ex)
                        {
                            MyLogger.logger.Warning(ex, "ObtenerMarcasPublicasAsync: no se pudo obtener tamaño imagen {NroImagen} alias {Alias}", numeroImagen, alias);
                        }
                    }
                    dtos.Add(new MarcaPublicaDTO(m.Numero, m.Nombre ?? string.Empty, numeroImagen, size));
                }
                return dtos;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener marcas públicas para alias {Alias}", alias);
                return new List<MarcaPublicaDTO>();
            }
        }

        /// <summary>
        /// The match is case-insensitive and not anchored, so the first "numero = digits" anywhere
        /// in the text wins; digits too large for int make TryParse fail and return false.
        /// </summary>
        private static bool TryParseNumeroIgual(string where, out int numero)
        {
            numero = 0;
            if (string.IsNullOrWhiteSpace(where)) return false;
            var m = Regex.Match(where.Trim(), @"(?i)NUMERO\s*=\s*(\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out numero);
        }
    }
}
