/*
 * Builds node keys of the form "TABLA:asient" and runs a breadth-first walk over a trace's links
 * to find which nodes can be reached from a start key, and in how many hops. The walk goes from
 * Desde to Hasta when walking forward, or the other way when walking back. Alcanzables keeps only
 * the reached keys.
 */
using QuataTia.DTOs.Comprobantes.Trazabilidad;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Utilidades para determinar qué nodos son alcanzables desde un comprobante
/// siguiendo los vínculos en la dirección del recorrido.
/// </summary>
internal static class TrazaRecorrido
{
    public static string Clave(int asient, string tabla)
    {
        // A null table becomes empty, and trimming plus upper-casing lets " fac" and "FAC" share a
        // key: Clave(15, " fac") gives "FAC:15".
        return $"{(tabla ?? string.Empty).Trim().ToUpperInvariant()}:{asient}";
    }

    public static HashSet<string> Alcanzables(TrazabilidadComprobanteDTO t, int asient, string tabla, bool haciaAdelante)
    {
        var resultado = new HashSet<string>();
        // The start key is marked visited before the walk, so it never appears in the result, even
        // when a cycle leads back to it.
        foreach (var clave in Distancias(t, Clave(asient, tabla), haciaAdelante).Keys)
        {
            resultado.Add(clave);
        }
        return resultado;
    }

    public static Dictionary<string, int> Distancias(TrazabilidadComprobanteDTO t, string desde, bool haciaAdelante)
    {
        // GroupBy makes each source key unique, so ToDictionary cannot meet a duplicate key.
        var vecinosPorClave = t.Vinculos
            .GroupBy(v => haciaAdelante ? Clave(v.DesdeAsient, v.DesdeTabla) : Clave(v.HastaAsient, v.HastaTabla))
            .ToDictionary(
                g => g.Key,
                g => g.Select(v => haciaAdelante ? Clave(v.HastaAsient, v.HastaTabla) : Clave(v.DesdeAsient, v.DesdeTabla)).ToList());

        var distancias = new Dictionary<string, int>(StringComparer.Ordinal);
        var cola = new Queue<(string Clave, int Distancia)>();
        cola.Enqueue((desde, 0));
        // Each node is enqueued at most once, so its recorded distance is the fewest hops from the
        // start.
        var visitados = new HashSet<string>(StringComparer.Ordinal) { desde };

        while (cola.Count > 0)
        {
            var (actual, distancia) = cola.Dequeue();
            // A key with no links leaving it in this direction is a dead end.
            if (!vecinosPorClave.TryGetValue(actual, out var vecinos))
            {
                continue;
            }
            foreach (var vecino in vecinos)
            {
                if (visitados.Add(vecino))
                {
                    distancias[vecino] = distancia + 1;
                    cola.Enqueue((vecino, distancia + 1));
                }
            }
        }

        return distancias;
    }
}
