/*
 * Deletes a manual accounting entry linked to cash movements, returning every failure as an
 * unsuccessful ResponseModelDTO instead of throwing. Checks run in order: company alias, entry
 * number, header existence and type, a link to the requested turn, permission on every register
 * linked to the entry, and no Movcontables row using it. Only then are the Asixcaja links,
 * Detasientos lines and Asientos header removed in one transaction.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using System.Data.Common;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        public async Task<ResponseModelDTO> EliminarMovimientoAsync(CajasEliminarMovimientoRequestDTO request)
        {
            ResponseModelDTO rsp = new();
            // The alias picks which company database the context factory opens, so without it
            // nothing can be looked up.
            string alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                rsp.Success = false;
                rsp.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return rsp;
            }

            // Zero or negative entry numbers are rejected before any database work.
            if (request.Asiento <= 0)
            {
                rsp.Success = false;
                rsp.Error = CreateParameterError("Seleccione un registro para eliminar.");
                return rsp;
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

                AsientosModel? cabecera = await db.Asientos.FirstOrDefaultAsync(a => a.Numero == request.Asiento);
                if (cabecera == null)
                {
                    rsp.Success = false;
                    rsp.Error = CreateNotFoundError("No se pudo validar el asiento.");
                    return rsp;
                }

                if (cabecera.Tipo != 2)   // 2 = manual
                {
                    rsp.Success = false;
                    rsp.Error = CreateParameterError("Este asiento no es manual, por lo tanto no se puede eliminar desde aquí.");
                    return rsp;
                }

                // Registers are found by joining Asixcaja to Movcajas on Nromov. A NroTurno of
                // zero or less skips the turn filter, so any link counts; NroTurno 7 keeps only
                // links whose Nromov is 7.
                var cajasAsiento = await db.Asixcaja.AsNoTracking()
                    .Join(db.Movcajas.AsNoTracking(),
                          ax => ax.Nromov,
                          mc => mc.Nromov,
                          (ax, mc) => new { ax, mc })
                    .Where(x => x.ax.Asient == request.Asiento
                             && (request.NroTurno <= 0 || x.ax.Nromov == request.NroTurno))
                    .Select(x => x.mc.Nrocaj)
                    .Distinct()
                    .ToListAsync();

                if (cajasAsiento.Count == 0)
                {
                    rsp.Success = false;
                    rsp.Error = CreateParameterError("El asiento no es un movimiento de este turno de caja.");
                    return rsp;
                }

                // This query drops the turn filter, so permission is checked on every register the
                // entry touches, not just the requested turn. The first register without
                // permission ends the call.
                var cajasTodas = await db.Asixcaja.AsNoTracking()
                    .Join(db.Movcajas.AsNoTracking(),
                          ax => ax.Nromov,
                          mc => mc.Nromov,
                          (ax, mc) => new { ax, mc })
                    .Where(x => x.ax.Asient == request.Asiento)
                    .Select(x => x.mc.Nrocaj)
                    .Distinct()
                    .ToListAsync();
                foreach (short nrocaj in cajasTodas)
                {
                    if (!await _sistemaConfigService.TienePermisoCajaAsync(alias, nrocaj))
                    {
                        rsp.Success = false;
                        rsp.Error = CreateUnauthorizedError("No tiene permiso para dicha caja.");
                        return rsp;
                    }
                }

                // Any Movcontables row that points at this entry blocks the deletion.
                bool enUso = await db.Movcontables.AsNoTracking().AnyAsync(m => m.Asient == request.Asiento);
                if (enUso)
                {
                    rsp.Success = false;
                    rsp.Error = CreateParameterError("No se pudo eliminar este asiento. Es probable que esté en uso.");
                    return rsp;
                }

                // These queries leave out AsNoTracking, so the context tracks the loaded rows and
                // can delete them.
                List<AsixcajaModel> vinculos = await db.Asixcaja
                    .Where(a => a.Asient == request.Asiento)
                    .ToListAsync();
                List<DetasientosModel> renglones = await db.Detasientos
                    .Where(d => d.Numero == request.Asiento)
                    .ToListAsync();

                // The execution strategy runs the whole transaction as one unit, so a retry
                // repeats the begin, remove, save and commit together.
                var strategy = db.Database.CreateExecutionStrategy();
                await strategy.ExecuteAsync(async () =>
                {
                    await using var trx = await db.Database.BeginTransactionAsync();

                    // Dependent rows are removed before the header, and a single SaveChanges call
                    // writes all three removals.
                    if (vinculos.Count > 0)
                        db.Asixcaja.RemoveRange(vinculos);
                    if (renglones.Count > 0)
                        db.Detasientos.RemoveRange(renglones);
                    if (cabecera != null)
                        db.Asientos.Remove(cabecera);

                    await db.SaveChangesAsync();
                    // If saving throws, the transaction is disposed without a commit, so nothing
                    // is deleted and the catch below handles the error.
                    await trx.CommitAsync();
                });

                rsp.Success = true;
                return rsp;
            }
            catch (Exception ex)
            {
                // The log records the entry number. The caller gets the same "in use" message as
                // the explicit check, with a 500 status.
                MyLogger.logger.Error(ex,
                    "CajasService.EliminarMovimientoAsync asiento {Asi}", request.Asiento);
                rsp.Success = false;
                rsp.Error = CreateGenericError("No se pudo eliminar este asiento. Es probable que esté en uso.", null, 500);
                return rsp;
            }
        }
    }
}
