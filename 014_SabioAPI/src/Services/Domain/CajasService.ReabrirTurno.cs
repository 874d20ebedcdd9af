/*
 * Reopens a closed cash-register shift for the company identified by the current alias. Before
 * touching data it checks the alias and permissions: the caller needs the close permission, and
 * must also be a supervisor or hold the permission to open another user's register. Inside one
 * database context it loads the shift, checks access to its register, and requires that the shift
 * is closed and that the register has no other open shift. It then clears the closing fields,
 * saves, and appends an event log entry. Failures come back as errors in the returned response,
 * and exceptions are logged and turned into a generic error.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.SemanticKernel;
using Newtonsoft.Json;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        public async Task<ResponseModelDTO> ReabrirTurnoAsync(CajasReabrirRequestDTO request)
        {
            ResponseModelDTO response = new ResponseModelDTO();

            string alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa.");
                return response;
            }

            // These checks run before any database context is created, so an unknown company or a
            // missing permission never reaches the data.
            if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoCerrar))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateUnauthorizedError("No tiene permiso para cerrar cajas.");
                return response;
            }

            // Either condition is enough: a supervisor does not need the open-another permission.
            if (!await _sistemaConfigService.EsUsuarioSupervisorAsync(alias)
                && !await _sistemaConfigService.TienePermisoAsync(alias, PermisoAbrirOtro))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateUnauthorizedError("No tiene permiso para reabrir cajas.");
                return response;
            }

            try
            {
                using (SabioDbContext.SabioDbContext context = this._sabioDbContextFactory.CreateDbContext(alias))
                {
                    MovcajasModel? turno = await context.Movcajas
                        .FirstOrDefaultAsync(m => m.Nromov == request.NroTurno);

                    if (turno == null)
                    {
                        response.Success = false;
                        response.Error = ServiceErrorBase.CreateNotFoundError("No se encontró el turno de caja.");
                        return response;
                    }

                    if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, turno.Nrocaj))
                    {
                        response.Success = false;
                        response.Error = ServiceErrorBase.CreateUnauthorizedError("No tiene permiso para dicha caja.");
                        return response;
                    }

                    // A null closing date marks an open shift, so only closed shifts can be
                    // reopened.
                    if (turno.Feccie == null)
                    {
                        response.Success = false;
                        response.Error = ServiceErrorBase.CreateParameterError("El turno todavía está abierto.");
                        return response;
                    }

                    // The loaded shift is closed, so it cannot match this query. Any match is a
                    // different open shift on the same register, which would leave two open shifts
                    // at once.
                    bool cajaConTurnoAbierto = await context.Movcajas.AsNoTracking()
                        .AnyAsync(m => m.Nrocaj == turno.Nrocaj && m.Feccie == null);

                    if (cajaConTurnoAbierto)
                    {
                        response.Success = false;
                        response.Error = ServiceErrorBase.CreateParameterError("Esa caja ya tiene un turno abierto.");
                        return response;
                    }

                    // Clearing the closing date and time makes this shift the register's open one
                    // again. The cash count is reset to 0 so it can be recorded again at the next
                    // close.
                    turno.Feccie = null;
                    turno.Horcie = null;
                    turno.Arqueo = 0;
                    // The save happens before the log call. If logging then throws, the catch
                    // returns the generic error even though the shift is already reopened.
                    await context.SaveChangesAsync();

                    string? nombreCaja = await context.Cajas.AsNoTracking()
                        .Where(c => c.Numero == turno.Nrocaj)
                        .Select(c => c.Nombre)
                        .FirstOrDefaultAsync();

                    // The entry is logged under the open-permission code. If no register row
                    // matches, the name is null and the message shows empty parentheses.
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        context,
                        GetUsuarioInterno(),
                        PermisoAbrir,
                        $"Turno ({turno.Nromov}) de caja ({nombreCaja}) reabierto",
                        turno.Nromov);
                }

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CajasService.ReabrirTurnoAsync turno {Turno}", request.NroTurno);
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError(
                    "No se pudo completar la reapertura de la caja.");
                return response;
            }
        }

        /// <summary>
        /// These are payment categories for cash registers, numbered explicitly from 0 to 5.
        /// </summary>
        private enum RubroCaja
        {
            Efectivo = 0,
            ChequeTerceros = 1,
            ChequePropio = 2,
            Cupon = 3,
            Transferencia = 4,
            CtaCte = 5,
        }
    }
}
