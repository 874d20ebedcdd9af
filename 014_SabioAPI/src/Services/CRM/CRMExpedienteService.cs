/*
 * Sets the commercial state on an account's record, creating the Crm_Expediente row when the
 * account has none yet. The method follows the same pattern as the other CRM services: it resolves
 * the user alias from the HTTP context, opens a context for it, and returns false without touching
 * the database when the alias is missing. Errors are logged with the account and state and then
 * rethrown.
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
    public class CRMExpedienteService : ICRMExpedienteService
    {
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CRMExpedienteService(
            ISabioDbContextFactory dbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Upserts by dto.Cuenta; if several rows share the account, only the first one returned is
        /// updated.
        /// </summary>
        public async Task<bool> ModificarEstadoComercialAsync(ModificarEstadoComercialExpedienteRequestDTO dto)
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
                
                // Buscar o crear el registro en Crm_Expediente
                var expediente = await context.Crm_Expediente
                    .FirstOrDefaultAsync(e => e.Cuenta == dto.Cuenta);

                if (expediente == null)
                {
                    // Crear nuevo registro
                    expediente = new Crm_ExpedienteModel
                    {
                        Cuenta = dto.Cuenta,
                        Estado = dto.Estado,
                        Descripcion = dto.Descripcion
                    };
                    context.Crm_Expediente.Add(expediente);
                }
                else
                {
                    // Actualizar registro existente
                    expediente.Estado = dto.Estado;
                    // On update a null Descripcion keeps the stored text, while on insert it is
                    // copied as is, so a new record may start with a null description.
                    if (dto.Descripcion != null)
                    {
                        expediente.Descripcion = dto.Descripcion;
                    }
                }

                var result = await context.SaveChangesAsync();

                if (result > 0)
                {
                    return true;
                }

                // False here means nothing was written, for example when the same Estado and
                // Descripcion are sent again; unlike the other services, this path logs nothing.
                return false;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar estado comercial: Cuenta={Cuenta}, Estado={Estado}", 
                    dto.Cuenta, dto.Estado);
                throw;
            }
        }
    }
}
