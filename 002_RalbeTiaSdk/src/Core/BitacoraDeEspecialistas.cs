using System.Collections.Concurrent;
using RalbeTia.Sdk.Providers;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Cada especialista guarda la bitácora de sus turnos para pegarla a la próxima llamada a ese mismo
/// especialista (ADR-0009/0016), así retoma en vez de reconstruir desde cero.
///
/// En memoria, por proceso, con tope de antigüedad y de tamaño.
/// </summary>
public sealed class BitacoraDeEspecialistas
{
    /// <summary>Más que la de un turno: acá viaja lo que los especialistas hicieron entre sí.</summary>
    public const int MaxCaracteres = 8000;

    /// <summary>Lo que no se retoma en un rato no se retoma nunca: se poda, y la memoria no crece sola.</summary>
    private static readonly TimeSpan Vida = TimeSpan.FromHours(2);

    /// <summary>
    /// The timestamp is refreshed on every Anotar, so expiry counts from the last write, not the
    /// first.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Bloque, DateTime CuandoArchivo)> _bitacoras =
        new(StringComparer.Ordinal);

    /// <summary>La bitácora vigente del especialista (sus llamadas + lo que cerró con), o null si no hay. Poda lo vencido.</summary>
    public string? Leer(string clave)
    {
        // Expired entries are removed on read, so nothing is pruned unless someone calls Leer.
        Podar();
        return _bitacoras.TryGetValue(clave, out var entrada) ? entrada.Bloque : null;
    }

    /// <summary>
    /// Guarda lo que hizo el especialista en este turno: sus llamadas a herramientas y el cierre,
    /// separado para que una retomada no lo repita. Se ACUMULA: un especialista trabaja turnos.
    /// </summary>
    public void Anotar(string clave, IEnumerable<ModelMessage> mensajes, string cierre)
    {
        var bloque = BitacoraDeTurnos.Resumir(mensajes, MaxCaracteres);
        var resumenCierre = string.Join(' ', (cierre ?? string.Empty).Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries));
        if (resumenCierre.Length > 600)
        {
            resumenCierre = resumenCierre[..600] + "…";
        }
        // Trim drops the leading newline when Resumir returned empty, leaving just the closing
        // line.
        var turno = (bloque + $"\n- (cerraste con: {resumenCierre})").Trim();

        _bitacoras.AddOrUpdate(clave, (turno, DateTime.UtcNow), (_, previa) =>
        {
            var acumulado = previa.Bloque + "\n" + turno;
            // Trimming keeps the newest MaxCaracteres characters plus a leading "…", so a stored
            // block can reach 8001 characters.
            return (acumulado.Length <= MaxCaracteres ? acumulado : "…" + acumulado[^MaxCaracteres..],
                    DateTime.UtcNow);
        });
    }

    private void Podar()
    {
        // ToList takes a snapshot before removing, so TryRemove doesn't change the sequence being
        // enumerated.
        foreach (var entrada in _bitacoras.Where(b => DateTime.UtcNow - b.Value.CuandoArchivo > Vida).ToList())
        {
            _bitacoras.TryRemove(entrada.Key, out _);
        }
    }
}
