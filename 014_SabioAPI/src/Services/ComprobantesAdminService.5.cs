using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using RalbeTia.Sdk;
using SabioAPI.Agents.Integraciones;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Common;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Data.Common;
using static Agents.ComprobanteRecordatorioComerciales;
using static Agents.PermisosConstants;

namespace SabioAPI.Services
{
    public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
    {
        /// <summary>
        /// Replaces the destination unit's autoasiento lines for compro with copies of the origin
        /// unit's lines. Every failure is returned as an error result, not thrown.
        /// </summary>
        public async Task<ComprobanteOpResultDTO> CopiarAutoasientoUnidadAsync(
            string compro,
            short origen,
            short destino,
            CancellationToken cancellationToken)
        {
            ComprobanteOpResultDTO resultado;

            await using (Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
                await db.Database.BeginTransactionAsync(cancellationToken))
            {
                try
                {
                    // The source lines are read into memory before the target is cleared. When
                    // origen equals destino, the delete removes these same rows and the loop
                    // writes them back.
                    List<AutoasientoModel> lineasOrigen = await db.Autoasiento
                        .AsNoTracking()
                        .Where(a => a.Compro == compro && a.Unineg == origen)
                        .ToListAsync(cancellationToken);

                    // With no source lines the target is left untouched, and the transaction is
                    // disposed without a commit.
                    if (lineasOrigen.Count == 0)
                    {
                        resultado = Fallo(CreateParameterError(
                            $"La unidad de negocio {origen} no tiene autoasiento para {compro}."));
                    }
                    else
                    {
                        // The delete runs at once in the database, outside the change tracker, but
                        // inside this transaction, so a later failure rolls it back and the target
                        // keeps its old lines.
                        await db.Autoasiento
                            .Where(a => a.Compro == compro && a.Unineg == destino)
                            .ExecuteDeleteAsync(cancellationToken);

                        foreach (AutoasientoModel linea in lineasOrigen)
                        {
                            db.Autoasiento.Add(new AutoasientoModel
                            {
                                Unineg = destino,
                                Compro = compro,
                                Codimp = linea.Codimp,
                                Tipo = linea.Tipo,
                                Cuenta = linea.Cuenta,
                                Orden = linea.Orden,
                                Cencos = linea.Cencos,
                                Defect = linea.Defect
                            });
                        }

                        await db.SaveChangesAsync(cancellationToken);
                        await transaction.CommitAsync(cancellationToken);

                        // The log entry is written only after the commit, so it records a copy
                        // that is already stored.
                        await TryInsertLogAsync(
                            db,
                            PermisoModiAutoasiento,
                            $"Autoasiento {compro}: copiado de U.N. {origen} a U.N. {destino} ({lineasOrigen.Count} línea(s))",
                            compro,
                            cancellationToken);

                        resultado = ComprobanteOpResultDTO.Ok(
                            $"Se copiaron {lineasOrigen.Count} línea(s) de la unidad {origen} a la {destino}.");
                    }
                }
                catch (Exception ex)
                {
                    // Undoes both the delete and any inserted lines, so the target is never left
                    // half replaced.
                    await SafeRollbackAsync(transaction, cancellationToken);
                    MyLogger.logger.Error(ex, "CopiarAutoasientoUnidadAsync {Compro}", compro);
                    resultado = Fallo(CreateGenericError($"No se pudo copiar el autoasiento de {compro}", ex, TopeCircuito));
                }
            }

            return resultado;
        }
    }
}
