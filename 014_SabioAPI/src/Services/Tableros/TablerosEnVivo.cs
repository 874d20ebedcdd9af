using System.Collections.Concurrent;
using System.Threading.Channels;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Quién está mirando los tableros, para avisarles sin recargar: que se publicó un
/// borrador, que se descartó, o que cambió una página.
/// <para>
/// Las conexiones viven acá, no se persisten. Esto vive en un solo proceso: si hubiera
/// varias instancias, cada una vería solo a los conectados contra ella y el aviso
/// llegaría parcial.
/// </para>
/// </summary>
public sealed class TablerosEnVivo
{
    /// <summary>
    /// Keyed by alias without case, then by subscription id, so "ABC" and "abc" share the same
    /// listeners.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<TableroEventoDTO>>> _oyentes
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Abre una suscripción: devuelve su lector y el id para cerrarla. La suscripción es
    /// de la conexión: varios pueden estar mirando a la vez.
    /// </summary>
    public (Guid Id, ChannelReader<TableroEventoDTO> Lector) Abrir(string alias)
    {
        Guid id = Guid.NewGuid();
        // Capacity 50 per connection; a slow reader loses the oldest events but writers never
        // wait.
        Channel<TableroEventoDTO> canal = Channel.CreateBounded<TableroEventoDTO>(
            new BoundedChannelOptions(50)
            {
                // Si el canal se llena se descarta lo más viejo: lo que importa es el último estado.
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true
            });

        // Adding to the inner dictionary after GetOrAdd keeps one list per alias; emptied lists
        // are never removed from the outer dictionary.
        _oyentes.GetOrAdd(alias, _ => new())[id] = canal;
        return (id, canal.Reader);
    }

    /// <summary>La conexión se fue (la corrida terminó, o se cortó).</summary>
    public void Cerrar(string alias, Guid id)
    {
        // Completing the writer ends the reader's enumeration; an unknown alias or id does
        // nothing.
        if (_oyentes.TryGetValue(alias, out ConcurrentDictionary<Guid, Channel<TableroEventoDTO>>? lista)
            && lista.TryRemove(id, out Channel<TableroEventoDTO>? canal))
            canal.Writer.TryComplete();
    }

    /// <summary>Se publicó un borrador: los que miran se enteran de que hay uno.</summary>
    public void AvisarBorrador(string alias, string codigo, int version, string quien)
    {
        // With no listeners for the alias the event is never built.
        if (!_oyentes.TryGetValue(alias, out ConcurrentDictionary<Guid, Channel<TableroEventoDTO>>? lista)) return;

        TableroEventoDTO evento = new() { Tipo = "borrador", Codigo = codigo, Version = version, Quien = quien };
        // TryWrite on a completed channel returns false, so a connection closed mid-loop is
        // skipped silently.
        foreach (Channel<TableroEventoDTO> canal in lista.Values)
            canal.Writer.TryWrite(evento);
    }

    /// <summary>El borrador se descartó: los que lo estaban usando vuelven a lo oficial.</summary>
    public void AvisarEliminado(string alias, string codigo, string quien)
    {
        if (!_oyentes.TryGetValue(alias, out ConcurrentDictionary<Guid, Channel<TableroEventoDTO>>? lista)) return;

        // Same type as a publish; only Eliminado tells a discard apart, with no version.
        TableroEventoDTO evento = new() { Tipo = "borrador", Codigo = codigo, Quien = quien, Eliminado = true };
        foreach (Channel<TableroEventoDTO> canal in lista.Values)
            canal.Writer.TryWrite(evento);
    }

    /// <summary>
    /// Avisa a los que miran que cambió <paramref name="pagina"/> del tablero
    /// <paramref name="codigo"/>, con su <paramref name="estado"/> si lo hay.
    /// </summary>
    public void Avisar(string alias, string codigo, string? pagina, TableroEstadoPaginaDTO? estado)
    {
        if (!_oyentes.TryGetValue(alias, out ConcurrentDictionary<Guid, Channel<TableroEventoDTO>>? lista)) return;

        TableroEventoDTO evento = new()
        {
            Tipo = "actualizado",
            Codigo = codigo,
            Pagina = pagina,
            Estado = estado
        };

        foreach (Channel<TableroEventoDTO> canal in lista.Values)
            canal.Writer.TryWrite(evento);
    }
}
