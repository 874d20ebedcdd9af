using System.Collections.Concurrent;
using System.Threading.Channels;
using QuataTia.DTOs.ComprobantesNoCon;

namespace SabioAPI.Services;

/// <summary>
/// Bus en memoria del carrito en vivo: los oyentes se agrupan por alias y
/// cuenta, y cada uno tiene su propio canal. Cuando el carrito de una cuenta
/// cambia, <see cref="Avisar"/> manda un evento «cambio» a todos sus oyentes
/// para que lo refresquen al instante.
/// </summary>
public sealed class CarritoEnVivo
{
    /// <summary>
    /// Keys compare case-insensitively, so listeners opened with "Tienda" and "tienda" for the same
    /// account share one group.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<CarritoEventoDTO>>> _oyentes
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Alias 'Tienda' and account 7 give the key "Tienda|7".
    /// </summary>
    private static string Clave(string alias, int cuenta) => $"{alias}|{cuenta}";

    // Serializa el alta de un oyente con el borrado de la cuenta vacía.
    private readonly object _cerrojo = new();

    /// <summary>Abre un oyente: devuelve su id (para cerrarlo después) y
    /// el lector del bus. Capacidad de uno con DropOldest: solo importa
    /// que hubo un cambio, no cada aviso por separado.</summary>
    public (Guid Id, ChannelReader<CarritoEventoDTO> Reader) Abrir(string alias, int cuenta)
    {
        // A fresh id per listener lets several screens on the same account coexist and be closed
        // one by one.
        var id = Guid.NewGuid();
        var canal = Channel.CreateBounded<CarritoEventoDTO>(
            new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        lock (_cerrojo)
            _oyentes
                .GetOrAdd(Clave(alias, cuenta),
                          _ => new ConcurrentDictionary<Guid, Channel<CarritoEventoDTO>>())[id] = canal;
        return (id, canal.Reader);
    }

    /// <summary>Cierra un oyente y completa su canal.</summary>
    public void Cerrar(string alias, int cuenta, Guid id)
    {
        var clave = Clave(alias, cuenta);
        if (_oyentes.TryGetValue(clave, out var dispositivos)
            && dispositivos.TryRemove(id, out var canal))
        {
            canal.Writer.TryComplete();
            // Se limpia el diccionario de la cuenta cuando queda vacío:
            // sin esto, las cuentas cuyos oyentes ya se cerraron se acumulan.
            lock (_cerrojo)
                if (dispositivos.IsEmpty)
                    _oyentes.TryRemove(new KeyValuePair<string,
                        ConcurrentDictionary<Guid, Channel<CarritoEventoDTO>>>(clave, dispositivos));
        }
    }

    /// <summary>
    /// Avisa de un cambio del carrito de una cuenta a todos sus oyentes.
    /// No hace nada si falta el alias, la cuenta no es positiva o nadie escucha.
    /// </summary>
    public void Avisar(string alias, int cuenta)
    {
        if (string.IsNullOrEmpty(alias) || cuenta <= 0) return;
        if (!_oyentes.TryGetValue(Clave(alias, cuenta), out var dispositivos)) return;

        // TryWrite never blocks here: a full channel drops its pending signal, and a completed one
        // just returns false.
        foreach (var canal in dispositivos.Values)
            canal.Writer.TryWrite(new CarritoEventoDTO { Tipo = "cambio" });
    }
}
