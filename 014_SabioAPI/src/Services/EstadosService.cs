/*
 * Builds a number-to-name lookup of the Estadosnocon rows for the company given by the caller's
 * "Alias" claim, lowercased. The alias picks the database context, and rows are read without
 * tracking and ordered by Nombre. Each row's Numero becomes a text key. A missing alias or any
 * exception is logged and returns an empty dictionary, so callers cannot tell a failure from an
 * empty table.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services
{
    /// <summary>
    /// Servicio de estados. Lee la tabla Estadosnocon del esquema de la empresa
    /// del token y devuelve un diccionario Numero (string) -> Nombre para los
    /// flags/chips de la UI.
    /// </summary>
    public class EstadosService : IEstadosService
    {
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;

        public EstadosService(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory)
        {
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>> ObtenerEstadosAsync()
        {
            try
            {
                string? alias = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                {
                    Comunes.MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerEstadosAsync");
                    return new System.Collections.Generic.Dictionary<string, string>();
                }

                // The context is disposed when the method returns, after ToListAsync has already
                // loaded all rows into memory.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var estados = await db.Estadosnocon
                    .AsNoTracking()
                    .OrderBy(e => e.Nombre)
                    .Select(e => new QuataTia.DTOs.NumeroNombre<short, string>(e.Numero, e.Nombre))
                    .ToListAsync();

                var dic = new System.Collections.Generic.Dictionary<string, string>();
                foreach (var e in estados)
                    dic.Add(e.Numero.ToString(), e.Nombre ?? "");

                return dic;
            }
            catch (System.Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error al obtener los estados");
                return new System.Collections.Generic.Dictionary<string, string>();
            }
        }
    }
}
