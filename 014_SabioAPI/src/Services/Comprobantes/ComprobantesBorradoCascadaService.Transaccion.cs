/*
 * Deletes, or annuls and recovers, a voucher header chosen by table name and entry number. Each
 * method sends the work to a per-table helper inside one explicit transaction. A non-null string,
 * from a helper or from an unsupported table, rolls the transaction back and is returned as the
 * message. Null leads to SaveChangesAsync and then CommitAsync, and the method returns null. Any
 * exception is rolled back, logged with the entry number and returned as text.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Lógica de borrado físico en cascada para cabeceras de comprobante.
    /// Una sola transacción explícita (<c>BeginTransaction</c>); <c>SaveChangesAsync</c> antes de <c>CommitAsync</c>.
    /// </summary>
    public partial class ComprobantesBorradoCascadaService : IComprobantesBorradoCascadaService
    {
        /// <inheritdoc />
        public async Task<string> EliminarAsync(SabioDbContext.SabioDbContext db, string tabla, int asient)
        {
            // The await using disposes the transaction on every exit path, including the early
            // returns after a rollback.
            await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
            try
            {
                string? errT;
                // Each branch sets errT. A helper's result or a fixed message for an unsupported
                // table both count as failure, and only null means the deletion may go ahead.
                switch (tabla)
                {
                    case TablaNoContables:
                        errT = await EliminarNoContableAsync(db, asient);
                        break;
                    case TablaStock:
                        errT = await EliminarStockAsync(db, asient);
                        break;
                    case TablaCancelatorios:
                        errT = await EliminarCancelatorioAsync(db, asient);
                        break;
                    case TablaContables:
                        errT = await EliminarContableAsync(db, asient);
                        break;
                    default:
                        errT = "Eliminación no soportada para este tipo de comprobante.";
                        break;
                }

                // Rolling back here discards whatever the helper changed before it reported the
                // error, so a partial cascade is never committed.
                if (errT != null)
                {
                    await tx.RollbackAsync();
                    return errT;
                }

                // Pending tracked changes are saved inside the open transaction before committing.
                // Reversing these two calls would commit the transaction without those changes.
                await db.SaveChangesAsync();
                await tx.CommitAsync();
                return null;
            }
            catch (Exception ex)
            {
                // This also covers failures thrown by SaveChangesAsync or CommitAsync, so callers
                // get a message instead of an exception.
                await tx.RollbackAsync();
                MyLogger.logger.Error(ex, "ComprobantesBorradoCascadaService.EliminarAsync: asiento {Asiento}", asient);
                return "No se pudo eliminar el comprobante: " + ErrorBaseDatos.Describir(ex);
            }
        }

        /// <inheritdoc />
        public async Task<string> AnularRecuperarAsync(SabioDbContext.SabioDbContext db, string tabla, int asient, bool anular)
        {
            await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
            try
            {
                string? errT;
                // The anular flag goes unchanged to the helpers. Only the accounting and
                // non-accounting tables have a helper here, and the others return a fixed message.
                switch (tabla)
                {
                    case TablaContables:
                        errT = await AnularContableAsync(db, asient, anular);
                        break;
                    case TablaNoContables:
                        errT = await AnularNoContableAsync(db, asient, anular);
                        break;
                    case TablaStock:
                        errT = "Anular movimientos de stock desde esta consulta no está disponible.";
                        break;
                    case TablaCancelatorios:
                        errT = "Use eliminar para cancelatorios.";
                        break;
                    default:
                        errT = "Tabla de comprobante no soportada.";
                        break;
                }

                if (errT != null)
                {
                    await tx.RollbackAsync();
                    return errT;
                }

                // The same save-then-commit order as EliminarAsync applies here.
                await db.SaveChangesAsync();
                await tx.CommitAsync();
                return null;
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                MyLogger.logger.Error(ex, "ComprobantesBorradoCascadaService.AnularRecuperarAsync: asiento {Asiento}", asient);
                return "No se pudo anular o recuperar el comprobante: " + ErrorBaseDatos.Describir(ex);
            }
        }
    }
}
