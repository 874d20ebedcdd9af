/*
 * Holds store activity events in memory between the code that records them and a single consumer.
 * Callers add events with Poner, and the consumer reads them through Lector.
 */
using System.Collections.Concurrent;

namespace SabioAPI.Services.TiendaActividad;

// Datos de un evento de actividad de la tienda.
public sealed record TiendaEventoNuevo(
    string Tipo,
    int? Cuenta = null,
    string Codart = null,
    decimal? Cantidad = null,
    decimal? Importe = null,
    int? Numint = null,
    string Texto = null,
    int? Resultado = null,
    string Datos = null);

// Un evento pendiente de escribirse, junto a los datos del visitante.
public sealed record TiendaPendiente(
    string Alias,
    short TipoUsuario,
    int? Usuario,
    int? Cuenta,
    string Ip,
    string Navegador,
    string Dispositivo,
    string Origen,
    DateTime Fecha,
    TiendaEventoNuevo Evento,
    bool AbreVisita,
    bool SinVisita);

public sealed class TiendaActividadCola
{
    /// <summary>
    /// Holds at most 50000 events. With DropWrite, a write to a full channel discards the incoming
    /// event. SingleReader lets the channel assume only one reader at a time.
    /// </summary>
    private readonly System.Threading.Channels.Channel<TiendaPendiente> _canal =
        System.Threading.Channels.Channel.CreateBounded<TiendaPendiente>(
            new System.Threading.Channels.BoundedChannelOptions(50000)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite,
                SingleReader = true
            });

    /// <summary>
    /// Returns immediately without waiting for space. When the channel is full, the event is
    /// discarded.
    /// </summary>
    public void Poner(TiendaPendiente pendiente) =>
        _canal.Writer.TryWrite(pendiente);

    /// <summary>
    /// Only one consumer may read from this at a time, matching SingleReader.
    /// </summary>
    public System.Threading.Channels.ChannelReader<TiendaPendiente> Lector => _canal.Reader;
}
