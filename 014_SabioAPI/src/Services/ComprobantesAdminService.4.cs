using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Seguridad;
using SabioDbContext;
using SabioAPI.Interfaces;
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace SabioAPI.Services
{
    public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
    {
        /// <summary>
        /// Replaces every automatic line of one voucher and business unit with dto.Items; an empty
        /// list leaves none.
        /// </summary>
        public async Task<ComprobanteOpResultDTO> GrabarAutoasientosAsync(AutoasientoSaveDTO dto, CancellationToken cancellationToken = default)
        {
            await using SabioDbContext.SabioDbContext db = SabioPostgresDbContextFactory.CreateForAlternateUse();
            if (dto is null)
            {
                return Fallo(CreateGenericError("No se recibieron datos del autoasiento", null, TopeCircuito));
            }

            await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                var existentes = await db.Autoasiento.AsNoTracking()
                    .Where(a => a.Compro == dto.Compro && a.Unineg == dto.Unineg)
                    .ToListAsync(cancellationToken);

                // Captures each line's default flag before the delete, keyed by tax code and
                // upper-cased type; a null type counts as "D". When several old lines share a key,
                // only the first one's flag is kept.
                var defectoPor = existentes
                    .GroupBy(a => (a.Codimp, Tipo: (a.Tipo ?? "D").ToUpperInvariant()))
                    .ToDictionary(g => g.Key, g => g.First().Defect);

                // ExecuteDeleteAsync runs right away inside the open transaction, not at
                // SaveChanges, so a failure later rolls the delete back too.
                await db.Autoasiento.Where(a => a.Compro == dto.Compro && a.Unineg == dto.Unineg)
                    .ExecuteDeleteAsync(cancellationToken);

                foreach (var item in dto.Items)
                {
                    // Type is cut to its first letter and upper-cased so it matches the keys built
                    // above: "debe" becomes "D", and empty or null becomes "D".
                    var tipo = string.IsNullOrEmpty(item.Tipo) ? "D" : item.Tipo.Substring(0, 1).ToUpperInvariant();
                    // A line with no earlier match gets the default value of Defect's type, so new
                    // lines are never flagged as default.
                    defectoPor.TryGetValue((item.Codimp, tipo), out var defecto);

                    db.Autoasiento.Add(new AutoasientoModel
                    {
                        Unineg = dto.Unineg,
                        Compro = dto.Compro,
                        Codimp = item.Codimp,
                        Tipo = tipo,
                        Cuenta = item.Cuenta,
                        Orden = item.Orden,
                        Cencos = item.Cencos,
                        Defect = defecto
                    });
                }

                await db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                // Logging runs after the commit, so the saved lines stand whatever the log insert
                // does.
                await TryInsertLogAsync(db, PermisoModiAutoasiento,
                    $"Autoasiento {dto.Compro} U.N. {dto.Unineg}: {dto.Items.Count} línea(s)",
                    compro: dto.Compro, cancellationToken);
                return ComprobanteOpResultDTO.Ok(null);
            }
            catch (Exception ex)
            {
                await SafeRollbackAsync(transaction, cancellationToken);
                MyLogger.logger.Error(ex, "GrabarAutoasientosAsync {Compro}", dto.Compro);
                return Fallo(CreateGenericError(
                    $"No se pudo grabar el autoasiento de {dto.Compro}", ex, TopeCircuito));
            }
        }
    }
}
