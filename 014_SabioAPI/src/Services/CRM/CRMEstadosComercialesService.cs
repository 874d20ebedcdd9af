/*
 * Manages the commercial states catalogue (Crm_Estados_Comerciales) with list, lookup, create,
 * rename and delete operations keyed by Numero. Each method reads an alias from the current HTTP
 * user, opens a fresh database context for that alias and disposes it when the method ends, so no
 * context is shared between calls. A missing alias is logged as a warning and answered with an
 * empty list, null or false instead of an exception. Other failures are logged as errors and
 * rethrown, except that a foreign-key failure on delete becomes an InvalidOperationException.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public class CRMEstadosComercialesService : ICRMEstadosComercialesService
    {
        /// <summary>
        /// Opens a context per alias; the service keeps no context of its own between calls.
        /// </summary>
        private readonly ISabioDbContextFactory _dbContextFactory;
        /// <summary>
        /// Source of the authenticated user whose alias selects the database each method works on.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CRMEstadosComercialesService(
            ISabioDbContextFactory dbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Returns every state sorted by Numero ascending. An empty list means either that there
        /// was no alias or that the table is empty, and callers cannot tell these apart from the
        /// result.
        /// </summary>
        public async Task<List<Crm_Estados_ComercialesModel>> ObtenerTodosAsync()
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return new List<Crm_Estados_ComercialesModel>();
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                return await context.Crm_Estados_Comerciales
                    .OrderBy(e => e.Numero)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener todos los estados comerciales");
                throw;
            }
        }

        /// <summary>
        /// Matches the id against Numero. Null comes back both when the alias is missing and when
        /// no row matches; only the second case logs the requested ID.
        /// </summary>
        public async Task<Crm_Estados_ComercialesModel?> ObtenerPorIdAsync(int id)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return null;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var entity = await context.Crm_Estados_Comerciales
                    .FirstOrDefaultAsync(e => e.Numero == id);

                if (entity == null)
                {
                    MyLogger.logger.Warning("No se encontró el estado comercial con ID: {Id}", id);
                }

                return entity;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener el estado comercial con ID: {Id}", id);
                throw;
            }
        }

        /// <summary>
        /// Only Nombre comes from the caller. Numero is the current maximum plus one, or 1 when
        /// the table is empty.
        /// </summary>
        public async Task<bool> CrearAsync(CrearEstadoComercialRequestDTO dto)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                // The cast to int? makes MaxAsync yield null on an empty table instead of
                // throwing, so ?? 0 gives Numero 1; with existing numbers 1, 2 and 5 the new row
                // gets 6.
                var entity = new Crm_Estados_ComercialesModel
                {
                    Numero = (await context.Crm_Estados_Comerciales.MaxAsync(e => (int?)e.Numero) ?? 0) + 1,
                    Nombre = dto.Nombre
                };

                context.Crm_Estados_Comerciales.Add(entity);
                // SaveChangesAsync reports the number of rows written, and anything above zero
                // counts as success.
                var result = await context.SaveChangesAsync();

                if (result > 0)
                {
                    return true;
                }

                MyLogger.logger.Warning("No se pudo crear el estado comercial: {Nombre}", dto.Nombre);
                return false;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al crear el estado comercial: {Nombre}", dto.Nombre);
                throw;
            }
        }

        /// <summary>
        /// Renames the state whose Numero matches dto.Numero; Numero itself is never changed here.
        /// </summary>
        public async Task<bool> ModificarAsync(ModificarEstadoComercialRequestDTO dto)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var entity = await context.Crm_Estados_Comerciales
                    .FirstOrDefaultAsync(e => e.Numero == dto.Numero);

                if (entity == null)
                {
                    MyLogger.logger.Warning("No se encontró el estado comercial con ID: {Id}", dto.Numero);
                    return false;
                }

                entity.Nombre = dto.Nombre;

                // If Nombre already equals the stored value, change tracking finds nothing to
                // write, SaveChangesAsync returns 0 and the method returns false with a warning
                // even though the row exists.
                var result = await context.SaveChangesAsync();

                if (result > 0)
                {
                    return true;
                }

                MyLogger.logger.Warning("No se realizaron cambios al estado comercial con ID: {Id}", dto.Numero);
                return false;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar el estado comercial con ID: {Id}", dto.Numero);
                throw;
            }
        }

        /// <summary>
        /// Removes the state with the given Numero, returning false when there is no alias, no
        /// matching row or nothing was written.
        /// </summary>
        public async Task<bool> EliminarAsync(int id)
        {
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("No se pudo obtener el alias del usuario autenticado");
                    return false;
                }

                using var context = _dbContextFactory.CreateDbContext(alias);
                var entity = await context.Crm_Estados_Comerciales
                    .FirstOrDefaultAsync(e => e.Numero == id);

                if (entity == null)
                {
                    MyLogger.logger.Warning("No se encontró el estado comercial con ID: {Id}", id);
                    return false;
                }

                context.Crm_Estados_Comerciales.Remove(entity);

                // The inner try wraps only the save, so a foreign-key failure, recognised by
                // either of two fragments in the inner exception message, is turned into an
                // InvalidOperationException that keeps the original as its inner exception.
                try
                {
                    var result = await context.SaveChangesAsync();

                    if (result > 0)
                    {
                        return true;
                    }

                    return false;
                }
                catch (DbUpdateException ex) when (
                    ex.InnerException?.Message.Contains("violation of FOREIGN KEY constraint") == true ||
                    ex.InnerException?.Message.Contains("foreign key constraint fails") == true)
                {
                    MyLogger.logger.Warning("Intento de eliminar estado comercial en uso: ID {Id}", id);
                    // Callers can catch this type to report that the state is still referenced by
                    // other rows.
                    throw new InvalidOperationException("El registro se encuentra en uso", ex);
                }
            }
            catch (InvalidOperationException)
            {
                // Rethrown ahead of the general handler so the in-use case stays a warning instead
                // of also being logged as an error.
                throw;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar el estado comercial con ID: {Id}", id);
                throw;
            }
        }
    }
}
