/*
 * Fans out planner events to live subscribers keyed by trimmed, case-insensitive alias. Each
 * subscription registers its own bounded channel under a new Guid, reads it until cancelled, then
 * unregisters. Publishing writes to every channel registered for the alias.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public sealed class CrmPlannerEnVivo
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<CrmPlannerEventoDTO>>> _oyentes =
        new(StringComparer.OrdinalIgnoreCase);

    public void Publicar(string alias, CrmPlannerEventoDTO evento)
    {
        // With no subscribers for the alias the event is lost, and an alias whose subscribers have
        // all left stays in the map.
        if (!_oyentes.TryGetValue(alias.Trim(), out var canales)) return;
        foreach (var canal in canales.Values)
        {
            // Si un oyente se atrasa demasiado el evento viejo se descarta.
            canal.Writer.TryWrite(evento);
        }
    }

    public async IAsyncEnumerable<CrmPlannerEventoDTO> SuscribirseAsync(
        string alias,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var id = Guid.NewGuid();
        // With capacity 200 and DropOldest, a 201st unread event evicts the oldest, so publishing
        // never waits.
        var canal = Channel.CreateBounded<CrmPlannerEventoDTO>(
            new BoundedChannelOptions(200)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });

        var lista = _oyentes.GetOrAdd(alias.Trim(), _ => new ConcurrentDictionary<Guid, Channel<CrmPlannerEventoDTO>>());
        lista[id] = canal;
        try
        {
            await foreach (var evento in canal.Reader.ReadAllAsync(ct))
                yield return evento;
        }
        finally
        {
            // Runs on cancellation or when the consumer stops enumerating.
            lista.TryRemove(id, out _);
        }
    }
}
