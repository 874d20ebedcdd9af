using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Data.Common;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Interceptor de EF que avisa que un grabado pudo cambiar descuentos y fue confirmado,
/// para que se borre la caché correspondiente (descuentos pesados). No interviene en el
/// grabado mismo, solo avisa antes y cuando el grabado terminó y la transacción se confirmó —
/// nunca sobre un cambio que finalmente se deshizo. Si dentro de un mismo grabado cambiaron
/// varias cosas, la pérdida la evita la clave que cambia en cada borrado (ver
/// PrecioServiceCacheBase.GetOrCreateAsync). Web y API usan cada uno su propia caché, separada
/// por base de datos, así que cada uno registra este interceptor en sus propias pruebas.
/// Se registra aparte de los otros interceptores de la propiedad.
/// </summary>
public sealed class DescuentosEnCacheInterceptor :
    ISaveChangesInterceptor, IDbTransactionInterceptor
{
    /// <summary>
    /// One instance holds _prefijo between the saving and saved callbacks, so it must not be shared
    /// across concurrent contexts.
    /// </summary>
    private readonly ICacheService _cache;
    // El prefijo de la base se anota al llegar el guardado, mientras todavía está el
    // seguimiento de los cambios; después de la respuesta ya no está.
    private string? _prefijo;

    public DescuentosEnCacheInterceptor(ICacheService cache) => _cache = cache;

    public InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        Revisar(eventData.Context);
        return result;
    }

    public ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Revisar(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        Borrar(eventData.Context);
        return result;
    }

    public async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        await BorrarAsync(eventData.Context);
        return result;
    }

    /// <summary>
    /// After a commit, the pending prefix is cleared. The null context means no open transaction is
    /// seen, so the prefix is reset.
    /// </summary>
    public void TransactionCommitted(System.Data.Common.DbTransaction transaction, TransactionEndEventData eventData)
        => Borrar(null);                                   // la fila de Databases no usa transacción

    public Task TransactionCommittedAsync(System.Data.Common.DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
        => BorrarAsync(null);

    // Un cambio deshecho (rollback) no alcanzó a modificar los datos: se olvida sin borrar nada.
    public void TransactionRolledBack(System.Data.Common.DbTransaction transaction, TransactionEndEventData eventData)
        => _prefijo = null;

    public Task TransactionRolledBackAsync(System.Data.Common.DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    { _prefijo = null; return Task.CompletedTask; }

    private void Revisar(DbContext? db)
    {
        // Once a prefix is recorded it is kept; later saves in the same transaction do not
        // recompute it.
        if (db is null || _prefijo is not null) return;
        // "is ... or ..." binds tighter than "&&", so the entity-type check applies only to
        // Deleted entries.
        if (db.ChangeTracker.Entries().Any(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted
                                                  && e.Entity is SabioDbContext.Descuentos_X_VtaModel or SabioDbContext.Tipos_DescuentosModel))
            _prefijo = PreciosService.PrefijoDescuentos(db);
    }

    private void Borrar(DbContext? db)
    {
        // The synchronous save path blocks on the async cache removal.
        BorrarAsync(db).GetAwaiter().GetResult();
    }

    private async Task BorrarAsync(DbContext? db)
    {
        var prefijo = _prefijo;
        if (prefijo is null) return;

        // The cache is cleared before the pending prefix is reset, so a failed removal leaves the
        // prefix set for a retry.
        await _cache.RemoveByPrefixAsync(prefijo);

        // Si quedó abierta una transacción (cambios en varias etapas dentro de la misma
        // API) puede todavía deshacerse: queda anotado hasta que se confirme.
        if (db?.Database.CurrentTransaction is null) _prefijo = null;
    }
}
