using System.Collections.Concurrent;

namespace SabioAPI.Services.Tiendanube;

// Cachea en memoria el valor de una lectura por alias y clave, vigente una ventana de tiempo.
// Guardarla así durante unos instantes evita leer repetidamente la misma información.
public static class TiendanubeMemo
{
    // La clave lleva el alias al frente: cada cliente tiene sus propios datos
    private static readonly ConcurrentDictionary<string, (object Valor, DateTime Vence)> Guardado =
        new(StringComparer.OrdinalIgnoreCase);

    public static async Task<T> ObtenerAsync<T>(string alias, string que, TimeSpan vida, Func<Task<T>> leer)
    {
        // The bar separates alias from key, so Olvidar can drop one client's entries by prefix;
        // keys compare ignoring case.
        var clave = alias + "|" + que;
        // A stored value of another type for the same key counts as a miss and is read again and
        // overwritten.
        if (Guardado.TryGetValue(clave, out var guardado) && guardado.Vence > DateTime.UtcNow &&
            guardado.Valor is T vigente)
        {
            return vigente;
        }

        // Two concurrent misses on one key both call leer; the last write wins.
        var valor = await leer();
        // Expiry is fixed at write time, e.g. written at 10:00:00 with a 30 s life it is served
        // until 10:00:30.
        Guardado[clave] = (valor!, DateTime.UtcNow + vida);
        return valor;
    }

    // Descarta lo guardado de un cliente, así la siguiente lectura trae la información fresca
    public static void Olvidar(string alias)
    {
        // Keys are copied first so removal does not run while the key view is being enumerated.
        foreach (var clave in Guardado.Keys.Where(k => k.StartsWith(alias + "|",
                     StringComparison.OrdinalIgnoreCase)).ToList())
        {
            Guardado.TryRemove(clave, out _);
        }
    }
}
