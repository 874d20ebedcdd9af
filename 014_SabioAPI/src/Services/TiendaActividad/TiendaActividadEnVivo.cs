using System.Collections.Concurrent;
using System.Threading.Channels;
using QuataTia.DTOs.TiendaActividad;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Stream <i>en vivo</i> de La Tienda: cada puesto que mira la actividad de un
/// cliente tiene su propio canal, y lo que se publica para ese cliente se
/// reparte a todos sus puestos.
/// </summary>
public sealed class TiendaActividadEnVivo
{
    // alias → los canales de los puestos que están mirando ese cliente.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<TiendaStreamDTO>>> _pantallas = new(
        StringComparer.OrdinalIgnoreCase);

    // Serializa el alta de un puesto con el borrado del alias vacío.
    private readonly object _cerrojo = new();

    /// <summary>
    /// Abre un canal para un puesto nuevo del cliente y devuelve su id y el lector.
    /// </summary>
    public (Guid Id, ChannelReader<TiendaStreamDTO> Lector) Suscribir(string alias)
    {
        Guid id = Guid.NewGuid();
        // At most 500 pending messages per screen.
        Channel<TiendaStreamDTO> canal = System.Threading.Channels.Channel.CreateBounded<TiendaStreamDTO>(
            new BoundedChannelOptions(500)
            {
                // Un canal por puesto: si uno se atrasa, pierde lo más viejo.
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });
        // A second subscription never replaces the first, because each one gets a new Guid.
        lock (_cerrojo) _pantallas.GetOrAdd(alias, _ => new ConcurrentDictionary<Guid, Channel<TiendaStreamDTO>>())[id] = canal;
        return (id, canal.Reader);
    }

    /// <summary>El puesto cerró la conexión.</summary>
    public void Desuscribir(string alias, Guid id)
    {
        if (_pantallas.TryGetValue(alias, out var puestos) && puestos.TryRemove(id, out Channel<TiendaStreamDTO>? canal))
        {
            // Completing the writer ends the reader's enumeration, so the streaming loop on that
            // screen finishes.
            canal.Writer.TryComplete();
            // Removes the alias only if it still maps to this same inner dictionary and it is
            // empty.
            lock (_cerrojo)
                if (puestos.IsEmpty) _pantallas.TryRemove(new KeyValuePair<string, ConcurrentDictionary<Guid, Channel<TiendaStreamDTO>>>(alias, puestos));
        }
    }

    /// <summary>¿Hay alguien mirando la actividad de este cliente?</summary>
    public bool HayPantallas(string alias) => _pantallas.TryGetValue(alias, out var puestos) && !puestos.IsEmpty;

    /// <summary>
    /// Manda los mensajes a todos los puestos del cliente.
    /// </summary>
    public void Publicar(string alias, IEnumerable<TiendaStreamDTO> mensajes)
    {
        // With nobody watching, the messages are dropped.
        if (!_pantallas.TryGetValue(alias, out var puestos)) return;

        foreach (TiendaStreamDTO mensaje in mensajes)
        {
            // TryWrite does not block, and with DropOldest a full channel discards its oldest
            // message.
            foreach (Channel<TiendaStreamDTO> canal in puestos.Values) canal.Writer.TryWrite(mensaje);
        }
    }
}
