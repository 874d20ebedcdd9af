using System.Threading.Channels;
using QuataTia.DTOs.Docs;

namespace SabioAPI.Services.Docs;

/// <summary>
/// Avisa a los editores abiertos de lo que cambia mientras miran.
/// Las suscripciones viven en memoria, por proceso.
/// </summary>
public sealed class DocsEnVivo
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Channel<DocsCambioDTO>> _suscriptos = new();

    public void Publicar(DocsCambioDTO cambio)
    {
        // Each subscriber gets the same change object; delivery order matches the order Publicar
        // is called.
        foreach (var canal in _suscriptos.Values)
        {
            // DropOldest: un editor que no lee no traba a los demás ni acumula de más.
            canal.Writer.TryWrite(cambio);
        }
    }

    public async IAsyncEnumerable<DocsCambioDTO> SuscribirseAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var id = Guid.NewGuid();
        // At most 100 pending changes per editor; once full the oldest one is dropped, so a slow
        // reader loses old changes rather than blocking writers.
        var canal = Channel.CreateBounded<DocsCambioDTO>(new BoundedChannelOptions(100)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
        _suscriptos[id] = canal;
        try
        {
            await foreach (var cambio in canal.Reader.ReadAllAsync(ct)) { yield return cambio; }
        }
        finally { _suscriptos.TryRemove(id, out _); }
    }
}
