using System.Collections.Concurrent;
using System.Threading.Channels;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Mensajería en vivo de Buhó por empresa. Cada suscriptor (un Buhó
/// conectado) se suscribe a la suya y recibe sus eventos en cuanto se
/// publican. Canal acotado por suscriptor y descarte de lo más viejo:
/// un Buhó lento nunca frena la entrega.
/// </summary>
public sealed class BuhoEnVivo : IBuhoEnVivo
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<EventoPedidoBuhoDTO>>> _porEmpresa =
        new();

    public (Guid Id, ChannelReader<EventoPedidoBuhoDTO> Lector) Suscribir(string alias)
    {
        // With 50 slots full, each new event evicts the oldest, so TryWrite never waits on a slow
        // reader.
        var canal = Channel.CreateBounded<EventoPedidoBuhoDTO>(new BoundedChannelOptions(50)
        {
            FullMode = BoundedChannelFullMode.DropOldest, // se come lo viejo, no frena
            SingleReader = true
        });
        var id = Guid.NewGuid();
        // The per-company map stays in place when its last subscriber leaves; HaySuscriptos checks
        // IsEmpty rather than whether the alias is present.
        _porEmpresa.GetOrAdd(alias, _ => new ConcurrentDictionary<Guid, Channel<EventoPedidoBuhoDTO>>()).TryAdd(id, canal);
        return (id, canal.Reader);
    }

    public void Desuscribir(string alias, Guid id)
    {
        if (_porEmpresa.TryGetValue(alias, out var m) && m.TryRemove(id, out var canal))
            canal.Writer.TryComplete();
    }

    public bool HaySuscriptos(string alias) =>
        !string.IsNullOrEmpty(alias) && _porEmpresa.TryGetValue(alias, out var m) && !m.IsEmpty;

    public void Publicar(string alias, EventoPedidoBuhoDTO evento)
    {
        if (string.IsNullOrEmpty(alias) || !_porEmpresa.TryGetValue(alias, out var m))
            return;
        foreach (var canal in m.Values)
            canal.Writer.TryWrite(evento); // el descarte del canal cubre lo lento
    }
}
