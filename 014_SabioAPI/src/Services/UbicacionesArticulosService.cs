/*
 * Reads every article location row of the caller's company and returns the rows as DTOs inside a
 * response that carries either a success flag or an error. The company is taken from the
 * lower-cased "Alias" claim of the current HTTP user, and that alias also selects the database the
 * factory opens. Without an alias the method answers unauthorized and opens no database. Rows are
 * read untracked and ordered and projected inside the query. Any exception is logged with the
 * alias and returned as a generic error, not thrown.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.UbicacionesArticulos;
using SabioAPI.Interfaces;

namespace SabioAPI.Services
{
    /// <summary>
    /// Las ubicaciones de los artículos (UBICACIONES_ART) de la empresa de la sesión, todas, sin filtro.
    /// </summary>
    public class UbicacionesArticulosService : ServiceErrorBase, IUbicacionesArticulosService
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;

        public UbicacionesArticulosService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
        {
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        public async Task<ObtenerUbicacionesArticulosResponseDTO> ObtenerUbicacionesArticulosAsync()
        {
            // The alias is null when there is no HTTP context, no Alias claim or a null claim
            // value. Lower-casing means "EmpA" and "empa" reach the factory as the same alias.
            var alias = _contextAccessor.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
                return new ObtenerUbicacionesArticulosResponseDTO { Success = false, Error = CreateUnauthorizedError() };

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // Ties in Orden are broken by Numero. A null Picking or Sinctrl stays null in the
                // DTO instead of turning into 0.
                var ubicaciones = await db.Ubicaciones_Art.AsNoTracking()
                    .OrderBy(u => u.Orden).ThenBy(u => u.Numero)
                    .Select(u => new UbicacionArticuloDTO
                    {
                        Numero = u.Numero,
                        Nombre = u.Nombre,
                        Codigo = u.Codigo,
                        Orden = u.Orden,
                        Capaci = (int?)u.Capaci,
                        // Los indicadores del DTO son 0/1.
                        Picking = u.Picking == null ? null : (short?)(u.Picking.Value ? 1 : 0),
                        Fila = u.Fila,
                        Columna = u.Columna,
                        Altura = u.Altura,
                        Hilo = u.Hilo,
                        Ancho = (int?)u.Ancho,
                        Alto = (int?)u.Alto,
                        Fondo = (int?)u.Fondo,
                        SinCtrl = u.Sinctrl == null ? null : (short?)(u.Sinctrl.Value ? 1 : 0),
                        Sinuso = u.Sinuso,
                    })
                    .ToListAsync();
                // A table with no rows still gives Success = true, with an empty list.
                return new ObtenerUbicacionesArticulosResponseDTO { Success = true, UbicacionesArticulos = ubicaciones };
            }
            catch (Exception ex)
            {
                // The alias goes to the log as a structured property. The caller gets only the
                // generic message and whatever CreateGenericError builds from the exception.
                MyLogger.logger.Error(ex, "No se pudieron leer las ubicaciones de artículos de {Alias}", alias);
                return new ObtenerUbicacionesArticulosResponseDTO { Success = false, Error = CreateGenericError("No se pudieron leer las ubicaciones de artículos.", ex) };
            }
        }
    }
}
