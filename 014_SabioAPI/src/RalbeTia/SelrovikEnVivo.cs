using System.Collections.Concurrent;
using System.Threading.Channels;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Los oyentes abiertos por fuera del lazo corriendo: cada pestaña pide el suyo apenas entra y lo suelta cuando se va. Acá viven por agencia y usuario, y cada aviso cae en todos los que miran esa misma clave.
///
/// El canal es de los que se tiran lo viejo cuando un oyente nunca vacía el suyo.
/// </summary>
public sealed class SelrovikEnVivo
{
    private readonly ConcurrentDictionary<Guid, (string Clave, Channel<SelrovikEnVivoDTO> Canal)> _oyentes = new();

    /// <summary>Apunta un oyente nuevo y devuelve su número junto con el lector de su canal.</summary>
    public (Guid Id, ChannelReader<SelrovikEnVivoDTO> Lector) Abrir(string alias, string usuario)
    {
        var id = Guid.NewGuid();
        // Holds at most 16 notices per listener; when a tab stops reading, the oldest notice is
        // dropped instead of blocking the sender or growing memory.
        var canal = Channel.CreateBounded<SelrovikEnVivoDTO>(new BoundedChannelOptions(16)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });
        _oyentes[id] = (Clave(alias, usuario), canal);
        return (id, canal.Reader);
    }

    /// <summary>Apagarlo de nuevo: para esa página y para una cuyo navegador ya se había caído solo.</summary>
    public void Cerrar(Guid id)
    {
        // Completing the writer ends the reader's loop; TryRemove makes a second close for the
        // same id do nothing.
        if (_oyentes.TryRemove(id, out var oyente)) oyente.Canal.Writer.TryComplete();
    }

    /// <summary>Reparte un aviso entre los que están mirando esa misma agencia y ese mismo usuario —no entre todas las que tenga la API— y cuenta a cuántos alcanzó.</summary>
    public int Avisar(string alias, string usuario, SelrovikEnVivoDTO aviso)
    {
        var clave = Clave(alias, usuario);
        var alcanzados = 0;
        foreach (var oyente in _oyentes.Values)
        {
            // TryWrite fails only on a completed channel (DropOldest never refuses), so the count
            // leaves out listeners closed mid-loop.
            if (oyente.Clave == clave && oyente.Canal.Writer.TryWrite(aviso)) alcanzados++;
        }
        return alcanzados;
    }

    /// <summary>
    /// Trimmed and lowercased, so " ACME " and "acme" reach the same listeners; the bar separates
    /// agency from user.
    /// </summary>
    private static string Clave(string alias, string usuario) =>
        alias.Trim().ToLowerInvariant() + "|" + usuario.Trim().ToLowerInvariant();
}
