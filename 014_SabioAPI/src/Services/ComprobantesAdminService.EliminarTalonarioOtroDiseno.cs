/*
 * Deletes a talonario or detaches it from one comprobante inside a single database transaction.
 * The Comproxtal link for the given comprobante is removed, and the talonario row itself is
 * deleted only when no other comprobante still links to it. After commit, the configuration for
 * the resolved alias is invalidated and an audit entry is written.
 */
using Comunes;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using static System.Net.WebRequestMethods;
using static SabioAPI.Services.SistemaConfigService;

namespace SabioAPI.Services;

public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
    private async Task<ComprobanteOpResultDTO> EliminarTalonarioAsync(string clave, short emp, string compro, short numero, CancellationToken cancellationToken)
    {
        await using var db = dbContextFactory.CreateDbContext();

        // The alias is resolved before the transaction opens and is only used after commit, for
        // invalidation.
        var alias = await ObtenerConfiguracionIdConRetryAsync(clave, emp, cancellationToken);

        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // A missing talonario returns not-found before any change; the uncommitted transaction
            // is discarded on disposal.
            var talonario = await db.Talonarios.FirstOrDefaultAsync(t => t.Numero == numero, cancellationToken);
            if (talonario == null)
            {
                return Fallo(CreateNotFoundError($"No existe el talonario {numero}."));
            }

            var vinculo = await db.Comproxtal.FirstOrDefaultAsync(x => x.Compro == compro && x.Talona == numero, cancellationToken);
            if (vinculo != null)
            {
                db.Comproxtal.Remove(vinculo);
            }

            // The removal above is not saved yet, so the filter on Compro excludes it. For
            // example, with links to A and B and compro A, the result is [B] and the talonario is
            // kept.
            var otrosComprobantes = await db.Comproxtal.AsNoTracking()
                .Where(x => x.Talona == numero && x.Compro != compro)
                .Select(x => x.Compro).Distinct().ToListAsync(cancellationToken);
            string mensaje;
            if (otrosComprobantes.Count > 0)
            {
                mensaje = $"El talonario «{talonario.Nombre}» se desvinculó de {compro}; sigue en uso en {string.Join(", ", otrosComprobantes)}.";
            }
            else
            {
                db.Talonarios.Remove(talonario);
                mensaje = $"Talonario «{talonario.Nombre}» eliminado (comprobante {compro}).";
            }

            await db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            // Runs only once the commit has succeeded.
            await _sistemaConfigService.InvalidarConfiguracionAsync(alias);

            // The audit entry records the same message that is returned to the caller.
            await TryInsertLogAsync(db, PermisoElimTalonario, mensaje, numero, cancellationToken);

            return ComprobanteOpResultDTO.Ok(mensaje);
        }
        catch (Exception exc)
        {
            // Any failure before commit, including in SaveChangesAsync, undoes both the unlink and
            // the delete.
            await SafeRollbackAsync(tx, cancellationToken);
            MyLogger.logger.Error(exc, "EliminarTalonarioAsync {Numero}", numero);
            return Fallo(CreateGenericError($"No se pudo eliminar el talonario {numero}", exc, TopeCircuito));
        }
    }
}
