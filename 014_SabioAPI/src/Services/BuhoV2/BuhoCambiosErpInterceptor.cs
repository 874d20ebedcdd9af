using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Interceptor de EF Core: detecta los saves que tocan las tablas vivas del
/// ERP (recepciones, remitos) y le avisa a los Buhos de esa empresa que
/// recarguen sus pendientes — así no hace falta ningún trigger.
/// Tiene estado propio: marca en SavingChanges y avisa en SavedChanges
/// (sync y async); en un save fallido no avisa.
/// </summary>
public sealed class BuhoCambiosErpInterceptor : SaveChangesInterceptor
{
    private readonly IBuhoEnVivo enVivo;
    private readonly string alias;
    /// <summary>
    /// Set when a tracked ERP movement entity is added, modified or deleted; one instance therefore
    /// must not be shared across contexts that save concurrently.
    /// </summary>
    private bool _cambia;

    public BuhoCambiosErpInterceptor(IBuhoEnVivo enVivo, string alias)
    {
        this.enVivo = enVivo;
        this.alias = alias;
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Revisar(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Revisar(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        Avisar();
        return base.SavedChanges(eventData, result);
    }

    public override ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result,
        CancellationToken cancellationToken = default)
    {
        Avisar();
        return base.SavedChangesAsync(eventData, result, cancellationToken);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        _cambia = false; // el save abortó: no avisamos
        base.SaveChangesFailed(eventData);
    }

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        _cambia = false;
        return base.SaveChangesFailedAsync(eventData, cancellationToken);
    }

    private void Revisar(DbContext? db)
    {
        // Sin nadie mirando no se escanea nada: sin suscriptores el push
        // sería no-op, así que no hay nada que perder.
        if (db is null || _cambia || !BuhoCambiosErp.HayEquipos(enVivo, alias))
            return;
        foreach (EntityEntry e in db.ChangeTracker.Entries())
        {
            if (e.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
                continue;
            // Movimientos no contables, contables y de artículos, con sus
            // detalles: cualquiera de ellos cuenta como cambio.
            if (e.Entity is MovnocontablesModel or DetmovnoconartModel
                         or MovcontablesModel or DetmovcontablesModel
                         or Mov_ArticulosModel or Det_Mov_ArticulosModel)
            {
                // Once one match is found the scan stops; later saves skip the scan until the flag
                // is cleared by a push or a failure.
                _cambia = true;
                return;
            }
        }
    }

    // El debounce por empresa lo hace BuhoCambiosErp: varios saves seguidos
    // terminan en un solo push.
    private void Avisar()
    {
        if (!_cambia)
            return;
        // Cleared before publishing so that the next save on this context starts unmarked.
        _cambia = false;
        BuhoCambiosErp.Avisar(enVivo, alias);
    }
}

/// <summary>Debounce del aviso en vivo, por empresa.</summary>
internal static class BuhoCambiosErp
{
    private static readonly TimeSpan Ventana = TimeSpan.FromSeconds(1.5);
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> Programados =
        new(StringComparer.OrdinalIgnoreCase);

    internal static bool HayEquipos(IBuhoEnVivo enVivo, string alias) => enVivo.HaySuscriptos(alias);

    internal static void Avisar(IBuhoEnVivo enVivo, string alias)
    {
        // Only one delayed push per alias at a time; saves within the 1.5 s window collapse into
        // it, and the alias comparison ignores case.
        if (!Programados.TryAdd(alias, 0))
            return; // ya hay uno en camino
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(Ventana); }
            finally { Programados.TryRemove(alias, out _); }
            // Runs after the key is removed, so a save landing now schedules another push instead
            // of being lost.
            BuhoProactivoService.OlvidarReposiciones(alias);
            enVivo.Publicar(alias, new EventoPedidoBuhoDTO { Tipo = "actividad" });
        });
    }
}
