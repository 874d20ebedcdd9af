using System.Collections.Concurrent;
using System.Threading.Channels;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

/// <summary>Los avisos en vivo del Playground. Cada oyente abre un canal con su propio identificador y a
/// ese le llegan todos los avisos que se manden mientras siga abierto.
///
/// Son mensajes chicos y usuales, no un envío de un archivo entero: por eso cada uno cabe en un mensaje
/// corto y no se trocea.</summary>
public sealed class PlaygroundEnVivo
{
    /// <summary>Por dónde le llegan los avisos a cada oyente.</summary>
    private readonly ConcurrentDictionary<Guid, Channel<PlaygroundEnVivoDTO>> _oyentes = new();

    /// <summary>Abre un canal nuevo y devuelve su identificador, con el lector por el que le llegan los
    /// avisos.</summary>
    public (Guid Id, ChannelReader<PlaygroundEnVivoDTO> Lector) Abrir()
    {
        var id = Guid.NewGuid();
        // Each listener keeps at most 16 pending notices; when it falls behind, the oldest are
        // dropped so a slow reader never blocks Avisar.
        var canal = Channel.CreateBounded<PlaygroundEnVivoDTO>(new BoundedChannelOptions(16)
            { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        // Registered before returning so the caller cannot miss notices sent right after opening.
        _oyentes[id] = canal;
        return (id, canal.Reader);
    }

    /// <summary>Manda el aviso a todos los canales abiertos.</summary>
    public void Avisar(string tipo, string alias, IEnumerable<string> preguntas = null, string mensaje = null)
    {
        var aviso = new PlaygroundEnVivoDTO
        {
            Tipo = tipo, Alias = alias,
            Preguntas = preguntas?.ToList() ?? [], Mensaje = mensaje
        };

        // TryWrite on a bounded DropOldest channel always accepts while open; after Cerrar
        // completes it, the write just returns false.
        foreach (var oyente in _oyentes.Values)
            oyente.Writer.TryWrite(aviso);
    }

    /// <summary>El oyente deja de estar en vivo y su canal se cierra.</summary>
    public void Cerrar(Guid id)
    {
        // Only the caller that removes the entry completes the writer, so a double close does
        // nothing.
        if (_oyentes.TryRemove(id, out var canal))
            canal.Writer.TryComplete();
    }
}
