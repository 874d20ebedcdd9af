/*
 * Ties the outcome of the ERP transaction to the changes collected by TiendanubeCambiosErp: a
 * commit sends them on through Confirmar, and a rollback clears them through Descartar.
 */
using System.Data.Common;

using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Confirma o desecha lo juntado por <see cref="TiendanubeCambiosErp"/> según
/// termine la transacción del grabado.
/// </summary>
public sealed class TiendanubeConfirmacionErp : DbTransactionInterceptor
{
    /// <summary>
    /// This must be the same instance that is registered as the save interceptor, because the
    /// collected sets live inside it.
    /// </summary>
    private TiendanubeCambiosErp _cambios;

    public TiendanubeConfirmacionErp(TiendanubeCambiosErp cambios)
    {
        _cambios = cambios;
    }

    public override void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData)
    {
        // Confirmar logs its own exceptions instead of throwing, so a failed enqueue never breaks
        // a transaction that has already committed.
        _cambios.Confirmar();
    }

    public override Task TransactionCommittedAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        _cambios.Confirmar();
        return Task.CompletedTask;
    }

    public override void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData)
    {
        // Clearing here keeps a later commit from sending changes that were rolled back.
        _cambios.Descartar();
    }

    public override Task TransactionRolledBackAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        _cambios.Descartar();
        return Task.CompletedTask;
    }
}
