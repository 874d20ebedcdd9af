/*
 * Admin documentation: list, read, create, modify, change state, delete, upload and publish.
 * Single entries are addressed by a string id, and every call takes an optional token.
 */
using QuataTia.DTOs.Docs;

namespace SabioAPI.Services.Docs;

public interface IDocsService
{
    Task<DocsAdminListaDTO> ListarAsync(CancellationToken ct = default);
    Task<DocsEntradaRespuestaDTO> LeerAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// autor and quien are optional, so create, modify and state-change calls may leave out who
    /// made the change.
    /// </summary>
    Task<DocsEntradaRespuestaDTO> CrearAsync(DocsEntradaDTO entrada, string? autor = null, CancellationToken ct = default);
    Task<DocsEntradaRespuestaDTO> ModificarAsync(string id, DocsEntradaDTO entrada, string? quien = null, CancellationToken ct = default);
    Task<DocsEntradaRespuestaDTO> CambiarEstadoAsync(string id, DocsCambiarEstadoDTO pedido, string? quien = null, CancellationToken ct = default);
    Task<DocsEntradaRespuestaDTO> EliminarAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// A batch state change over several ids returns a lot response rather than a single entry.
    /// </summary>
    Task<DocsLoteRespuestaDTO> CambiarEstadoVariasAsync(IReadOnlyCollection<string> ids, DocsCambiarEstadoDTO pedido, string? quien = null, CancellationToken ct = default);
    Task<DocsArchivoRespuestaDTO> SubirArchivoAsync(DocsSubirArchivoDTO archivo, CancellationToken ct = default);
    Task<DocsPublicarRespuestaDTO> PublicarAsync(CancellationToken ct = default);
}
